/*
 * Code-behind that routes taps on three Border controls to the save view model's save, pick-folder
 * and go-home commands. Each handler takes the view model from the tapped Border's DataContext and
 * ignores the tap while IsWorking is true.
 */
using Avalonia.Controls;
using Avalonia.Input;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class ImageSaveWatermarkView : UserControl
{
    public ImageSaveWatermarkView()
    {
        InitializeComponent();
    }
    async private void Border_Tapped(object sender, Avalonia.Input.TappedEventArgs e)
    {      
        if ((sender as Border)?.DataContext is ImageSaveWatermarkViewModel vm)
        {
            // in case we are working
            if (vm.IsWorking)
                return;

            try
            {
                // The combo box choice is copied into SelectedType first, so the save command sees
                // the type currently shown.
                vm.SelectedType = combo.SelectedValue?.ToString();
                vm.SaveCommand.Execute(e);
            }
            catch 
            {
            }
        }
    }

    private void Border_Tapped_1(object sender, Avalonia.Input.TappedEventArgs e)
    {
        if ((sender as Border)?.DataContext is ImageSaveWatermarkViewModel vm)
        {
            // in case we are working
            if (vm.IsWorking)
                return;

            // The tap event args are passed as the command parameter.
            vm.PickFolderCommand.Execute(e);
        }
    }

    private void Border_Tapped_2(object sender, Avalonia.Input.TappedEventArgs e)
    {

        if ((sender as Border)?.DataContext is ImageSaveWatermarkViewModel vm)
        {
            // in case we are working
            if (vm.IsWorking)
                return;

            vm.GoHomeCommand.Execute(e);
        }
    }
}
