/*
 * Event handlers for the watermark editing view. They register value converters as resources,
 * apply a template chosen from one of three lists, start or clear tiling, toggle axis freezing for
 * a tile group, and switch the photo being edited. Several handlers measure mainImage's size and
 * top-left corner relative to MainGrid and pass the result to view model commands as an ImageInfo,
 * so marks are placed against where the photo is actually drawn. The isDragging and isFreezing
 * flags are shared with other handlers of this partial class.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Converters;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using static System.Net.Mime.MediaTypeNames;

namespace WatermarkDesktop.Views;

public partial class ImageWatermarkView : UserControl
{
    /// <summary>
    /// Stores one instance of each converter under a string key, so bindings that look these keys
    /// up in the control's resources resolve to these instances.
    /// </summary>
    private void InitializeConverterResources()
    {
        Resources["BackgroundColorConverter"] = new BackgroundColorConverter();
        Resources["GradientConverter"] = new GradientConverter();
        Resources["RectangleColorConverter"] = new RectangleColorConverter();
        Resources["UnderlineConverter"] = new UnderlineConverter();
        Resources["ImageSourceConverter"] = new ImageSourceConverter();
        Resources["FontFamilyConverter"] = new FontFamilyConverter();
        Resources["ShadowEffectConverter"] = new ShadowEffectConverter();
        Resources["ZIndexConverter"] = new ZIndexConverter();
    }

    private async void TemplateBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        var border = (Border)sender;
        var dataContext = (ImageWatermarkViewModel)DataContext;
        var template = (List<ItemModel>)border.DataContext;
        // IndexOf compares by reference and gives -1 if the list object is not in Templates; that
        // index is passed on to SetTemplateCommand unchanged.
        int index = dataContext.Templates.IndexOf(template);
        // isTemplating stays true after this handler, and SelectorName_SelectionChanged returns
        // early while it is set.
        dataContext.isTemplating = true;
        dataContext.UpdateAfterTemplateCommand.Execute(e);
        // The image is measured only after this half-second pause, once UpdateAfterTemplateCommand
        // has run.
        await Task.Delay(500);

        var transform = mainImage.TransformToVisual(MainGrid).Value;
        var point = transform.Transform(new Point(0, 0));
        // For example, an image drawn 800 by 600 with its corner at (40, 20) in MainGrid gives
        // Width 800, Height 600, XPos 40, YPos 20, paired with the template's index.
        Tuple<ImageInfo, int> t = new Tuple<ImageInfo, int>(new ImageInfo() { Width = mainImage.Bounds.Width, Height = mainImage.Bounds.Height, XPos = point.X, YPos = point.Y }, index);
        dataContext?.SetTemplateCommand.Execute(t);
    }

    /// <summary>
    /// Same sequence as TemplateBorder_PointerPressed, but it looks the template up in
    /// StartTemplates and applies it with SetStartTemplateCommand.
    /// </summary>
    private async void StartTemplateBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        var border = (Border)sender;
        var dataContext = (ImageWatermarkViewModel)DataContext;
        var template = (List<ItemModel>)border.DataContext;
        int index = dataContext.StartTemplates.IndexOf(template);
        dataContext.isTemplating = true;
        dataContext.UpdateAfterTemplateCommand.Execute(e);
        await Task.Delay(500);

        var transform = mainImage.TransformToVisual(MainGrid).Value;
        var point = transform.Transform(new Point(0, 0));
        Tuple<ImageInfo, int> t = new Tuple<ImageInfo, int>(new ImageInfo() { Width = mainImage.Bounds.Width, Height = mainImage.Bounds.Height, XPos = point.X, YPos = point.Y }, index);
        dataContext?.SetStartTemplateCommand.Execute(t);
    }

    /// <summary>
    /// Same sequence again, over SavedTemplates and SetSavedTemplateCommand.
    /// </summary>
    private async void SavedTemplateBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        var border = (Border)sender;
        var dataContext = (ImageWatermarkViewModel)DataContext;
        var template = (List<ItemModel>)border.DataContext;
        int index = dataContext.SavedTemplates.IndexOf(template);
        dataContext.isTemplating = true;
        dataContext.UpdateAfterTemplateCommand.Execute(e);
        await Task.Delay(500);

        var transform = mainImage.TransformToVisual(MainGrid).Value;
        var point = transform.Transform(new Point(0, 0));
        Tuple<ImageInfo, int> t = new Tuple<ImageInfo, int>(new ImageInfo() { Width = mainImage.Bounds.Width, Height = mainImage.Bounds.Height, XPos = point.X, YPos = point.Y }, index);
        dataContext?.SetSavedTemplateCommand.Execute(t);
    }

    private async void LayoutGrid_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // A press that ends a drag keeps the current selection; any other press on the layout grid
        // clears it.
        if (!isDragging)
            (DataContext as ImageWatermarkViewModel)?.RemoveSelectedModelsCommand.Execute(e);
    }

    private async void SelectorName_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Index 0 clears tiling; any higher index starts tiling with that index.
        int index = (sender as ComboBox).SelectedIndex;
        if (DataContext is not ImageWatermarkViewModel) return;
        // Choosing the index the selected model already has does nothing, so setting the ComboBox
        // from code does not rebuild the tiling.
        if ((DataContext as ImageWatermarkViewModel)?.SelectedModel?.TileIndex == index) return;
        // -1 means no item is selected.
        if (index == -1) return;
        if (index == 0)
        {
            (DataContext as ImageWatermarkViewModel)?.RemoveTilingCommand.Execute(e);
            return;
        }

            var ret = mainImage.TransformToVisual(MainGrid);
            var transform = ret.Value;
            var point = transform.Transform(new Point(0, 0));
            Tuple<ImageInfo, int> t = new Tuple<ImageInfo, int> (new ImageInfo() { Width = mainImage.Bounds.Width, Height = mainImage.Bounds.Height, XPos = point.X, YPos = point.Y }, index);

            // The measurement is made before this check, but nothing is changed while a template
            // is being applied.
            if ((DataContext as ImageWatermarkViewModel).isTemplating) return;
            (DataContext as ImageWatermarkViewModel).TileIndex = index;
            (DataContext as ImageWatermarkViewModel).SelectedModel.TileIndex = index;
            // The index is written to both the view model and the selected model before tiling is
            // built from the measured image.
            await (DataContext as ImageWatermarkViewModel).CreateTilingCommand.ExecuteAsync(t);

    }

    //X轴按下
    private async void FreezeXBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        try
        {
            // isFreezing is true only while the group's values are being rewritten.
            isFreezing = true;
            var dataContext = DataContext as ImageWatermarkViewModel;
            int tileGroup = dataContext.SelectedModel.TileGroup;
            // The new value is the inverse of the selected model's value; if it is currently
            // false, every model in its tile group becomes true, so the group moves as one.
            var releasingFreezeX = !dataContext.SelectedModel.FreezeX;
            //一次性设置TileGroup相同的Model的FreezeX属性
            foreach (var item in dataContext.SelectedPhoto.Models.Where(o => o.TileGroup == tileGroup))
            {
                item.FreezeX = releasingFreezeX;
            }
            isFreezing = false;
        }
        catch { }
    }
    //Y轴按下
    private async void FreezeYBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        try
        {
            isFreezing = true;
            var dataContext = DataContext as ImageWatermarkViewModel;
            int tileGroup = dataContext.SelectedModel.TileGroup;
            // Mirrors the X handler: the selected model's FreezeY is inverted and copied to every
            // model sharing its TileGroup.
            var releasingFreezeY = !dataContext.SelectedModel.FreezeY;
            //一次性设置TileGroup相同的Model的FreezeY属性
            foreach (var item in dataContext.SelectedPhoto.Models.Where(o => o.TileGroup == tileGroup))
            {
                item.FreezeY = releasingFreezeY;
            }
            isFreezing = false;
        }
        catch { }
    }

    /// <summary>
    /// Lays out the photo shown and measures where it is drawn, as the view model places marks on it.
    /// </summary>
    private ImageInfo MeasureMainImage()
    {
        // Forcing a layout pass makes Bounds and the transform reflect the current photo, not the
        // previous one.
        mainImage.UpdateLayout();
        var point = mainImage.TransformToVisual(MainGrid).Value.Transform(new Point(0, 0));
        return new ImageInfo() { Width = mainImage.Bounds.Width, Height = mainImage.Bounds.Height, XPos = point.X, YPos = point.Y };
    }

    private async void ListBorder_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Proceeds only when the pressed border holds a TPhoto and the first entry in
        // AllWatermarks does not have a model count of zero or less.
        if (!((DataContext as ImageWatermarkViewModel)?.AllWatermarks.First().Models.Count <= 0) && (sender as Border).DataContext is TPhoto photo)
        {
            (DataContext as ImageWatermarkViewModel).ChangingImage = true;
            try
            {
                // The old path is read from SelectedPhoto before MainPath changes, giving the sync
                // command a (from, to) pair.
                Tuple<string, string> tuple = new Tuple<string, string>((DataContext as ImageWatermarkViewModel).SelectedPhoto.FilePath, photo.FilePath);
                (DataContext as ImageWatermarkViewModel).MainPath = photo.FilePath;
                

                await (DataContext as ImageWatermarkViewModel).SyncItemModelsCommand.ExecuteAsync(tuple);
                // The photo now shown may have another size: its marks are placed from their borders
                // on it, before anything saves their positions back.
                await (DataContext as ImageWatermarkViewModel).ChangeSizeCommand.ExecuteAsync(MeasureMainImage());

                // Selects the first mark on the new photo; FirstOrDefault gives null when it has
                // none.
                var model = (DataContext as ImageWatermarkViewModel).SelectedPhoto.Models.FirstOrDefault();
                await (DataContext as ImageWatermarkViewModel).SetSelectedModelCommand.ExecuteAsync(model);
                (DataContext as ImageWatermarkViewModel).SetFontFamilyCommand.Execute(model);
            }
            catch(Exception ex)
            { }
            finally { (DataContext as ImageWatermarkViewModel).ChangingImage = false; }
        }
    }
}
