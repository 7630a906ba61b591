/*
 * Code-behind for a view that turns taps on two borders into commands on its CompressViewModel:
 * one goes home, the other picks a folder.
 */
using Avalonia.Controls;
using Avalonia.Input;

namespace WatermarkDesktop.Views;

public partial class CompressView : UserControl
{
    public CompressView()
    {
        InitializeComponent();
    }

    private void Border_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            // A tap does nothing unless the DataContext is a CompressViewModel; any exception the
            // command throws is caught and discarded.
            if (DataContext is ViewModels.CompressViewModel vm)
            {
                vm.GoHomeCommand.Execute(e);
            }
        }
        catch { }
    }

    private void Border_Tapped_1(object? sender, TappedEventArgs e)
    {
        try
        {
            if (DataContext is ViewModels.CompressViewModel vm)
            {
                vm.PickFolderCommand.Execute(e);
            }
        }
        catch { }
    }
}
