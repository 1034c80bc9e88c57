namespace JALVOTRO.AstroPM.Models;

/// <summary>
/// One filter entry of an <see cref="ExposurePlanTemplate"/>.
/// </summary>
public class ExposurePlanItem
{
    public int Id { get; set; }

    /// <summary>Owning template.</summary>
    public int ExposurePlanTemplateId { get; set; }
    /// <summary>
    /// Required relationship: every item belongs to exactly one template.
    /// </summary>
    public ExposurePlanTemplate Template { get; set; } = null!;

    /// <summary>Optional filter link.</summary>
    public int? FilterId { get; set; }
    public Filter? Filter { get; set; }

    public int Gain { get; set; }

    public int Offset { get; set; }

    public int MoonProfileSel { get; set; }

    /// <summary>Position of this item within the template.</summary>
    public int OrderIndex { get; set; }

    /// <summary>
    /// The filter name is stored as its own text, separate from the optional FilterId link.
    /// </summary>
    public string FilterName { get; set; } = string.Empty;

    /// <summary>Exposure length per sub in seconds.</summary>
    public double ExposureLengthSec { get; set; } = 300;

    /// <summary>
    /// New items default to 20 subs of 300 s each, 100 minutes per filter.
    /// </summary>
    public int PlannedCount { get; set; } = 20;

    public string Binning { get; set; } = "1x1";

    public string ReadoutMode { get; set; } = string.Empty;
}
