using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using WatermarkDesktop.ViewModels;
using Avalonia.Platform.Storage;
using Avalonia.Input;
using Avalonia.VisualTree;
using WatermarkDesktop.Services;

namespace WatermarkDesktop.Views;

public partial class CropView : UserControl
{
    /// <summary>
    /// Hover and tap handlers named in the markup must exist on this class, or XAML compilation
    /// fails.
    /// </summary>
    public CropView()
    {
        // Loads the markup and wires its event handlers, so it must run before any control is
        // used.
        InitializeComponent();
    }
}
