/*
 * Builds one watermark preview entirely in code: an outer Border moved by OffsetX/OffsetY, holding
 * a Grid rotated by Rotation, in which two text layers and an image layer overlap in the same
 * cell. Every binding is a relative path resolved against the DataContext the returned control
 * inherits. The text and image layers share the Opacity and FontSize bindings, so they scale and
 * fade together.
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
    /// <summary>
    /// 建立單一浮水印預覽：位移與旋轉後的文字層及圖片層
    /// </summary>
    private Control CreateWatermarkItem()
    {
        var border = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0, 0, 0, 0),
            Margin = new Thickness(0, 0, 0, 0),
            Name = "border"
        };
        // The whole item, with all its layers, is hidden when IsWatermarkVisible is false.
        border.Bind(IsVisibleProperty, new Binding("IsWatermarkVisible"));

        // Gives the item its own name scope so the name "border" can be looked up within this
        // item.
        var nameScope = new NameScope();
        nameScope.Register("border", border);
        NameScope.SetNameScope(border, nameScope);

        var translate = new TranslateTransform();
        translate.Bind(TranslateTransform.XProperty, new Binding("OffsetX"));
        translate.Bind(TranslateTransform.YProperty, new Binding("OffsetY"));
        // Translation sits on the outer Border and rotation on the inner Grid, so the offset moves
        // the item while rotation turns the content inside it.
        border.RenderTransform = translate;

        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        var rotate = new RotateTransform();
        rotate.Bind(RotateTransform.AngleProperty, new Binding("Rotation"));
        grid.RenderTransform = rotate;
        border.Child = grid;

        grid.Children.Add(BuildWatermarkText("IsTextVisible", "TextBrush"));
        // Grid children added later draw on top, so this shadow layer renders above the main text
        // layer.
        grid.Children.Add(BuildWatermarkText("IsTextShadowVisible", "TextShadowBrush"));

        var image = new Image
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        image.AddHandler(SizeChangedEvent, Image_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        image.Bind(Image.SourceProperty, new Binding("ImagePath")
        {
            Converter = (IValueConverter?)this.FindResource("ImageSourceConverter")
        });
        image.Bind(OpacityProperty, new Binding("Opacity"));
        image.Bind(IsVisibleProperty, new Binding("IsImageVisible"));
        // Image height follows FontSize, so an image watermark sizes like text; e.g. FontSize 48
        // gives a 48-unit-tall image.
        image.Bind(HeightProperty, new Binding("FontSize"));
        grid.Children.Add(image);

        return border;
    }

    /// <summary>
    /// 建立浮水印文字層
    /// </summary>
    private TextBlock BuildWatermarkText(string visibilityPath, string foregroundPath)
    {
        var textBlock = new TextBlock();
        textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("SelectedFont.Name")
        {
            Converter = (IValueConverter?)this.FindResource("FontFamilyConverter")
        });
        textBlock.Bind(TextBlock.TextDecorationsProperty, new Binding("IsUnderline")
        {
            Converter = (IValueConverter?)this.FindResource("UnderlineConverter")
        });
        textBlock.HorizontalAlignment = HorizontalAlignment.Center;
        textBlock.AddHandler(SizeChangedEvent, TextBlock_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        // The caller picks which visibility flag and which brush this layer uses, so one builder
        // serves both the text and the shadow layer.
        textBlock.Bind(IsVisibleProperty, new Binding(visibilityPath));
        textBlock.Bind(OpacityProperty, new Binding("Opacity"));
        textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
        textBlock.Bind(TextBlock.ForegroundProperty, new Binding(foregroundPath));
        textBlock.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        return textBlock;
    }
}
