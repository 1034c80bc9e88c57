using JALVOTRO.AstroPM.Data;
using JALVOTRO.AstroPM.Models;

namespace JALVOTRO.AstroPM.Services;

/// <summary>Deletes equipment rows and clears the links that point at them.</summary>
public static class EquipmentDeleteHelper
{
    /// <summary>
    /// Deletes an imaging rig. Projects that used it keep their site, telescope and camera and
    /// lose only the rig link; the site, telescope and camera themselves stay. Returns whether
    /// the rig was deleted.
    /// </summary>
    public static bool DeleteImagingSystem(ImagingSystem system)
    {
        try
        {
            using var db = new LogbookDbContext();
            var row = db.ImagingSystems.Find(system.Id);
            if (row == null) return false;
            foreach (var p in db.Projects.Where(p => p.ImagingSystemId == system.Id)) p.ImagingSystemId = null;
            db.ImagingSystems.Remove(row);
            db.SaveChanges();
            AppLog.Log("Equipment", $"DeleteImagingSystem: deleted rig {system.Id} ({system.Name})");
            return true;
        }
        catch (Exception ex)
        {
            AppLog.Log("Equipment", $"DeleteImagingSystem: {ex.Message}");
            return false;
        }
    }
}
