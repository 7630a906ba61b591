/*
 * Forwards taps from two elements of this Avalonia control to the VideoCompressViewModel set as
 * DataContext, running its go-home or folder-picking command with the tap arguments.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Input;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WatermarkDesktop.ViewModels;
using System.IO;
using IOPath = System.IO.Path;
using Path = System.IO.Path;

namespace WatermarkDesktop.Views;

public partial class VideoCompressView : UserControl
{
    public VideoCompressView()
    {
        InitializeComponent();
    }

    private void Border_Tapped(object? sender, TappedEventArgs e)
    {
        // Any other DataContext type makes the cast null, so nothing runs; command exceptions are
        // discarded.
        try
        {
            (this.DataContext as VideoCompressViewModel)?.GoHomeCommand.Execute(e);
        }
        catch { }
    }

    private void Border_Tapped_1(object? sender, TappedEventArgs e)
    {
        // Same guard as the go-home handler.
        try
        {
            (this.DataContext as VideoCompressViewModel)?.PickFolderCommand.Execute(e);
        }
        catch { }
    }
}
