/*
 * Observable colour with an optional gradient brush. The colour starts as opaque white.
 */
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WatermarkDesktop.Models;

public partial class TColor : ObservableObject
{
    [ObservableProperty] private Color color = Color.FromArgb(255, 255, 255, 255);
    [ObservableProperty] private GradientBrush gradientBrush;

}
