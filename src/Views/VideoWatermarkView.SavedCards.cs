/*
 * Builds, in code, parts of a saved-cards area: a three-column uniform grid panel, and cells that
 * each hold a rounded 175 by 100 border wrapping an ItemsControl whose items are laid out on a
 * Canvas. Each cell's items come from its data context, and pointer presses on the border go to
 * ElementInSavedBorder_PointerPressed.
 */
using System;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.ViewModels;
using Avalonia.Interactivity;
using WatermarkDesktop.Models;
namespace WatermarkDesktop.Views
{
    public partial class VideoWatermarkView : UserControl
    {
        private static Control BuildDirectionGridPanel()
        {
            return new UniformGrid
            {
                Columns = 3
            };
        }

        private Control BuildDirectionCell()
        {
            var grid = new Grid
            {
                Margin = new Thickness(5, 5, 5, 5)
            };

            var border = new Border
            {
                CornerRadius = new CornerRadius(8, 8, 8, 8),
                Background = new ImmutableSolidColorBrush(0xFFF4F4F5),
                Height = 100,
                Width = 175
            };
            // Catches presses raised on the border itself or bubbling up from its glyphs; the
            // false argument skips events a child already marked handled.
            border.AddHandler(PointerPressedEvent, ElementInSavedBorder_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            grid.Children.Add(border);

            var itemsControl = new ItemsControl();
            Grid.SetColumn(itemsControl, 1);
            // A Binding with no path uses the cell's DataContext itself as the item collection.
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            // Items sit on a Canvas, so glyphs are placed by Canvas attached coordinates instead
            // of being stacked.
            itemsControl.ItemsPanel = new FuncTemplate<Panel?>(BuildDirectionCanvas);
            itemsControl.ItemTemplate = new FuncDataTemplate<object?>((_, _) => BuildDirectionGlyph());
            border.Child = itemsControl;

            return grid;
        }

        private static Panel? BuildDirectionCanvas()
        {
            return new Canvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
        }
    }
}
