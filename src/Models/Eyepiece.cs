namespace JALVOTRO.AstroPM.Models;

/// <summary>A visual eyepiece kept in the equipment export.</summary>
public class Eyepiece
{
    public int Id { get; set; }
    public string Name { get; set; } = string.Empty;
}
