using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>The marker a catalogue's objects are drawn with.</summary>
public enum CatalogShape { Circle, Square, Diamond, Triangle }

/// <summary>Where a catalogue's objects come from.</summary>
public enum CatalogSourceKind { Embedded, Vizier }

/// <summary>The catalogues the Sky View can overlay.</summary>
public static class SkyViewCatalogs
{
    private static Color C(string hex) => (Color)ColorConverter.ConvertFromString(hex);

    /// <summary>Every catalogue, in the order the Sky View lists them.</summary>
    public static IReadOnlyList<CatalogDef> All { get; } = new List<CatalogDef>
    {
        new("catPopular", "Popular", C("#FFD54F"), CatalogShape.Circle, CatalogSourceKind.Embedded),
        new("catMessier", "Messier", C("#FF8A65"), CatalogShape.Circle, CatalogSourceKind.Embedded),
        new("catCaldwell", "Caldwell", C("#BA68C8"), CatalogShape.Circle, CatalogSourceKind.Embedded),
        new("catNGC", "NGC", C("#4FC3F7"), CatalogShape.Square, CatalogSourceKind.Vizier,
            VizierTable: "VII/118/ngc2000", VizierNameCol: "Name", VizierMagCol: "mag", VizierSizeCol: "size", NamePrefix: "NGC "),
        new("catIC", "IC", C("#4DB6AC"), CatalogShape.Square, CatalogSourceKind.Vizier,
            VizierTable: "VII/118/ngc2000", VizierNameCol: "Name", VizierMagCol: "mag", VizierSizeCol: "size", NamePrefix: "IC ", IsIcFiltered: true),
        new("catSNR", "Supernova remnants", C("#E57373"), CatalogShape.Diamond, CatalogSourceKind.Vizier,
            VizierTable: "VII/284/snrs", VizierNameCol: "SNR", VizierSizeCol: "MajDiam", DefaultEnabled: false),
        new("catSH2", "Sharpless (Sh2)", C("#F06292"), CatalogShape.Diamond, CatalogSourceKind.Vizier,
            VizierTable: "VII/20/catalog", VizierNameCol: "Sh2", VizierSizeCol: "Diam", NamePrefix: "Sh2-"),
        new("catPN", "Planetary nebulae", C("#81C784"), CatalogShape.Circle, CatalogSourceKind.Vizier,
            VizierTable: "V/84/main", VizierNameCol: "PNG", NamePrefix: "PN G"),
        new("catLBN", "Lynds bright nebulae", C("#90CAF9"), CatalogShape.Diamond, CatalogSourceKind.Vizier,
            VizierTable: "VII/9/catalog", VizierNameCol: "LBN", VizierSizeCol: "Diam1", NamePrefix: "LBN ", DefaultEnabled: false),
        new("catLDN", "Lynds dark nebulae", C("#A1887F"), CatalogShape.Triangle, CatalogSourceKind.Vizier,
            VizierTable: "VII/7A/ldn", VizierNameCol: "LDN", VizierSizeCol: "Area", NamePrefix: "LDN ", DefaultEnabled: false),
        new("catBarnard", "Barnard dark nebulae", C("#BCAAA4"), CatalogShape.Triangle, CatalogSourceKind.Vizier,
            VizierTable: "VII/220A/barnard", VizierNameCol: "Barn", VizierSizeCol: "Diam", NamePrefix: "B ", DefaultEnabled: false),
        new("catMandelWilson", "Mandel-Wilson", C("#B0BEC5"), CatalogShape.Triangle, CatalogSourceKind.Embedded,
            DefaultEnabled: false, ShowInSkyView: false),
    };
}

/// <summary>A catalogue was switched on or off in Settings.</summary>
public class CatalogEnabledChangedEventArgs : EventArgs
{
    public string CatalogId { get; init; } = "";
    public bool Enabled { get; init; }
}

/// <summary>Which catalogues are switched on, kept in AppSettings as "Catalog_Enabled_{id}".</summary>
public static class CatalogSettings
{
    /// <summary>Raised after a catalogue is switched on or off.</summary>
    public static event EventHandler<CatalogEnabledChangedEventArgs>? EnabledChanged;

    private static string Key(CatalogDef c) => "Catalog_Enabled_" + c.Id;

    /// <summary>Whether a catalogue is on; its default until the user changes it.</summary>
    public static bool GetEnabled(CatalogDef c)
    {
        using var db = new LogbookDbContext();
        var v = db.AppSettings.FirstOrDefault(s => s.Key == Key(c))?.Value;
        return v == null ? c.DefaultEnabled : v == "true";
    }

    /// <summary>Switches a catalogue on or off and tells the listeners.</summary>
    public static void SetEnabled(CatalogDef c, bool enabled)
    {
        using (var db = new LogbookDbContext())
        {
            var row = db.AppSettings.FirstOrDefault(s => s.Key == Key(c));
            if (row != null) row.Value = enabled ? "true" : "false";
            else db.AppSettings.Add(new AppSetting { Key = Key(c), Value = enabled ? "true" : "false" });
            db.SaveChanges();
        }
        EnabledChanged?.Invoke(null, new CatalogEnabledChangedEventArgs { CatalogId = c.Id, Enabled = enabled });
    }
}

/// <summary>The small marker shapes that stand for a catalogue in lists.</summary>
public static class CatalogVisuals
{
    /// <summary>An outlined marker of the catalogue's shape and colour, <paramref name="size"/> pixels wide.</summary>
    public static FrameworkElement MakeShape(CatalogShape shape, Color color, double size)
    {
        var stroke = new SolidColorBrush(color);
        stroke.Freeze();
        Shape s = shape switch
        {
            CatalogShape.Square => new Rectangle(),
            CatalogShape.Diamond => new Polygon { Points = new PointCollection { new(size / 2, 0), new(size, size / 2), new(size / 2, size), new(0, size / 2) } },
            CatalogShape.Triangle => new Polygon { Points = new PointCollection { new(size / 2, 0), new(size, size), new(0, size) } },
            _ => new Ellipse(),
        };
        s.Width = size;
        s.Height = size;
        s.Stroke = stroke;
        s.StrokeThickness = 1.5;
        return s;
    }
}
