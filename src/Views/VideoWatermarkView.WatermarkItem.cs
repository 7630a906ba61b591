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

        // 水印项模板
        private FuncDataTemplate<object> WatermarkItemTemplate => new FuncDataTemplate<object>((item, scope) => BuildWatermarkItem(scope));

        /// <summary>
        /// Builds one watermark item on the picture: a transparent border moved by a translate
        /// transform, holding a rotated grid with the text and image, two sets of edit and delete
        /// buttons, a dashed selection frame and a resize handle. The template must be built with a
        /// name scope, since the border and the inner grid are registered in it.
        /// </summary>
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
            // The whole item, frame and handle included, hides when IsTileVisible is false.
            border.Bind(IsVisibleProperty, new Binding("IsTileVisible"));
            // Pointer press, move and release on the border go to the view's MovableRectangle
            // handlers.
            border.PointerPressed += MovableRectangle_PointerPressed;
            border.PointerReleased += MovableRectangle_PointerReleased;
            border.PointerMoved += MovableRectangle_PointerMoved;

            var translate = new TranslateTransform();
            // Both offsets read through the border's own DataContext, so XPos and YPos shift the
            // item from where layout puts it; with both at 0 it stays where layout placed it.
            translate.Bind(TranslateTransform.XProperty, new Binding("DataContext.XPos") { Source = border });
            translate.Bind(TranslateTransform.YProperty, new Binding("DataContext.YPos") { Source = border });
            border.RenderTransform = translate;

            // The root grid has one cell, so the stack panel, frame, second button set and handle
            // are drawn on top of each other in that order.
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
            // The angle is in degrees, taken from the item's Rotation; CreateImage starts it at 0.
            var rotate = new RotateTransform();
            // Rotation applies to the text and image only; the selection frame, buttons and handle
            // stay upright.
            rotate.Bind(RotateTransform.AngleProperty, new Binding("DataContext.Rotation") { Source = shadowGrid });
            shadowGrid.RenderTransform = rotate;

            // Two text blocks are built. IsColorText shows the one coloured through the converter,
            // and IsBrushText shows the one painted with Brush directly.
            shadowGrid.Children.Add(CreateWatermarkText("!IsGradientSelected",
                new Binding("Color") { Converter = this.FindResource("RectangleColorConverter") as IValueConverter }));
            // The gradient text uses the brush from SelectedGradient directly; the two
            // IsGradientSelected bindings make exactly one of the two text blocks visible.
            shadowGrid.Children.Add(CreateWatermarkText("IsGradientSelected", new Binding("SelectedGradient")));

            var image = new Image { HorizontalAlignment = HorizontalAlignment.Center };
            // Size changes of the image are reported to the view's Image_SizeChanged handler.
            image.SizeChanged += Image_SizeChanged;
            image.Bind(Image.SourceProperty, new Binding("ImagePath") { Converter = this.FindResource("ImageSourceConverter") as IValueConverter });
            // Opacity runs from 0 to 1; CreateImage sets Transparency to 1.0, fully opaque.
            image.Bind(OpacityProperty, new Binding("Transparency"));
            // The image is shown only for image marks; the text blocks are hidden by the gradient
            // flags, not by IsText.
            image.Bind(IsVisibleProperty, new Binding("IsImage"));
            // The image height follows FontSize, so text and image watermarks share one size
            // value.
            image.Bind(HeightProperty, new Binding("Size") { StringFormat = "F2" });
            shadowGrid.Children.Add(image);

            stackPanel.Children.Add(shadowGrid);
            // The first button set sits in the stack panel, below the text or image.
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
            // Dash lengths are in stroke-thickness units, so 4 and 2 at thickness 2 give 8-unit
            // dashes and 4-unit gaps.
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
            // Press, move and release on the handle go to their own handlers, separate from the
            // border's.
            handle.Bind(IsVisibleProperty, new Binding("IsSelected"));
            handle.PointerPressed += Border_PointerPressed_4;
            handle.PointerReleased += Border_PointerReleased;
            handle.PointerMoved += Border_PointerMoved;
            root.Children.Add(handle);

            return border;
        }

        /// <summary>
        /// Builds one text layer bound to the item's text, size, opacity, font, underline and
        /// shadow; the caller picks the visibility path and the foreground binding.
        /// </summary>
        private TextBlock CreateWatermarkText(string visibleProperty, BindingBase foreground)
        {
            var textBlock = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
            textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("Font.Path"));
            textBlock.Bind(TextBlock.TextDecorationsProperty,
                new Binding("IsUnderline") { Converter = this.FindResource("UnderlineConverter") as IValueConverter });
            textBlock.SizeChanged += TextBlock_SizeChanged;
            // A leading ! in the path negates the bound boolean, which is how the colour text
            // shows when no gradient is selected.
            textBlock.Bind(IsVisibleProperty, new Binding(visibleProperty));
            textBlock.Bind(OpacityProperty, new Binding("Transparency"));
            textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
            textBlock.Bind(TextBlock.ForegroundProperty, foreground);
            textBlock.Bind(TextBlock.FontSizeProperty, new Binding("Size") { StringFormat = "F2" });

            // The converter gets ShadowOpacity, BlurRadius and ShadowColor in that order, matching
            // the order the bindings are added.
            var effect = new MultiBinding { Converter = this.FindResource("ShadowEffectConverter") as IMultiValueConverter };
            effect.Bindings.Add(new Binding("ShadowOpacity"));
            effect.Bindings.Add(new Binding("BlurRadius"));
            effect.Bindings.Add(new Binding("ShadowColor"));
            textBlock.Bind(EffectProperty, effect);
            return textBlock;
        }

        // 编辑/删除按钮
        private Grid CreateActionButtons()
        {
            // The buttons sit at the bottom right, with a top margin of 10 and a right margin of
            // 30.
            var grid = new Grid
            {
                Margin = new Thickness(0, 10, 30, 0),
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
            };
            // Both button sets are bound to IsSelected, so they show only while the item is
            // selected.
            grid.Bind(IsVisibleProperty, new Binding("IsSelected"));
            grid.ColumnDefinitions.Add(new ColumnDefinition());
            grid.ColumnDefinitions.Add(new ColumnDefinition());

            // Edit goes in column 0 with rounded corners; delete goes in column 1, spaced 10 units
            // from it.
            var edit = CreateActionButton(0, "OpenEditPopupCommand", Brush.Parse("#FF6510"), "edit.png");
            edit.CornerRadius = new CornerRadius(5);
            grid.Children.Add(edit);

            var delete = CreateActionButton(1, "RemoveWatemarkCommand", Brush.Parse("#F3F3F3"), "bin.png");
            delete.Margin = new Thickness(10, 0, 0, 0);
            grid.Children.Add(delete);

            return grid;
        }

        /// <summary>
        /// Builds a 35 by 35 button inside a border placed in the given grid column, with a
        /// coloured face and a 20 by 20 icon.
        /// </summary>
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

            // The background brush is painted by this content grid, not by the button itself.
            var content = new Grid { Background = background, Width = 35, Height = 35 };
            // The icon is loaded from embedded assets as a new bitmap on every call.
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
    }
}
