/*
 * Code-behind for an Avalonia control that forwards taps on two borders to the view model's GoHome
 * and PickFolder commands, passing the tap event as the argument.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

namespace WatermarkDesktop.Views;

public partial class VideoConvertView : UserControl
{
    public VideoConvertView()
    {
        InitializeComponent();
    }
    private void Border_Tapped(object? sender, TappedEventArgs e)
    {
        // If DataContext is not a VideoConvertViewModel, the as-cast yields null and the empty
        // catch discards the exception, so the tap does nothing.
        try
        {
            (this.DataContext as ViewModels.VideoConvertViewModel).GoHomeCommand.Execute(e);
        }
        catch
        {
        }
    }

    private void Border_Tapped_1(object? sender, TappedEventArgs e)
    {
        // Same pattern as above, but runs PickFolderCommand.
        try
        {
            (this.DataContext as ViewModels.VideoConvertViewModel).PickFolderCommand.Execute(e);
        }
        catch
        {
        }
    }
}
