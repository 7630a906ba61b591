/*
 * Builds the visual for one watermark entirely from bindings to its data context: an outer border
 * shifted by OffsetX/OffsetY holds a rotated grid that stacks a shadow text, the main text and an
 * image in one cell. Every child's size changes are routed to the view's size-changed handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace WatermarkDesktop.Views
{
    public partial class VideoWatermarkView : UserControl
    {
        private Control BuildWatermarkItem()
        {
            var border = new Border();
            border.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
            border.HorizontalAlignment = HorizontalAlignment.Center;
            border.Padding = new Thickness(0, 0, 0, 0);
            border.Margin = new Thickness(0, 0, 0, 0);
            border.Name = "border";

            // Gives the border its own name scope with itself registered as "border", so a lookup
            // of that name from inside this item resolves to this border.
            var nameScope = new NameScope();
            nameScope.Register("border", border);
            NameScope.SetNameScope(border, nameScope);

            // The translation sits on the border and the rotation on the inner grid, so the offset
            // moves content that is already rotated about its own centre.
            var translate = new TranslateTransform();
            translate.Bind(TranslateTransform.XProperty, new Binding("OffsetX"));
            translate.Bind(TranslateTransform.YProperty, new Binding("OffsetY"));
            border.RenderTransform = translate;

            var grid = new Grid();
            border.Child = grid;
            grid.HorizontalAlignment = HorizontalAlignment.Center;

            var rotate = new RotateTransform();
            rotate.Bind(RotateTransform.AngleProperty, new Binding("Rotation"));
            grid.RenderTransform = rotate;

            // If a resource is missing or is not a converter, the `as` cast yields null and the
            // binding passes values through unconverted.
            var underlineConverter = this.FindResource("UnderlineConverter") as IValueConverter;
            var imageSourceConverter = this.FindResource("ImageSourceConverter") as IValueConverter;

            // The shadow and the main text differ only in the paths for visibility and brush;
            // font, decoration, opacity, text and size share the same bindings.
            TextBlock CreateTextBlock(string visiblePath, string brushPath)
            {
                var textBlock = new TextBlock();
                textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("Font.FontFamily"));
                textBlock.Bind(TextBlock.TextDecorationsProperty, new Binding("IsUnderline") { Converter = underlineConverter });
                textBlock.HorizontalAlignment = HorizontalAlignment.Center;
                textBlock.SizeChanged += TextBlock_SizeChanged;
                textBlock.Bind(Visual.IsVisibleProperty, new Binding(visiblePath));
                textBlock.Bind(Visual.OpacityProperty, new Binding("Opacity"));
                textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
                textBlock.Bind(TextBlock.ForegroundProperty, new Binding(brushPath));
                textBlock.Bind(TextBlock.FontSizeProperty, new Binding("Size"));
                return textBlock;
            }

            // All children share one grid cell and are drawn in the order they are added, so the
            // shadow lies beneath the text and the image lies on top.
            grid.Children.Add(CreateTextBlock("IsShadowVisible", "ShadowBrush"));
            grid.Children.Add(CreateTextBlock("IsTextVisible", "TextBrush"));

            var image = new Image();
            grid.Children.Add(image);
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.SizeChanged += Image_SizeChanged;
            image.Bind(Image.SourceProperty, new Binding("ImagePath") { Converter = imageSourceConverter });
            image.Bind(Visual.OpacityProperty, new Binding("Opacity"));
            image.Bind(Visual.IsVisibleProperty, new Binding("IsImageVisible"));
            // The image height uses the same Size value as the text's font size, so an image
            // watermark scales with the same setting.
            image.Bind(Layoutable.HeightProperty, new Binding("Size"));

            return border;
        }
    }
}
