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
            // The handler is registered for direct and bubbling presses, with handled events
            // excluded, so clicks on the glyphs inside the tile also reach it.
            border.AddHandler(PointerPressedEvent, Border_PointerPressed_2, RoutingStrategies.Direct | RoutingStrategies.Bubble, false);
            grid.Children.Add(border);

            var itemsControl = new ItemsControl();
            Grid.SetColumn(itemsControl, 1);
            // With no Path, the binding uses the cell's own DataContext as the glyph list.
            itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            itemsControl.ItemsPanel = new FuncTemplate<Panel?>(BuildDirectionCanvas);
            // Every item gets the same glyph control, and the item value is not passed in here.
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

        private void Border_PointerPressed_2(object? sender, PointerPressedEventArgs e)
        {
            // Clicks that don't hit a bordered tile whose child is an ItemsControl with an items
            // source, or that arrive while the DataContext is not a VideoWatermarkVM, are ignored.
            if (sender is Border border && border.Child is ItemsControl itemsControl && itemsControl.ItemsSource is System.Collections.IEnumerable enumerable && DataContext is VideoWatermarkVM vm)
            {
                // The tile's direction is read from the last item of its bound source, so the
                // symbol must come last. An empty source makes Last() throw.
                string direction = enumerable.Cast<object>().Last().ToString()!;

                // Only these nine symbols map to a position. Any other text throws, so the symbols
                // in the bound data must match these exactly.
                VideoAlignment dir = direction switch
                {
                    "↖" => VideoAlignment.TopLeft,
                    "↑" => VideoAlignment.TopCenter,
                    "↗" => VideoAlignment.TopRight,
                    "←" => VideoAlignment.LeftCenter,
                    "●" => VideoAlignment.Center,
                    "→" => VideoAlignment.RightCenter,
                    "↙" => VideoAlignment.BottomLeft,
                    "↓" => VideoAlignment.BottomCenter,
                    "↘" => VideoAlignment.BottomRight,
                    _ => throw new ArgumentException("未知方向", direction)
                };

                vm.SetDirectionCommand.Execute(dir);
                // The symbol is stored after the command runs, so the view model gets both the
                // position and the symbol that was clicked.
                vm.SetDirectionDes = direction;
            }
        }
    }
}
