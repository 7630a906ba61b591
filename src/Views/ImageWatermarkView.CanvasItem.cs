/*
 * Builds in code the control tree for one watermark item on the preview canvas. Each part is bound
 * to the item's data context, and the pointer and size handlers come from elsewhere in the partial
 * class. BuildWatermarkItem is the entry point. It nests a content grid holding text, gradient
 * text and an image inside a stack, then overlays a selection frame, action buttons and a resize
 * handle. Converters are looked up by resource key while the tree is built, so those resources
 * must be reachable from this view by then.
 */
using System;
using AsyncImageLoader;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using WatermarkDesktop.DialogHelpers;
using WatermarkDesktop.ViewModels;
using Image = Avalonia.Controls.Image;
using Point = Avalonia.Point;
using WatermarkDesktop.Controls;
using System.ComponentModel.Design.Serialization;

namespace WatermarkDesktop.Views;

public partial class ImageWatermarkView : UserControl
{
    /// <summary>
    /// A transparent brush, unlike a null background, still makes the border hit-testable, so
    /// presses on empty space reach the pointer handlers.
    /// </summary>
    private const uint TransparentColor = 0x00FFFFFFu;
    /// <summary>
    /// Colors are ARGB, so the leading FF makes the accent fully opaque.
    /// </summary>
    private const uint AccentColor = 0xFFFF6510u;
    private const uint LightColor = 0xFFF3F3F3u;

