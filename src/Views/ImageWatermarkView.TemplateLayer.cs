/*
 * Builds the visual tree for one watermark tile in code, as a data template would. Each property
 * comes from a binding without a named source, so values follow the inherited DataContext. A
 * Border moves the tile by XPos/YPos and holds a Grid rotated by Rotation. The Grid stacks two
 * text variants and an image, and each one's visibility is bound to its own flag.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;

namespace WatermarkDesktop.Views;

public partial class ImageWatermarkView : UserControl
{
    private Control BuildWatermarkLayer(object? item, INameScope scope)
    {
        var border = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0d, 0d, 0d, 0d),
            Margin = new Thickness(0d, 0d, 0d, 0d),
            Name = "border"
        };
        border.Bind(IsVisibleProperty, new Binding("IsTileVisible"));
        // Registering the name in the template's scope lets name lookups inside the generated tree
        // find this border.
        scope.Register("border", border);

        var translate = new TranslateTransform();
        translate.Bind(TranslateTransform.XProperty, FromItem(border, "XPos"));
        translate.Bind(TranslateTransform.YProperty, FromItem(border, "YPos"));
        // The translation sits on the outer border and the rotation on the inner grid. The tile
        // therefore spins about the grid's centre first and is then shifted as a whole.
        border.RenderTransform = translate;

        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        border.Child = grid;

        var rotate = new RotateTransform();
        rotate.Bind(RotateTransform.AngleProperty, FromItem(grid, "Rotation"));
        grid.RenderTransform = rotate;

        grid.Children.Add(CreateWatermarkText("IsText", "Color"));
        // These two text blocks differ only in their visibility flag and brush source: plain text
        // uses Color, gradient uses SelectedGradient, both through the same converter.
        grid.Children.Add(CreateWatermarkText("IsGradientSelected", "SelectedGradient"));

        var image = new Image
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        image.AddHandler<SizeChangedEventArgs>(SizeChangedEvent, Image_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        image.Bind(Image.SourceProperty, new Binding("ImagePath")
        {
            Converter = FindConverter("ImageSourceConverter")
        });
        image.Bind(OpacityProperty, new Binding("Transparency"));
        image.Bind(IsVisibleProperty, new Binding("IsImage"));
        // Size sets pixel height here but font size for text, so one value scales either kind of
        // watermark.
        image.Bind(HeightProperty, new Binding("Size") { StringFormat = "F2" });
        grid.Children.Add(image);

        return border;
    }

    private TextBlock CreateWatermarkText(string visibilityPath, string foregroundPath)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("Font.Name")
        {
            Converter = FindConverter("FontFamilyConverter")
        });
        textBlock.Bind(TextBlock.TextDecorationsProperty, new Binding("IsUnderline")
        {
            Converter = FindConverter("UnderlineConverter")
        });
        textBlock.HorizontalAlignment = HorizontalAlignment.Center;
        // Passing false means the size handler does not run for events already marked handled.
        textBlock.AddHandler<SizeChangedEventArgs>(SizeChangedEvent, TextBlock_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
        textBlock.Bind(IsVisibleProperty, new Binding(visibilityPath));
        textBlock.Bind(OpacityProperty, new Binding("Transparency"));
        textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
        textBlock.Bind(TextBlock.ForegroundProperty, new Binding(foregroundPath) { Converter = FindConverter("GradientConverter") });
        textBlock.Bind(TextBlock.FontSizeProperty, new Binding("Size") { StringFormat = "F2" });
        return textBlock;
    }

}
