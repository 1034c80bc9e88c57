/*
 * Adds six tables: imaging systems, exposure-plan templates and items, custom apps, moon-avoidance
 * profiles, remote connections and sub-frame inspections. The schema it builds on must already
 * hold Cameras, Telescopes, ObservingSites, Filters, Projects and ExposureSets. Up creates
 * ExposurePlanTemplates before ExposurePlanItems and ImagingSystems, because both point to it, and
 * then creates the indexes. Last, it ties the existing Projects.ImagingSystemId and
 * ExposureSets.MoonAvoidanceProfileId columns to the new tables with foreign keys. Down works in
 * reverse: it drops those two foreign keys first, then each dependent table before the table it
 * references, and the two indexes on the older tables last.
 */
using System;
using Microsoft.EntityFrameworkCore.Migrations;

#nullable disable

namespace JALVOTRO.AstroPM.Migrations
{
    /// <inheritdoc />
    public partial class AddImagingSystemsAndPlans : Migration
    {
        /// <inheritdoc />
        protected override void Up(MigrationBuilder migrationBuilder)
        {
            // This table has no foreign keys. As in every table here, Id uses SQLite
            // AUTOINCREMENT, so the id of a deleted row is never handed out again.
            migrationBuilder.CreateTable(
                name: "CustomApps",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    ExePath = table.Column<string>(type: "TEXT", nullable: false),
                    SortOrder = table.Column<int>(type: "INTEGER", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_CustomApps", x => x.Id);
                });

            // TelescopeId and CameraId are both nullable, so a template may be tied to either one,
            // to both or to neither.
            migrationBuilder.CreateTable(
                name: "ExposurePlanTemplates",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    TelescopeId = table.Column<int>(type: "INTEGER", nullable: true),
                    CameraId = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExposurePlanTemplates", x => x.Id);
                    // No onDelete is given, so the constraint takes the no-action rule. While
                    // SQLite enforces foreign keys, a camera still named by a template cannot be
                    // deleted, and the column is not cleared for it.
                    table.ForeignKey(
                        name: "FK_ExposurePlanTemplates_Cameras_CameraId",
                        column: x => x.CameraId,
                        principalTable: "Cameras",
                        principalColumn: "Id");
                    // The same no-action rule applies to telescopes named by a template.
                    table.ForeignKey(
                        name: "FK_ExposurePlanTemplates_Telescopes_TelescopeId",
                        column: x => x.TelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id");
                });

            // App fills this table at startup through GallerySeedData.SeedMoonProfilesIfNeeded,
            // which can only run after Migrate has created it. Projects has nullable columns with
            // the same names as MoonSeparationDeg, MoonAvoidanceWidthDays, MoonMinAltitude,
            // MoonMaxAltitude and MoonRelaxScale.
            migrationBuilder.CreateTable(
                name: "MoonAvoidanceProfiles",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Description = table.Column<string>(type: "TEXT", nullable: false),
                    MoonSeparationDeg = table.Column<double>(type: "REAL", nullable: false),
                    MoonAvoidanceWidthDays = table.Column<double>(type: "REAL", nullable: false),
                    MoonMinAltitude = table.Column<double>(type: "REAL", nullable: false),
                    MoonMaxAltitude = table.Column<double>(type: "REAL", nullable: false),
                    MaxMoonIlluminationPct = table.Column<double>(type: "REAL", nullable: false),
                    IsBuiltIn = table.Column<bool>(type: "INTEGER", nullable: false),
                    MoonRelaxScale = table.Column<double>(type: "REAL", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_MoonAvoidanceProfiles", x => x.Id);
                });

            // ObservingSiteId is required. Every other column except Id, IsDefault and CreatedAt
            // is nullable text.
            migrationBuilder.CreateTable(
                name: "RemoteConnections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ObservingSiteId = table.Column<int>(type: "INTEGER", nullable: false),
                    ServiceType = table.Column<string>(type: "TEXT", nullable: true),
                    ConnectionName = table.Column<string>(type: "TEXT", nullable: true),
                    RemoteId = table.Column<string>(type: "TEXT", nullable: true),
                    Username = table.Column<string>(type: "TEXT", nullable: true),
                    Password = table.Column<string>(type: "TEXT", nullable: true),
                    FilePath = table.Column<string>(type: "TEXT", nullable: true),
                    Notes = table.Column<string>(type: "TEXT", nullable: true),
                    IsDefault = table.Column<bool>(type: "INTEGER", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_RemoteConnections", x => x.Id);
                    // This link cascades: deleting an observing site deletes its remote
                    // connections. ImagingSystems rows that name the same site block the delete
                    // instead.
                    table.ForeignKey(
                        name: "FK_RemoteConnections_ObservingSites_ObservingSiteId",
                        column: x => x.ObservingSiteId,
                        principalTable: "ObservingSites",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                });

            // Only the primary key is declared. ExposureSetId is a plain required integer with no
            // foreign key or index here, so the database does not check which set it names.
            migrationBuilder.CreateTable(
                name: "SubFrameInspections",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExposureSetId = table.Column<int>(type: "INTEGER", nullable: false),
                    FileName = table.Column<string>(type: "TEXT", nullable: true),
                    InspectedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_SubFrameInspections", x => x.Id);
                });

            // FilterId is optional but FilterName is required text, so an item can name a filter
            // without a Filters row. Binning is one text column here, while ExposureSets uses the
            // integers BinningX and BinningY.
            migrationBuilder.CreateTable(
                name: "ExposurePlanItems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ExposurePlanTemplateId = table.Column<int>(type: "INTEGER", nullable: false),
                    FilterId = table.Column<int>(type: "INTEGER", nullable: true),
                    Gain = table.Column<int>(type: "INTEGER", nullable: false),
                    Offset = table.Column<int>(type: "INTEGER", nullable: false),
                    MoonProfileSel = table.Column<int>(type: "INTEGER", nullable: false),
                    OrderIndex = table.Column<int>(type: "INTEGER", nullable: false),
                    FilterName = table.Column<string>(type: "TEXT", nullable: false),
                    ExposureLengthSec = table.Column<double>(type: "REAL", nullable: false),
                    PlannedCount = table.Column<int>(type: "INTEGER", nullable: false),
                    Binning = table.Column<string>(type: "TEXT", nullable: false),
                    ReadoutMode = table.Column<string>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ExposurePlanItems", x => x.Id);
                    // This link cascades: deleting a template deletes its items. This is the many
                    // side of the Template–Items relationship set in LogbookDbContext.
                    table.ForeignKey(
                        name: "FK_ExposurePlanItems_ExposurePlanTemplates_ExposurePlanTemplateId",
                        column: x => x.ExposurePlanTemplateId,
                        principalTable: "ExposurePlanTemplates",
                        principalColumn: "Id",
                        onDelete: ReferentialAction.Cascade);
                    // This link does not cascade: a filter still used by a plan item cannot be
                    // deleted, and FilterId is not cleared for it.
                    table.ForeignKey(
                        name: "FK_ExposurePlanItems_Filters_FilterId",
                        column: x => x.FilterId,
                        principalTable: "Filters",
                        principalColumn: "Id");
                });

