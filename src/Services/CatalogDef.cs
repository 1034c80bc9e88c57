using System.Windows.Media;
namespace JALVOTRO.AstroPM.Services;

/// <summary>
/// Describes a single deep-sky object catalog.
/// Can be embedded (data available locally) or VizieR-backed (queried online).
/// All fields are immutable; create new instances or use `with` expressions to produce modified copies.
/// </summary>
public sealed record CatalogDef(
    string   Id,
    string   DisplayName,
    Color    Color,
    CatalogShape Shape,
    CatalogSourceKind Kind,
    // VizieR-specific — null for embedded catalogs
    string?  VizierTable     = null,
    string?  VizierNameCol   = null,
    string?  VizierMagCol    = null,
    string?  VizierSizeCol   = null,
    // Name prefix to prepend when the catalog has no explicit name (e.g. "NGC " or "IC ")
    string   NamePrefix      = "",
    // For IC catalogs fetched from the NGC VizieR table — filter IC* entries client-side
    bool     IsIcFiltered    = false,
    int?     MaxResults      = null,
    // Visibility flags
    bool     DefaultEnabled  = true,
    bool     ShowInSkyView   = true)
{
    /// <summary>
    /// Derived from Kind rather than stored, so a `with` copy that changes Kind updates both flags;
    /// at most one of them can be true.
    /// </summary>
    public bool IsEmbedded => Kind == CatalogSourceKind.Embedded;
    /// <summary>
    /// True only when Kind is exactly Vizier; any Kind other than Embedded or Vizier leaves both
    /// flags false.
    /// </summary>
    public bool IsVizier   => Kind == CatalogSourceKind.Vizier;
}
