/*
 * Code-behind for the resize screen that turns taps, hovers, text edits and combo box changes into
 * commands and property updates on the ResizeViewModel held in DataContext. Tapping a photo border
 * sets it as the main path, and hovering shows or hides its delete button. One text handler keeps
 * numeric fields to digits and a single decimal point, and another sends its text to a file filter
 * command. Changing the combo box reloads the main image to copy its size into the view model.
 * Several handlers use an empty catch, so failures there are silently ignored.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class ResizeView : UserControl
{
    public ResizeView()
    {
        InitializeComponent();
    }

    private void Border_Tapped(object? sender, TappedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as ResizeViewModel;
            if (viewModel == null)
            {
                return;
            }

            // The tap event args are passed as the command parameter.
            viewModel.GoToHomeCommand.Execute(e);
        }
        catch { }
    }

    private void TextBoxChanged(object sender, TextChangedEventArgs e)
    {
        try
        {
            if (sender is TextBox textBox)
            {
                // Commas become dots first, so "1,5" is treated like "1.5".
                var input = textBox.Text.Replace(',', '.');
                // Keeps digits and only the first dot. For "1.2.3a", IndexOf('.') is 1, so the dot
                // at 3 and the "a" are dropped, giving "1.23".
                var filteredText = new string(input.Where((c, i) => char.IsDigit(c) || (c == '.' && i == input.IndexOf('.'))).ToArray());

                // A field cleared or holding only rejected characters becomes "0" rather than
                // empty.
                if (string.IsNullOrEmpty(filteredText))
                    filteredText = "0";

                // Writing Text raises TextChanged again. The second pass finds the text already
                // filtered and stops here, so there is no loop.
                if (textBox.Text != filteredText)
                {
                    var caretIndex = textBox.CaretIndex;
                    textBox.Text = filteredText;
                    // Filtering can shorten the text, so the old caret is clamped to the new
                    // length.
                    textBox.CaretIndex = Math.Min(caretIndex, textBox.Text.Length);
                }
            }
        }
        catch { }
    }

    private void StackPanel_Tapped_1(object? sender, TappedEventArgs e)
    {
        try
        {
            var viewModel = DataContext as ResizeViewModel;
            if (viewModel == null)
            {
                return;
            }

            viewModel.PickMorePhotosCommand.Execute(e);
        }
        catch { }
    }

    private void Grid_PointerEntered(object? sender, PointerEventArgs e)
    {
        if (sender is Border grid)
        {
            var viewModel = DataContext as ResizeViewModel;
            // The border's own DataContext is the photo item being hovered, which tells the
            // command whose delete button to show.
            var imageViewModel = grid.DataContext as TPhoto;

            viewModel.ShowDeleteButtonCommand.Execute(imageViewModel);
        }
    }

    private void Grid_PointerExited(object? sender, PointerEventArgs e)
    {
        if (sender is Border grid)
        {
            var viewModel = DataContext as ResizeViewModel;
            var imageViewModel = grid.DataContext as TPhoto;

            viewModel.HideDeleteButtonCommand.Execute(imageViewModel);
        }
    }

    private void Border_Tapped_2(object? sender, TappedEventArgs e)
    {
        var viewModel = DataContext as ResizeViewModel;
        var photo = (sender as Border).DataContext as TPhoto;

        if (photo != null)
        {
            // Only a tap on a border bound to a TPhoto changes MainPath.
            viewModel.MainPath = photo.FilePath;
        }
    }

    private async void Border_Tapped_10(object? sender, TappedEventArgs e)
    {
        var viewModel = (DataContext as ResizeViewModel);

        await viewModel.NavigateSelectionCommand.ExecuteAsync(e);
    }

    private void TextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        
    }

    private void TextBox_TextChanged_1(object? sender, TextChangedEventArgs e)
    {
        try
        {
            var textBox = sender as TextBox;
            var viewModel = DataContext as ResizeViewModel;

            // Sends the current text, which may be empty, as the filter argument.
            viewModel.FilterFilesCommand.ExecuteAsync(textBox.Text);
        }
        catch { }
    }

    private async void ComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            var box = sender as ComboBox;

            // A negative index means nothing is selected, so the image is not reloaded.
            if (box.SelectedIndex < 0)
            {
                return;
            }

            // IsRes and IsNoRes are read only after this 100 ms wait, not at the moment the
            // selection changes.
            await Task.Delay(100);

            var viewModel = DataContext as ResizeViewModel;

            if (viewModel.IsRes)
            {
                var bitmap = new Bitmap(viewModel.MainPath);
                // Height keeps the size as text, while HeightValue holds it rounded to a whole
                // number.
                viewModel.Height = bitmap.Size.Height.ToString();
                viewModel.HeightValue = Math.Round(bitmap.Size.Height);
                viewModel.Width = bitmap.Size.Width.ToString();
                viewModel.WidthValue = Math.Round(bitmap.Size.Width);
            }

            if (viewModel.IsNoRes)
            {
                var bitmap = new Bitmap(viewModel.MainPath);
                viewModel.Height = bitmap.Size.Height.ToString();
                viewModel.HeightValue = Math.Round(bitmap.Size.Height, 0);
                viewModel.Width = bitmap.Size.Width.ToString();
                viewModel.WidthValue = Math.Round(bitmap.Size.Width);
            }
        }
        catch { }
    }
}
