/*
 * Turns pointer and selection events on the video watermark view into view-model commands. The
 * three template handlers share one sequence: find the clicked template's index in its collection,
 * mark the view model as templating, run the after-template update, wait half a second, then send
 * the picture's size and its position within MainGrid along with that index. The freeze and tiling
 * handlers act on the selected model, and the freeze handlers apply one toggled flag to its whole
 * tile group. Choosing a video syncs models between the previously selected photo and the clicked
 * one, places marks on the picture, then reselects the first model.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Models;
using Avalonia.Input;
using Avalonia.Media;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using System.Collections.Generic;

namespace WatermarkDesktop.Views;

public partial class VideoWatermarkView : UserControl
{
    /// <summary>
    /// The Border's DataContext is the template itself, a list of models, and IndexOf finds it in
    /// StartTemplates (-1 when absent). isTemplating is raised before the update because, while it
    /// is set, TilingComboBox_SelectionChanged returns without changing tiling.
    /// </summary>
    private async void ElementInStarTemplatesBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var viewModel = (VideoWatermarkViewModel)this.DataContext;
        List<ItemModel> item = (List<ItemModel>)((Border)sender).DataContext;
        int startTemplatesIndex = viewModel.StartTemplates.IndexOf(item);
        viewModel.isTemplating = true;
        viewModel.UpdateAfterTemplateCommand.Execute(e);
        // The half-second wait comes between the update and reading mainImage, so the bounds and
        // origin below are taken after the update has had time to lay the view out.
        await Task.Delay(500);
        var transform = mainImage.TransformToVisual(this.MainGrid);
        // The picture's top-left corner in MainGrid coordinates; with the picture's width and
        // height it gives the rectangle handed to the template command.
        var origin = transform.Value.Transform(new Point(0, 0));
        var vImageInfo = new ImageInfo
        {
            Width = mainImage.Bounds.Width,
            Height = mainImage.Bounds.Height,
            XPos = origin.X,
            YPos = origin.Y,
        };
        Tuple<ImageInfo, int> tuple = new(vImageInfo, startTemplatesIndex);
        viewModel?.SetStartTemplateCommand.Execute(tuple);
    }
    /// <summary>
    /// Same sequence as the start-template handler, but it indexes SavedTemplates and ends with
    /// SetSavedTemplateCommand.
    /// </summary>
    private async void ElementInSavedBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var viewModel = (VideoWatermarkViewModel)this.DataContext;
        List<ItemModel> item = (List<ItemModel>)((Border)sender).DataContext;
        int savedTemplatesIndex = viewModel.SavedTemplates.IndexOf(item);
        viewModel.isTemplating = true;
        viewModel.UpdateAfterTemplateCommand.Execute(e);
        await Task.Delay(500);
        var transform = mainImage.TransformToVisual(this.MainGrid);
        var origin = transform.Value.Transform(new Point(0, 0));
        var vImageInfo = new ImageInfo
        {
            Width = mainImage.Bounds.Width,
            Height = mainImage.Bounds.Height,
            XPos = origin.X,
            YPos = origin.Y,
        };
        Tuple<ImageInfo, int> tuple = new(vImageInfo, savedTemplatesIndex);
        viewModel?.SetSavedTemplateCommand.Execute(tuple);
    }
    /// <summary>
    /// Same sequence again, indexing Templates and ending with SetTemplateCommand.
    /// </summary>
    private async void ElementInTemplatesBorder_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var viewModel = (VideoWatermarkViewModel)this.DataContext;
        List<ItemModel> item = (List<ItemModel>)((Border)sender).DataContext;
        int templatesIndex = viewModel.Templates.IndexOf(item);
        viewModel.isTemplating = true;
        viewModel.UpdateAfterTemplateCommand.Execute(e);
        await Task.Delay(500);
        var transform = mainImage.TransformToVisual(this.MainGrid);
        var origin = transform.Value.Transform(new Point(0, 0));
        var vImageInfo = new ImageInfo
        {
            Width = mainImage.Bounds.Width,
            Height = mainImage.Bounds.Height,
            XPos = origin.X,
            YPos = origin.Y,
        };
        Tuple<ImageInfo, int> tuple = new(vImageInfo, templatesIndex);
        viewModel?.SetTemplateCommand.Execute(tuple);
    }

    /// <summary>
    /// The new value is the inverse of the selected model's FreezeX, copied to every model of the
    /// selected photo with the same TileGroup. For example, if the selected model's FreezeX is
    /// false, all group members become true, whatever their own values were. isFreezing stays true
    /// while the loop runs.
    /// </summary>
    private async void FreezeXComboBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            isFreezing = true;
            var viewModel = DataContext as VideoWatermarkViewModel;
            var groupId = viewModel.SelectedModel.TileGroup;
            var isFrozen = !viewModel.SelectedModel.FreezeX;
            foreach (var item in viewModel.SelectedPhoto.Models.Where(o => o.TileGroup == groupId))
                item.FreezeX = isFrozen;
            isFreezing = false;
        }
        catch { }
    }
    /// <summary>
    /// Mirrors the FreezeX handler for the Y axis.
    /// </summary>
    private async void FreezeYComboBox_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            isFreezing = true;
            var viewModel = DataContext as VideoWatermarkViewModel;
            var groupId = viewModel.SelectedModel.TileGroup;
            var isFrozen = !viewModel.SelectedModel.FreezeY;
            foreach (var item in viewModel.SelectedPhoto.Models.Where(o => o.TileGroup == groupId))
                item.FreezeY = isFrozen;
            isFreezing = false;
        }
        catch { }
    }
    //平铺
    private async void TilingComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            var tilingComboBox = (ComboBox)sender;
            var selected = tilingComboBox.SelectedIndex;
            var viewModel = this.DataContext as VideoWatermarkViewModel;
            if (viewModel == null) return;
            // Picking the index the selected model already has does nothing. Because the new index
            // is stored on the model below, a repeated event with the same value is ignored too.
            if (viewModel?.SelectedModel?.TileIndex == selected) return;
            // -1 is the ComboBox value for no selected item.
            if (selected == -1) return;
            // Index 0 removes tiling instead of creating it.
            if (selected == 0)
            {
                viewModel?.RemoveTilingCommand.Execute(e);
                return;
            }
            var visual = mainImage.TransformToVisual(this.MainGrid);
            var visualValue = visual.Value;
            var origin = visualValue.Transform(new Point(0, 0));
            ImageInfo imageInfo = new()
            {
                Width = mainImage.Bounds.Width,
                Height = mainImage.Bounds.Height,
                XPos = origin.X,
                YPos = origin.Y,
            };
            Tuple<ImageInfo, int> tuple = new(imageInfo, selected);
            // While a template is being applied, the change is dropped and both TileIndex values
            // stay as they were.
            if (viewModel.isTemplating) return;
            // Both indexes are set before awaiting creation, so a repeated selection event during
            // creation hits the early return above.
            viewModel.TileIndex = selected;
            viewModel.SelectedModel.TileIndex = selected;
            await viewModel.CreateTilingCommand.ExecuteAsync(tuple);
        }
        catch { }
    }

    //删除
    private async void DeleteSelectedWatermark(object sender, PointerPressedEventArgs e)
    {
        // Deletion is skipped while a drag is in progress.
        if (!isDragging)
            (DataContext as VideoWatermarkViewModel)?.RemoveSelectedModelsCommand.Execute(e);
    }

    //选中
    private async void SetModelSelectedState(object? sender, PointerPressedEventArgs e)
    {
        var viewModel = DataContext as VideoWatermarkViewModel;
        // Nothing happens when the first watermark has no models.
        if (viewModel?.AllWatermarks.First().Models.Count <= 0) return;
        var itemModel = ((Border)sender).DataContext as TPhoto;
        if (itemModel == null) return;
        try
        {
            // The path of the photo selected before the click comes first, the clicked photo's
            // path second.
            Tuple<string, string> pathPair = new(viewModel.SelectedPhoto.FilePath, itemModel.FilePath);
            // The temp name keeps the whole file name and appends .jpg. For example, clip.mp4
            // becomes clip.mp4.jpg.
            viewModel.MainPath = AppPaths.TempFile($"{Path.GetFileName(itemModel.FilePath)}.jpg");
            // The picture is measured before the sync, whose selection can lay a tiled mark out again on it.
            mainImage.UpdateLayout();
            await viewModel.SyncItemModelsCommand.ExecuteAsync(pathPair);
            // The marks of the video shown are placed from their borders on its picture, before anything saves their positions back.
            await viewModel.ChangeSizeCommand.ExecuteAsync(MeasurePicture());
            // This is the first model of SelectedPhoto as it stands after the sync and resize. It
            // is null when that photo has no models, and is passed that way to both commands.
            var selectedModel = viewModel.SelectedPhoto.Models.FirstOrDefault();
            await viewModel.SetSelectedModelCommand.ExecuteAsync(selectedModel);
            viewModel.SetFontFamilyCommand.Execute(selectedModel);
        }
        catch (Exception) { }
    }
}