            // DefaultExposurePlanId refers to ExposurePlanTemplates, so that table must already
            // exist. All four links are nullable, and SimSettingsJson is required text.
            migrationBuilder.CreateTable(
                name: "ImagingSystems",
                columns: table => new
                {
                    Id = table.Column<int>(type: "INTEGER", nullable: false)
                        .Annotation("Sqlite:Autoincrement", true),
                    ObservingSiteId = table.Column<int>(type: "INTEGER", nullable: true),
                    TelescopeId = table.Column<int>(type: "INTEGER", nullable: true),
                    CameraId = table.Column<int>(type: "INTEGER", nullable: true),
                    DefaultExposurePlanId = table.Column<int>(type: "INTEGER", nullable: true),
                    Name = table.Column<string>(type: "TEXT", nullable: false),
                    Notes = table.Column<string>(type: "TEXT", nullable: false),
                    Enabled = table.Column<bool>(type: "INTEGER", nullable: false),
                    SimSettingsJson = table.Column<string>(type: "TEXT", nullable: false),
                    CreatedAt = table.Column<DateTime>(type: "TEXT", nullable: false)
                },
                constraints: table =>
                {
                    table.PrimaryKey("PK_ImagingSystems", x => x.Id);
                    table.ForeignKey(
                        name: "FK_ImagingSystems_Cameras_CameraId",
                        column: x => x.CameraId,
                        principalTable: "Cameras",
                        principalColumn: "Id");
                    // Deleting a template that a system uses as its default is refused rather than
                    // cascading, even though the template's own items would cascade.
                    table.ForeignKey(
                        name: "FK_ImagingSystems_ExposurePlanTemplates_DefaultExposurePlanId",
                        column: x => x.DefaultExposurePlanId,
                        principalTable: "ExposurePlanTemplates",
                        principalColumn: "Id");
                    // Unlike RemoteConnections, this link does not cascade: a site used by an
                    // imaging system cannot be deleted until the link is cleared.
                    table.ForeignKey(
                        name: "FK_ImagingSystems_ObservingSites_ObservingSiteId",
                        column: x => x.ObservingSiteId,
                        principalTable: "ObservingSites",
                        principalColumn: "Id");
                    table.ForeignKey(
                        name: "FK_ImagingSystems_Telescopes_TelescopeId",
                        column: x => x.TelescopeId,
                        principalTable: "Telescopes",
                        principalColumn: "Id");
                });

            // Projects.ImagingSystemId already exists from the first schema. It gets its index
            // here and its foreign key at the end of Up, once ImagingSystems exists.
            migrationBuilder.CreateIndex(
                name: "IX_Projects_ImagingSystemId",
                table: "Projects",
                column: "ImagingSystemId");

