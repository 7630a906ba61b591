using Avalonia.Media;

namespace WatermarkDesktop.Models;

/// <summary>
/// Sent when a preset colour swatch is pressed in the editor; the editor's view model applies it to the selected watermark.
/// </summary>
public class PredefinedColorMessage
{
    public Color Rgb { get; set; }
    public IBrush Brush => new SolidColorBrush(Rgb);
}
