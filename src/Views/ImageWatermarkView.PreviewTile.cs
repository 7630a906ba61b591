/*
 * Builds in code the parts of this view for presets and saved templates: a three-column preset
 * panel, and a fixed-size rounded tile whose ItemsControl draws its data context's items as layers
 * on a stretched Canvas through BuildWatermarkLayer. Pressing a tile goes to
 * SavedTemplateBorder_PointerPressed. Pressing a colour swatch copies its colour into Circle and
 * broadcasts it on the weak-reference messenger.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using CommunityToolkit.Mvvm.Messaging;
using CommunityToolkit.Mvvm.Messaging.Messages;
using WatermarkDesktop.Messages;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModel;
using WatermarkDesktop.Views.PropertyControls;

namespace WatermarkDesktop.Views;

public partial class ImageWatermarkView : UserControl
{
    private static Panel CreatePresetColumnsPanel()
    {
        var panel = new UniformGrid();
        // Set at template priority, so a style or local value can still change the column count.
        panel.SetValue(UniformGrid.ColumnsProperty, 3, BindingPriority.Template);
        return panel;
    }

    private Control CreateWatermarkPreviewTile()
    {
        var itemsControl = new ItemsControl
        {
            ItemsPanel = new FuncTemplate<Panel?>(CreateWatermarkCanvas),
            ItemTemplate = new FuncDataTemplate<object>(BuildWatermarkLayer)
        };
        Grid.SetColumn(itemsControl, 1);
        // A binding with no path uses the DataContext itself as the item list.
        itemsControl.Bind(ItemsControl.ItemsSourceProperty, new Binding
        {
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
        });

        var border = new Border();
        // Listening on both Direct and Bubble lets presses that start on child layers reach the
        // tile handler too.
        border.AddHandler(InputElement.PointerPressedEvent, SavedTemplateBorder_PointerPressed,
            RoutingStrategies.Direct | RoutingStrategies.Bubble);
        border.CornerRadius = new CornerRadius(8);
        border.Background = new ImmutableSolidColorBrush(0xFFF4F4F5);
        border.Height = 100;
        border.Width = 175;
        border.Child = itemsControl;

        var grid = new Grid
        {
            Margin = new Thickness(5)
        };
        grid.Children.Add(border);

        return grid;
    }

    private static Panel CreateWatermarkCanvas()
    {
        var canvas = new Canvas();
        canvas.SetValue(Layoutable.HorizontalAlignmentProperty, HorizontalAlignment.Stretch, BindingPriority.Template);
        canvas.SetValue(Layoutable.VerticalAlignmentProperty, VerticalAlignment.Stretch, BindingPriority.Template);
        return canvas;
    }

    private void PresetColor_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender is not Control control) return;

        var message = new PredefinedColorMessage
        {
            Rgb = (((control as Border)!.Background)! as ImmutableSolidColorBrush)!.Color
        };

        Circle.Background = message.Brush;

        WeakReferenceMessenger.Default.Send(message);
    }
}
