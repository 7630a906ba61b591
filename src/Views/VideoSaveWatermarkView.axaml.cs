/*
 * Code-behind that sends taps on three Border elements to the view model's save, folder-pick and
 * go-home commands, using the tapped Border's DataContext and skipping the tap while IsWorking is
 * set.
 */
using Avalonia.Controls;
using Avalonia.Input;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class VideoSaveWatermarkView : UserControl
{
    public VideoSaveWatermarkView()
    {
        InitializeComponent();
    }

    private async void Border_Tapped(object sender, TappedEventArgs e)
    {
        try
        {
            var vm = (sender as Border)?.DataContext as VideoSaveWatermarkViewModel;
            // A tap during a running job is ignored, not queued.
            if (vm.IsWorking)
            {
                return;
            }

            // SelectedType is taken from the combo box just before SaveCommand runs, so the save
            // uses the current choice; an empty selection sets it to null.
            vm.SelectedType = combo.SelectedValue?.ToString();
            vm.SaveCommand.Execute(e);
        }
        catch
        {
        }
    }

    private void Border_Tapped_1(object sender, TappedEventArgs e)
    {
        var vm = (sender as Border)?.DataContext as VideoSaveWatermarkViewModel;
        if (vm.IsWorking)
        {
            return;
        }

        vm.PickFolderCommand.Execute(e);
    }

    private void Border_Tapped_2(object sender, TappedEventArgs e)
    {
        var vm = (sender as Border)?.DataContext as VideoSaveWatermarkViewModel;
        if (vm.IsWorking)
        {
            return;
        }

        vm.GoHomeCommand.Execute(e);
    }
}
