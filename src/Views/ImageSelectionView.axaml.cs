/*
 * Converts files dropped on the view into decoded local paths and passes them to the view model's
 * navigation command.
 */
using System;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class ImageSelectionView : UserControl
{
    public ImageSelectionView()
    {
        InitializeComponent();
    }
    private void OnDrop(object sender, DragEventArgs e)
    {
        var files = e.DataTransfer.TryGetFiles();

        // A drop with no files is ignored.
        if (files != null)
        {
            // LocalPath gives an OS path from each file URI, and unescaping turns %20 into a
            // space.
            var paths = files.Select(o => Uri.UnescapeDataString(new Uri(o.Path.ToString()).LocalPath))
                             .ToList();

            // Используем команду для навигации с переданными файлами
            (DataContext as ImageSelectionViewModel)?.NavigateToSelectedImagesCommand.Execute(paths);
        }
    }
}
