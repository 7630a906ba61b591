/*
 * Builds the watermark overlay shown over a playing video: a border that is visible only while
 * IsPlaying is true, holding a grid with a main text, a shadow copy of that text and an image. The
 * layers are shown or hidden by IsTextWatermark, IsShadowEnabled and IsImageWatermark. All of them
 * are bound to the data context's offsets, rotation, opacity and Fontsize. Size changes of the
 * text and image are routed to handlers on the owning VideoWatermarkView. Each element is set up
 * between BeginInit and EndInit, and the inner elements are closed before their parents.
 */
using System;
using System.ComponentModel;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace WatermarkDesktop.Views;

public partial class VideoWatermarkView : UserControl
{
    private partial class CardBuilders
    {
        public static object? Build_21(IServiceProvider param)
        {
            // The owning view is needed so the SizeChanged handlers below can be attached to its
            // instance methods.
            var root = (VideoWatermarkView)((IRootObjectProvider)param.GetService(typeof(IRootObjectProvider))!).RootObject;
            // The name scope is optional, so registering "border" is skipped when none is
            // supplied.
            var nameScope = param.GetService(typeof(INameScope)) as INameScope;

            var border = new Border();
            ((ISupportInitialize)border).BeginInit();
            border.Bind(Visual.IsVisibleProperty, new Binding("IsPlaying"));
            border.HorizontalAlignment = HorizontalAlignment.Center;
            border.Padding = new Thickness(0d, 0d, 0d, 0d);
            border.Margin = new Thickness(0d, 0d, 0d, 0d);
            border.Name = "border";
            nameScope?.Register("border", border);

            var translate = new TranslateTransform();
            // The translation sits on the outer border, so the offsets move the whole overlay,
            // while rotation is applied inside it; render transforms leave layout untouched.
            translate.Bind(TranslateTransform.XProperty, new Binding("XAxisOffset"));
            translate.Bind(TranslateTransform.YProperty, new Binding("YAxisOffset"));
            border.RenderTransform = translate;

            var grid = new Grid();
            ((ISupportInitialize)grid).BeginInit();
            border.Child = grid;
            grid.HorizontalAlignment = HorizontalAlignment.Center;

            var rotate = new RotateTransform();
            // With the default render origin, the grid turns about its own centre before the
            // border's offset moves it.
            rotate.Bind(RotateTransform.AngleProperty, new Binding("Rotation"));
            grid.RenderTransform = rotate;

            var textBlock = new TextBlock();
            ((ISupportInitialize)textBlock).BeginInit();
            // Children added later draw on top, so the shadow copy, added after the main text,
            // covers it wherever the two overlap.
            // (Its ZIndex, set below, puts it under the main text instead, whose colour then shows.)
            grid.Children.Add(textBlock);
            textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("Text.FontFamily"));
            // The UnderlineConverter is looked up as a static resource through the same service
            // provider, and turns the IsUnderlined value into text decorations.
            textBlock.Bind(TextBlock.TextDecorationsProperty, new Binding("IsUnderlined")
            {
                Converter = (IValueConverter?)new StaticResourceExtension("UnderlineConverter").ProvideValue(param)
            });
            textBlock.HorizontalAlignment = HorizontalAlignment.Center;
            // Both text blocks share this one handler, so it must tell them apart by the sender if
            // it needs to.
            textBlock.AddHandler(Control.SizeChangedEvent, new EventHandler<SizeChangedEventArgs>(root.TextBlock_SizeChanged), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            textBlock.Bind(Visual.IsVisibleProperty, new Binding("IsTextWatermark"));
            textBlock.Bind(Visual.OpacityProperty, new Binding("Opacity"));
            textBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
            textBlock.Bind(TextBlock.ForegroundProperty, new Binding("TextColor"));
            textBlock.Bind(TextBlock.FontSizeProperty, new Binding("Fontsize"));
            ((ISupportInitialize)textBlock).EndInit();

            var shadowTextBlock = new TextBlock();
            ((ISupportInitialize)shadowTextBlock).BeginInit();
            grid.Children.Add(shadowTextBlock);
            shadowTextBlock.ZIndex = -1;
            shadowTextBlock.Bind(TextBlock.FontFamilyProperty, new Binding("Text.FontFamily"));
            shadowTextBlock.Bind(TextBlock.TextDecorationsProperty, new Binding("IsUnderlined")
            {
                Converter = (IValueConverter?)new StaticResourceExtension("UnderlineConverter").ProvideValue(param)
            });
            shadowTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
            shadowTextBlock.AddHandler(Control.SizeChangedEvent, new EventHandler<SizeChangedEventArgs>(root.TextBlock_SizeChanged), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            // The shadow's visibility depends only on IsShadowEnabled, not on IsTextWatermark, so
            // it can show while the main text is hidden.
            shadowTextBlock.Bind(Visual.IsVisibleProperty, new Binding("IsShadowEnabled"));
            shadowTextBlock.Bind(Visual.OpacityProperty, new Binding("Opacity"));
            shadowTextBlock.Bind(TextBlock.TextProperty, new Binding("Text"));
            // No offset is set here, so the shadow sits centred exactly behind the main text and
            // differs only in colour.
            shadowTextBlock.Bind(TextBlock.ForegroundProperty, new Binding("ShadowColor"));
            shadowTextBlock.Bind(TextBlock.FontSizeProperty, new Binding("Fontsize"));
            ((ISupportInitialize)shadowTextBlock).EndInit();

            var image = new Image();
            ((ISupportInitialize)image).BeginInit();
            grid.Children.Add(image);
            image.HorizontalAlignment = HorizontalAlignment.Center;
            image.AddHandler(Control.SizeChangedEvent, new EventHandler<SizeChangedEventArgs>(root.Image_SizeChanged), RoutingStrategies.Direct | RoutingStrategies.Bubble);
            image.Bind(Image.SourceProperty, new Binding("ImageBitmap")
            {
                Converter = (IValueConverter?)new StaticResourceExtension("ImageSourceConverter").ProvideValue(param)
            });
            image.Bind(Visual.OpacityProperty, new Binding("Opacity"));
            image.Bind(Visual.IsVisibleProperty, new Binding("IsImageWatermark"));
            // The image height follows Fontsize, so an image watermark scales with the same
            // setting as text; for example, Fontsize 24 gives an image 24 units tall.
            image.Bind(Layoutable.HeightProperty, new Binding("Fontsize"));
            ((ISupportInitialize)image).EndInit();

            ((ISupportInitialize)grid).EndInit();
            ((ISupportInitialize)border).EndInit();
            // The border is returned as the root of this fragment, with the grid as its single
            // child.
            return border;
        }
    }
}
