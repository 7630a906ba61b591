// VideoWatermarkView.axaml.cs
using AsyncImageLoader;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using CommunityToolkit.Mvvm.Messaging;
using System;
using System.Timers;
using WatermarkDesktop.Core;
using WatermarkDesktop.Messages;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views
{
    public partial class VideoWatermarkView : UserControl
    {
        private Timer timer = new Timer(100);
        private Point lastMousePosition;
        private TranslateTransform translateTransform;

        private bool isPressed = false;
        private Rectangle rectangle;
        private Rectangle CreateRectangle()
        {
            // 虚线矩形
            rectangle = new Rectangle
            {
                Stroke = PublicParameter.redBrush, // 虚线颜色
                StrokeThickness = 2, // 虚线粗细
                RadiusX = 7,
                RadiusY = 7,
                StrokeDashArray = new AvaloniaList<double>(4, 2) // 虚线间隔
            };

            return rectangle;
        }

        public VideoWatermarkView()
        {
            InitializeComponent();
            //水印
            {
                // 把虚线矩形添加到Canvas作为背景
                canvas.Children.Insert(0, CreateRectangle());

                // This cast requires the XAML to give movableRectangle a TranslateTransform. Any
                // other transform, or none, throws here when the view is constructed.
                translateTransform = (TranslateTransform)movableRectangle.RenderTransform;
                // A true value shows the frame and pushes its position; a false value hides it and
                // detaches the tick handler.
                WeakReferenceMessenger.Default.Register<WatermarkPositionMessage>(this, (r, m) =>
                {
                    if (m.Value)
                    {
                        movableRectangle.IsVisible = true;
                        Watermark();
                    }
                    else
                    {
                        movableRectangle.IsVisible = false;
                        timer.Elapsed -= Timer_Elapsed;
                    }
                });

            }

        }

        // 水印项模板
        private FuncDataTemplate<object> WatermarkItemTemplate => new FuncDataTemplate<object>((item, scope) => BuildWatermarkItem(scope));

        private Control BuildWatermarkItem(INameScope scope)
        {
            var border = new Border
            {
                Name = "border",
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Center,
                Padding = new Thickness(0),
                Margin = new Thickness(0),
            };
            // Registering the name lets lookups by "border" resolve inside this template's name
            // scope.
            scope.Register("border", border);
            border.DoubleTapped += Border_DoubleTapped_17;
            border.Bind(IsVisibleProperty, new Binding("IsShow"));
            border.PointerPressed += MovableRectangle_PointerPressed;
            border.PointerReleased += MovableRectangle_PointerReleased;
            border.PointerMoved += MovableRectangle_PointerMoved;

            var translate = new TranslateTransform();
            translate.Bind(TranslateTransform.XProperty, new Binding("X"));
            translate.Bind(TranslateTransform.YProperty, new Binding("Y"));
            border.RenderTransform = translate;

            var root = new Grid();
            border.Child = root;

            var stackPanel = new StackPanel();
            root.Children.Add(stackPanel);

            // 带角度的文字/图片
            var shadowGrid = new Grid
            {
                Name = "ssGrid",
                HorizontalAlignment = HorizontalAlignment.Center,
            };
            // Registered so "ssGrid" can be found by name within the item's scope.
            scope.Register("ssGrid", shadowGrid);
            var rotate = new RotateTransform();
            // Rotation applies to the text and image only; the selection frame, buttons and handle
            // stay upright.
            rotate.Bind(RotateTransform.AngleProperty, new Binding("Angle"));
            shadowGrid.RenderTransform = rotate;

            // Two text blocks are built. IsColorText shows the one coloured through the converter,
            // and IsBrushText shows the one painted with Brush directly.
            shadowGrid.Children.Add(CreateWatermarkText("IsColorText",
                new Binding("Color") { Converter = this.FindResource("RectangleColorConverter") as IValueConverter }));
            shadowGrid.Children.Add(CreateWatermarkText("IsBrushText", new Binding("Brush")));

            var image = new Image { HorizontalAlignment = HorizontalAlignment.Center };
            image.SizeChanged += Image_SizeChanged;
            image.Bind(ImageLoader.SourceProperty, new Binding("ImageUrl"));
            image.Bind(OpacityProperty, new Binding("Opacity"));
            image.Bind(IsVisibleProperty, new Binding("IsImage"));
            // The image height follows FontSize, so text and image watermarks share one size
            // value.
            image.Bind(HeightProperty, new Binding("FontSize") { StringFormat = "F2" });
            shadowGrid.Children.Add(image);

            stackPanel.Children.Add(shadowGrid);
            stackPanel.Children.Add(CreateActionButtons());

            // 选中时的虚线框
            var frame = new Grid
            {
                Background = Brushes.Transparent,
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
            // The dashed selection frame and the resize handle both appear only while the item is
            // selected.
            frame.Bind(IsVisibleProperty, new Binding("IsSelected"));
            frame.Children.Add(new Rectangle
            {
                StrokeDashArray = new AvaloniaList<double>(4, 2),
                Stroke = Brush.Parse("#FF6510"),
                StrokeThickness = 2,
                RadiusX = 7,
                RadiusY = 7,
            });
            root.Children.Add(frame);

            // A second set of edit and delete buttons is added to the root grid, in addition to
            // the set in the stack panel. Both sets follow IsEdit.
            root.Children.Add(CreateActionButtons());

            // 缩放手柄
            var handle = new Border
            {
                Width = 15,
                Height = 15,
                Background = Brush.Parse("#FF6510"),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Cursor = new Cursor(StandardCursorType.SizeNorthSouth),
            };
            handle.Bind(IsVisibleProperty, new Binding("IsSelected"));
            handle.PointerPressed += Border_PointerPressed_4;
            handle.PointerReleased += Border_PointerReleased;
            handle.PointerMoved += Border_PointerMoved;
            root.Children.Add(handle);

            return border;
        }

        private TextBlock CreateWatermarkText(string visibleProperty, IBinding foreground)
        {
            var textBlock = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("Font.FontFamily"));
            textBlock.Bind(TextBlock.TextDecorationsProperty,
                new Binding("Underline") { Converter = this.FindResource("UnderlineConverter") as IValueConverter });
            textBlock.SizeChanged += TextBlock_SizeChanged;
            textBlock.Bind(IsVisibleProperty, new Binding(visibleProperty));
            textBlock.Bind(OpacityProperty, new Binding("Opacity"));
            textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
            textBlock.Bind(TextBlock.ForegroundProperty, foreground);
            textBlock.Bind(TextBlock.FontSizeProperty, new Binding("FontSize") { StringFormat = "F2" });

            var effect = new MultiBinding { Converter = this.FindResource("ShadowEffectConverter") as IMultiValueConverter };
            effect.Bindings.Add(new Binding("IsShadow"));
            effect.Bindings.Add(new Binding("ShadowColor"));
            effect.Bindings.Add(new Binding("ShadowBlur"));
            textBlock.Bind(EffectProperty, effect);
            return textBlock;
        }

        // 编辑/删除按钮
        private Grid CreateActionButtons()
        {
            var grid = new Grid
            {
                Margin = new Thickness(0, 10, 30, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            grid.Bind(IsVisibleProperty, new Binding("IsEdit"));
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            var edit = CreateActionButton(0, "EditCommand", Brush.Parse("#FF6510"), "edit.png");
            edit.CornerRadius = new CornerRadius(5);
            grid.Children.Add(edit);

            var delete = CreateActionButton(1, "DeleteCommand", Brush.Parse("#F3F3F3"), "bin.png");
            delete.Margin = new Thickness(10, 0, 0, 0);
            grid.Children.Add(delete);

            return grid;
        }

        private Border CreateActionButton(int column, string command, IBrush background, string icon)
        {
            var border = new Border { Width = 35, Height = 35 };
            Grid.SetColumn(border, column);

            var button = new Button { Width = 35, Height = 35 };
            // The command is looked up on the enclosing ItemsControl's DataContext. The item's own
            // DataContext is the watermark item, not the object that owns the commands.
            button.Bind(Button.CommandProperty, new Binding($"DataContext.{command}")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });

            var content = new Grid { Background = background, Width = 35, Height = 35 };
            content.Children.Add(new Image
            {
                Source = new Bitmap(AssetLoader.Open(new Uri($"avares://WatermarkDesktop/Assets/Images/{icon}"))),
                Height = 20,
                Width = 20,
            });
            button.Content = content;
            border.Child = button;
            return border;
        }

        // 鼠标按下事件处理程序
        private void MovableRectangle_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            // The position is taken relative to the top level rather than the frame. The frame
            // itself moves under the pointer, so deltas measured against it would shrink each
            // step.
            lastMousePosition = e.GetPosition(null);
            isPressed = true;
        }

        // 鼠标释放事件处理程序
        private void MovableRectangle_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {
            isPressed = false;
        }

        // 鼠标移动事件处理程序
        private void MovableRectangle_PointerMoved(object? sender, PointerEventArgs e)
        {
            if (DataContext is VideoWatermarkViewModel viewModel)
            {
                // Dragging happens only while the pointer is held down, adding has been turned on
                // by a press, and the watermark type is 2.
                if (isPressed && viewModel.Add && viewModel.WaterType == 2)
                {
                    Point currentMousePosition = e.GetPosition(null);
                    // Only the change since the last move event is applied, so the offset
                    // accumulates step by step instead of snapping the frame's corner to the
                    // pointer.
                    Vector delta = currentMousePosition - lastMousePosition;
                    lastMousePosition = currentMousePosition;
                    // 更新矩形的位置
                    var x = translateTransform.X + delta.X;
                    var y = translateTransform.Y + delta.Y;
                    // Each axis is clamped on its own, so a drag that hits the left or right edge
                    // still moves vertically. The pointer delta is used up either way, so the
                    // frame does not catch up later when the pointer comes back inside.
                    if (x >= 0 && x + movableRectangle.Bounds.Width <= canvas.Bounds.Width)
                    {
                        translateTransform.X += delta.X;
                    }
                    if (y >= 0 && y + movableRectangle.Bounds.Height <= canvas.Bounds.Height)
                    {
                        translateTransform.Y += delta.Y;
                    }
                    // The view model gets the centre of the frame, not its corner. For example,
                    // translate X 100 with width 80 gives X = 140. The cast to int truncates the
                    // fraction.
                    viewModel.X = (int)(translateTransform.X + movableRectangle.Bounds.Width / 2);
                    viewModel.Y = (int)(translateTransform.Y + movableRectangle.Bounds.Height / 2);

                }
            }

        }

        //阴影文字
        private void TextBlock_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            TextBlock? textBlock = sender as TextBlock;
            if (textBlock != null)
            {
                // The text is turned by 4 degrees and placed in a wrapper turned back by -4
                // degrees. The two rotations cancel, but the text is moved out of ssGrid into that
                // wrapper.
                textBlock.RenderTransform = new RotateTransform(4);
                var item = new ContentControl { Content = textBlock };
                ssGrid.Children.Remove(textBlock);
                item.RenderTransform = new RotateTransform(-4);
                ssGrid.Children.Add(item);
            }
        }

        private void Timer_Elapsed(object sender, ElapsedEventArgs e)
        {
            if (DataContext is VideoWatermarkViewModel viewModel)
            {
                // The timer is stopped before processing, so each Watermark call yields a single
                // ProcessMessage about 100 ms later. The handler runs on a System.Timers
                // thread-pool thread, not the UI thread.
                timer.Stop();
                viewModel.ProcessMessage();
            }
        }

        //水印设置
        private void Watermark()
        {
            if (DataContext is VideoWatermarkViewModel viewModel)
            {
                // The message is processed right away and then once more after the timer tick,
                // once layout has settled the frame's bounds.
                viewModel.ProcessMessage();
                // The same centre formula as the drag, so the rectangle message matches what
                // dragging reports.
                viewModel.ProcessRectangleMessage(new RectangleModel
                {
                    X = (int)(translateTransform.X + movableRectangle.Bounds.Width / 2),
                    Y = (int)(translateTransform.Y + movableRectangle.Bounds.Height / 2),
                });

                if (timer == null)
                {
                    timer = new Timer(100);
                }
                timer.Interval = 100;
                // The handler is attached only while the timer is idle. This keeps repeated calls
                // during a pending tick from stacking subscriptions. Hiding the frame detaches it
                // again.
                if (!timer.Enabled)
                {
                    timer.Elapsed += Timer_Elapsed;
                }
                timer.Start();
            }
        }

        //submit
        private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
        {
            if (DataContext is VideoWatermarkViewModel viewModel)
            {
                // Pressing this turns on adding, which the drag handler requires before it moves
                // the frame.
                viewModel.Add = true;
            }
        }

        private void Border_PointerReleased(object? sender, PointerReleasedEventArgs e)
        {

        }


        private void gif_DataContextChanged(object? sender, System.EventArgs e)
        {
            if (DataContext is VideoWatermarkViewModel viewModel)
            {
                // The position is re-sent whenever the data context changes, so a new view model
                // starts with the frame's current centre.
                viewModel.ProcessMessage();
                viewModel.ProcessRectangleMessage(new RectangleModel
                {
                    X = (int)(translateTransform.X + movableRectangle.Bounds.Width / 2),
                    Y = (int)(translateTransform.Y + movableRectangle.Bounds.Height / 2),
                });
            }
        }

        private void Image_SizeChanged(object? sender, SizeChangedEventArgs e)
        {
            if (DataContext is VideoWatermarkViewModel viewModel)
            {
                // A change in image size changes the layout, so the centre is reported again.
                viewModel.ProcessMessage();
                viewModel.ProcessRectangleMessage(new RectangleModel
                {
                    X = (int)(translateTransform.X + movableRectangle.Bounds.Width / 2),
                    Y = (int)(translateTransform.Y + movableRectangle.Bounds.Height / 2),
                });
            }
        }

        private void Border_DoubleTapped(object? sender, TappedEventArgs e)
        {
            if (DataContext is VideoWatermarkViewModel viewModel)
            {
                // A double tap turns adding off, so further drags are ignored.
                viewModel.Add = false;
            }
        }
    }
}
