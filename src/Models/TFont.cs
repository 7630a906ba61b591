/*
 * Observable font entry whose FontFamily is left out of JSON, plus a compact form that keeps only
 * the name and empty-path strings.
 */
using System.Text.Json.Serialization;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace WatermarkDesktop.Models;

public partial class TFont : ObservableObject
{
    [ObservableProperty] private string name;
    
    [JsonIgnore]
    [ObservableProperty] private FontFamily path = null;
    [ObservableProperty] private string emptyPath;
}

public class TFontCompact
{
    public string Name { get; set; }
    public string EmptyPath { get; set; }
}
