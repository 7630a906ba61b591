/*
 * Supplies one shared template that lays items out on a stretched Canvas.
 */
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;

namespace WatermarkDesktop.Views;

public partial class ImageWatermarkView : UserControl
{
    /// <summary>
    /// Each use builds a new Canvas, which clips items placed past its edges.
    /// </summary>
    private static readonly FuncTemplate<Panel?> CanvasItemsPanelTemplate = new(() => new Canvas
    {
        HorizontalAlignment = HorizontalAlignment.Stretch,
        VerticalAlignment = VerticalAlignment.Stretch,
        ClipToBounds = true
    });
}