            // ExposureSets.MoonAvoidanceProfileId also already exists. It is tied to
            // MoonAvoidanceProfiles at the end of Up.
            migrationBuilder.CreateIndex(
                name: "IX_ExposureSets_MoonAvoidanceProfileId",
                table: "ExposureSets",
                column: "MoonAvoidanceProfileId");

            // Each index that follows covers one foreign-key column. Joins on that column, and the
            // checks SQLite runs when a referenced row is deleted, can use the index instead of
            // scanning the whole table.
            migrationBuilder.CreateIndex(
                name: "IX_ExposurePlanItems_ExposurePlanTemplateId",
                table: "ExposurePlanItems",
                column: "ExposurePlanTemplateId");

            migrationBuilder.CreateIndex(
                name: "IX_ExposurePlanItems_FilterId",
                table: "ExposurePlanItems",
                column: "FilterId");

            migrationBuilder.CreateIndex(
                name: "IX_ExposurePlanTemplates_CameraId",
                table: "ExposurePlanTemplates",
                column: "CameraId");

            migrationBuilder.CreateIndex(
                name: "IX_ExposurePlanTemplates_TelescopeId",
                table: "ExposurePlanTemplates",
                column: "TelescopeId");

            migrationBuilder.CreateIndex(
                name: "IX_ImagingSystems_CameraId",
                table: "ImagingSystems",
                column: "CameraId");

            migrationBuilder.CreateIndex(
                name: "IX_ImagingSystems_DefaultExposurePlanId",
                table: "ImagingSystems",
                column: "DefaultExposurePlanId");

            migrationBuilder.CreateIndex(
                name: "IX_ImagingSystems_ObservingSiteId",
                table: "ImagingSystems",
                column: "ObservingSiteId");

            migrationBuilder.CreateIndex(
                name: "IX_ImagingSystems_TelescopeId",
                table: "ImagingSystems",
                column: "TelescopeId");

            // The cascade from ObservingSites uses this index to find a site's connections when
            // the site is deleted.
            migrationBuilder.CreateIndex(
                name: "IX_RemoteConnections_ObservingSiteId",
                table: "RemoteConnections",
                column: "ObservingSiteId");

            // The column was created nullable, so rows without a profile stay valid. From here on,
            // any non-null value must be the Id of a MoonAvoidanceProfiles row.
            migrationBuilder.AddForeignKey(
                name: "FK_ExposureSets_MoonAvoidanceProfiles_MoonAvoidanceProfileId",
                table: "ExposureSets",
                column: "MoonAvoidanceProfileId",
                principalTable: "MoonAvoidanceProfiles",
                principalColumn: "Id");

            // Any non-null Projects.ImagingSystemId must likewise match an ImagingSystems row.
            // Deleting a system that a project still uses is refused, because no onDelete is set.
            migrationBuilder.AddForeignKey(
                name: "FK_Projects_ImagingSystems_ImagingSystemId",
                table: "Projects",
                column: "ImagingSystemId",
                principalTable: "ImagingSystems",
                principalColumn: "Id");
        }

        /// <inheritdoc />
        protected override void Down(MigrationBuilder migrationBuilder)
        {
            // The two foreign keys are dropped first because their principal tables,
            // MoonAvoidanceProfiles and ImagingSystems, are dropped below.
            migrationBuilder.DropForeignKey(
                name: "FK_ExposureSets_MoonAvoidanceProfiles_MoonAvoidanceProfileId",
                table: "ExposureSets");

            migrationBuilder.DropForeignKey(
                name: "FK_Projects_ImagingSystems_ImagingSystemId",
                table: "Projects");

            // Dropping a table deletes all of its rows. CustomApps has no links, so its place in
            // this order does not matter.
            migrationBuilder.DropTable(
                name: "CustomApps");

            // ExposurePlanItems and ImagingSystems both reference ExposurePlanTemplates, so both
            // must be dropped before it.
            migrationBuilder.DropTable(
                name: "ExposurePlanItems");

            migrationBuilder.DropTable(
                name: "ImagingSystems");

            // This table can be dropped now because the ExposureSets foreign key that pointed to
            // it is gone.
            migrationBuilder.DropTable(
                name: "MoonAvoidanceProfiles");

            // Any saved connection details are lost with this table.
            migrationBuilder.DropTable(
                name: "RemoteConnections");

            migrationBuilder.DropTable(
                name: "SubFrameInspections");

            // This is the last table to go, because nothing references it any more.
            migrationBuilder.DropTable(
                name: "ExposurePlanTemplates");

            // Only the indexes are dropped. The ImagingSystemId and MoonAvoidanceProfileId columns
            // belong to the first schema and stay in place.
            migrationBuilder.DropIndex(
                name: "IX_Projects_ImagingSystemId",
                table: "Projects");

            migrationBuilder.DropIndex(
                name: "IX_ExposureSets_MoonAvoidanceProfileId",
                table: "ExposureSets");
        }
    }
}
