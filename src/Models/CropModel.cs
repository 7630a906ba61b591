/*
 * Observable crop settings for one photo.
 */
using Avalonia;
using CommunityToolkit.Mvvm.ComponentModel;
using System.Collections.ObjectModel;

namespace WatermarkDesktop.Models;

/// <summary>
/// The crop frame of one photo. The borders are fractions (0..1) of the photo's size: left, top, right and bottom.
/// </summary>
public partial class CropModel : ObservableObject
{
    public string Path { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// Only CropWidth, CropHeight, IsResetVisible, CropSize, CornerRadius and Thicknesses raise
    /// change notifications; the auto-properties raise none, so a change to them alone does not
    /// refresh a binding.
    /// </summary>
    [ObservableProperty] private double cropWidth;
    [ObservableProperty] private double cropHeight;
    /// <summary>
    /// Nullable, so a wanted size can be left unset.
    /// </summary>
    public double? WantedWidth { get; set; }
    public double? WantedHeight { get; set; }
    public double XBorder1 { get; set; }
    public double YBorder1 { get; set; }
    public double XBorder2 { get; set; }
    public double YBorder2 { get; set; }
    public bool IsSet { get; set; }
    public bool IsCircle { get; set; }
    public bool IsKeep { get; set; }
    [ObservableProperty] private bool isResetVisible;
    [ObservableProperty] private string cropSize = "";
    [ObservableProperty] private CornerRadius cornerRadius;
    /// <summary>
    /// Thirteen flags, all false at the start.
    /// </summary>
    [ObservableProperty] private ObservableCollection<bool> thicknesses = new() { false, false, false, false, false, false, false, false, false, false, false, false, false };
}
