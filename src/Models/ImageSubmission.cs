namespace JALVOTRO.AstroPM.Models;

/// <summary>A submission of a completed image to a gallery or site.</summary>
public class ImageSubmission
{
    public int Id { get; set; }
    public int CompletedImageId { get; set; }
    public CompletedImage? CompletedImage { get; set; }
}
