using System.Windows;
using System.Windows.Controls;
using JALVOTRO.AstroPM.Models;
using JALVOTRO.AstroPM.Services;

namespace JALVOTRO.AstroPM.Views;

/// <summary>Simple wrapper for ComboBox binding of profile choices.</summary>
public class MoonProfileChoice
{
    public int? Id { get; set; }
    public string Name { get; set; } = "";
    /// <summary>
    /// The ComboBox shows ToString, so Name is the displayed text; a null Id is an allowed choice.
    /// </summary>
    public override string ToString() => Name;
}
