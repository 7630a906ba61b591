/*
 * Runs the view model's file-filter command with the search box's current text on every edit.
 */
using Avalonia.Controls;

namespace WatermarkDesktop.Views;

public partial class ImageWatermarkView : UserControl
{
    private void TextBox_TextChanged_1(object? sender, Avalonia.Controls.TextChangedEventArgs e)
    {
        try
        {
            // A wrong sender or DataContext throws a null error, which the empty catch swallows.
            TextBox textBox = sender as TextBox;
            (DataContext as ViewModels.ImageWatermarkViewModel)!.FilterFilesCommand.ExecuteAsync(textBox!.Text);
        }
        catch
        {
        }
    }
}
