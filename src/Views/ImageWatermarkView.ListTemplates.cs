/*
 * Builds the item templates and panels for the view's lists in code instead of XAML. Small factory
 * methods each return a fresh control whose bindings read from the list item it is templating. Two
 * static immutable brushes are shared by every control these factories create. The preview card
 * nests an ItemsControl whose panel and item template come from sibling factories, so each
 * watermark layer can be placed freely on a canvas inside a fixed-size card.
 */
using Avalonia.Markup.Xaml;
using WatermarkDesktop.Views;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AsyncImageLoader;
using AsyncImageLoader.Loaders;
using Avalonia.Collections;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using ContextMenu = Avalonia.Controls.ContextMenu;
using Image = Avalonia.Controls.Image;
using MenuItem = Avalonia.Controls.MenuItem;
using Separator = Avalonia.Controls.Separator;
using Avalonia.Input;
using Button = Avalonia.Controls.Button;
using ToolTip = Avalonia.Controls.ToolTip;

namespace WatermarkDesktop.Views
{
    public partial class ImageWatermarkView : UserControl
    {
        //  深色文字颜色
        private static readonly IBrush DarkTextBrush = new ImmutableSolidColorBrush(0xFF09090Bu);

        //  预览卡片背景颜色
        private static readonly IBrush PreviewCardBrush = new ImmutableSolidColorBrush(0xFFF4F4F5u);

        /// <summary>
        /// 字体列表项：显示字体名称，并以该字体呈现
        /// </summary>
        private static Control CreateFontItemTextBlock()
        {
            var textBlock = new TextBlock
            {
                FontSize = 14d,
            };
            // Both bindings read from the item: Name supplies the label and Path supplies the
            // font, so each entry is drawn in the font it names.
            textBlock.Bind(TextBlock.TextProperty, new Binding("Name"));
            textBlock.Bind(TextBlock.FontFamilyProperty, new Binding("Path"));
            textBlock.Foreground = DarkTextBrush;
            return textBlock;
        }

        /// <summary>
        /// 颜色列表项：以当前项作为前景色显示示例文字
        /// </summary>
        private Control CreateColorSampleTextBlock()
        {
            var textBlock = new TextBlock();
            // If the "Inter" resource is missing or isn't a FontFamily, the text keeps the
            // inherited default font.
            if (this.TryFindResource("Inter", out var inter) && inter is FontFamily interFont)
            {
                textBlock.FontFamily = interFont;
            }
            // A path-less binding targets the item itself, so the item becomes the text's
            // foreground brush.
            textBlock.Bind(TextBlock.ForegroundProperty, new Binding());
            textBlock.Text = "Sample";
            return textBlock;
        }

        /// <summary>
        /// 普通列表项：直接显示当前项
        /// </summary>
        private static Control CreateItemTextBlock()
        {
            var textBlock = new TextBlock
            {
                Foreground = DarkTextBrush,
            };
            // The item itself is shown as the text, through a path-less binding.
            textBlock.Bind(TextBlock.TextProperty, new Binding());
            return textBlock;
        }

        /// <summary>
        /// 三列排列的列表面板
        /// </summary>
        private static Panel CreateThreeColumnItemsPanel()
        {
            // Items fill row by row, left to right; for example, seven items give three rows, and
            // the last row holds one item.
            return new UniformGrid
            {
                Columns = 3,
            };
        }

        /// <summary>
        /// 水印预览卡片，内部水印按画布自由摆放
        /// </summary>
        private Control CreateImagePreviewItem()
        {
            var grid = new Grid
            {
                Margin = new Thickness(5d, 5d, 5d, 5d),
            };

            // The card has a fixed size of 175 by 100, so every preview card takes the same space
            // whatever its layers hold.
            var border = new Border();
            grid.Children.Add(border);
            border.PointerPressed += StartTemplateBorder_PointerPressed;
            border.CornerRadius = new CornerRadius(8d, 8d, 8d, 8d);
            border.Background = PreviewCardBrush;
            border.Height = 100d;
            border.Width = 175d;

            var itemsControl = new ItemsControl();
            border.Child = itemsControl;
            Grid.SetColumn(itemsControl, 1);
            // A path-less binding uses the card's item itself as the collection of watermark
            // layers.
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
            });
            itemsControl.ItemsPanel = new FuncTemplate<Panel?>(CreateCanvasItemsPanel);
            // Each layer control is built by BuildWatermarkLayer and hosted in the canvas panel.
            itemsControl.ItemTemplate = new FuncDataTemplate<object>(BuildWatermarkLayer);

            return grid;
        }

        /// <summary>
        /// 铺满的画布面板
        /// </summary>
        private static Panel? CreateCanvasItemsPanel()
        {
            // Canvas children take their positions from Canvas.Left and Canvas.Top rather than
            // stacking, and Stretch makes the canvas fill the card.
            return new Canvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch,
            };
        }
    }
}
