/*
 * Holds process-wide state in static members that any code can read or replace: session values,
 * six template collections, activation flags and text, layout numbers, progress, input photos and
 * thickness flags. Nothing synchronizes access, so each reader sees whatever was last assigned.
 * Collections start empty, and strings without an initializer start null.
 */
namespace WatermarkDesktop.Models;

public static class Singleton
{
    public static int TileId { get; set; } = 0;
    public static int Role { get; set; }
    public static string FileKey { get; set; } = "YOUR_FILE_KEY";
    public static string Email { get; set; }

    /// <summary>
    /// Each template collection is a list of item lists and starts empty, but a setter can replace
    /// it with null.
    /// </summary>
    public static List<List<ItemModel>> Templates { get; set; } = new List<List<ItemModel>>();
    public static List<List<ItemModel>> SavedTemplates { get; set; } = new List<List<ItemModel>>();
    public static List<List<ItemModel>> CombinedTemplates { get; set; } = new List<List<ItemModel>>();
    public static List<List<ItemModel>> FullTemplates { get; set; } = new List<List<ItemModel>>();
    public static List<List<ItemModel>> FullSavedTemplates { get; set; } = new List<List<ItemModel>>();
    public static List<List<ItemModel>> FullCombinedTemplates { get; set; } = new List<List<ItemModel>>();
    public static bool IsActivated { get; set; } = true;
    public static bool IsNotActivated { get; set; } = false;
    public static bool IsPhoto { get; set; } = false;
    public static string EndDate { get; set; } = "Checking activation...";
    public static bool IsChecked { get; set; } = false;
    public static int ActionType { get; set; } = 0;
    public static int ItemModelId = 1;
    public static double Progress { get; set; } = 0;
    public static double TileSpace = 0;
    public static double TextWidth = 0;
    public static double TextHeight = 0;
    public static int CropIndex { get; set; } = -1;
    public static string Directory { get; set; }
    public static List<TPhoto> InputPhotos { get; set; } = new List<TPhoto>();
    /// <summary>
    /// Returns the physical address of the first interface that is up and not loopback, as hex
    /// digits without separators. Interfaces with an empty address are skipped, and the result is
    /// null when none qualifies.
    /// </summary>
    public static string GetMacAddress()
    {
        return System.Net.NetworkInformation.NetworkInterface
            .GetAllNetworkInterfaces()
            .Where(nic => nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up &&
                          nic.NetworkInterfaceType != System.Net.NetworkInformation.NetworkInterfaceType.Loopback)
            .Select(nic => nic.GetPhysicalAddress().ToString())
            .FirstOrDefault(addr => !string.IsNullOrWhiteSpace(addr));
    }
    
    public static List<bool> Thicknesses { get; set; } = new List<bool>();
    
}
