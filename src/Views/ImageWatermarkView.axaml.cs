/*
 * Code-behind for the watermark editor: the constructor builds the item templates for the lists
 * and combo boxes in code, and the handlers mostly forward taps, key presses and selections to
 * commands on the ImageWatermarkViewModel in DataContext. It also moves watermark items by hand. A
 * pointer drag moves the selected item, or its whole tile group, and keeps it inside the displayed
 * photo. A vertical drag on a handle resizes an item, and arrow keys nudge the selected item
 * twenty times a second while held. The isDragging and isResizing flags keep a drag and a resize
 * from acting at once. After drags, nudges and size changes, SaveSize sends the photo's on-screen
 * rectangle to the view model through SaveSizeCommand; size changes go through a 60 ms debounce
 * first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using ImageMagick;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Libraries;
using WatermarkDesktop.Libraries.Toaster;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using Path = System.IO.Path;
using PDFtoImage;
using System.Security.Cryptography;
using Avalonia.Rendering;

using Avalonia.Animation;
using System.Threading;

namespace WatermarkDesktop.Views;

public partial class ImageWatermarkView : UserControl
{
    /// <summary>
    /// Set when a watermark is pressed and cleared 25 ms after its release; only while it is set do
    /// pointer moves shift items.
    /// </summary>
    bool isDragging = false;
    bool isFreezing = false;
    /// <summary>
    /// Last pointer position in mainImage coordinates, so each move event applies only the movement
    /// since the previous one.
    /// </summary>
    Point previousPosition;
    /// <summary>
    /// The pending debounced save, if any; each new ScheduleSaveSize call cancels it and replaces
    /// it.
    /// </summary>
    CancellationTokenSource? _saveSizeCts;
    public ImageWatermarkView()
    {
        InitializeComponent();
        InitializeConverterResources();
        // Each new view model is handed this view's MeasureMainImage, so the view model can
        // measure the displayed image through it.
        DataContextChanged += (_, _) => { if (DataContext is ImageWatermarkViewModel vm) vm.MeasureMainImage = MeasureMainImage; };
        WatermarkItems.ItemsPanel = CanvasItemsPanelTemplate;
        WatermarkItems.ItemTemplate = new FuncDataTemplate<object>(BuildWatermarkItem);
        // The card builders get this view as an argument; each template call builds a fresh
        // control tree for one item.
        PhotosList.ItemTemplate = new FuncDataTemplate<object>((_, _) => CardBuilders.BuildPhotoCard(this));
        TemplatesList.ItemsPanel = new FuncTemplate<Panel?>(() => CardBuilders.BuildTemplatesPanel(this));
        TemplatesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => CardBuilders.BuildTemplateCard(this));
        StartTemplatesList.ItemsPanel = new FuncTemplate<Panel?>(CreateThreeColumnItemsPanel);
        StartTemplatesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateImagePreviewItem());
        SavedTemplatesList.ItemsPanel = new FuncTemplate<Panel?>(CreatePresetColumnsPanel);
        SavedTemplatesList.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateWatermarkPreviewTile());
        FontsCombo.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateFontItemTextBlock());
        GradientsCombo.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateColorSampleTextBlock());
        TileCombo.ItemTemplate = new FuncDataTemplate<object>((_, _) => CreateItemTextBlock());
    }

    /// <summary>
    /// Debounces SaveSize so that bursts of size changes cause one save. For example, three
    /// SizeChanged events 20 ms apart each cancel the previous wait, and only the last one saves,
    /// 60 ms after it arrived.
    /// </summary>
    private async void ScheduleSaveSize()
    {
        _saveSizeCts?.Cancel();

        var cts = new CancellationTokenSource();
        _saveSizeCts = cts;

        try
        {
            // A cancel during this wait makes Task.Delay throw TaskCanceledException, so the
            // superseded call ends without saving.
            await Task.Delay(60, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return; // debounced away
        }

        // A cancel that arrives after the delay has finished but before this code resumes still
        // stops the save.
        if (!cts.IsCancellationRequested)
        {
            SaveSize();
        }

        // The field is cleared only if no newer call has replaced it in the meantime; otherwise
        // the newer pending save would lose its handle.
        if (ReferenceEquals(_saveSizeCts, cts))
            _saveSizeCts = null;

        cts.Dispose();
    }

    private void MovableRectangle_PointerPressed(object sender, PointerPressedEventArgs e)
    {
        // Pressing a watermark selects it through the view model first, so the move handler works
        // on SelectedModel.
        var model = (sender as Border)!.DataContext as ItemModel;
        (this.DataContext as ImageWatermarkViewModel).SetSelectedModelCommand.Execute(model);
        isDragging = true;
        previousPosition = e.GetCurrentPoint(mainImage).Position;

    }
    /// <summary>
    /// Moves the selected item, or every item in its tile group, by the pointer's movement since
    /// the last event. The move is skipped on any axis where the item is center-aligned or frozen
    /// on that axis.
    /// </summary>
    private void MovableRectangle_PointerMoved(object sender, PointerEventArgs e)
    {
        try
        {
            // A resize drag on the handle also produces moves here; returning keeps the item from
            // moving while it is resized.
            if (isResizing == true)
            {
                return;
            }
            if (isFreezing == true)
            {
                return;
            }
            if (isDragging)
            {
                var point = e.GetCurrentPoint(mainImage);
                var position = point.Position;

                Point delta = point.Position - previousPosition;
                if (delta.X == 0 && delta.Y == 0)
                {
                    return;
                }

                var viewModel = this.DataContext as ImageWatermarkViewModel;
                var movingItems = new List<ItemModel>();
                // Marks the selected photo as moved by hand, passing the first entry of
                // AllWatermarks.
                viewModel.SelectedPhoto.MarkMovedByHand(viewModel.AllWatermarks.First());
                // A TileGroup above zero means the item belongs to a tiled pattern; all items in
                // the selected photo that share the group move together.
                if (viewModel.SelectedModel.TileGroup > 0)
                {
                    movingItems = viewModel.SelectedPhoto.Models.Where(o => o.TileGroup == viewModel.SelectedModel.TileGroup).ToList();
                }
                else
                {
                    movingItems = new List<ItemModel>() { viewModel.SelectedModel };

                }

                // The top-left of mainImage in MainGrid coordinates. Together with the image's
                // rendered size it gives the box that items are kept inside, the same frame
                // SaveSize reports.
                var mirror = mainImage.TransformToVisual(MainGrid);
                var bounds = mirror.Value.Transform(new Point(0, 0));
                double minX = bounds.X;
                double minY = bounds.Y;
                double maxX = bounds.X + mainImage.Bounds.Width;
                double maxY = bounds.Y + mainImage.Bounds.Height;
                if (viewModel.SelectedModel.TileGroup > 0)
                {
                    var mainTile = movingItems.First(o => o.IsMainTile == true);
                    double mainTileWidth = mainTile.Width;
                    float mainTileSize = mainTile.Size;
                    // calculate the delta
                    double minDelatX = minX - (mainTileWidth * 1);
                    double maxDelatX = minX;
                    double minDelatY = minY - (mainTileSize * 2);
                    double maxDelatY = minY;
                    double nx = Math.Clamp(mainTile.XPos + delta.X, minDelatX , maxDelatX );
                    double ny = Math.Clamp(mainTile.YPos + delta.Y, minDelatY, maxDelatY);

                    // The clamped step of the main tile, not the raw pointer step, is applied to
                    // every tile, so the spacing of the pattern never changes.
                    var cDelatX = nx - mainTile.XPos;
                    var cDelatY = ny - mainTile.YPos;

                    foreach (var watermarkItem in movingItems)
                    {
                        // Update XPos/YPos with diffrent delta
                        if (watermarkItem.HAlignment != HorizontalWatermarkAlignment.Center && !watermarkItem.FreezeX)
                        {
                            watermarkItem.XPos += cDelatX;
                        }
                        if (watermarkItem.VAlignment != VerticalWatermarkAlignment.Center && !watermarkItem.FreezeY)
                        {
                            watermarkItem.YPos += cDelatY;

                        }
                    }
                }
                else // without grouping
                {
                    foreach (var watermarkItem in movingItems)
                    {
                        // Update XPos/YPos
                        if (watermarkItem.HAlignment != HorizontalWatermarkAlignment.Center && !watermarkItem.FreezeX)
                        {
                            // Outside a tile group, the raw pointer step is added first and the
                            // result is then clamped into the image box.
                            watermarkItem.XPos += delta.X;

                        }
                        if (watermarkItem.VAlignment != VerticalWatermarkAlignment.Center && !watermarkItem.FreezeY)
                        {
                            watermarkItem.YPos += delta.Y;

                        }
                        // Prevent moving when the watermark is going out the original photo
                        if (watermarkItem.HAlignment != HorizontalWatermarkAlignment.Center && !watermarkItem.FreezeX)
                        {
                            if (watermarkItem.XPos < minX)
                            {
                                watermarkItem.XPos = minX;
                            }

                            // Keeps the right edge inside the image: with maxX 500 and Width 120,
                            // an XPos of 420 becomes 380. If the item is wider than the image,
                            // this check wins over the left-edge one.
                            if (watermarkItem.XPos + watermarkItem.Width > maxX)
                            {
                                watermarkItem.XPos = maxX - watermarkItem.Width;
                            }

                        }

                        if (watermarkItem.VAlignment != VerticalWatermarkAlignment.Center && !watermarkItem.FreezeY)
                        {
                            if (watermarkItem.YPos < minY)
                            {
                                watermarkItem.YPos = minY;
                            }
                            // Size serves as the item's height in this bound, matching the main
                            // tile's Size in the grouped case.
                            if (watermarkItem.YPos + watermarkItem.Size > maxY)
                            {
                                watermarkItem.YPos = maxY - watermarkItem.Size;
                            }
                        }
                    }
                }
                // This advances to the raw pointer position even when clamping held the item back,
                // so pointer movement made past an edge is not replayed when the pointer turns
                // back.
                previousPosition = position;
            }
        }
        catch
        {

        }
    }
    /// <summary>
    /// A release that ends a resize only drops the drag flag; a real drag stores the new layout
    /// through SaveSize, and isDragging stays set for another 25 ms.
    /// </summary>
    private async void MovableRectangle_PointerReleased(object sender, PointerReleasedEventArgs e)
    {
        if (isResizing == true)
        {
            isDragging = false;
            return;
        }
        SaveSize();
        await Task.Delay(25);
        isDragging = false;

    }
    /// <summary>
    /// Bold, italic and underline each toggle a style and then reapply the font family, so the
    /// mark's font is rebuilt with the new style.
    /// </summary>
    private void Border_Tapped(object sender, TappedEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        vm.MakeBoldCommand.Execute(e);
        vm.SetFontFamilyCommand.Execute(e);
    }
    private void Border_Tapped_1(object sender, TappedEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        vm.MakeItalicCommand.Execute(e);
        vm.SetFontFamilyCommand.Execute(e);
    }
    private void Border_Tapped_2(object sender, TappedEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        vm.MakeUnderlineCommand.Execute(e);
        vm.SetFontFamilyCommand.Execute(e);
    }
    private void Border_Tapped_3(object sender, TappedEventArgs e)
    {
        (this.DataContext as ImageWatermarkViewModel).OpenColorCommand.Execute(e);
    }
    private void Border_Tapped_4(object sender, TappedEventArgs e)
    {
        (this.DataContext as ImageWatermarkViewModel).ApplyColorToAllCommand.Execute(e);
    }
    private void Border_Tapped_5(object sender, TappedEventArgs e)
    {
        (this.DataContext as ImageWatermarkViewModel).OpenTextCommand.Execute(e);
    }
    /// <summary>
    /// Sets the selected mark to opaque white.
    /// </summary>
    private void Border_Tapped_6(object sender, TappedEventArgs e)
    {
        (this.DataContext as ImageWatermarkViewModel).SelectedModel.Color = Color.FromArgb(255, 255, 255, 255);
    }
    private void Border_Tapped_7(object sender, TappedEventArgs e)
    {
        (this.DataContext as ImageWatermarkViewModel).CreateImageCommand.Execute(e);
    }
    private async void Border_Tapped_8(object sender, TappedEventArgs e)
    {
        await (this.DataContext as ImageWatermarkViewModel).CreateTextCommand.ExecuteAsync(e);
    }
    /// <summary>
    /// Sends the displayed photo's rectangle, its size and its offset inside MainGrid, to
    /// SaveSizeCommand. The mirror.Value access needs mainImage and MainGrid to share a visual
    /// tree.
    /// </summary>
    private async void SaveSize()
    {
        var vm = this.DataContext as ImageWatermarkViewModel;

        var mirror = mainImage.TransformToVisual(MainGrid);
        var bounds = mirror.Value.Transform(new Point(0, 0));


        ImageInfo imageInfo = new ImageInfo()
        {
            Width = mainImage.Bounds.Width,
            Height = mainImage.Bounds.Height,
            XPos = bounds.X,
            YPos = bounds.Y,
        };
        vm.SaveSizeCommand.Execute(imageInfo);
    }
    private async void Image_Tapped(object? sender, TappedEventArgs e)
    {
    }
    private async void Border_Tapped_9(object sender, TappedEventArgs e)
    {
        await (this.DataContext as ImageWatermarkViewModel).NavigateHomeCommand.ExecuteAsync(e);
    }
    private void StackPanel_Tapped(object sender, TappedEventArgs e)
    {
        (this.DataContext as ImageWatermarkViewModel).PickMorePhotosCommand.Execute(e);
    }
    private async void Border_Tapped_10(object sender, TappedEventArgs e)
    {
        await (this.DataContext as ImageWatermarkViewModel).NavigateSelectionCommand.ExecuteAsync(e);

    }
    private void Border_Tapped_11(object sender, TappedEventArgs e)
    {
        (this.DataContext as ImageWatermarkViewModel).RemoveWatermarkCommand.Execute(e);
    }
    /// <summary>
    /// Stores an image mark's rendered width on its ItemModel and queues a debounced save.
    /// </summary>
    private void Image_SizeChanged(object? sender, SizeChangedEventArgs args)
    {
        var image = sender as Image;
        var dc = image.DataContext as ItemModel;
        dc.Width = image.Bounds.Width;
        ScheduleSaveSize();
    }

    /// <summary>
    /// Stores a text mark's rendered size on its ItemModel, queues a debounced save, and sets
    /// horizontal padding to 0.3 of the font size; at FontSize 40 that is 12 on each side. The
    /// padding can change the bounds and raise this handler again, and the debounce folds those
    /// events into one save.
    /// </summary>
    private void TextBlock_SizeChanged(object? sender, SizeChangedEventArgs args)
    {
        var image = sender as TextBlock;
        var dc = image.DataContext as ItemModel;
        dc.Width = image.Bounds.Width;
        dc.Height = image.Bounds.Height;
        ScheduleSaveSize();




        var titleTextBlock = (TextBlock)sender;

        double fontSize = titleTextBlock.FontSize;
        // Convert the proportional padding value to a Thickness
        double paddingThickness = fontSize *0.3;
        titleTextBlock.Padding = new Thickness(paddingThickness, 0, paddingThickness, 0); // Apply padding to left and right


    }

    // Returns the dimensions of the given image.
    public (int width, int height) GetImageDimensions(string imagePath)
    {
        // special pdf case
        if (Path.GetExtension(imagePath).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
        {
            using FileStream fileStream = File.OpenRead(imagePath);
            // Reads page sizes from the PDF stream; a PDF with no pages makes First throw
            // InvalidOperationException.
            var sizes = Conversion.GetPageSizes(fileStream);
            var page = sizes.First(); // first page only

            // PDF page points (72 dpi) → pixels at 150
            int width = (int)Math.Round(page.Width / 72.0 * 150);
            // A US Letter page of 612 by 792 points comes out as 1275 by 1650 pixels.
            int height = (int)Math.Round(page.Height / 72.0 * 150);
            return (width, height);
        }


        using MagickImage image = new MagickImage(imagePath);
        // Any other file is loaded through Magick.NET to read its size; a file it cannot read
        // throws here.
        return ((int)image.Width, (int)image.Height);
    }

    /// <summary>
    /// Prepares the output step. It computes a preview height for every photo, then syncs, and only
    /// after both does it navigate, handing over the grid's height and width in that order.
    /// </summary>
    private async void Border_Tapped_12(object sender, TappedEventArgs e)
    {
        var min = combinedGrid.Bounds.Width > combinedGrid.Bounds.Height ? combinedGrid.Bounds.Height : combinedGrid.Bounds.Width;
        var max = combinedGrid.Bounds.Width > combinedGrid.Bounds.Height ? combinedGrid.Bounds.Width : combinedGrid.Bounds.Height;
        // The tuple holds Height first and Width second; NavigateToOutputCommand receives it in
        // this order.
        Tuple<double, double> minmax = new Tuple<double, double>(combinedGrid.Bounds.Height, combinedGrid.Bounds.Width);

        ImageWatermarkViewModel viewModel = DataContext as ImageWatermarkViewModel;
        // Every photo is shown fitted, never enlarged, into the same area, so each one's own
        // preview height follows from its size, also for photos never shown.
        var area = (combinedGrid.Parent as Control)!.Bounds;
        // Example: in an 800 by 600 area, a 4000 by 3000 photo scales by 0.2 to a height of 600; a
        // 400 by 300 photo is capped at scale 1 and keeps 300. Each photo's file is opened to read
        // its size.
        await Task.Run(() =>
        {
            foreach (var photo in viewModel.AllWatermarks)
            {
                var (width, height) = GetImageDimensions(photo.FilePath);
                photo.PreviewHeight = height * Math.Min(1, Math.Min(area.Width / width, area.Height / height));
            }
        });
        await viewModel.SyncBeforeSavingCommand.ExecuteAsync(e);
        await viewModel.NavigateToOutputCommand.ExecuteAsync(minmax);

    }

    private async void Border_Tapped_14(object sender, TappedEventArgs e)
    {
        await (this.DataContext as ImageWatermarkViewModel).SetVerticalAlignmentCommand.ExecuteAsync(e);
    }

    private async void Border_Tapped_13(object sender, TappedEventArgs e)
    {

        await (this.DataContext as ImageWatermarkViewModel).SetHorizontalAlignmentCommand.ExecuteAsync(e);
    }

    /// <summary>
    /// The sender is a Border even though the handler name says Grid; hovering a photo card shows
    /// that photo's delete button, and leaving hides it.
    /// </summary>
    private void Grid_PointerEntered(object sender, PointerEventArgs e)
    {
        var border = sender as Border;
        if (border != null)
        {
            var dataContextViewModel = this.DataContext as ImageWatermarkViewModel;
            var photo = border.DataContext as TPhoto;
            dataContextViewModel.ShowDeleteButtonCommand.Execute(photo);
        }
    }

    private void Grid_PointerExited(object sender, PointerEventArgs e)
    {
        var border = sender as Border;
        if (border != null)
        {
            var dataContextViewModel = this.DataContext as ImageWatermarkViewModel;
            var photo = border.DataContext as TPhoto;
            dataContextViewModel.HideDeleteButtonCommand.Execute(photo);
        }
    }

    private async void ComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {

        try
        {
            var vm = (this.DataContext as ImageWatermarkViewModel);
            vm.IsFontChanged = true;
            // The box shows the mark's font by name (a bold or italic mark holds a font object of its own);
            // a font picked in it becomes the mark's.
            if ((sender as ComboBox)?.SelectedItem is TFont picked && vm.SelectedModel is { } mark && mark.Font.Name != picked.Name) mark.Font = picked;
            // Reapplies the font family after the font change, before the tiling update starts.
            vm.SetFontFamilyCommand.Execute(e);

            // The tiling font update runs on a pool thread and is not awaited, so this handler
            // returns before the update ends.
            Task.Run(async () =>
            {
                await vm.SetFontForTilingNewCommand.ExecuteAsync(e);
                return;
            });
            // IsFontChanged goes back to false 2.5 seconds after this selection, set from a pool
            // thread.
            Task.Run(async () =>
            {
                await Task.Delay(2500);
                vm.IsFontChanged = false;
                return;
            });



        }
        catch
        {

        }
    }

    private void ComboBox_SelectionChanged_2(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            // pass args for the selection index
            (this.DataContext as ImageWatermarkViewModel).SelectionEffectChangedCommand.Execute(e);
        }
        catch
        {

        }
    }

    private async void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            // Shows a message box titled "Ad" with empty text.
            MessengerBox.Show("Ad", "");
        }
        catch
        {

        }
    }
    private async void Border_PointerPressed_1(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            string tempFolderPath = Path.GetTempPath();
            MessengerBox.Show(tempFolderPath, "");
        }
        catch
        {

        }
    }
    private async void Border_PointerPressed_2(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            string tempFolderPath = Path.GetTempPath();
            System.IO.DirectoryInfo di = new System.IO.DirectoryInfo(tempFolderPath);

            string test = string.Empty;
            // Lists only the files directly in the temp folder, not subfolders, one name per line,
            // and shows them in a single message box.
            foreach (System.IO.FileInfo file in di.GetFiles())
            {
                test += file.Name + "\r\n";
            }
            MessengerBox.Show(test, "");
        }
        catch
        {

        }
    }

    /// <summary>
    /// The tap handlers below do nothing when DataContext is not an ImageWatermarkViewModel.
    /// </summary>
    private void Border_Tapped_15(object? sender, TappedEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        if (vm is null)
        {
            return;

        }

        vm.OpenTemplatesCommand.Execute(e);

    }

    private void Border_Tapped_16(object sender, TappedEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        if (vm is null)
        {
            return;
        }

        vm.OpenSavedTemplatesCommand.Execute(e);
    }

    private void Grid_Tapped_1(object? sender, TappedEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        if (vm is null)
        {
            return;

        }

        vm.OpenTemplatesCommand.Execute(e);
    }

    private void Grid_Tapped_2(object? sender, TappedEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        if (vm is null)
        {
            return;

        }

        vm.OpenSavedTemplatesCommand.Execute(e);
    }

    private void Popup_Tapped(object? sender, TappedEventArgs e)
    {

    }

    /// <summary>
    /// Cancels the running arrow-key repeat loop; it is replaced on each arrow KeyDown and cleared
    /// on any KeyUp.
    /// </summary>
    CancellationTokenSource _keyHoldCts;
    /// <summary>
    /// Space goes to the popup command. An arrow key starts a loop that steps once at once and then
    /// every 50 ms, about 20 steps a second, until a key is released.
    /// </summary>
    private void Grid_KeyDown(object? sender, KeyEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        if (vm is null)
        {
            return;
        }
        if (e.Key == Key.Space)
        {
            vm.PopupKeyDownCommand.Execute(e);
            return;
        }

        if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.Left || e.Key == Key.Right)
        {
            // Cancel any previous hold
            _keyHoldCts?.Cancel();
            _keyHoldCts = new CancellationTokenSource();
            var token = _keyHoldCts.Token;
            var pressedKey = e.Key;


            // Start 20/s repeat loop
            Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // immediate first step
                HandleArrowKey(pressedKey, vm);

                while (!token.IsCancellationRequested)
                {
                    // The empty continuation absorbs the cancellation exception of the delay, so
                    // the loop ends through the token check instead of throwing.
                    await Task.Delay(50, token).ContinueWith(_ => { });

                    if (!token.IsCancellationRequested)
                        HandleArrowKey(pressedKey, vm);
                }
            });
        }
    }

    /// <summary>
    /// Releasing any key stops the loop, not just the arrow key that started it.
    /// </summary>
    private void Grid_KeyUp(object? sender, KeyEventArgs e)
    {
        _keyHoldCts?.Cancel();
        _keyHoldCts = null;
    }


    /// <summary>
    /// Each step moves the selected mark by one unit, negative for up and left. Holding an arrow
    /// for one second therefore moves it about 20 units.
    /// </summary>
    private void HandleArrowKey(Key key, ImageWatermarkViewModel vm)
    {
        if (vm.SelectedModel is not null) vm.SelectedPhoto.MarkMovedByHand(vm.AllWatermarks.First());



        switch (key)
        {
            case Key.Up: vm.MoveYCommand.Execute(-1); break;
            case Key.Down: vm.MoveYCommand.Execute(1); break;
            case Key.Left: vm.MoveXCommand.Execute(-1); break;
            case Key.Right: vm.MoveXCommand.Execute(1); break;
        }
        // A nudge is kept as a drag's release keeps it: its place becomes the borders that a card
        // press, the sync and the save read.
        SaveSize();


    }

    /// <summary>
    /// After the null check this handler only waits 25 ms; any exception is written to the console.
    /// </summary>
    private async void Grid_PointerPressed_3(object? sender, PointerPressedEventArgs e)
    {
        try
        {
            var vm = this.DataContext as ImageWatermarkViewModel;
            if (vm is null)
            {
                return;
            }
            await Task.Delay(25);
        }
        catch (Exception ex)
        {
            Console.WriteLine(ex);
        }
    }

    private void Border_DoubleTapped_17(object? sender, TappedEventArgs e)
    {
        var vm = this.DataContext as ImageWatermarkViewModel;
        if (vm is null)
        {
            return;
        }

        vm.OpenEditPopupCommand.Execute(e);
    }



    /// <summary>
    /// Resize state: the flag blocks drag moves, _startPoint is the press position relative to the
    /// top level, and _startSize is the mark's Size at the press.
    /// </summary>
    bool isResizing = false;
    Point _startPoint;
    float _startSize;
    /// <summary>
    /// If the border's DataContext is not an ItemModel, _startSize keeps its previous value while
    /// resizing still starts.
    /// </summary>
    private void Border_PointerPressed_4(object? sender, PointerPressedEventArgs e)
    {
        isResizing = true;
        _startPoint = e.GetPosition(null);
        var border = sender as Border;
        if (border is not null)
        {
            var chip = border.DataContext as ItemModel;
            if (chip is not null)
            {
                _startSize = chip.Size;
            }
        }

    }

    /// <summary>
    /// Size follows the total vertical distance from the press, not the step since the last event,
    /// so rounding never builds up. Horizontal movement is ignored.
    /// </summary>
    private void Border_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (isResizing == true)
        {
            var border = sender as Border;
            if (border is not null)
            {
                var chip = border.DataContext as ItemModel;
                if (chip is not null)
                {
                    var current = e.GetPosition(null);
                    var delta = current - _startPoint;
                    if (chip.IsText is true)
                    {
                        // Text goes from 30 to 512: starting at 60, dragging down 50 gives 110,
                        // and dragging up 40 gives 30.
                        chip.Size = Math.Clamp(_startSize + (float)delta.Y, 30, 512);
                    }
                    else
                    {
                        // Other marks are capped at 300 instead of 512.
                        chip.Size = Math.Clamp(_startSize + (float)delta.Y, 30, 300);
                    }

                }

            }
        }

    }

    private async void Border_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        // The await keeps isResizing set while the rest of this release event is handled, so the
        // drag release handler, if it runs for it, takes its resizing branch and skips the save.
        await Task.Delay(25);
        isResizing = false;



    }

    private void Border_Tapped_20(object? sender, TappedEventArgs e)
    {

        try
        {
            (this.DataContext as ImageWatermarkViewModel).OpenTextCommand.Execute(e);
        }
        catch
        {

        }
    }
    private void Border_Tapped_21(object? sender, TappedEventArgs e)
    {

        try
        {
            (this.DataContext as ImageWatermarkViewModel).OpenShadowColorCommand.Execute(e);
        }
        catch
        {

        }
    }

    /// <summary>
    /// Each edit in the text box is passed to ItemTextChangedCommand along with its event args.
    /// </summary>
    private void TextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
            (this.DataContext as ImageWatermarkViewModel).ItemTextChangedCommand.Execute(e);
        }
        catch
        {

        }
    }

    /// <summary>
    /// The button creates a text mark, as Border_Tapped_8 does.
    /// </summary>
    private async void Button_Click(object? sender, RoutedEventArgs e)
    {
        await (this.DataContext as ImageWatermarkViewModel).CreateTextCommand.ExecuteAsync(e);
    }
}
