/*
 * Builds in code the Avalonia controls used as item templates for two lists: photo cards and
 * watermark-template preview cards. A photo card is a rounded border with an image loaded
 * asynchronously from the item's CachedFilePath, plus a red delete button whose command comes from
 * the enclosing ItemsControl's view-model and whose parameter is the photo item itself. Pointer
 * and tap events on each photo card go to handlers on the passed view. Template cards are laid out
 * three per row; each is a fixed-size border holding an ItemsControl that places the card's layers
 * on a Canvas, with each layer built by the view.
 */
using System;
using AsyncImageLoader;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Immutable;
using Avalonia.Platform;
using Avalonia.Styling;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views
{
    public partial class ImageWatermarkView : UserControl
    {
        private partial class CardBuilders
        {
            /// <summary>
            /// Used both as the button's normal background and on its hovered ContentPresenter, so
            /// the delete button stays the same red on pointer-over.
            /// </summary>
            private static readonly IBrush DeleteBrush = new ImmutableSolidColorBrush(0xFFEF4444u);

            public static Control BuildPhotoCard(ImageWatermarkView view)
            {
                var border = new Border
                {
                    Background = new ImmutableSolidColorBrush(0xFFFFFEFEu),
                    IsHitTestVisible = true,
                    Margin = new Thickness(0, 10, 0, 0),
                    CornerRadius = new CornerRadius(16)
                };
                border.PointerEntered += view.Grid_PointerEntered;
                border.PointerExited += view.Grid_PointerExited;
                border.Tapped += view.Image_Tapped;
                border.PointerPressed += view.ListBorder_PointerPressed;

                var grid = new Grid();
                border.Child = grid;

                var image = new Image
                {
                    Height = 115,
                    Stretch = Stretch.UniformToFill
                };
                // AsyncImageLoader's attached property loads the file path in the background
                // instead of the Source being set directly.
                image.Bind(ImageLoader.SourceProperty, new Binding("CachedFilePath"));
                grid.Children.Add(image);

                var deleteButton = new Button
                {
                    Margin = new Thickness(0, 0, 0, 10),
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Bottom,
                    Padding = new Thickness(0),
                    CornerRadius = new CornerRadius(10)
                };
                // The card's DataContext is the photo item, so the command is taken from the
                // DataContext of the nearest ItemsControl ancestor, which is the list's
                // view-model.
                deleteButton.Bind(Button.CommandProperty, new Binding("DataContext." + nameof(ImageWatermarkViewModel.RemovePhotoCommand))
                {
                    RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor)
                    {
                        AncestorType = typeof(ItemsControl)
                    }
                });
                // A binding with no path passes the card's own photo item, so the command knows
                // which photo to remove.
                deleteButton.Bind(Button.CommandParameterProperty, new Binding());
                deleteButton.Bind(Visual.IsVisibleProperty, new Binding("RemoveButtonVisibility"));

                var buttonStyle = new Style(x => x.OfType<Button>());
                buttonStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, DeleteBrush));
                // Targets the ContentPresenter inside the button template while the pointer is
                // over the button, since the hover state repaints that presenter rather than the
                // button itself.
                var hoverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<ContentPresenter>());
                hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, DeleteBrush));
                buttonStyle.Children.Add(hoverStyle);
                deleteButton.Styles.Add(buttonStyle);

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
            /// Three equal columns, so template cards fill each row left to right.
            /// </summary>
            public static Panel BuildTemplatesPanel(ImageWatermarkView view)
            {
                return new UniformGrid
                {
                    Columns = 3
                };
            }

            public static Control BuildTemplateCard(ImageWatermarkView view)
            {
                var grid = new Grid
                {
                    Margin = new Thickness(5)
                };

                var border = new Border
                {
                    CornerRadius = new CornerRadius(8),
                    Background = PreviewCardBrush,
                    Height = 100,
                    Width = 175
                };
                border.PointerPressed += view.TemplateBorder_PointerPressed;
                grid.Children.Add(border);

                var items = new ItemsControl();
                Grid.SetColumn(items, 1);
                // With no path, ItemsSource binds to the card's data item itself, so each template
                // item must be an enumerable of layers.
                items.Bind(ItemsControl.ItemsSourceProperty, new Binding
                {
                    Mode = BindingMode.TwoWay,
                    UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged
                });
                // A Canvas panel lets each layer be placed by absolute coordinates within the
                // card.
                items.ItemsPanel = new FuncTemplate<Panel>(() => BuildTemplateCanvas(view));
                // The item and scope are not passed on; each layer receives its item through the
                // inherited DataContext.
                items.ItemTemplate = new FuncDataTemplate<object>((item, scope) => BuildTemplateLayer(view));
                border.Child = items;

                return grid;
            }

            /// <summary>
            /// A fresh NameScope per layer keeps control names in one layer from clashing with
            /// those in another.
            /// </summary>
            public static Control BuildTemplateLayer(ImageWatermarkView view) => view.BuildWatermarkLayer(null, new NameScope());

            public static Panel BuildTemplateCanvas(ImageWatermarkView view)
            {
                // Stretching lets the canvas fill the whole 175 by 100 card border.
                return new Canvas
                {
                    HorizontalAlignment = HorizontalAlignment.Stretch,
                    VerticalAlignment = VerticalAlignment.Stretch
                };
            }
        }
    }
}
