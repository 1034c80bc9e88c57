namespace JALVOTRO.AstroPM.Models;

/// <summary>Where a project stands in its life.</summary>
public enum ProjectStatus
{
    Planning,
    Active,
    Draft,
    OnHold,
    ReadyToProcess,
    Completed,
    Unfinished
}
