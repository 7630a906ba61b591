using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WatermarkDesktop.Models;

public partial class CustomItemModel : ObservableObject
{
    /// <summary>
    /// Each property raises change notifications through the generated accessors, so bindings see
    /// updates to the path, the item list and the manual flag.
    /// </summary>
    [ObservableProperty]
    private string filePath;
    [ObservableProperty]
    private ObservableCollection<ItemModel> models = [];
    [ObservableProperty]
    private bool isManual = false;
    // The height the photo is shown at in the editor: its marks' sizes are measured on it.
    [ObservableProperty]
    private double previewHeight;
    // The first file's marks (main tiles) as this one last took them when shown; it laid them out on its own picture.
    [ObservableProperty]
    private List<ItemModel> takenModels;

    // A mark moved by hand on a file other than the first keeps that file's own layout from then on.
    public void MarkMovedByHand(CustomItemModel first) => IsManual |= this != first;
}
