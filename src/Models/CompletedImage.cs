namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// A final, processed image — the single output of integration, platesolving, and processing.
/// </summary>
public class CompletedImage
{
    public int Id { get; set; }
    /// <summary>
    /// Foreign key behind the Project navigation. It stays set even when Project is not loaded.
    /// </summary>
    public int ProjectId { get; set; }
    public Project? Project { get; set; }

    public string? ImageFilePath { get; set; }    // final image on disk
    public string? ThumbnailFilePath { get; set; }

    /// <summary>
    /// Stored independently of TotalSubFrames. Nothing here keeps the total and the frame count
    /// consistent.
    /// </summary>
    public double TotalIntegrationSec { get; set; }
    public int TotalSubFrames { get; set; }

    public string ProcessingSoftware { get; set; } = string.Empty; // Siril, PixInsight, etc.
    public string ProcessingNotes { get; set; } = string.Empty;

    public DateTime? CompletedDate { get; set; }
    public string Notes { get; set; } = string.Empty;
    /// <summary>
    /// Always UTC, unlike CompletedDate, which has no kind enforced here.
    /// </summary>
    public DateTime CreatedAt { get; set; } = DateTime.UtcNow;

    public ICollection<ImageSubmission> Submissions { get; set; } = new List<ImageSubmission>();
}
