/*
 * Observable photo entry holding paths, a loaded bitmap and two flags that start false. The string
 * constructor sets only ImageFilePath.
 */
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WatermarkDesktop.Models;

public partial class TPhoto : ObservableObject
{
    [ObservableProperty] private string imageFilePath;
    public string FilePath { get; set; }
    [ObservableProperty] private string cachedFilePath;
    [ObservableProperty] private Bitmap imageSource;
    [ObservableProperty] private bool isVisible = false;
    [ObservableProperty] private bool removeButtonVisibility = false;

    public TPhoto()
    {
    }

    public TPhoto(string name)
    {
        ImageFilePath = name;
    }
}
