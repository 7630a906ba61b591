/*
 * Builds in code the controls for two lists in the view: a photo card with a preview and a delete
 * button, and a three-column panel of template cards whose items are drawn on a canvas. Each
 * builder receives the template's service provider and resolves the owning VideoWatermarkView from
 * it, so pointer handlers and converter resources come from that view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using WatermarkDesktop.Helpers;
using WatermarkDesktop.Services;
using WatermarkDesktop.ViewModels;
using System;
using System.IO;
using System.Threading.Tasks;
using Avalonia.Platform.Storage;
using System.Linq;

namespace WatermarkDesktop.Views;

public partial class VideoWatermarkView : UserControl
{
    private partial class CardBuilders
    {
        public static Control BuildVideoCard(IServiceProvider b)
        {
            // The root object is the view whose template is being built, so its handlers can be
            // attached below.
            var root = (VideoWatermarkView)((IRootObjectProvider)b.GetService(typeof(IRootObjectProvider))!).RootObject;

            var border = new Border();
            // Handlers listen on both Direct and Bubble routes, so pointer events raised on the
            // preview or button also reach the card unless handled first.
            border.AddHandler(InputElement.PointerEnteredEvent, root.Grid_PointerEntered, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            border.AddHandler(InputElement.PointerExitedEvent, root.Grid_PointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            border.Background = new ImmutableSolidColorBrush(0xFFFFFEFE);
            // A non-null background together with hit testing makes the whole card area respond,
            // not just its children.
            border.IsHitTestVisible = true;
            border.AddHandler(InputElement.PointerPressedEvent, root.SetModelSelectedState, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            border.Margin = new Thickness(0, 10, 0, 0);
            border.CornerRadius = new CornerRadius(16);

            var grid = new Grid();
            border.Child = grid;

            // UniformToFill fills the 115-unit height and the width while keeping the picture's
            // aspect ratio.
            var preview = new Image
            {
                Height = 115,
                Stretch = Stretch.UniformToFill
            };
            // The converter is looked up as a resource from the view; if it is missing, the cast
            // gives null and the path is bound unconverted.
            preview.Bind(Image.SourceProperty, new Binding("CachedFilePath") { Converter = root.FindResource("ImageSourceConverter") as Avalonia.Data.Converters.IValueConverter });
            grid.Children.Add(preview);

            var deleteButton = new Button();
            // The item's DataContext is the entry itself. The delete command is therefore looked
            // up on the DataContext of the enclosing ItemsControl.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.RemovePhotoCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // A path-less binding passes the entry itself as the command parameter.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            // The button shows only while the entry's RemoveButtonVisibility is true.
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("RemoveButtonVisibility"));
            deleteButton.Margin = new Thickness(0, 0, 0, 10);
            deleteButton.HorizontalAlignment = HorizontalAlignment.Center;
            deleteButton.VerticalAlignment = VerticalAlignment.Bottom;
            deleteButton.Padding = new Thickness(0);
            deleteButton.CornerRadius = new CornerRadius(10);

            // The style lives in the delete button's own Styles, so only that button and anything
            // inside it take this background.
            var buttonStyle = new Style(x => x.OfType<Button>());
            buttonStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFEF4444)));
            // The pointer-over presenter keeps the same background as the button, so hovering does
            // not switch to the theme's hover colour.
            var hoverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<ContentPresenter>());
            hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFEF4444)));
            buttonStyle.Children.Add(hoverStyle);
            deleteButton.Styles.Add(buttonStyle);

            // The bin icon is loaded from embedded assets as a new bitmap each time a card is
            // built.
            deleteButton.Content = new Image
            {
                Height = 18,
                Width = 18,
                Margin = new Thickness(15),
                Source = new Bitmap(AssetLoader.Open(new Uri("avares://WatermarkDesktop/Assets/Images/bin_white.png")))
            };
            grid.Children.Add(deleteButton);

            return border;
        }

        /// <summary>
        /// The provider is unused; the panel is the same for every list.
        /// </summary>
        public static Panel BuildTemplatesPanel(IServiceProvider b)
        {
            // Stored watermarks are laid out three per row.
            return new UniformGrid { Columns = 3 };
        }

        /// <summary>
        /// Each template card is a 175 by 100 border, rounded by 8, inside a grid with a 5-unit
        /// margin; pressing it calls the view's ElementInTemplatesBorder_PointerPressed.
        /// </summary>
        public static Control BuildTemplateCard(IServiceProvider b)
        {
            var root = (VideoWatermarkView)((IRootObjectProvider)b.GetService(typeof(IRootObjectProvider))!).RootObject;

            var grid = new Grid { Margin = new Thickness(5) };

            var border = new Border();
            border.AddHandler(InputElement.PointerPressedEvent, root.ElementInTemplatesBorder_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            border.CornerRadius = new CornerRadius(8);
            border.Background = new ImmutableSolidColorBrush(0xFFF4F4F5);
            border.Height = 100;
            border.Width = 175;
            grid.Children.Add(border);

            var items = new ItemsControl();
            border.Child = items;
            Grid.SetColumn(items, 1);
            // With no path, the items come from the border's DataContext itself.
            items.Bind(ItemsControl.ItemsSourceProperty, new Binding
            {
                Mode = BindingMode.TwoWay,
                UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
            });
            // The Canvas gives no automatic layout, so any positions come from the item template.
            items.ItemsPanel = new FuncTemplate<Panel?>(() => BuildTemplateCanvas(b));
            // Every item gets a fresh control from BuildTemplateLayer, built with the same
            // provider.
            items.ItemTemplate = new FuncDataTemplate<object>((_, _) => BuildTemplateLayer(b));

            return grid;
        }

        /// <summary>
        /// The canvas stretches to fill the card, so child positions are measured from the border's
        /// top-left corner.
        /// </summary>
        public static Panel BuildTemplateCanvas(IServiceProvider b)
        {
            return new Canvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
        }
    }
}