    // Builds the visual for one watermark item on the preview canvas.
    private Control BuildWatermarkItem(object? item, INameScope nameScope)
    {
        var border = new Border
        {
            Background = new ImmutableSolidColorBrush(TransparentColor),
            HorizontalAlignment = HorizontalAlignment.Center,
            Padding = new Thickness(0, 0, 0, 0),
            Margin = new Thickness(0, 0, 0, 0),
            Name = "border"
        };
        // A name scope rejects a second element under the same name, so each item needs its own
        // scope.
        nameScope.Register("border", border);

        border.Bind(Visual.ZIndexProperty, new Binding("IsSelected") { Converter = FindConverter("ZIndexConverter") });
        // A Canvas measures its children with unlimited space, so this binding to the nearest
        // Canvas's width is what caps how wide the item can grow.
        border.Bind(Layoutable.MaxWidthProperty, new Binding("Bounds.Width")
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(Canvas) }
        });
        border.DoubleTapped += Border_DoubleTapped_17;
        border.Bind(Visual.IsVisibleProperty, new Binding("IsTileVisible"));
        border.PointerPressed += MovableRectangle_PointerPressed;
        border.PointerReleased += MovableRectangle_PointerReleased;
        border.PointerMoved += MovableRectangle_PointerMoved;

        // A transform has no DataContext of its own, so FromItem reads XPos and YPos through the
        // border's DataContext instead.
        var translate = new TranslateTransform();
        translate.Bind(TranslateTransform.XProperty, FromItem(border, "XPos"));
        translate.Bind(TranslateTransform.YProperty, FromItem(border, "YPos"));
        border.RenderTransform = translate;

        var root = new Grid();
        border.Child = root;

        var stack = new StackPanel();
        root.Children.Add(stack);

        // Only this grid is rotated, around its centre by default. The frame, buttons and handle
        // stay upright.
        var contentGrid = new Grid
        {
            Name = "ssGrid",
            HorizontalAlignment = HorizontalAlignment.Center
        };
        nameScope.Register("ssGrid", contentGrid);

        var rotate = new RotateTransform();
        rotate.Bind(RotateTransform.AngleProperty, FromItem(contentGrid, "Rotation"));
        contentGrid.RenderTransform = rotate;

        // Both text variants share one setup and differ only in their visibility flag and
        // foreground. Color goes through a converter, while SelectedGradient is used as the brush
        // directly.
        var coloredText = BuildWatermarkText("IsText",
            new Binding("Color") { Converter = FindConverter("RectangleColorConverter") });
        coloredText.TextAlignment = TextAlignment.Center;
        contentGrid.Children.Add(coloredText);

        var brushText = BuildWatermarkText("IsGradientSelected", new Binding("SelectedGradient"));
        contentGrid.Children.Add(brushText);

        var image = new Image { HorizontalAlignment = HorizontalAlignment.Center };
        image.SizeChanged += Image_SizeChanged;
        image.Bind(ImageLoader.SourceProperty, new Binding("ImagePath"));
        image.Bind(Visual.OpacityProperty, new Binding("Transparency"));
        image.Bind(Visual.IsVisibleProperty, new Binding("IsImage"));
        // Size drives the image height here and the font size in BuildWatermarkText, so one value
        // scales whichever kind is shown.
        image.Bind(Layoutable.HeightProperty, new Binding("Size") { StringFormat = "F2" });
        contentGrid.Children.Add(image);

        stack.Children.Add(contentGrid);
        stack.Children.Add(BuildActionButtons());

        // The frame stretches over the whole root grid and is added after the stack, so it draws
        // on top of the content while the item is selected.
        var frame = new Grid
        {
            Background = new ImmutableSolidColorBrush(TransparentColor),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Stretch
        };
        frame.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        // Dash lengths scale with the stroke thickness, so the pattern of 4 on and 2 off becomes 8
        // pixels drawn and 4 skipped at thickness 2.
        frame.Children.Add(new Rectangle
        {
            StrokeDashArray = new AvaloniaList<double> { 4, 2 },
            Stroke = new ImmutableSolidColorBrush(AccentColor),
            StrokeThickness = 2,
            RadiusX = 7,
            RadiusY = 7
        });
        // Children of the root grid draw in the order they are added. The buttons and handle
        // therefore sit above the frame and get the clicks.
        root.Children.Add(frame);

        root.Children.Add(BuildActionButtons());

        var resizeHandle = new Border
        {
            Width = 15,
            Height = 15,
            Background = new ImmutableSolidColorBrush(AccentColor),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom,
            Cursor = new Cursor(StandardCursorType.SizeNorthSouth)
        };
        resizeHandle.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        // The handle has its own press, move and release handlers, separate from the move handlers
        // on the outer border.
        resizeHandle.PointerPressed += Border_PointerPressed_4;
        resizeHandle.PointerReleased += Border_PointerReleased;
        resizeHandle.PointerMoved += Border_PointerMoved;
        root.Children.Add(resizeHandle);

        return border;
    }

    private TextBlock BuildWatermarkText(string visibilityPath, BindingBase foreground)
    {
        var text = new TextBlock { HorizontalAlignment = HorizontalAlignment.Center };
        text.Bind(TextBlock.FontFamilyProperty, new Binding("Font.Path") { Converter = FindConverter("FontFamilyConverter") });
        text.Bind(TextBlock.TextDecorationsProperty, new Binding("IsUnderline") { Converter = FindConverter("UnderlineConverter") });
        text.SizeChanged += TextBlock_SizeChanged;
        text.Bind(Visual.IsVisibleProperty, new Binding(visibilityPath));
        text.Bind(Visual.OpacityProperty, new Binding("Transparency"));
        text.Bind(TextBlock.TextProperty, new Binding("Text"));
        text.Bind(TextBlock.ForegroundProperty, foreground);
        text.Bind(TextBlock.FontSizeProperty, new Binding("Size") { StringFormat = "F2" });
        // The shadow effect is built from three item values at once, combined by the multi-value
        // converter.
        text.Bind(Visual.EffectProperty, new MultiBinding
        {
            Converter = this.FindResource("ShadowEffectConverter") as IMultiValueConverter,
            Bindings =
            {
                new Binding("ShadowOpacity"),
                new Binding("BlurRadius"),
                new Binding("ShadowColor")
            }
        });
        return text;
    }

    private Grid BuildActionButtons()
    {
        var grid = new Grid
        {
            Margin = new Thickness(0, 0, 30, 0),
            HorizontalAlignment = HorizontalAlignment.Right,
            VerticalAlignment = VerticalAlignment.Bottom
        };
        grid.Bind(Visual.IsVisibleProperty, new Binding("IsSelected"));
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition());

        // The edit button goes in column 0, and the delete button goes in column 1 with a 10-pixel
        // left gap.
        var edit = BuildActionButton(0, "OpenEditPopupCommand", AccentColor, "edit.png");
        edit.CornerRadius = new CornerRadius(5);
        grid.Children.Add(edit);

        var delete = BuildActionButton(1, "RemoveWatermarkCommand", LightColor, "bin.png");
        delete.Margin = new Thickness(10, 0, 0, 0);
        grid.Children.Add(delete);

        return grid;
    }

    private Border BuildActionButton(int column, string commandName, uint background, string icon)
    {
        var holder = new Border { Width = 35, Height = 35 };
        Grid.SetColumn(holder, column);

        var button = new Button { Width = 35, Height = 35 };
        // Commands live on the list's view model, not on the item. For example,
        // "RemoveWatermarkCommand" resolves as DataContext.RemoveWatermarkCommand on the nearest
        // ItemsControl.
        button.Bind(Button.CommandProperty, new Binding("DataContext." + commandName)
        {
            RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
        });

        var content = new Grid
        {
            Background = new ImmutableSolidColorBrush(background),
            Width = 35,
            Height = 35
        };
        // Each call opens the packaged asset and decodes a new bitmap; AssetLoader.Open throws if
        // the named icon is not in the assembly.
        content.Children.Add(new Image
        {
            Source = new Bitmap(AssetLoader.Open(new Uri("avares://WatermarkDesktop/Assets/Images/" + icon))),
            Height = 20,
            Width = 20
        });

        button.Content = content;
        holder.Child = button;
        return holder;
    }

    /// <summary>
    /// Returns null when the key is not found or the resource is not an IValueConverter, and the
    /// binding then passes values through unconverted.
    /// </summary>
    private IValueConverter? FindConverter(string key) => this.FindResource(key) as IValueConverter;

    /// <summary>
    /// Binding with the control as Source tracks its DataContext, so the value follows when the
    /// item is replaced.
    /// </summary>
    private static Binding FromItem(Control anchor, string path) =>
        new Binding("DataContext." + path) { Source = anchor };
}
