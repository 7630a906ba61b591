/*
 * Code-behind for a view of selected photos. Hovering an item toggles the IsVisible flag on its
 * TPhoto model. Dropped files are turned into local paths and passed to the view model's drop
 * command. Releasing the pointer over the scroll area works out which items are on screen and asks
 * the view model to load their previews.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using System;
using System.IO;
using System.Linq;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class SelectedImagesView : UserControl
{
    public SelectedImagesView()
    {
        InitializeComponent();

        // Tunnel routing lets the scroll viewer see the release before child controls can mark it
        // handled.
        scroll.AddHandler(PointerReleasedEvent, ScrollViewer_PointerReleased, RoutingStrategies.Tunnel);
    }

    private void Image_PointerEntered(object? sender, PointerEventArgs e)
    {
        if ((sender as Grid)?.DataContext is TPhoto model)
        {
            model.IsVisible = true;
        }
    }

    private void Image_PointerExited(object? sender, PointerEventArgs e)
    {
        if ((sender as Grid)?.DataContext is TPhoto model)
        {
            model.IsVisible = false;
        }
    }

    private void OnDrop(object? sender, DragEventArgs e)
    {
        var paths = e.DataTransfer.TryGetFiles();

        bool is_actually_files = true;

        // Check whether dropped data are actually files, otherwise exit method
        if (paths is null)
            is_actually_files = false;

        // Each path is unescaped, so %20 becomes a space; if nothing was dropped, files stays
        // null.
        var files = paths?.Select(o => Uri.UnescapeDataString(new Uri(o.Path.ToString()).LocalPath)).ToList();

        if (is_actually_files)
        {
            var vm = (DataContext as SelectedImagesViewModel);

            // Add new files to list
            vm?.PickMorePhotosViaDropCommand.Execute(files);
        }
    }

    private void ScrollViewer_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        try
        {
            var vm = (SelectedImagesViewModel)this.DataContext;

            double itemHeight = 225; // item height with margins
            double scrollY = Math.Max(0, scroll.Offset.Y + 80);
            double viewportHeight = scroll.Viewport.Height;
            int itemsPerRow = 5;

            // Example: an offset of 370 gives scrollY 450 and row0 2; with a 500 viewport, row1 is
            // 4, so start is 10 and end is at most 24.
            int row0 = (int)Math.Floor(scrollY / itemHeight);
            int row1 = (int)Math.Floor((scrollY + viewportHeight) / itemHeight);

            int start = Math.Max(0, row0 * itemsPerRow);
            int end = Math.Min(vm.VisibleFilePaths.Count - 1, (row1 + 1) * itemsPerRow - 1);

            // Change images on screen
            vm.LoadPreview(start, end);
        }
        catch { }
    }
}
