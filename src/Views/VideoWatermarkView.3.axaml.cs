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
    public VideoWatermarkView()
    {
        InitializeComponent();
        // Each constructed view adds another drop handler to the main window's shared DropImage
        // element.
        ExtensionInitiate.MainWindow.DropImage.AddHandler(DragDrop.DropEvent, async (o, args) => await DropImage(args));
    }

    public async Task DropImage(DragEventArgs args)
    {
        VideoWatermarkViewModel vm = (VideoWatermarkViewModel)DataContext!;
        // A Tag on DropImage carries a file dragged from elsewhere in the app. When it is set, it
        // takes priority over the files in the drop event.
        var currentFile = ExtensionInitiate.MainWindow.DropImage.Tag;
        if (currentFile != null)
        {
            var backgroundFile = (AvaloniaObjectExtension.DraggedFileType) currentFile;
            // A tagged file of any other type leaves the Tag in place and ignores the dropped
            // files, and ProcessImage still runs.
            if (backgroundFile.drag_type == AvaloniaObjectExtension.DragType.Image || backgroundFile.drag_type == AvaloniaObjectExtension.DragType.Video)
            {
                // The assignment stores the path in CurrentWatermarkImagePath, and that same value
                // is passed to ImagePath.
                vm.ImagePath(vm.CurrentWatermarkImagePath = backgroundFile.drag_path);
                // The Tag is cleared only after use, so the next plain drop reads the event's
                // files instead.
                ExtensionInitiate.MainWindow.DropImage.Tag = null;
            }
        }
        else
        {
            vm.ImagePath(args);
        }
        // Failures from ProcessImage are shown as an alert, so they do not escape the async drop
        // handler.
        try
        {
            await vm.ProcessImage();
        }
        catch(Exception ex)
        {
            await NotifyManager.ErrorAlert(ex.Message);
        }
    }

    private async void Image_Tapped(object? sender, TappedEventArgs e)
    {
        // Only the first picked file is used. The callback reads x[0] without checking that the
        // list is non-empty.
        await ExtensionInitiate.OpenAFile(StorageService.imgFiles, x =>
        {
            VideoWatermarkViewModel vm = (VideoWatermarkViewModel)DataContext!;
            vm.CurrentWatermarkImagePath = x[0].Path.LocalPath; 
            vm.ImagePath(x[0].Path.LocalPath);
        });
    }

    private async void Grid_PointerEntered(object? sender, PointerEventArgs e)
    {
        VideoWatermarkViewModel vm = (VideoWatermarkViewModel)DataContext!;
        // The hand cursor appears only when the current watermark path points to an existing file.
        // Otherwise the default cursor stays.
        if (System.IO.File.Exists(vm.CurrentWatermarkImagePath))
        {
            await this.CursorHandMode(sender, VisualExtensions.HandMode.Handed);
        }
        else
        {
            await this.CursorHandMode(sender);
        }
    }

    private async void Grid_PointerExited(object? sender, PointerEventArgs e)
    {
        await this.CursorHandMode(sender);
    }

    private void Border_PointerPressed(object? sender, PointerPressedEventArgs e)
    {
        if (sender != null)
        {
            var border = (Border)sender;
            VideoWatermarkViewModel vm = (VideoWatermarkViewModel)DataContext!;
            // The brush is captured before it is overridden, so the timer can restore it.
            var originalColor = border.Background;
            border.Background = new Avalonia.Media.Immutable.ImmutableSolidColorBrush(Avalonia.Media.Color.FromArgb(255, 205, 205, 205));
            // Every entry's IsViewed is cleared, so no entry stays marked from an earlier click.
            foreach (var photo in vm.VideoWatermark)
            {
                photo.IsViewed = false;
            }
            // The clicked border's DataContext is expected to be a path string. Any other type
            // gives null for both SelectedNamePath and ImagePath.
            vm.ImagePath(vm.SelectedNamePath = border.DataContext as string);
            // Each press creates its own timer. It stops on its first tick, so the highlight lasts
            // about 700 ms.
            Avalonia.Threading.DispatcherTimer timer = new Avalonia.Threading.DispatcherTimer();
            timer.Interval = TimeSpan.FromMilliseconds(700);
            timer.Tick += (o, e1) =>
            {
                border.Background = originalColor;
                timer.Stop();
            };
            timer.Start();
        }
    }

    private partial class XamlClosure_7
    {
        public static object Build_8(IServiceProvider b)
        {
            var root = (VideoWatermarkView)((IRootObjectProvider)b.GetService(typeof(IRootObjectProvider))!).RootObject;

            var border = new Border();
            border.AddHandler(InputElement.PointerEnteredEvent, root.Grid_PointerEntered, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            border.AddHandler(InputElement.PointerExitedEvent, root.Grid_PointerExited, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            border.Background = new ImmutableSolidColorBrush(0xFFFFFEFE);
            border.IsHitTestVisible = true;
            border.AddHandler(InputElement.TappedEvent, root.Image_Tapped, RoutingStrategies.Direct | RoutingStrategies.Bubble);
            border.Margin = new Thickness(0, 10, 0, 0);
            border.CornerRadius = new CornerRadius(16);

            var grid = new Grid();
            border.Child = grid;

            var preview = new Image
            {
                Height = 115,
                Stretch = Stretch.UniformToFill
            };
            preview.Bind(AsyncImageLoader.ImageLoader.SourceProperty, new Binding("CurrentWatermarkImagePath"));
            grid.Children.Add(preview);

            var deleteButton = new Button();
            // The item's DataContext is the entry itself. The delete command is therefore looked
            // up on the DataContext of the enclosing ItemsControl.
            deleteButton.Bind(Button.CommandProperty, new Binding("DataContext.DraggedWatermarkCommand")
            {
                RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor) { AncestorType = typeof(ItemsControl) }
            });
            // A path-less binding passes the entry itself as the command parameter.
            deleteButton.Bind(Button.CommandParameterProperty, new Binding());
            deleteButton.Bind(Visual.IsVisibleProperty, new Binding("CanDeleteCurrentTag"));
            deleteButton.Margin = new Thickness(0, 0, 0, 10);
            deleteButton.HorizontalAlignment = HorizontalAlignment.Center;
            deleteButton.VerticalAlignment = VerticalAlignment.Bottom;
            deleteButton.Padding = new Thickness(0);
            deleteButton.CornerRadius = new CornerRadius(10);

            var buttonStyle = new Style(x => x.OfType<Button>());
            buttonStyle.Setters.Add(new Setter(TemplatedControl.BackgroundProperty, new ImmutableSolidColorBrush(0xFFEF4444)));
            // The pointer-over presenter keeps the same background as the button, so hovering does
            // not switch to the theme's hover colour.
            var hoverStyle = new Style(x => x.Nesting().Class(":pointerover").Template().OfType<ContentPresenter>());
            hoverStyle.Setters.Add(new Setter(ContentPresenter.BackgroundProperty, new ImmutableSolidColorBrush(0xFFEF4444)));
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

        public static object Build_9(IServiceProvider b)
        {
            // Stored watermarks are laid out three per row.
            return new UniformGrid { Columns = 3 };
        }

        public static object Build_10(IServiceProvider b)
        {
            var root = (VideoWatermarkView)((IRootObjectProvider)b.GetService(typeof(IRootObjectProvider))!).RootObject;

            var grid = new Grid { Margin = new Thickness(5) };

            var border = new Border();
            border.AddHandler(InputElement.PointerPressedEvent, root.Border_PointerPressed, RoutingStrategies.Direct | RoutingStrategies.Bubble);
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
            items.ItemsPanel = new FuncTemplate<Panel?>(() => (Panel)Build_11(b));
            items.ItemTemplate = new FuncDataTemplate<object>((_, _) => (Control)Build_12(b));

            return grid;
        }

        public static object Build_11(IServiceProvider b)
        {
            return new Canvas
            {
                HorizontalAlignment = HorizontalAlignment.Stretch,
                VerticalAlignment = VerticalAlignment.Stretch
            };
        }
    }
}
