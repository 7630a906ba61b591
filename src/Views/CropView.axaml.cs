/*
 * Drives an interactive crop frame laid over a photo. Pointer handlers move the frame or resize it
 * from its corner handle, clamped to the displayed image, and preset buttons size it to a ratio or
 * to an exact pixel size. Each placement is stored on the selected CropModel as four border
 * fractions of the displayed image (left, top, right, bottom) plus a crop size in image pixels,
 * and IsSet marks the photo as placed. Switching thumbnails rebuilds the frame from those
 * fractions, replaying the first photo's preset when the new photo has none. Cropping fills unset
 * photos from the first photo's choice and hands every model to the save view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Controls.Shapes;
using Avalonia.Media;
using System;
using Avalonia.Media.Imaging;
using Path = Avalonia.Controls.Shapes.Path;
using WatermarkDesktop.ViewModels;
using System.Linq;
using Avalonia.Platform;
using File = System.IO.File;
using WatermarkDesktop.Models;
using Avalonia.Input;
using Avalonia.Threading;
using System.Threading.Tasks;
using SkiaSharp;
using System.IO;

namespace WatermarkDesktop.Views;

public partial class CropView : UserControl
{
    /// <summary>
    /// Resize state: true from a press on the corner handle until release or lost capture. The
    /// start point and the start size are captured together so each move measures its delta from
    /// the press, not from the previous move.
    /// </summary>
    private bool _isResizing = false;
    private Point _startPoint;
    private double _startWidth;
    private double _startHeight;


    /// <summary>
    /// Drag state for moving the whole frame. The two points below are read together in
    /// PointerMoved to turn the pointer delta into a new Canvas position.
    /// </summary>
    private bool _isDragging = false;
    private Point _dragStartPoint;   // pointer’s position when dragging begins
    private Point _rectStartPosition; // rectangle’s top-left position when dragging begins

    /// <summary>
    /// Read by the resize handler as one of the conditions that lock the aspect ratio.
    /// </summary>
    private bool isShift;
    /// <summary>
    /// Replays the last preset picked on the first photo. It is assigned only in SetCrop, and
    /// Border_Tapped_2 calls it for photos that have no crop yet.
    /// </summary>
    private Func<Task> cropFunc;

    public CropView()
    {

        // Builds the XAML tree first, so ResizeHandleCorner, ResizableRect and mainImage exist
        // before handlers are attached to them.
        InitializeComponent(true);

        // ----- Resize Handling -----
        ResizeHandleCorner.PointerPressed += (_, e) =>
        {
            _isResizing = true;
            _startPoint = e.GetPosition(this);
            _startWidth = ResizableRect.Width;
            _startHeight = ResizableRect.Height;
            e.Handled = true; // PREVENT this event from reaching the parent
        };

        // Runs on every pointer move over the handle. While resizing, it grows or shrinks the
        // frame from its fixed top-left corner and then writes the resulting pixel size to the
        // model.
        ResizeHandleCorner.PointerMoved += (_, e) =>
        {
            if (_isResizing)
            {
                var vm = DataContext as CropViewModel;




                // Measured against the whole view, so the delta stays correct even while the
                // handle itself moves under the pointer.
                var delta = e.GetPosition(this) - _startPoint;


                // Calculate new size with a minimum of 50 for both dimensions
                double newWidth = Math.Max(50, _startWidth + delta.X);
                double newHeight = Math.Max(50, _startHeight + delta.Y);

                // Keep the aspect ratio while staying within the parent's bounds
                // (the first nine presets are ratios, 1:1 to 10:16)
                bool keepRatio = vm.SelectedModel.Thicknesses.Take(9).Any(t => t == true) || isShift || vm.SelectedModel.IsCircle || vm.SelectedModel.IsKeep;
                // With a kept ratio the height follows the width, and then the four clamps each
                // re-derive the other side. Example: a 200x100 start (ratio 2) dragged +40 in x
                // gives 240x120; if the image shows only 110 high, the height becomes 110 and the
                // width 220.
                if (keepRatio)
                {
                    double widthHeightRatio = _startWidth / _startHeight;
                    newHeight = newWidth / widthHeightRatio; // Maintain the width-height ratio

                    // Ensure the height does not exceed the parent's bounds
                    if (newHeight > mainImage.Bounds.Height)
                    {
                        newHeight = mainImage.Bounds.Height;
                        newWidth = newHeight * widthHeightRatio; // Adjust width to maintain the ratio
                    }

                    // Ensure the width does not exceed the parent's bounds
                    if (newWidth > mainImage.Bounds.Width)
                    {
                        newWidth = mainImage.Bounds.Width;
                        newHeight = newWidth / widthHeightRatio; // Adjust height to maintain the ratio
                    }

                    // Handle cases where resizing would make dimensions too small
                    if (newHeight < 50)
                    {
                        newHeight = 50;
                        newWidth = newHeight * widthHeightRatio; // Maintain the ratio
                    }

                    if (newWidth < 50)
                    {
                        newWidth = 50;
                        newHeight = newWidth / widthHeightRatio; // Maintain the ratio
                    }
                }

                // Ensure the rectangle does not exceed the parent grid's bounds
                newWidth = Math.Min(newWidth, mainImage.Bounds.Width);
                newHeight = Math.Min(newHeight, mainImage.Bounds.Height);

                // Get the current position of the ResizableRect
                var rectLeft = Canvas.GetLeft(ResizableRect);
                var rectTop = Canvas.GetTop(ResizableRect);

                // Canvas.Left/Top are NaN until set; treating them as 0 keeps the edge checks
                // below from comparing against NaN.
                if (double.IsNaN(rectLeft)) rectLeft = 0;
                if (double.IsNaN(rectTop)) rectTop = 0;

                // Ensure the scaled rectangle doesn't go outside the parent's bounds
                // (a kept ratio shrinks the other side with it)
                if (rectLeft + newWidth > mainImage.Bounds.Width)
                {
                    newWidth = mainImage.Bounds.Width - rectLeft;
                    if (keepRatio) newHeight = newWidth * _startHeight / _startWidth;
                }

                if (rectTop + newHeight > mainImage.Bounds.Height)
                {
                    newHeight = mainImage.Bounds.Height - rectTop;
                    if (keepRatio) newWidth = newHeight * _startWidth / _startHeight;
                }

                // Update the dimensions
                ResizableRect.Width = newWidth;
                ResizableRect.Height = newHeight;
                // Lays the new size out now, so the Bounds read below are this move's.
                UpdateLayout();



                // Converts the on-screen share of the frame to image pixels: a frame 200 wide over
                // an image shown 400 wide on a 3000-pixel-wide model gives CropWidth 1500.
                vm.SelectedModel.CropWidth = Math.Round((ResizableRect.Bounds.Width / mainImage.Bounds.Width) * vm.SelectedModel.Width, 0);
                vm.SelectedModel.CropHeight = Math.Round((ResizableRect.Bounds.Height / mainImage.Bounds.Height) * vm.SelectedModel.Height, 0);
            
                // A circle crop keeps the corner radius at half the height, so the square frame
                // stays round as it grows.
                if (vm.SelectedModel.IsCircle)
                    vm.SetCornerRadiusCommand.Execute(ResizableRect.Bounds.Height / 2);





            }
        };





        // Stores the final frame as border fractions. Example: image shown 400 wide, frame at x
        // 100 and 200 wide gives XBorder1 0.25 and XBorder2 1 - 300/400 = 0.25.
        ResizeHandleCorner.PointerReleased += (_, e) =>
        {
            _isResizing = false;
            e.Handled = true; // Prevent events from propagating
            var rb = ResizableRect.Bounds;
            var pb = mainImage.Bounds;

            // Both corners are translated into this view so their difference is the frame's offset
            // inside the image, whatever layout sits between them.
            var left = ResizableRect.TranslatePoint(new Point(0, 0), this);
            var compare = mainImage.TranslatePoint(new Point(0, 0), this);

            var score = (left.Value.X - compare.Value.X) / pb.Width;
            var scoreY = (left.Value.Y - compare.Value.Y) / pb.Height;

            var scoreX2 = (1 - ((left.Value.X - compare.Value.X + rb.Width) / pb.Width));
            var scoreY2 = (1 - ((left.Value.Y - compare.Value.Y + rb.Height) / pb.Height));

            var vm = DataContext as CropViewModel;
            vm.SelectedModel.XBorder1 = score;
            vm.SelectedModel.YBorder1 = scoreY;
            vm.SelectedModel.XBorder2 = scoreX2;
            vm.SelectedModel.YBorder2 = scoreY2;
            vm.SelectedModel.IsSet = true;
        };
        // Clears the flag if capture is lost without a release, so later moves over the handle do
        // not keep resizing.
        ResizeHandleCorner.PointerCaptureLost += (_, e) => { _isResizing = false; };
        // Gives the frame real Canvas coordinates up front; the drag handler reads
        // Canvas.GetLeft/GetTop without a NaN check, and Math.Clamp would pass NaN through.
        if (double.IsNaN(Canvas.GetLeft(ResizableRect)))
            Canvas.SetLeft(ResizableRect, 0);

        if (double.IsNaN(Canvas.GetTop(ResizableRect)))
            Canvas.SetTop(ResizableRect, 0);

        // ----- Drag Handling for ResizableRect -----
        ResizableRect.PointerPressed += (_, e) =>
        {
            // Check if mouse is over the resize handle
            var mousePosOverHandle = e.GetPosition(ResizeHandleCorner);

            // A press inside the handle's bounds belongs to resizing, so dragging is not started
            // and the event is left unhandled here.
            if (mousePosOverHandle.X >= 0 && mousePosOverHandle.X <= ResizeHandleCorner.Bounds.Width &&
                mousePosOverHandle.Y >= 0 && mousePosOverHandle.Y <= ResizeHandleCorner.Bounds.Height)
            {
                // Mouse is over the resize handle, don't start dragging
                return;
            }

            // Start dragging
            _isDragging = true;
            // Measured against mainImage, the same space the frame's Canvas offsets are clamped to
            // below.
            _dragStartPoint = e.GetPosition(mainImage);
            _rectStartPosition = new Point(
                Canvas.GetLeft(ResizableRect),
                Canvas.GetTop(ResizableRect)
            );
            e.Handled = true;
        };
        ResizableRect.PointerMoved += (_, e) =>
        {
            if (_isDragging)
            {
                // The new position is the start position plus the total pointer travel, so
                // rounding does not build up across moves.
                var delta = e.GetPosition(mainImage) - _dragStartPoint;
                var newX = _rectStartPosition.X + delta.X;
                var newY = _rectStartPosition.Y + delta.Y;

                // Constrain to mainImage bounds
                var maxX = mainImage.Bounds.Width - ResizableRect.Bounds.Width;
                var maxY = mainImage.Bounds.Height - ResizableRect.Bounds.Height;
                // The frame is laid out in whole pixels, so it can be a fraction larger than the photo shown.
                maxX = Math.Max(0, maxX);
                maxY = Math.Max(0, maxY);
                // Keeps the frame fully inside the image: with an image 400 wide and a frame 200
                // wide, x stays in 0..200.
                newX = Math.Clamp(newX, 0, maxX);
                newY = Math.Clamp(newY, 0, maxY);

                Canvas.SetLeft(ResizableRect, newX);
                Canvas.SetTop(ResizableRect, newY);
            }
        };
        // Same border-fraction bookkeeping as the resize release, so a moved frame is stored the
        // same way as a resized one.
        ResizableRect.PointerReleased += (_, e) =>
        {
            _isDragging = false;
            e.Handled = true;
            var rb = ResizableRect.Bounds;
            var pb = mainImage.Bounds;

            var left = ResizableRect.TranslatePoint(new Point(0, 0), this);
            var compare = mainImage.TranslatePoint(new Point(0, 0), this);

            var score = (left.Value.X - compare.Value.X) / pb.Width;
            var scoreY = (left.Value.Y - compare.Value.Y) / pb.Height;

            var scoreX2 = (1 - ((left.Value.X - compare.Value.X + rb.Width) / pb.Width));
            var scoreY2 = (1 - ((left.Value.Y - compare.Value.Y + rb.Height) / pb.Height));

            var vm = DataContext as CropViewModel;
            vm.SelectedModel.XBorder1 = score;
            vm.SelectedModel.YBorder1 = scoreY;
            vm.SelectedModel.XBorder2 = scoreX2;
            vm.SelectedModel.YBorder2 = scoreY2;
            vm.SelectedModel.IsSet = true;
        };
        ResizableRect.PointerCaptureLost += (_, e) => { _isDragging = false; };
        // Started without awaiting; it finishes after the view has been laid out.
        SetRectangle();

    }


    /// <summary>
    /// Polls every 250 ms until the image has a measured width, then makes the frame cover the
    /// whole displayed image. It keeps looping as long as the width stays 0.
    /// </summary>
    private async void SetRectangle()
    {
        do await Task.Delay(250); while (mainImage.Bounds.Width == 0);

        ResizableRect.Width = mainImage.Bounds.Width;
        ResizableRect.Height = mainImage.Bounds.Height;
    }
    /// <summary>
    /// Navigates home through the view model. Exceptions from the command are caught and dropped,
    /// so a failing command leaves the view as it is.
    /// </summary>
    private void Border_Tapped(object sender, TappedEventArgs e)
    {
        try
        {
            if (DataContext is not CropViewModel vm)
                return;

            vm.GoToHomeCommand.Execute(e);
        }
        catch
        {


        }
    }

    /// <summary>
    /// Opens the picker for more photos; like Border_Tapped, it drops any exception from the
    /// command.
    /// </summary>
    private void StackPanel_Tapped_1(object sender, TappedEventArgs e)
    {
        try
        {
            if (DataContext is not CropViewModel vm)
                return;

            vm.PickMorePhotosCommand.Execute(e);
        }
        catch
        {


        }
    }

    /// <summary>
    /// The hovered thumbnail's Border carries its TPhoto as DataContext, and that photo is passed
    /// to the command that shows its delete button.
    /// </summary>
    private void Grid_PointerEntered(object sender, PointerEventArgs e)
    {
        if (sender is not Border stackPanel)
            return;

        var vm = DataContext as CropViewModel;
        var currentText = stackPanel.DataContext as TPhoto;
        vm.ShowDeleteButtonCommand.Execute(currentText);

        if (DataContext is not CropViewModel v)
            return;


    }

    /// <summary>
    /// Counterpart of Grid_PointerEntered: hides the delete button for the photo under the Border
    /// being left.
    /// </summary>
    private void Grid_PointerExited(object sender, PointerEventArgs e)
    {

        if (sender is not Border stackPanel)
            return;

        var vm = DataContext as CropViewModel;
        var currentText = stackPanel.DataContext as TPhoto;
        vm.HideDeleteButtonCommand.Execute(currentText);
    }

    /// <summary>
    /// Switches the editor to the tapped thumbnail's photo and rebuilds the frame from that photo's
    /// stored border fractions.
    /// </summary>
    private async void Border_Tapped_2(object sender, TappedEventArgs e)
    {
        var vm = DataContext as CropViewModel;
        var path = ((Border)sender).DataContext as TPhoto;


        if (path != null)
        {
            vm.MainPath = path.FilePath;
            vm.CurrentPath = path.FilePath;
            // Dimensions read from the file; they are used at the end to turn the border fractions
            // into pixel sizes.
            var p = vm.GetImageDimensions(path.FilePath);

            // First throws if no CropModel has this path; each thumbnail is expected to have a
            // model.
            vm.SelectedModel = vm.CropModels.First(o => o.Path == path.FilePath);
            // Lays the new photo out now, so a replayed preset measures this photo, not the last.
            UpdateLayout();

            // Records whether the first photo's preset was replayed here, which decides the
            // SetIndex call at the end.
            var set = false;

            try
            {
                // Only photos with no crop of their own get the first photo's preset replayed; any
                // exception from the replay is caught and the stored borders are used as they are.
                if (!vm.SelectedModel.IsSet)
                {
                    await cropFunc();
                    set = true;
                }
            }
            catch (Exception ex)
            {

            }
            // Lets layout settle after the replay before the image's bounds are read.
            await Task.Delay(100);

            var scoreX = mainImage.Bounds.Width / p.width;
            var scoreY = mainImage.Bounds.Height / p.height;


            // Rebuilds size and offset from fractions. Example: borders 0.25 left and 0.25 right
            // on an image shown 400 wide give a frame 200 wide at left 100.
            var rWidth = (1 - (vm.SelectedModel.XBorder1 + vm.SelectedModel.XBorder2)) * mainImage.Bounds.Width;
            var rHeight = (1 - (vm.SelectedModel.YBorder1 + vm.SelectedModel.YBorder2)) * mainImage.Bounds.Height;

            var rMarginWidth = (vm.SelectedModel.XBorder1) * mainImage.Bounds.Width;
            var rMarginHeight = (vm.SelectedModel.YBorder1) * mainImage.Bounds.Height;

            Canvas.SetLeft(ResizableRect, rMarginWidth);
            Canvas.SetTop(ResizableRect, rMarginHeight);
            // Width and Height are cleared before they are set again, the same order SetCrop uses.
            ResizableRect.ClearValue(Border.WidthProperty);
            ResizableRect.ClearValue(Border.HeightProperty);
            ResizableRect.Width = rWidth;
            ResizableRect.Height = rHeight;

            // Pixel size uses the file's own dimensions: 0.5 of a 4000-pixel-wide photo gives
            // CropWidth 2000.
            vm.SelectedModel.CropWidth = Math.Round((1 - (vm.SelectedModel.XBorder1 + vm.SelectedModel.XBorder2)) * p.width, 0);
            vm.SelectedModel.CropHeight = Math.Round((1 - (vm.SelectedModel.YBorder1 + vm.SelectedModel.YBorder2)) * p.height, 0);

            if (set)
                SetIndex();
        }
    }

    private async void SetIndex()
    {
        var vm = DataContext;

        if (Singleton.CropIndex != -1)
        {
            await Task.Delay(5000);
        }

    }

    /// <summary>
    /// Writes borders taken from the given model onto every model whose IsSet is false; models
    /// already set keep theirs.
    /// </summary>
    private void SetOther(CropModel model)
    {
        var list = (DataContext as CropViewModel).CropModels
        .Where(o => !o.IsSet);

        foreach (var item in list)
        {
            item.XBorder1 = model.XBorder1;
            item.YBorder1 = model.XBorder1;

            item.XBorder2 = model.XBorder2;
            item.YBorder2 = model.XBorder2;
        }

    }

    /// <summary>
    /// Awaits the async navigation command so the handler completes only after navigation does.
    /// </summary>
    private async void Border_Tapped_10(object sender, TappedEventArgs e)
    {
        await ((DataContext as CropViewModel).NavigateSelectionCommand.ExecuteAsync(e));
    }

    /// <summary>
    /// Places the frame at the top-left of the image at the largest size with the ratioX:ratioY
    /// ratio, or at an exact pixel size when isPixel is set. It then stores the border fractions
    /// and flags the chosen preset.
    /// </summary>
    private async Task SetCrop(string ratioName, double ratioX, double ratioY, int index, bool isPixel = false, double maxX = 0, double maxY = 0)
    {

        // Resetting size and position first means every preset starts from the top-left corner,
        // not from the previous frame.
        ResizableRect.ClearValue(Border.WidthProperty);
        ResizableRect.ClearValue(Border.HeightProperty);
        Canvas.SetLeft(ResizableRect, 0);
        Canvas.SetTop(ResizableRect, 0);

        var vm = DataContext as CropViewModel;
        vm.SelectedModel.IsCircle = false;
        vm.SetCornerRadiusCommand.Execute(0);

        vm.SelectedModel.CropSize = ratioName;
        // Only a preset picked on the first photo is remembered: it is saved in Singleton and
        // captured in cropFunc, so other photos can replay it with the same arguments.
        if (vm.SelectedModel == vm.CropModels.FirstOrDefault() && index != -1)
        {
            Singleton.CropIndex = index;
            Singleton.Thicknesses = vm.SelectedModel.Thicknesses.ToList();
            cropFunc = () => SetCrop(ratioName, ratioX, ratioY, index, isPixel, maxX, maxY);
        }
        var maxWidth = mainImage.Bounds.Width;
        var maxHeight = mainImage.Bounds.Height;

        // Reads only the image header through SkiaSharp to get the file's true pixel size.
        using var stream = File.OpenRead(vm.SelectedModel.Path);
        using var codec = SKCodec.Create(stream);
        var originalWidth = codec.Info.Width;
        var originalHeight = codec.Info.Height;



        // An exact size larger than the photo in either dimension falls back to ratio mode and
        // sets IsKeep, which the resize handler uses to lock the ratio. Example: 1200x630 on a
        // 1000-pixel-wide photo uses ratio 1200:630 instead.
        if (isPixel)
        {
            if (maxX > originalWidth)
            {
                isPixel = false;
                vm.SelectedModel.IsKeep = true;
            }
            if (maxY > originalHeight)
            {
                isPixel = false;
                vm.SelectedModel.IsKeep = true;
            }
        }


        // Pixel presets are named like 1080x1080, so an x in the name marks a wanted output size;
        // ratio names with a colon clear it. A pixel preset that fell back still keeps its wanted
        // size here.
        if (vm.SelectedModel.CropSize.Contains("x"))
        {
            vm.SelectedModel.WantedWidth = maxX;
            vm.SelectedModel.WantedHeight = maxY;
        }
        else
        {

            vm.SelectedModel.WantedWidth = null;
            vm.SelectedModel.WantedHeight = null;
        }

        // Scale that fits the ratio inside the image. Example: shown 400x300 with 16:9 gives
        // min(25, 33.3) = 25, so the frame is 400x225.
        var minusWidth = Math.Min(maxWidth / ratioX, maxHeight / ratioY);

        if (!isPixel)
        {
            ResizableRect.Width = ratioX * minusWidth;
            ResizableRect.Height = ratioY * minusWidth;

            vm.SelectedModel.CropWidth = Math.Round((ratioX * minusWidth) / maxWidth * vm.SelectedModel.Width, 0);
            vm.SelectedModel.CropHeight = Math.Round((ratioY * minusWidth) / maxHeight * vm.SelectedModel.Height, 0);
        }
        else
        {

            var exactWidth = maxX;
            var exactHeight = maxY;

            var minPixelSize = Math.Min(maxY, vm.SelectedModel.Height);

            vm.SelectedModel.CropWidth = Math.Round((exactWidth), 0);
            vm.SelectedModel.CropHeight = Math.Round((exactHeight), 0);

            // Maps exact pixels to the screen. Example: 1080 on a 4000-pixel-wide model shown 400
            // wide gives a frame 108 wide.
            ResizableRect.Width = exactWidth / vm.SelectedModel.Width * maxWidth;
            ResizableRect.Height = exactHeight / vm.SelectedModel.Height * maxHeight;


        }

        // Thirteen flags, one per preset button, with only the chosen index set; -1 leaves the
        // flags untouched.
        if (index != -1)
        {
            vm.SelectedModel.Thicknesses = new() { false, false, false, false, false, false, false, false, false, false, false, false, false };
            vm.SelectedModel.Thicknesses[index] = true;
            vm.SelectedModel.Thicknesses = new(vm.SelectedModel.Thicknesses.ToList());
            vm.SelectedModel.IsResetVisible = true;
        }

        // Gives layout time to apply the new size before its bounds are read for the border
        // fractions.
        await Task.Delay(100);
        var rb = ResizableRect.Bounds;
        var pb = mainImage.Bounds;
        var left = ResizableRect.TranslatePoint(new Point(0, 0), this);
        var compare = mainImage.TranslatePoint(new Point(0, 0), this);
        var score = (left.Value.X - compare.Value.X) / pb.Width;
        var scoreY = (left.Value.Y - compare.Value.Y) / pb.Height;
        var scoreX2 = (1 - ((left.Value.X - compare.Value.X + rb.Width) / pb.Width));
        var scoreY2 = (1 - ((left.Value.Y - compare.Value.Y + rb.Height) / pb.Height));
        vm.SelectedModel.XBorder1 = score;
        vm.SelectedModel.YBorder1 = scoreY;
        vm.SelectedModel.XBorder2 = scoreX2;
        vm.SelectedModel.YBorder2 = scoreY2;
        vm.SelectedModel.IsSet = true;
    }

    /// <summary>
    /// Index 0 to 8 are the ratio presets, the ones the resize handler reads to lock the aspect
    /// ratio. The returned task is not awaited.
    /// </summary>
    private void Button_Tapped1(object sender, TappedEventArgs e)
    {
        SetCrop("1:1", 1, 1, 0);
    }
    private void Button_Tapped2(object sender, TappedEventArgs e)
    {
        SetCrop("3:2", 3, 2, 1);
    }
    private void Button_Tapped3(object sender, TappedEventArgs e)
    {
        SetCrop("2:3", 2, 3, 2);
    }
    private void Button_Tapped4(object sender, TappedEventArgs e)
    {
        SetCrop("4:3", 4, 3, 3);
    }
    private void Button_Tapped5(object sender, TappedEventArgs e)
    {
        SetCrop("3:4", 3, 4, 4);
    }
    private void Button_Tapped6(object sender, TappedEventArgs e)
    {
        SetCrop("16:9", 16, 9, 5);
    }
    private void Button_Tapped7(object sender, TappedEventArgs e)
    {
        SetCrop("6:9", 6, 9, 6);
    }
    private void Button_Tapped8(object sender, TappedEventArgs e)
    {
        SetCrop("16:10", 16, 10, 7);
    }
    private void Button_Tapped9(object sender, TappedEventArgs e)
    {
        SetCrop("10:16", 10, 16, 8);
    }
    private void Button_Tapped10(object sender, TappedEventArgs e)
    {
        // Pixel presets 9 to 12 pass both the ratio to fall back on and the exact size in pixels.
        SetCrop("1080x1080", 1, 1, 9, true, 1080, 1080);
    }
    private void Button_Tapped11(object sender, TappedEventArgs e)
    {
        SetCrop("1080x1920", 9, 16, 10, true, 1080, 1920);
    }
    private void Button_Tapped12(object sender, TappedEventArgs e)
    {
        SetCrop("1200x630", 1200, 630, 11, true, 1200, 630);
    }
    private void Button_Tapped13(object sender, TappedEventArgs e)
    {
        SetCrop("820x312", 820, 312, 12, true, 820, 312);
    }
    /// <summary>
    /// Fills in every photo after the first that has no crop of its own, based on the first photo's
    /// choice, then navigates to the save view with all models.
    /// </summary>
    private async void Button_Crop(object sender, TappedEventArgs e)
    {
        var rb = ResizableRect.Bounds;
        var pb = mainImage.Bounds;

        var left = ResizableRect.TranslatePoint(new Point(0, 0), this);
        var compare = mainImage.TranslatePoint(new Point(0, 0), this);

        var score = (left.Value.X - compare.Value.X) / pb.Width;
        var scoreY = (left.Value.Y - compare.Value.Y) / pb.Height;

        var scoreX2 = (1 - ((left.Value.X - compare.Value.X + rb.Width) / pb.Width));
        var scoreY2 = (1 - ((left.Value.Y - compare.Value.Y + rb.Height) / pb.Height));

        var vm = DataContext as CropViewModel;


        var wantedWidth = vm.CropModels.First().WantedWidth;
        var wantedHeight = vm.CropModels.First().WantedHeight;

        // Starts at 1 because the first photo is the source; photos with IsSet keep their own
        // crop.
        for (int i = 1; i < vm.CropModels.Count; i++)
        {
            var crop = vm.CropModels[i];
            if (crop.IsSet == false)
            {
                crop.WantedWidth = wantedWidth;
                crop.WantedHeight = wantedHeight;

                // With a wanted size, only the right or bottom edge is trimmed to reach its ratio.
                // Example: 1080x1080 (ratio 1) on a 4000x3000 photo gives a new width of 3000, so
                // XBorder2 = 1000/4000 = 0.25.
                if (wantedWidth.HasValue && wantedHeight.HasValue)
                {
                    using var stream = File.OpenRead(crop.Path);
                    using var codec = SKCodec.Create(stream);
                    var info = codec.Info;

                    double ratioX = wantedWidth.Value / wantedHeight.Value;
                    var width = (double)info.Width;
                    var height = (double)info.Height;
                    var ratioWH = width / height;

                    var actualWidth = codec.Info.Width;
                    var actualHeight = codec.Info.Height;

                    crop.XBorder1 = 0;
                    crop.XBorder2 = 0;
                    crop.YBorder1 = 0;
                    crop.YBorder2 = 0;

                    if (ratioWH > ratioX)
                    {
                        // New width is the height scaled by the desired ratio
                        double newWidth = actualHeight * ratioX;

                        scoreX2 = (actualWidth - newWidth) / actualWidth;
                        crop.XBorder2 = scoreX2;
                    }
                    else if (ratioWH < ratioX)
                    {
                        // New height is the width divided by the desired ratio
                        double newHeight = actualWidth / ratioX;

                        scoreY2 = (actualHeight - newHeight) / actualHeight;
                        crop.YBorder2 = scoreY2;
                    }

                    // Photos without a wanted size keep whatever borders they already have.
                    // The one exception, a ratio preset on the first photo, follows this block.
                    continue;

                }
                // A ratio preset sets no wanted size: the photo gets the first photo's ratio at
                // its largest, cut from the top left like a replayed preset, in its own pixels.
                if (vm.CropModels.First().CropSize.Contains(':'))
                {
                    // Example: 16:9 on a 3000x3000 model gives fit = min(187.5, 333.3) = 187.5, so
                    // XBorder2 is 0, YBorder2 is 1 - 1687.5/3000 = 0.4375, and CropHeight rounds
                    // to 1688.
                    var ratio = vm.CropModels.First().CropSize.Split(':').Select(double.Parse).ToArray();
                    var fit = Math.Min(crop.Width / ratio[0], crop.Height / ratio[1]);
                    crop.XBorder2 = 1 - ratio[0] * fit / crop.Width;
                    crop.YBorder2 = 1 - ratio[1] * fit / crop.Height;
                    crop.CropWidth = Math.Round(ratio[0] * fit, 0);
                    crop.CropHeight = Math.Round(ratio[1] * fit, 0);
                }

            }

        }

        // The save view model gets its own list copy of the models, with the same CropModel
        // objects and the navigation service.
        var newCrop = new SaveCropViewModel(vm._navigationService, vm.CropModels.ToList());
        // Navigate to the save view
        vm._navigationService.Navigate(newCrop);

    }

    private void StackPanel_Tapped_3(object sender, TappedEventArgs e)
    {

    }
}
