/*
 * Opens the program's SQLite file through Entity Framework Core and gives one set per table. A
 * context works out its own file path in OnConfiguring only when no options were passed in.
 * OnModelCreating sets the string key of AppSetting and two relationships; the migrations back
 * these with a primary key, a unique index and a cascading foreign key.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Data;

/// <summary>
/// The program's SQLite database, kept at
/// %LocalAppData%\JALVOTRO Astronomy\AstroPM\astropm.db. The schema comes from the migrations.
/// </summary>
public class LogbookDbContext : DbContext
{
    /// <summary>The folder that holds the database file.</summary>
    public static string DataDirectory => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JALVOTRO Astronomy", "AstroPM");

    /// <summary>
    /// Each set is an expression-bodied call to Set&lt;T&gt;(), so none has to be assigned in a
    /// constructor.
    /// </summary>
    public DbSet<Accessory> Accessories => Set<Accessory>();
    /// <summary>
    /// Rows are found by their string key; App reads the quick-setup flag this way.
    /// </summary>
    public DbSet<AppSetting> AppSettings => Set<AppSetting>();
    public DbSet<Camera> Cameras => Set<Camera>();
    public DbSet<CompletedImage> CompletedImages => Set<CompletedImage>();
    public DbSet<CustomApp> CustomApps => Set<CustomApp>();
    public DbSet<ExposurePlanItem> ExposurePlanItems => Set<ExposurePlanItem>();
    public DbSet<ExposurePlanTemplate> ExposurePlanTemplates => Set<ExposurePlanTemplate>();
    public DbSet<ExposureSet> ExposureSets => Set<ExposureSet>();
    public DbSet<Eyepiece> Eyepieces => Set<Eyepiece>();
    public DbSet<Filter> Filters => Set<Filter>();
    public DbSet<ImageSubmission> ImageSubmissions => Set<ImageSubmission>();
    public DbSet<ImagingSystem> ImagingSystems => Set<ImagingSystem>();
    public DbSet<MoonAvoidanceProfile> MoonAvoidanceProfiles => Set<MoonAvoidanceProfile>();
    public DbSet<MosaicPanel> MosaicPanels => Set<MosaicPanel>();
    public DbSet<ObservationLog> ObservationLogs => Set<ObservationLog>();
    public DbSet<ObservingSite> ObservingSites => Set<ObservingSite>();
    public DbSet<Project> Projects => Set<Project>();
    public DbSet<RemoteConnection> RemoteConnections => Set<RemoteConnection>();
    public DbSet<SubFrameInspection> SubFrameInspections => Set<SubFrameInspection>();
    public DbSet<Telescope> Telescopes => Set<Telescope>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        // Options supplied from outside are kept as they are; then no folder is created and the
        // default file is not used.
        if (optionsBuilder.IsConfigured) return;
        // SQLite cannot create a file in a folder that does not exist. CreateDirectory does
        // nothing when the folder is already there, so running it on every configure costs
        // nothing.
        Directory.CreateDirectory(DataDirectory);
        // For example, with local application data under C:\Users\x\AppData\Local, the file is
        // C:\Users\x\AppData\Local\JALVOTRO Astronomy\AstroPM\astropm.db.
        optionsBuilder.UseSqlite($"Data Source={Path.Combine(DataDirectory, "astropm.db")}");
    }

    protected override void OnModelCreating(ModelBuilder modelBuilder)
    {
        // AppSetting has no Id, so its string Key is named as the key; a second row with the same
        // key is refused.
        modelBuilder.Entity<AppSetting>().HasKey(s => s.Key);
        // This is one-to-one, and the link is held by CompletedImage.ProjectId. The migration adds
        // a unique index on that column, so a project has at most one completed image.
        modelBuilder.Entity<Project>()
            .HasOne(p => p.CompletedImage).WithOne(c => c.Project)
            .HasForeignKey<CompletedImage>(c => c.ProjectId);
        // Many items belong to one template through ExposurePlanItemId's column
        // ExposurePlanTemplateId; the migration deletes items together with their template.
        modelBuilder.Entity<ExposurePlanItem>()
            .HasOne(i => i.Template).WithMany(t => t.Items)
            .HasForeignKey(i => i.ExposurePlanTemplateId);
    }
}
