/*
 * Code-behind that forwards taps on two borders to the bound view model's go-home and
 * folder-picking commands, passing the tap event as the command argument.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using WatermarkDesktop.ViewModels;
using System.Windows.Input;
using Avalonia.Platform.Storage;
using Avalonia;

namespace WatermarkDesktop.Views;

public partial class SaveCropView : UserControl
{
    public SaveCropView()
    {
        InitializeComponent();
    }


    private void Border_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // If DataContext is not a SaveCropViewModel, this access throws and the empty catch
            // makes the tap do nothing.
            if ((this.DataContext as SaveCropViewModel).GoHomeCommand is ICommand c)
                c.Execute(e);
        }
        catch
        {

        }
    }

    private void Border_Tapped_1(object? sender, TappedEventArgs e)
    {
        try
        {          
            // Same routing as the go-home handler, but it runs the folder-picking command.
            if ((this.DataContext as SaveCropViewModel).PickFolderCommand is ICommand c)
                c.Execute(e);
        }
        catch { }
    }
}
