/*
 * Code-behind for the video watermark editor: it builds the item templates in code, lets the user
 * drag marks across the shown picture, resize them by a vertical drag on a handle, and nudge them
 * with held arrow keys, and it forwards most taps and selection changes to commands on the
 * VideoWatermarkViewModel held in DataContext. Mark positions are kept in MainGrid coordinates,
 * and SaveSize reports the picture's current size and top-left corner to the view model after a
 * drag, a nudge, a debounced size change or before leaving for the output screen. The isDragging
 * and isResizing flags are shared by the pointer handlers, so a resize drag blocks the move
 * handler and suppresses the save on release. Most handlers assume DataContext is a
 * VideoWatermarkViewModel and throw otherwise, unless they check for null or swallow exceptions.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using Color = Avalonia.Media.Color;
using Image = Avalonia.Controls.Image;

namespace WatermarkDesktop.Views;

public partial class VideoWatermarkView : UserControl
{
    /// <summary>
    /// Every list, grid and combo box below gets its panel and item template here instead of in
    /// markup, and one provider built from this view is shared by the card builders.
    /// </summary>
    public VideoWatermarkView()
    {
        InitializeComponent();
        var provider = new RootObjectProvider(this);
        canvasItems.ItemsPanel = new FuncTemplate<Panel?>(BuildCanvasPanel);
        canvasItems.ItemTemplate = WatermarkItemTemplate;
        leftFiles.ItemTemplate = new FuncDataTemplate<TPhoto>((_, _) => CardBuilders.BuildVideoCard(provider));
        templatesList.ItemsPanel = new FuncTemplate<Panel?>(() => CardBuilders.BuildTemplatesPanel(provider));
        templatesList.ItemTemplate = new FuncDataTemplate<List<ItemModel>>((_, _) => CardBuilders.BuildTemplateCard(provider));
        startTemplatesList.ItemsPanel = new FuncTemplate<Panel?>(BuildThreeColumnPanel);
        startTemplatesList.ItemTemplate = new FuncDataTemplate<List<ItemModel>>((_, _) => BuildPreviewTile());
        savedTemplatesList.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)BuildDirectionGridPanel());
        savedTemplatesList.ItemTemplate = new FuncDataTemplate<List<ItemModel>>((_, _) => BuildDirectionCell());
        fontsBox.ItemTemplate = new FuncDataTemplate<TFont>((_, _) => BuildFontItem());
        gradientsBox.ItemTemplate = new FuncDataTemplate<LinearGradientBrush>((_, _) => BuildColorSample());
        tilingBox.ItemTemplate = new FuncDataTemplate<string>((_, _) => BuildPlainText());
        // The picture takes another size with the window and with the video shown: the marks are
        // placed from their borders on it.
        mainImage.SizeChanged += (_, _) => (DataContext as VideoWatermarkViewModel).ChangeSizeCommand.Execute(MeasurePicture());
    }

    /// <summary>The picture's size and its top-left corner on the grid the marks stand on.</summary>
    private ImageInfo MeasurePicture()
    {
        // TransformToVisual gives a nullable matrix, so mainImage must be in the same visual tree
        // as MainGrid; the picture's origin mapped through it is its top-left corner in the
        // coordinates the marks use.
        var point = mainImage.TransformToVisual(MainGrid).Value.Transform(new Point(0, 0));
        return new ImageInfo() { Width = mainImage.Bounds.Width, Height = mainImage.Bounds.Height, XPos = point.X, YPos = point.Y };
    }

    #region Photo Movement

    /// <summary>
    /// Set when a mark is pressed and cleared 25 ms after release; the move handler does nothing
    /// while it is false.
    /// </summary>
    bool isDragging = false;
    Point previousPosition;
    /// <summary>
    /// When true, pointer moves never move a mark.
    /// </summary>
    bool isFreezing = false;
    /// <summary>
    /// Holds the newest pending delayed save, so a later size change can cancel an earlier one.
    /// </summary>
    private System.Threading.CancellationTokenSource? _saveSizeCts;


    /// <summary>
    /// Debounces SaveSize: each call cancels the previous wait and starts a new 60 ms one, so for
    /// example three size changes arriving 20 ms apart produce a single save 60 ms after the last
    /// of them.
    /// </summary>
    private async void ScheduleSaveSize()
    {
        // Failsafe: cancel any pending timer from a previous resize event
        _saveSizeCts?.Cancel();
        var cts = new System.Threading.CancellationTokenSource();
        _saveSizeCts = cts;
        try
        {
            await Task.Delay(60, cts.Token);
        }
        catch (TaskCanceledException)
        {
            return; // a newer event superseded this one
        }

        // The token is checked again because a cancel can arrive just as the delay completes
        // without throwing.
        if (!cts.IsCancellationRequested)
            SaveSize();

        // Another call may already have stored a newer source here; only this call's own source is
        // cleared, so the newer pending save can still be cancelled.
        if (_saveSizeCts == cts)
            _saveSizeCts = null;
        cts.Dispose();
    }


    private void MovableRectangle_PointerPressed(object? sender, PointerPressedEventArgs e)
    {

        // The pressed Border's DataContext must be the ItemModel it draws; it becomes the selected
        // model before any move, because the move handler works on SelectedModel.
        var itemModel = (sender as Border).DataContext as ItemModel;
        (this.DataContext as VideoWatermarkViewModel).SetSelectedModelCommand.Execute(itemModel);

        isDragging = true;

        // Capture the pointer position
        previousPosition = e.GetCurrentPoint(mainImage).Position;
    }


    /// <summary>
    /// Moves the selected mark, or its whole tile group, by the pointer's change since the last
    /// event; positions on axes that are centre-aligned or frozen stay as they are.
    /// </summary>
    private void MovableRectangle_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (isFreezing)
            return;

        if (isResizing)
            return;

        if (isDragging)
        {

            // Positions are read relative to mainImage, as on press, so only their difference
            // matters and the picture's own offset cancels out.
            var position = e.GetCurrentPoint(mainImage);
            Point currentPosition = position.Position;

            // Calculate the movement vector
            Point movement = currentPosition - previousPosition;

            var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
            var selectedModels = new List<ItemModel>();
            // AllWatermarks must hold at least one entry, since First throws on an empty sequence.
            viewModel.SelectedPhoto.MarkMovedByHand(viewModel.AllWatermarks.First());

            // A TileGroup above zero means the mark belongs to a group and every mark of the
            // selected photo with the same group number moves with it; zero or less moves the mark
            // alone.
            if (viewModel.SelectedModel.TileGroup > 0)
            {
                selectedModels = viewModel.SelectedPhoto.Models.Where(o => o.TileGroup == viewModel.SelectedModel.TileGroup).ToList();
            }
            else
            {
                selectedModels = new List<ItemModel> { viewModel.SelectedModel };
            }

            // The picture's edges in MainGrid coordinates, the same frame as XPos and YPos, are
            // the limits of a single mark's movement.
            var pImageTransform = mainImage.TransformToVisual(MainGrid);
            var mainTransform = pImageTransform!.Value;
            var mainTopLeft = mainTransform.Transform(new Point(0, 0));
            var mainMinX = mainTopLeft.X;
            var mainMinY = mainTopLeft.Y;
            var mainMaxX = mainTopLeft.X + mainImage.Bounds.Width;
            var mainMaxY = mainTopLeft.Y + mainImage.Bounds.Height;

            if (viewModel.SelectedModel.TileGroup > 0)
            {
                // Move the group as a rigid block: clamp how far the main tile
                // may travel and apply that same delta to every tile, so the
                // block stops all together.
                var mainTile = selectedModels.First(o => o.IsMainTile);
                // The main tile's Size is taken as its height here, as it is in the single-mark
                // clamp below.
                var tileWidth = mainTile.Width;
                var tileHeight = (float)mainTile.Size;

                // The main tile may be pushed at most one tile width left of the picture's left
                // edge and two tile heights above its top edge, and never right of the left edge
                // or below the top edge; for example with the left edge at 100 and a width of 80,
                // XPos stays within 20 to 100.
                var minX = mainMinX - tileWidth * 1;
                var maxX = mainMinX;
                var minY = mainMinY - tileHeight * 2;
                var maxY = mainMinY;

                double newMainXPos = Math.Clamp(mainTile.XPos + movement.X, minX, maxX);
                double newMainYPos = Math.Clamp(mainTile.YPos + movement.Y, minY, maxY);
                // The clamped travel, not the raw pointer travel, is applied to each tile: with
                // the main tile at XPos 90 and a move of +30, the clamp stops it at 100, so every
                // tile moves by 10.
                double deltaX = newMainXPos - mainTile.XPos;
                double deltaY = newMainYPos - mainTile.YPos;

                foreach (var model in selectedModels)
                {
                    if (model.HAlignment != HorizontalWatermarkAlignment.Center && model.FreezeX == false)
                    {
                        model.XPos += deltaX;
                    }

                    if (model.VAlignment != VerticalWatermarkAlignment.Center && model.FreezeY == false)
                    {
                        model.YPos += deltaY;
                    }
                }
            }
            else
            {
                // Only the selected item moves; clamp it inside the image bounds.
                foreach (var model in selectedModels)
                {
                    // The mark first moves by the full pointer delta and is then pulled back
                    // inside the picture; for example with the picture spanning X 100 to 500, a
                    // mark 120 wide at 370 moved by +50 reaches 420, overruns 500, and is set to
                    // 380.
                    if (model.HAlignment != HorizontalWatermarkAlignment.Center && model.FreezeX == false)
                    {
                        model.XPos += movement.X;
                    }

                    if (model.VAlignment != VerticalWatermarkAlignment.Center && model.FreezeY == false)
                    {
                        model.YPos += movement.Y;
                    }

                    if (model.HAlignment != HorizontalWatermarkAlignment.Center && model.FreezeX == false)
                    {
                        if (model.XPos < mainMinX)
                        {
                            model.XPos = mainMinX;
                        }

                        if (model.XPos + model.Width > mainMaxX)
                        {
                            model.XPos = mainMaxX - model.Width;
                        }
                    }

                    if (model.VAlignment != VerticalWatermarkAlignment.Center && model.FreezeY == false)
                    {
                        if (model.YPos < mainMinY)
                        {
                            model.YPos = mainMinY;
                        }

                        // Size stands for the mark's height in this bottom-edge check.
                        if (model.YPos + (float)model.Size > mainMaxY)
                        {
                            model.YPos = mainMaxY - (float)model.Size;
                        }
                    }
                }
            }

            // Update the previous position
            previousPosition = currentPosition;
        }


    }


    /// <summary>
    /// While a resize handle is active, the drag just ends without a save; otherwise the picture
    /// frame is saved and isDragging stays set for 25 ms afterwards.
    /// </summary>
    private async void MovableRectangle_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (isResizing)
        {
            isDragging = false;
            return;
        }
        this.SaveSize();
        await Task.Delay(25);
        isDragging = false;
    }


    #endregion

    #region Bottom Panel Button Clicks

    #region Italic, Bold and Underline
    /// <summary>
    /// Each style toggle is followed by SetFontFamilyCommand with the same event.
    /// </summary>
    private void Border_Tapped(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        viewModel!.MakeBoldCommand.Execute(e);
        viewModel!.SetFontFamilyCommand.Execute(e);
    }

    private void Border_Tapped_1(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        viewModel!.MakeItalicCommand.Execute(e);
        viewModel!.SetFontFamilyCommand.Execute(e);
    }

    private void Border_Tapped_2(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        viewModel!.MakeUnderlineCommand.Execute(e);
        viewModel!.SetFontFamilyCommand.Execute(e);
    }
    #endregion

    private void Border_Tapped_3(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        viewModel!.OpenColorCommand.Execute(e);
    }

    private void Border_Tapped_4(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        viewModel!.ApplyColorToAllCommand.Execute(e);
    }

    private void Border_Tapped_5(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        viewModel!.OpenTextCommand.Execute(e);
    }

    private void Border_Tapped_6(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        // Sets the selected mark to opaque white.
        viewModel!.SelectedModel.Color = Color.FromArgb(255, 255, 255, 255);
    }

    // A preset swatch colours the shadow while its panel is open, otherwise the text (in place of a gradient).
    private void PresetColor_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
        // The sender must be a Border with a solid-colour background, whose colour is the swatch's
        // value; any other background throws here.
        var color = ((sender as Border)!.Background as ISolidColorBrush)!.Color;
        // Image marks and an empty selection are left untouched.
        if (viewModel.SelectedModel == null || viewModel.SelectedModel.IsImage) return;
        if (viewModel.IsShadowColor) { viewModel.SelectedModel.ShadowColor = color; return; }
        viewModel.SelectedModel.Color = color;
        viewModel.SelectedModel.IsGradientSelected = false;
        viewModel.SelectedModel.IsText = true;
    }

    private void Border_Tapped_7(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        viewModel!.CreateImageCommand.Execute(e);
    }

    private async void Border_Tapped_8(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        await viewModel!.CreateTextCommand.ExecuteAsync(e);
    }

    #endregion

    #region Top Panel Button Clicks

    #region Size and Placement

    /// <summary>
    /// Measures the picture in the same way as MeasurePicture but hands the result to
    /// SaveSizeCommand; drag releases, arrow nudges, the debounced size changes and the move to the
    /// output screen all call it.
    /// </summary>
    private async void SaveSize()
    {

        var viewModel = this.DataContext as VideoWatermarkViewModel;

        var pImageTransform = mainImage.TransformToVisual(MainGrid);

        var mainTransform = pImageTransform!.Value;

        var mainTopLeft = mainTransform.Transform(new Point(0, 0));
        var mainMinX = mainTopLeft.X;
        var mainMinY = mainTopLeft.Y;

        var imageInfo = new ImageInfo
        {
            Width = mainImage.Bounds.Width,
            Height = mainImage.Bounds.Height,
            XPos = mainMinX,
            YPos = mainMinY,
        };

        viewModel.SaveSizeCommand.Execute(imageInfo);
    }
    #endregion

    #region Navigate Home

    private async void Border_Tapped_9(object? sender, TappedEventArgs e)
    {
        var viewModel = ((this.DataContext as VideoWatermarkViewModel)!);
        await viewModel.NavigateHomeCommand.ExecuteAsync(e);
    }

    #endregion



    private void StackPanel_Tapped(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        viewModel!.UploadVideosCommand.Execute(e);
    }

    private async void Border_Tapped_10(object? sender, TappedEventArgs e)
    {
        var viewModel = ((this.DataContext as VideoWatermarkViewModel)!);
        await viewModel.NavigateSelectionCommand.ExecuteAsync(e);
    }

    private void Border_Tapped_11(object? sender, TappedEventArgs e)
    {
        var viewModel = ((this.DataContext as VideoWatermarkViewModel)!);
        viewModel.RemoveWatemarkCommand.Execute(e);
    }

    #endregion





    /// <summary>
    /// An image mark takes only its width from the Image; its height is not recorded here.
    /// </summary>
    private void Image_SizeChanged(object? sender, SizeChangedEventArgs args)
    {
        var item = sender as Image;
        var model = item?.DataContext as ItemModel;
        if (model == null)
            return;

        model.Width = item.Bounds.Width;

        this.ScheduleSaveSize();
    }

    private void TextBlock_SizeChanged(object? sender, SizeChangedEventArgs args)
    {
        var item = sender as TextBlock;
        var model = item?.DataContext as ItemModel;
        if (model == null)
            return;
        // An image mark's width comes from its Image (Image_SizeChanged), not from its empty text boxes.
        if (model.IsImage)
            return;

        // A text mark takes both width and height from its TextBlock, then a save is scheduled so
        // the view model sees the new size.
        model.Width = item.Bounds.Width;
        model.Height = item.Bounds.Height;

        // Coalesce rapid resize passes into one delayed save (failsafe: guarantees save)
        this.ScheduleSaveSize();



        var textBlockText = sender as TextBlock;

        // The horizontal padding is 30 percent of the font size on each side, so a 40-point mark
        // gets 12 on the left and 12 on the right and none above or below.
        var padding = textBlockText!.FontSize * 0.3;

        textBlockText!.Padding = new Thickness(padding, 0, padding, 0);
    }

    /// <summary>
    /// Decodes the whole image with SkiaSharp only to read its size; a missing file throws from
    /// File.OpenRead, and undecodable data gives a null bitmap from Decode.
    /// </summary>
    public (int Width, int Height) GetImageDimensions(string imagePath)
    {
        using var stream = File.OpenRead(imagePath);
        using var bitmap = SKBitmap.Decode(stream);
        return (bitmap.Width, bitmap.Height);
    }


    private async void Border_Tapped_12(object? sender, TappedEventArgs e)
    {
        // The tuple holds height first and width second, taken from combinedGrid's bounds.
        var tuple = new Tuple<double, double>(combinedGrid.Bounds.Height, combinedGrid.Bounds.Width);

        var viewModel = (this.DataContext as VideoWatermarkViewModel);
        // The frame size is saved and the view model is synced before navigation, so the output
        // screen gets current values.
        // A save still pending from a size change would come after the editor has left (and has no view model).
        _saveSizeCts?.Cancel();
        this.SaveSize();
        await viewModel!.SyncBeforeSavingCommand.ExecuteAsync(e);
        // The sync is awaited before navigation, so the output screen is opened only after it has
        // finished.
        await viewModel!.NavigateToOutputCommand.ExecuteAsync(tuple);
    }

    private async void Border_Tapped_14(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        await viewModel!.SetVerticalAlignmentCommand.ExecuteAsync(e);
    }

    private async void Border_Tapped_13(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        await viewModel!.SetHorizontalAlignmentCommand.ExecuteAsync(e);
    }


    /// <summary>
    /// The sender is expected to be a Border whose DataContext is the video card's TPhoto; any
    /// other sender is ignored.
    /// </summary>
    private void Grid_PointerEntered(object? sender, PointerEventArgs e)
    {
        var border = sender as Border;
        if (border != null)
        {
            var viewModel = this.DataContext as VideoWatermarkViewModel;
            var photo = border.DataContext as TPhoto;
            viewModel.ShowDeleteButtonCommand.Execute(photo);
        }
    }

    private void Grid_PointerExited(object? sender, PointerEventArgs e)
    {
        var border = sender as Border;
        if (border != null)
        {
            var viewModel = this.DataContext as VideoWatermarkViewModel;
            var photo = border.DataContext as TPhoto;
            viewModel.HideDeleteButtonCommand.Execute(photo);
        }
    }

    /// <summary>
    /// Marks a font change for 2.5 seconds; the delayed reset and the tiling font command both run
    /// on thread-pool threads and are not awaited by this handler.
    /// </summary>
    private void ComboBox_SelectionChanged(object? sender, SelectionChangedEventArgs e)
    {
        if (this.DataContext is VideoWatermarkViewModel viewModel1)
        {
            viewModel1.IsFontChanged = true;
            // The box shows the mark's font by name (a bold or italic mark holds a font object of its own);
            // a font picked in it becomes the mark's, in the face of the mark's bold and italic, as the render draws it.
            if ((sender as ComboBox)?.SelectedItem is TFont picked && viewModel1.SelectedModel is { } mark && mark.Font?.Name != picked.Name)
            {
                mark.Font = picked;
                viewModel1.SetFontFamilyCommand.Execute(e);
            }
            _ = Task.Run(async () =>
            {
                await viewModel1.SetFontForTilingNewCommand.ExecuteAsync(e);
            });
            _ = Task.Run(async () =>
            {
                await Task.Delay(2500);
                viewModel1.IsFontChanged = false;
            });
        }


    }



    /// <summary>
    /// Any exception from the effect command, including a missing view model, is swallowed.
    /// </summary>
    private void ComboBox_SelectionChanged_2(object? sender, SelectionChangedEventArgs e)
    {
        try
        {
            var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
            viewModel.SelectionEffectChangedCommand.Execute(e);
        }
        catch
        {

        }
    }

    /// <summary>
    /// The first added item is taken as the font family name; a non-string item gives null.
    /// </summary>
    private async void ComboBox_SelectionChanged_3(object? sender, SelectionChangedEventArgs e)
    {
        if (sender is ComboBox comboBox)
        {
            // A cleared selection adds nothing, and is passed over.
            if (e.AddedItems.Count == 0) return;
            var fontFamily = e.AddedItems[0] as string;
            (this.DataContext as VideoWatermarkViewModel).Font = fontFamily;
        }
    }

    /// <summary>
    /// Both this handler and the next reapply the tiling font with a null argument.
    /// </summary>
    private async void Border_Tapped_18(object? sender, TappedEventArgs e)
    {
        var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
        await viewModel!.SetFontForTilingNewCommand.ExecuteAsync(null);
    }

    private async void Border_Tapped_19(object? sender, TappedEventArgs e)
    {
        var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
        await viewModel!.SetFontForTilingNewCommand.ExecuteAsync(null);
    }

    /// <summary>
    /// This handler and the three below open the templates or saved-templates panels and do nothing
    /// when no view model is set.
    /// </summary>
    private void Border_Tapped_15(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        if (viewModel == null)
            return;

        viewModel.OpenTemplatesCommand.Execute(e);
    }

    private void Border_Tapped_16(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        if (viewModel == null)
            return;

        viewModel.OpenSavedTemplatesCommand.Execute(e);
    }

    private void Grid_Tapped_1(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        if (viewModel == null)
            return;
        
        viewModel.OpenTemplatesCommand.Execute(e);
    }


    private void Grid_Tapped_2(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        if (viewModel == null)
            return;
        
        viewModel.OpenSavedTemplatesCommand.Execute(e);
    }

    /// <summary>
    /// Has no body; tapping the popup does nothing here.
    /// </summary>
    private void Popup_Tapped(object? sender, TappedEventArgs e)
    {
    }

    /// <summary>
    /// Cancels the running arrow-key repeat loop; it is replaced on each arrow KeyDown and cleared
    /// on KeyUp.
    /// </summary>
    private System.Threading.CancellationTokenSource? _keyHoldCts;

    /// <summary>
    /// Delete goes to the popup key command; an arrow key starts a loop on the UI thread that
    /// nudges once at once and again every 50 ms until KeyUp cancels it. Because each KeyDown
    /// cancels the previous source first, repeated key-down events while a key is held still leave
    /// only one loop running.
    /// </summary>
    private void Grid_KeyDown(object? sender, KeyEventArgs e)
    {
        var vm = DataContext as VideoWatermarkViewModel;
        if (vm == null) return;

        if (e.Key == Key.Delete)
        {
            vm.PopupKeyDownCommand.Execute(e);
            return;
        }

        // Arrow keys: keyboard nudge with hold-to-repeat
        if (e.Key is Key.Up or Key.Down or Key.Left or Key.Right)
        {
            _keyHoldCts?.Cancel();
            _keyHoldCts = new System.Threading.CancellationTokenSource();
            var token = _keyHoldCts.Token;
            var pressedKey = e.Key;
            _ = Avalonia.Threading.Dispatcher.UIThread.InvokeAsync(async () =>
            {
                // Apply immediately on key down...
                HandleArrowKey(pressedKey, vm);

                // ...then keep nudging while held
                while (!token.IsCancellationRequested)
                {
                    // ContinueWith absorbs the cancellation of the delay, so the loop ends through
                    // its token check instead of an exception.
                    await Task.Delay(50, token).ContinueWith(_ => { });
                    if (!token.IsCancellationRequested)
                        HandleArrowKey(pressedKey, vm);
                }
            });
        }
    }

    private void Grid_KeyUp(object? sender, KeyEventArgs e)
    {
        _keyHoldCts?.Cancel();
        _keyHoldCts = null;
    }

    /// <summary>
    /// Each call moves the selected mark by one unit on one axis through MoveXCommand or
    /// MoveYCommand; with no mark selected, the commands still run but it is not marked as moved by
    /// hand.
    /// </summary>
    private void HandleArrowKey(Key key, VideoWatermarkViewModel vm)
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
    /// Opens the templates panel 50 ms after the press, not at once.
    /// </summary>
    private async void Grid_PointerPressed_3(object? sender, PointerPressedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        if (viewModel == null)
            return;

        await Task.Delay(50);

        viewModel.OpenTemplatesCommand.Execute(e);
    }

    private void Border_DoubleTapped_17(object? sender, TappedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        if (viewModel == null)
            return;
        viewModel.OpenEditPopupCommand.Execute(e);
    }

    private void Border_Tapped_20(object? sender, TappedEventArgs e)
    {
        try
        {
            var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
            viewModel.OpenTextCommand.Execute(e);
        }
        catch
        {
            // Ignored
        }
    }

    private void Border_Tapped_21(object? sender, TappedEventArgs e)
    {
        try 
        { 
            var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
            viewModel.OpenShadowColorCommand.Execute(e);   
        }
        catch
        {
            // Ignored
        }
    }

    #region Segmented Controls

    /// <summary>
    /// Set while a size handle is held; the mark's move handler ignores pointer moves then, and a
    /// release during it skips the save.
    /// </summary>
    private bool isResizing = false;
    private Point _startPoint;
    private float _startSize;

    /// <summary>
    /// The start point is taken in top-level coordinates, and the start size from the handle's
    /// ItemModel when there is one.
    /// </summary>
    private void Border_PointerPressed_4(object? sender, PointerPressedEventArgs e)
    {
        isResizing = true;
        _startPoint = e.GetPosition(null);
        var border = sender as Border;
        if (border != null)
        {
            var model = border?.DataContext as ItemModel;
            if (model != null)
            {
                _startSize = model.Size;
            }
        }
    }

    private void Border_PointerMoved(object? sender, PointerEventArgs e)
    {
        if (isResizing)
        {
            var border = sender as Border;
            if (border != null)
            {
                var model = border?.DataContext as ItemModel;
                if (model != null)
                {
                    var currentPoint = e.GetPosition(null);
                    // Only the vertical part of the drag counts: for example a text mark of Size
                    // 40 dragged 100 px down becomes 140, and dragged 30 px up it is clamped at
                    // 30. Text marks may grow up to 512, other marks up to 300.
                    var delta = currentPoint - _startPoint;
                    if (model.IsText)
                        model.Size = Math.Clamp(_startSize + (float)delta.Y, 30f, 512);
                    else
                        model.Size = Math.Clamp(_startSize + (float)delta.Y, 30f, 300f);
                }
            }
        }
    }

    /// <summary>
    /// isResizing stays set for 25 ms, so the mark's own release handler, when it runs within that
    /// time, still sees the resize and skips its save.
    /// </summary>
    private async void Border_PointerReleased(object? sender, PointerReleasedEventArgs e)
    {
        await Task.Delay(25);
        isResizing = false;
    }

    #endregion


    /// <summary>
    /// Creates a text mark in the same way as Border_Tapped_8.
    /// </summary>
    private async void Button_Click(object? sender, Avalonia.Interactivity.RoutedEventArgs e)
    {
        var viewModel = this.DataContext as VideoWatermarkViewModel;
        await viewModel!.CreateTextCommand.ExecuteAsync(e);
    }


    /// <summary>
    /// Any exception while forwarding a text change, including a missing view model, is swallowed.
    /// </summary>
    private void TextBox_TextChanged(object? sender, TextChangedEventArgs e)
    {
        try
        {
             var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
                viewModel.ItemTextChangedCommand.Execute(e);
        }
        catch
        {
            // Ignored
        }
    }


    private void TextBox_TextChanged_1(object? sender, TextChangedEventArgs e)
    {
        try
        {
            var box = sender as TextBox;
            var viewModel = (this.DataContext as VideoWatermarkViewModel)!;
            // Filters the file list by the box's text; the task the command returns is not awaited
            // here.
            viewModel.FilterFilesCommand.ExecuteAsync(box.Text);
        }
        catch
        {
            // Ignored
        }
    }
}
