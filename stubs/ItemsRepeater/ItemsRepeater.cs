// Stand-in for ItemsRepeater and UniformGridLayout from the Avalonia.Controls.ItemsRepeater package (its 11.1.5 build
// does not load under Avalonia 12): only the members this program's views use. ItemsRepeater is an ItemsControl whose
// Layout becomes its items panel: a wrapping grid of cells at least MinItemWidth x MinItemHeight, spaced by
// MinColumnSpacing and MinRowSpacing, filled in Orientation's direction.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Metadata;

[assembly: XmlnsDefinition("https://github.com/avaloniaui", "Avalonia.Controls")]

namespace Avalonia.Controls
{
    public class UniformGridLayout : AvaloniaObject
    {
        public static readonly StyledProperty<double> MinItemWidthProperty =
            AvaloniaProperty.Register<UniformGridLayout, double>(nameof(MinItemWidth));

        public static readonly StyledProperty<double> MinItemHeightProperty =
            AvaloniaProperty.Register<UniformGridLayout, double>(nameof(MinItemHeight));

        public static readonly StyledProperty<double> MinColumnSpacingProperty =
            AvaloniaProperty.Register<UniformGridLayout, double>(nameof(MinColumnSpacing));

        public static readonly StyledProperty<double> MinRowSpacingProperty =
            AvaloniaProperty.Register<UniformGridLayout, double>(nameof(MinRowSpacing));

        public static readonly StyledProperty<Orientation> OrientationProperty =
            AvaloniaProperty.Register<UniformGridLayout, Orientation>(nameof(Orientation), Orientation.Horizontal);

        public double MinItemWidth
        {
            get => GetValue(MinItemWidthProperty);
            set => SetValue(MinItemWidthProperty, value);
        }

        public double MinItemHeight
        {
            get => GetValue(MinItemHeightProperty);
            set => SetValue(MinItemHeightProperty, value);
        }

        public double MinColumnSpacing
        {
            get => GetValue(MinColumnSpacingProperty);
            set => SetValue(MinColumnSpacingProperty, value);
        }

        public double MinRowSpacing
        {
            get => GetValue(MinRowSpacingProperty);
            set => SetValue(MinRowSpacingProperty, value);
        }

        public Orientation Orientation
        {
            get => GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }
    }

    public class ItemsRepeater : ItemsControl
    {
        // Drawn with ItemsControl's theme (an ItemsPresenter over the items panel).
        protected override System.Type StyleKeyOverride => typeof(ItemsControl);

        public static readonly StyledProperty<UniformGridLayout> LayoutProperty =
            AvaloniaProperty.Register<ItemsRepeater, UniformGridLayout>(nameof(Layout));

        public UniformGridLayout Layout
        {
            get => GetValue(LayoutProperty);
            set => SetValue(LayoutProperty, value);
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            if (change.Property == LayoutProperty && Layout is { } layout)
            {
                // Lines wrap across the available width (or height, for a vertical layout).
                ItemsPanel = new FuncTemplate<Panel>(() => new WrapPanel
                {
                    Orientation = layout.Orientation,
                    ItemSpacing = layout.Orientation == Orientation.Horizontal ? layout.MinColumnSpacing : layout.MinRowSpacing,
                    LineSpacing = layout.Orientation == Orientation.Horizontal ? layout.MinRowSpacing : layout.MinColumnSpacing
                });
            }
        }

        protected override void PrepareContainerForItemOverride(Control container, object item, int index)
        {
            base.PrepareContainerForItemOverride(container, item, index);
            // Each cell is at least the layout's minimum item size.
            if (Layout is { } layout)
            {
                container.MinWidth = layout.MinItemWidth;
                container.MinHeight = layout.MinItemHeight;
            }
        }
    }
}
