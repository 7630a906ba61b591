/*
 * Builds one watermark item's visuals in code and returns the outer Border for use as a template.
 * The Border follows the data context's visibility and X/Y offsets, and holds a rotated Grid that
 * stacks two text blocks and an image in one cell. All three children share the context's opacity
 * and size values. Each child reports its size changes to the hosting view's handlers.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Markup.Xaml.MarkupExtensions;
using Avalonia.Media;

namespace WatermarkDesktop.Views {
    /// <summary>
    /// VideoWatermarkView
    /// </summary>
    public partial class VideoWatermarkView : global::Avalonia.Controls.UserControl
    {
        private partial class CardBuilders
        {
            public static object Build_25(IServiceProvider serviceProvider) // <Border> #0
            {
                // The as-casts give null if the provider is missing or the root object is not a
                // VideoWatermarkView.
                VideoWatermarkView root = (serviceProvider?.GetService(typeof(IRootObjectProvider)) as IRootObjectProvider)?.RootObject as VideoWatermarkView;
                INameScope nameScope = serviceProvider?.GetService(typeof(INameScope)) as INameScope;

                Border border = new Border();
                border.Bind(Visual.IsVisibleProperty, new Binding("IsVisible"));
                border.HorizontalAlignment = HorizontalAlignment.Center;
                border.Padding = new Thickness(0d, 0d, 0d, 0d);
                border.Margin = new Thickness(0d, 0d, 0d, 0d);
                border.Name = "border";
                // The null-conditional lets the build go ahead without a name scope; each call
                // registers its Border as "border" in the scope it receives.
                nameScope?.Register("border", border);

                // X and Y go into a render transform, so they move where the item is drawn without
                // changing its layout slot; for example, X=10 and Y=-5 draw it 10 units right and
                // 5 up.
                TranslateTransform translate = new TranslateTransform();
                translate.Bind(TranslateTransform.XProperty, new Binding("X"));
                translate.Bind(TranslateTransform.YProperty, new Binding("Y"));
                border.RenderTransform = translate;

                Grid grid = new Grid();
                border.Child = grid;
                grid.HorizontalAlignment = HorizontalAlignment.Center;

                // Rotation sits on the Grid inside the translated Border, so content turns about
                // its own centre (Avalonia's default render origin) and is then shifted by X/Y.
                RotateTransform rotate = new RotateTransform();
                rotate.Bind(RotateTransform.AngleProperty, new Binding("Angle"));
                grid.RenderTransform = rotate;

                // Children set no row or column, so all of them share the single cell and overlap,
                // with later children drawn on top.
                TextBlock textBlock = new TextBlock();
                grid.Children.Add(textBlock);
                textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("FoundryFontFamily"));
                // The converter is looked up by resource key through the given service provider
                // while the template is built, not later on each binding update.
                textBlock.Bind(TextBlock.TextDecorationsProperty, new Binding("FoundryUnderline")
                {
                    Converter = new StaticResourceExtension("UnderlineConverter").ProvideValue(serviceProvider) as IValueConverter
                });
                textBlock.HorizontalAlignment = HorizontalAlignment.Center;
                textBlock.AddHandler(Control.SizeChangedEvent, root.TextBlock_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                textBlock.Bind(Visual.IsVisibleProperty, new Binding("FoundryTextVisible"));
                textBlock.Bind(Visual.OpacityProperty, new Binding("FoundryOpacity"));
                textBlock.Bind(TextBlock.TextProperty, new Binding("FoundryText"));
                textBlock.Bind(TextBlock.ForegroundProperty, new Binding("FoundryForeground"));
                textBlock.Bind(TextBlock.FontSizeProperty, new Binding("FoundryFontSize"));

                // Shares text, font, size, underline and opacity with the first block; only its
                // visibility and foreground have their own bindings, so the same text can appear
                // as a second, differently coloured layer.
                TextBlock secondTextBlock = new TextBlock();
                grid.Children.Add(secondTextBlock);
                secondTextBlock.Bind(TextBlock.FontFamilyProperty, new Binding("FoundryFontFamily"));
                secondTextBlock.Bind(TextBlock.TextDecorationsProperty, new Binding("FoundryUnderline")
                {
                    Converter = new StaticResourceExtension("UnderlineConverter").ProvideValue(serviceProvider) as IValueConverter
                });
                secondTextBlock.HorizontalAlignment = HorizontalAlignment.Center;
                secondTextBlock.AddHandler(Control.SizeChangedEvent, root.TextBlock_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                secondTextBlock.Bind(Visual.IsVisibleProperty, new Binding("FoundrySecondTextVisible"));
                secondTextBlock.Bind(Visual.OpacityProperty, new Binding("FoundryOpacity"));
                secondTextBlock.Bind(TextBlock.TextProperty, new Binding("FoundryText"));
                secondTextBlock.Bind(TextBlock.ForegroundProperty, new Binding("FoundrySecondForeground"));
                secondTextBlock.Bind(TextBlock.FontSizeProperty, new Binding("FoundryFontSize"));

                Image image = new Image();
                grid.Children.Add(image);
                image.HorizontalAlignment = HorizontalAlignment.Center;
                image.AddHandler(Control.SizeChangedEvent, root.Image_SizeChanged, RoutingStrategies.Direct | RoutingStrategies.Bubble);
                // The bound value passes through the resource converter before it becomes the
                // image source.
                image.Bind(Image.SourceProperty, new Binding("FoundryImage")
                {
                    Converter = new StaticResourceExtension("ImageSourceConverter").ProvideValue(serviceProvider) as IValueConverter
                });
                image.Bind(Visual.OpacityProperty, new Binding("FoundryOpacity"));
                image.Bind(Visual.IsVisibleProperty, new Binding("FoundryImageVisible"));
                // Height follows the same font-size value as the text; with the default uniform
                // stretch, a size of 48 gives an image 48 units high with width taken from its
                // aspect ratio.
                image.Bind(Layoutable.HeightProperty, new Binding("FoundryFontSize"));

                return border;
            }
        }
    }
}
