/*
 * Builds, in code, the watermark overlay that the view draws over the image. The overlay is a
 * Border that is shifted by OffsetX and OffsetY. Inside it is a rotated Grid holding two text
 * layers and an image. Each property comes from a binding by path against the inherited data
 * context, so the overlay follows the view model without manual updates. Size changes of the text
 * and the image are routed to the view's handlers.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Markup.Xaml.MarkupExtensions.CompiledBindings;
using CommunityToolkit.Mvvm.Input;
using System;
using WatermarkDesktop.IRs;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class ImageWatermarkView : UserControl
{
    /// <summary>
    /// Returns only the outer Border; the grid, text layers and image are reached through its
    /// Child.
    /// </summary>
    private Control BuildWatermarkOverlay()
    {
        var border = new Border
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0),
            Margin = new Thickness(0),
            Name = "border"
        };
        border.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));

        // Gives the overlay its own name scope, so name lookups inside it resolve "border" to this
        // instance.
        var nameScope = new NameScope();
        nameScope.Register("border", border);
        NameScope.SetNameScope(border, nameScope);

        // The translation sits on the outer Border, so it moves the already rotated grid as one
        // unit.
        var translate = new TranslateTransform();
        translate.Bind(TranslateTransform.XProperty, new Binding("OffsetX"));
        translate.Bind(TranslateTransform.YProperty, new Binding("OffsetY"));
        border.RenderTransform = translate;

        var grid = new Grid
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Rotating the inner grid keeps the turn about the grid's own centre, separate from the
        // offset.
        var rotate = new RotateTransform();
        rotate.Bind(RotateTransform.AngleProperty, new Binding("Angle"));
        grid.RenderTransform = rotate;
        border.Child = grid;

        // Grid children share one cell, and later ones draw on top: the fill goes first, then the
        // outline, then the image.
        grid.Children.Add(CreateTextLayer("IsTextVisible", "Foreground"));
        grid.Children.Add(CreateTextLayer("IsOutlineVisible", "OutlineForeground"));

        var image = new Image
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        image.AddHandler(Control.SizeChangedEvent, Image_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        image.Bind(Image.SourceProperty, new Binding("ImagePath")
        {
            Converter = (IValueConverter?)this.FindResource("ImageSourceConverter")
        });
        image.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        image.Bind(Visual.IsVisibleProperty, new Binding("IsImageVisible"));
        // Tying height to FontSize makes an image watermark scale with the same size setting as
        // text.
        image.Bind(Layoutable.HeightProperty, new Binding("FontSize"));
        grid.Children.Add(image);

        return border;
    }

    /// <summary>
    /// Both layers get the same text, font, size and opacity, so they line up exactly and differ
    /// only in visibility and brush.
    /// </summary>
    private TextBlock CreateTextLayer(string isVisiblePath, string foregroundPath)
    {
        var textBlock = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center
        };
        textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("SelectedFont.Name")
        {
            Converter = (IValueConverter?)this.FindResource("FontFamilyConverter")
        });
        textBlock.Bind(TextBlock.TextDecorationsProperty, new Binding("IsUnderline")
        {
            Converter = (IValueConverter?)this.FindResource("UnderlineConverter")
        });
        textBlock.AddHandler(Control.SizeChangedEvent, TextBlock_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        textBlock.Bind(Visual.IsVisibleProperty, new Binding(isVisiblePath));
        textBlock.Bind(Visual.OpacityProperty, new Binding("Opacity"));
        textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
        textBlock.Bind(TextBlock.ForegroundProperty, new Binding(foregroundPath));
        textBlock.Bind(TextBlock.FontSizeProperty, new Binding("FontSize"));
        return textBlock;
    }
}
