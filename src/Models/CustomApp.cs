/*
 * Plain data record pairing a name with an executable path, plus an integer SortOrder and Id.
 */
namespace JALVOTRO.AstroPM.Models;

public class CustomApp
{
    public int Id { get; set; }
    public string Name { get; set; } = "";
    public string ExePath { get; set; } = "";
    public int SortOrder { get; set; }
}
