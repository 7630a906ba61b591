/*
 * Builds in code the item templates and panels for the view's lists: font entries, colour samples,
 * plain text entries, a three-column grid and preview tiles. A preview tile is a rounded card
 * whose ItemsControl takes the tile's own data item as its item source, lays the items on a Canvas
 * and draws each one with BuildPreviewElement. That element binds a watermark's visibility,
 * opacity, rotation, position and its text or image content. CardBuilders reaches
 * BuildPreviewElement through an IServiceProvider, which RootObjectProvider supplies with the view
 * as root.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Markup.Xaml;
using System;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using WatermarkDesktop.Services;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.Views;

public partial class VideoWatermarkView : UserControl
{
    // Font list entry: the font name rendered in its own typeface.
    private Control BuildFontItem()
    {
        var text = new TextBlock { FontSize = 14d };
        text.Bind(TextBlock.TextProperty, new Binding("Name"));
        text.Bind(TextBlock.FontFamilyProperty, new Binding("Path"));
        text.Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF09090Bu));
        return text;
    }

    // Colour list entry: a sample text painted with the item brush.
    private Control BuildColorSample()
    {
        var text = new TextBlock();
        // If "Inter" is not found or is not a FontFamily, the sample keeps its inherited font.
        if (this.TryFindResource("Inter", out var font) && font is FontFamily fontFamily)
        {
            text.FontFamily = fontFamily;
        }
        // A binding with no path binds to the data item itself, so the item has to be usable as
        // the foreground brush.
        text.Bind(TextBlock.ForegroundProperty, new Binding());
        text.Text = "Sample";
        return text;
    }

    private Control BuildPlainText()
    {
        var text = new TextBlock
        {
            Foreground = new ImmutableSolidColorBrush(Color.FromUInt32(0xFF09090Bu))
        };
        // Binds the whole item, so each entry shows the item itself rather than one of its
        // properties.
        text.Bind(TextBlock.TextProperty, new Binding());
        return text;
    }

    private Panel BuildThreeColumnPanel()
    {
        return new UniformGrid { Columns = 3 };
    }

    // Preview tile: a clickable card whose items are drawn on a canvas.
    private Control BuildPreviewTile()
    {
        var grid = new Grid { Margin = new Thickness(5d, 5d, 5d, 5d) };

        var border = new Border();
        grid.Children.Add(border);
        // Registering for Bubble as well as Direct lets presses on the watermark elements drawn
        // inside the card still reach the handler.
        border.AddHandler(InputElement.PointerPressedEvent, ElementInStarTemplatesBorder_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
        border.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);
        border.Background = new ImmutableSolidColorBrush(Color.FromUInt32(0xFFF4F4F5u));
        border.Height = 100d;
        border.Width = 175d;

        var items = new ItemsControl();
        border.Child = items;
        Grid.SetColumn(items, 1);
        // With no path the source is the tile's DataContext itself, so each tile's item must be
        // the collection of watermarks it previews.
        items.Bind(ItemsControl.ItemsSourceProperty, new Binding
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });
        items.ItemsPanel = new FuncTemplate<Panel?>(BuildCanvasPanel);
        // The item argument is ignored; the new element gets its watermark through the inherited
        // DataContext.
        items.ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildPreviewElement());

        return grid;
    }

    private Panel BuildCanvasPanel()
    {
        return new Canvas
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
    }

    // Template card entry: one watermark of the template, drawn at its preview position.
    private Control BuildPreviewElement()
    {
        var grid = new Grid();
        grid.Bind(IsVisibleProperty, new Binding("IsTileVisible"));
        // Opacity expects Transparency to be in the 0 to 1 range.
        grid.Bind(OpacityProperty, new Binding("Transparency"));
        var rotate = new RotateTransform();
        // Transforms do not inherit a DataContext, so the binding goes through the grid to reach
        // the watermark's Rotation.
        rotate.Bind(RotateTransform.AngleProperty, new Binding("DataContext.Rotation") { Source = grid });
        // The Canvas places the item's container, not this grid, so the position is a translation.
        var translate = new TranslateTransform();
        translate.Bind(TranslateTransform.XProperty, new Binding("DataContext.XPos") { Source = grid });
        translate.Bind(TranslateTransform.YProperty, new Binding("DataContext.YPos") { Source = grid });
        // The rotation comes before the translation, so the element turns in place and is then
        // moved by XPos and YPos.
        grid.RenderTransform = new TransformGroup { Children = { rotate, translate } };

        var text = new TextBlock();
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.FontFamilyProperty, new Binding("Font.Path"));
        text.Bind(TextBlock.FontSizeProperty, new Binding("Size"));
        // If the resource is not an IValueConverter, the `as` gives null and Color is bound
        // without conversion.
        text.Bind(TextBlock.ForegroundProperty, new Binding("Color") { Converter = this.FindResource("RectangleColorConverter") as IValueConverter });
        // IsText and IsImage decide which of the two overlapping children is shown.
        text.Bind(IsVisibleProperty, new Binding("IsText"));
        grid.Children.Add(text);

        var image = new Image();
        image.Bind(Image.SourceProperty, new Binding("ImagePath") { Converter = this.FindResource("ImageSourceConverter") as IValueConverter });
        // Size sets the image height, the same value that sets the text's font size.
        image.Bind(HeightProperty, new Binding("Size"));
        image.Bind(IsVisibleProperty, new Binding("IsImage"));
        grid.Children.Add(image);
        return grid;
    }

    /// <summary>
    /// The direction glyph uses the same element as a template card entry.
    /// </summary>
    private Control BuildDirectionGlyph() => BuildPreviewElement();

    private partial class CardBuilders
    {
        /// <summary>
        /// The provider must return an IRootObjectProvider whose RootObject is a
        /// VideoWatermarkView, or the casts fail.
        /// </summary>
        public static Control BuildTemplateLayer(IServiceProvider b) => ((VideoWatermarkView)((IRootObjectProvider)b.GetService(typeof(IRootObjectProvider))!).RootObject).BuildPreviewElement();
    }

    // Hands the view to the CardBuilders methods, which look their root up through IRootObjectProvider.
    private sealed class RootObjectProvider(VideoWatermarkView view) : IServiceProvider, IRootObjectProvider
    {
        public object RootObject => view;
        public object IntermediateRootObject => view;
        /// <summary>
        /// It returns itself for every requested type, so the IRootObjectProvider lookup in
        /// CardBuilders always succeeds.
        /// </summary>
        public object? GetService(Type serviceType) => this;
    }
}
