/*
 * Runs the crop frame drawn over the shown photo: it resizes and moves the frame with the pointer,
 * turns a square circular crop on and off, reads typed sizes, and resets everything to the full
 * photo. Pointer presses set _isResizing or _isDragging and record start values. Moves read those
 * values to size or place ResizableRect on its canvas. Releases turn the frame's position into
 * border fractions of mainImage, stored on the view model's SelectedModel. Sizes are converted
 * between mainImage display units and photo pixels through SelectedModel.Width and Height, and
 * isShift from the key handlers locks the aspect ratio while resizing.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Layout;
using System;
using System.Linq;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views
{
    public partial class CropView : UserControl
    {
        /// <summary>
        /// Puts the model back to an uncropped state: the crop size equals the photo size, the
        /// wanted size and ratio keeping are cleared, and the frame sits at the canvas origin sized
        /// to the shown photo. DataContext must be a CropViewModel with a selected model.
        /// </summary>
        private void Button_Reset(object sender, TappedEventArgs e)
        {

            var s = DataContext as CropViewModel;
            s.SelectedModel.IsResetVisible = false;
            s.SelectedModel.CropSize = "";
            s.SelectedModel.CropHeight = s.SelectedModel.Height;
            s.SelectedModel.CropWidth = s.SelectedModel.Width;
            s.SelectedModel.WantedHeight = null;
            s.SelectedModel.WantedWidth = null;
            s.SelectedModel.IsKeep = false;
            // The stored frame and the preset highlight go back to the full photo as well.
            s.SelectedModel.XBorder1 = s.SelectedModel.YBorder1 = s.SelectedModel.XBorder2 = s.SelectedModel.YBorder2 = 0;
            // All thirteen flags are cleared. During a pointer resize, any of the first eight
            // being set keeps the aspect ratio.
            s.SelectedModel.Thicknesses = [false, false, false, false, false, false, false, false, false, false, false, false, false];
            ResizableRect.ClearValue(WidthProperty);
            ResizableRect.ClearValue(HeightProperty);
            Canvas.SetLeft(ResizableRect, 0);
            Canvas.SetTop(ResizableRect, 0);
            ResizableRect.Width = mainImage.Bounds.Width;
            ResizableRect.Height = mainImage.Bounds.Height;

        }
        private void TextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            var s = DataContext as CropViewModel;
            try
            {

                if (sender is TextBox box)
                {
                    string text = box.Text;
                    // Text with a separator is split into two numbers, the first passed as h and
                    // the second as w. For example, "1920x1080" gives h 1920 and w 1080. The split
                    // uses the raw text, while the first argument is the trimmed, lowercased text.
                    if (text.Contains("x") || text.Contains(":"))
                    {
                        // When the text has both separators, "x" wins. Only that form sends true
                        // and repeats the numbers in the last two arguments; ":" sends false and
                        // zeros.
                        if (text.Contains("x"))
                        {
                            double h = double.Parse(text.Split("x")[0]);
                            double w = double.Parse(text.Split("x")[1]);
                            SetCrop(text.Trim().ToLower(), h, w, -1, true, h, w);
                        }
                        else
                        {
                            double h = double.Parse(text.Split(":")[0]);
                            double w = double.Parse(text.Split(":")[1]);
                            SetCrop(text.Trim().ToLower(), h, w, -1, false, 0, 0);
                        }
                    }
                    else
                    {
                        // Text with neither separator clears the presets and hides the reset
                        // button.
                        s.SelectedModel.Thicknesses = [false, false, false, false, false, false, false, false, false, false, false, false, false];
                        s.SelectedModel.IsResetVisible = false;
                    }
                }
                else
                {

                    s.SelectedModel.Thicknesses = [false, false, false, false, false, false, false, false, false, false, false, false, false];
                    s.SelectedModel.IsResetVisible = false;
                }
            }
            catch
            {
                // A number that can't be parsed, such as "16x" or "a:b", lands here and gets the
                // same clearing. The inner catch also swallows a failure here, such as no model
                // being set.
                try
                {

                    s.SelectedModel.Thicknesses = [false, false, false, false, false, false, false, false, false, false, false, false, false];
                    s.SelectedModel.IsResetVisible = false;
                }
                catch { }
            }
        }
        private void UserControl_KeyDown(object sender, KeyEventArgs e)
        {
            // Only the left Shift key sets the ratio lock.
            if (e.Key == Key.LeftShift)
            {
                isShift = true;
            }
        }



        private void UserControl_KeyUp_1(object sender, KeyEventArgs e)
        {

            // Releasing any key clears the lock, so releasing another key while Shift is held also
            // ends it.
            isShift = false;
        }
        private void Button_Tapped_4(object sender, TappedEventArgs e)
        {
            var s = DataContext as CropViewModel;
            // Turning the circle on squares the frame to its shorter side. Turning it off only
            // drops the radius and leaves the frame size and crop values as they are.
            if(!s.SelectedModel.IsCircle)
            {
                var x = ResizableRect.Bounds.Width > ResizableRect.Bounds.Height ? ResizableRect.Bounds.Height : ResizableRect.Bounds.Width;
                // The frame's bounds are rounded to whole pixels and can pass the photo shown.
                x = Math.Min(x, Math.Min(mainImage.Bounds.Width, mainImage.Bounds.Height));
                ResizableRect.Width = x;
                ResizableRect.Height = x;
                s.SelectedModel.IsCircle = true;
                // The radius passed is half the side.
                s.SetCornerRadiusCommand.Execute(x/2);
                // The square is stored as border fractions, drops any wanted size, and its side
                // becomes photo pixels for the readout and the file.
                s.SelectedModel.XBorder2 = 1 - s.SelectedModel.XBorder1 - x / mainImage.Bounds.Width;
                s.SelectedModel.YBorder2 = 1 - s.SelectedModel.YBorder1 - x / mainImage.Bounds.Height;
                s.SelectedModel.WantedWidth = s.SelectedModel.WantedHeight = null;
                s.SelectedModel.IsSet = true;
                // Example: a 200-unit side on a 400-unit-wide display of a 2000-pixel-wide photo
                // gives 1000 for both the crop width and the crop height.
                x = x / mainImage.Bounds.Width * s.SelectedModel.Width;
                s.SelectedModel.CropWidth = Math.Round(x, 0);
                s.SelectedModel.CropHeight = Math.Round(x, 0);
                s.SelectedModel.Thicknesses = [false, false, false, false, false, false, false, false, false, false, false, false, false];
                s.SelectedModel.CropSize = "";
            }
            else
            {
                s.SelectedModel.IsCircle = false;
                s.SetCornerRadiusCommand.Execute(0);
                s.SelectedModel.Thicknesses = [false, false, false, false, false, false, false, false, false, false, false, false, false];
            }

        }


        private void TextBox_TextChanged_1(object sender, TextChangedEventArgs e)
        {
            try
            {
                // The command's task is not awaited, so the catch only sees exceptions raised
                // before it starts, such as a missing view model.
                var box = sender as TextBox;
                (DataContext as CropViewModel).FilterFilesCommand.ExecuteAsync(box.Text);
            }
            catch { }
        }

        private void OnPointerPressed(object sender, PointerPressedEventArgs e)
        {
            _isResizing = true;
            // The start point is in this control's coordinates, and the start size is taken from
            // the frame's set Width and Height. Marking the press handled stops it from routing
            // further.
            _startPoint = e.GetPosition(this);
            _startWidth = ResizableRect.Width;
            _startHeight = ResizableRect.Height;
            e.Handled = true;
        }
        private void OnPointerMoved(object sender, PointerEventArgs e)
        {
            if (_isResizing)
            {
                var s = DataContext as CropViewModel;
                Point currentPoint = e.GetPosition(this);
                Vector delta = currentPoint - _startPoint;

                // Each side has a minimum of 50 display units.
                double newWidth = Math.Max(50, _startWidth + delta.X);
                double newHeight = Math.Max(50, _startHeight + delta.Y);
                // The ratio is locked if any of the first eight preset flags is set, Shift is
                // held, the circle is on, or the model keeps its ratio.
                if (s.SelectedModel.Thicknesses.Take(8).Any(t => t == true) || isShift || s.SelectedModel.IsCircle || s.SelectedModel.IsKeep)
                {

                    // Example: starting at 200x100 gives a ratio of 2, so dragging 60 to the right
                    // gives 260x130. If the photo shows only 120 high, this becomes 240x120.
                    double originalRatio = _startWidth / _startHeight;
                    newHeight = newWidth / originalRatio;
                    if (newHeight > mainImage.Bounds.Height)
                    {
                        newHeight = mainImage.Bounds.Height;
                        newWidth = newHeight * originalRatio;
                    }
                    if (newWidth > mainImage.Bounds.Width)
                    {
                        newWidth = mainImage.Bounds.Width;
                        newHeight = newWidth / originalRatio;
                    }
                    if (newHeight < 50)
                    {
                        newHeight = 50;
                        newWidth = newHeight * originalRatio;
                    }
                    if (newWidth < 50)
                    {
                        newWidth = 50;
                        newHeight = newWidth / originalRatio;
                    }





                }
                // These clamps run whether or not the ratio is locked. They keep the frame within
                // the photo from its current corner.
                newWidth = Math.Min(newWidth, mainImage.Bounds.Width);
                newHeight = Math.Min(newHeight, mainImage.Bounds.Height);
                double currentLeft = Canvas.GetLeft(ResizableRect);
                double currentTop = Canvas.GetTop(ResizableRect);
                // Canvas.GetLeft returns NaN when no position was ever set, which counts as 0
                // here.
                if (double.IsNaN(currentLeft)) currentLeft = 0;
                if (double.IsNaN(currentTop)) currentTop = 0;
                // Example: with left at 300, width 250 and a 500-wide photo, the width becomes
                // 200.
                if (currentLeft + newWidth > mainImage.Bounds.Width)
                    newWidth = mainImage.Bounds.Width - currentLeft;
                if (currentTop + newHeight > mainImage.Bounds.Height)
                    newHeight = mainImage.Bounds.Height - currentTop;
                ResizableRect.Width = newWidth;
                ResizableRect.Height = newHeight;

                // Display size is scaled to photo pixels. For example, 150 of 600 display units on
                // a 4000-pixel photo gives 1000.
                s.SelectedModel.CropWidth = Math.Round((ResizableRect.Bounds.Width / mainImage.Bounds.Width) * s.SelectedModel.Width, 0);
                s.SelectedModel.CropHeight = Math.Round((ResizableRect.Bounds.Height / mainImage.Bounds.Height) * s.SelectedModel.Height, 0);
                if (s.SelectedModel.IsCircle)
                {
                    // In circle mode the radius follows half the new height.
                    s.SetCornerRadiusCommand.Execute(ResizableRect.Bounds.Height / 2);
                }



            }
        }
        private void OnPointerReleased(object sender, PointerReleasedEventArgs e)
        {
            _isResizing = false;
            e.Handled = true;
            // Each border is a fraction of the shown photo. X1 is the left gap and X2 the right
            // gap. Example: a photo 400 wide with the frame at 100 and 200 wide gives 0.25 for X1
            // and 1 − 300/400 = 0.25 for X2.
            var rect = ResizableRect.Bounds;
            var parent = mainImage.Bounds;

            // Both corners are translated into this control's space, so their difference is the
            // frame's offset over the photo.
            var rectPos1 = ResizableRect.TranslatePoint(new Point(0, 0), this);
            var parentPos1 = mainImage.TranslatePoint(new Point(0, 0), this);
            var relativeX1 = (rectPos1.Value.X - parentPos1.Value.X) / parent.Width;
            var relativeY1 = (rectPos1.Value.Y - parentPos1.Value.Y) / parent.Height;
            var relativeX2 = 1 - ((rectPos1.Value.X - parentPos1.Value.X + rect.Width) / parent.Width);
            var relativeY2 = 1 - (((rectPos1.Value.Y - parentPos1.Value.Y + rect.Height)) / parent.Height);
            var s = DataContext as CropViewModel;
            s.SelectedModel.XBorder1 = relativeX1;
            s.SelectedModel.YBorder1 = relativeY1;
            s.SelectedModel.XBorder2 = relativeX2;
            s.SelectedModel.YBorder2 = relativeY2;
            s.SelectedModel.IsSet = true;
        }
        private void OnPointerCaptureLost(object sender, PointerCaptureLostEventArgs e)
        {
            // A lost capture ends the resize without storing new borders.
            _isResizing = false;
        }

        private void ResizeHandleCorner_PointerPressed(object sender, PointerPressedEventArgs e)
        {
            Point p = e.GetPosition(ResizeHandleCorner);
            // A press inside the corner handle's own area returns unhandled and does not start a
            // move.
            if (p.X >= 0 && p.X <= ResizeHandleCorner.Bounds.Width && p.Y >= 0 && p.Y <= ResizeHandleCorner.Bounds.Height)
            {
                return;
            }
            _isDragging = true;
            // The drag start is measured over mainImage, and the frame's start comes from its
            // canvas position.
            _dragStartPoint = e.GetPosition(mainImage);
            _rectStartPosition = new Point(Canvas.GetLeft(ResizableRect), Canvas.GetTop(ResizableRect));
            e.Handled = true;
        }
        private void ResizeHandleCorner_PointerMoved(object sender, PointerEventArgs e)
        {
            if (_isDragging)
            {
                Point currentPoint = e.GetPosition(mainImage);
                Vector delta = currentPoint - _dragStartPoint;

                double newLeft = _rectStartPosition.X + delta.X;
                double newTop = _rectStartPosition.Y + delta.Y;

                // The frame's left can range from 0 to the photo width minus the frame width.
                // Example: a 500-wide photo and a 200-wide frame allow 0 to 300.
                double maxLeft = mainImage.Bounds.Width - ResizableRect.Bounds.Width;
                double maxTop = mainImage.Bounds.Height - ResizableRect.Bounds.Height;

                newLeft = Math.Clamp(newLeft, 0, maxLeft);
                newTop = Math.Clamp(newTop, 0, maxTop);

                Canvas.SetLeft(ResizableRect, newLeft);
                Canvas.SetTop(ResizableRect, newTop);
            }
        }
        private void ResizeHandleCorner_PointerReleased(object sender, PointerReleasedEventArgs e)
        {
            // Moving only repositions the frame. The model's borders change here on release, by
            // the same calculation as a resize release.
            _isDragging = false;
            e.Handled = true;
            var rect = ResizableRect.Bounds;
            var parent = mainImage.Bounds;

            var rectPos1 = ResizableRect.TranslatePoint(new Point(0, 0), this);
            var parentPos1 = mainImage.TranslatePoint(new Point(0, 0), this);
            var relativeX1 = (rectPos1.Value.X - parentPos1.Value.X) / parent.Width;
            var relativeY1 = (rectPos1.Value.Y - parentPos1.Value.Y) / parent.Height;
            var relativeX2 = 1 - ((rectPos1.Value.X - parentPos1.Value.X + rect.Width) / parent.Width);
            var relativeY2 = 1 - (((rectPos1.Value.Y - parentPos1.Value.Y + rect.Height)) / parent.Height);
            var s = DataContext as CropViewModel;
            s.SelectedModel.XBorder1 = relativeX1;
            s.SelectedModel.YBorder1 = relativeY1;
            s.SelectedModel.XBorder2 = relativeX2;
            s.SelectedModel.YBorder2 = relativeY2;
            s.SelectedModel.IsSet = true;
        }
        private void ResizeHandleCorner_PointerCaptureLost(object? sender, PointerCaptureLostEventArgs e)
        {
            // A lost capture stops the move and leaves the stored borders unchanged.
            _isDragging = false;
        }
    }
}
