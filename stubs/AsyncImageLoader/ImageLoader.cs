// Stand-in for the AsyncImageLoader.Avalonia package (not served here): only the members this program calls.
// ImageLoader.Source is an attached string property on Image; setting it loads the picture from a file path
// (all this program gives it) off the UI thread and puts it into Image.Source.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using System;
using System.IO;
using System.Threading.Tasks;

namespace AsyncImageLoader
{
    public static class ImageLoader
    {
        public static readonly AttachedProperty<string?> SourceProperty =
            AvaloniaProperty.RegisterAttached<Image, string?>("Source", typeof(ImageLoader));

        static ImageLoader()
        {
            SourceProperty.Changed.AddClassHandler<Image>(OnSourceChanged);
        }

        public static string? GetSource(Image element) => element.GetValue(SourceProperty);

        public static void SetSource(Image element, string? value) => element.SetValue(SourceProperty, value);

        private static async void OnSourceChanged(Image image, AvaloniaPropertyChangedEventArgs e)
        {
            var source = e.NewValue as string;
            image.Source = null;
            if (string.IsNullOrWhiteSpace(source))
                return;

            var bitmap = await Task.Run(() => Load(source));
            // Only the latest request may set the picture (items are recycled in lists).
            if (GetSource(image) == source)
                image.Source = bitmap;
            else
                bitmap?.Dispose();
        }

        private static Bitmap? Load(string source)
        {
            try
            {
                if (!File.Exists(source))
                    return null;
                using var fs = File.OpenRead(source);
                return new Bitmap(fs);
            }
            catch
            {
                // As the package does: a picture that cannot be loaded leaves the Image empty.
                return null;
            }
        }
    }
}
