/*
 * Turns files dropped onto this view into local paths and passes them, as one list, to the view
 * model's navigation command.
 */
using Avalonia.Controls;
using System.Linq;
using Avalonia.Input;
using System;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class VideoSelectionView : UserControl
{
    public VideoSelectionView()
    {
        InitializeComponent();
    }
    
    private void OnDrop(object sender, DragEventArgs e)
    {
        var items = e.DataTransfer.TryGetFiles();
        // A drop that carries no files does nothing.
        if (items is not null)
        {
            // Each file URI becomes a plain local path, so an escaped space such as %20 comes out
            // as a real space.
            var filePaths = items.Select(o => Uri.UnescapeDataString(new Uri(o.Path.ToString()).LocalPath)).ToList();
            (DataContext as VideoSelectionViewModel)?.NavigateToSelectedVideosCommand.Execute(filePaths);
        }
    }
}
