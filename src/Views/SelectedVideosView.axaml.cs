/*
 * Code-behind for a five-column grid of video thumbnails. Hovering an item toggles its
 * TPhoto.IsVisible flag, dropped files are turned into local paths and passed to the view model's
 * drop command, and releasing the pointer over the scroll area asks the view model to load
 * previews for the rows currently in view.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class SelectedVideosView : UserControl
{

    public SelectedVideosView()
    {
        InitializeComponent();


        // Registered for the bubble phase so releases on items inside the scroll area also reach
        // ScrollViewer_PointerReleased.
        scroll.AddHandler(PointerReleasedEvent, ScrollViewer_PointerReleased, RoutingStrategies.Bubble);

    }

    private void Image_PointerEntered(object? sender, PointerEventArgs e)
    {

        var grid = sender as Grid;
        TPhoto? selectedTphoto = grid.DataContext as TPhoto;

        if(selectedTphoto != null)
        {
            // Image_PointerExited sets this back to false.
            selectedTphoto.IsVisible = true;
        }

    }

    private void Image_PointerExited(object? sender, PointerEventArgs e)
    {

        var grid = sender as Grid;
        TPhoto? selectedTphoto = grid.DataContext as TPhoto;

        if(selectedTphoto != null)
        {
            selectedTphoto.IsVisible = false;
        }

    }


    private async void OnDrop(object? sender, DragEventArgs e)
    {
        try
        {

            var files = e.DataTransfer.TryGetFiles();

            if (files is null) return;

            List<string> addedItems = files.Select(o => {
                Uri uri = new Uri(o.Path.ToString());
                return Uri.UnescapeDataString(uri.LocalPath);
            }).ToList();
            
            if(addedItems is not null)
            {
                if(this.DataContext is SelectedVideosViewModel viewModel)
                {
                    // Nothing happens unless the DataContext is a SelectedVideosViewModel.
                    viewModel.PickMoreVideosViaDropCommand.Execute(addedItems);
                }
            }

        }
        catch(Exception ex)
        {

        }
    }

    private void ScrollViewer_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {

        try
        {

            var vm = (SelectedVideosViewModel)DataContext;

            double itemHeight = 200 + 10 + 10 + 5; // 225
            double scrollOffset = Math.Max(0, scroll.Offset.Y + 80);
            double viewportHeight = scroll.Viewport.Height;
            int columns = 5;

            // With offset 0 and viewport 600, scrollOffset is 80, so firstRow is floor(80/225)=0
            // and lastRow is floor(680/225)=3.
            int firstRow = (int)Math.Floor(scrollOffset / itemHeight);
            int lastRow = (int)Math.Floor((scrollOffset + viewportHeight) / itemHeight);

            int startIndex = Math.Max(0, firstRow * columns);
            // This covers through the end of lastRow, so rows 0–3 in the example give indices
            // 0–19, capped at the last path.
            int endIndex = Math.Min(vm.VisibleFilePaths.Count - 1, (lastRow + 1) * columns - 1);

            vm.LoadPreview(startIndex, endIndex);

        }
        catch {
            
        }


    }



}
