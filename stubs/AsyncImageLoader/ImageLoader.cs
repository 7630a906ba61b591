// Stand-in for the AsyncImageLoader.Avalonia package (not served here): only the members this program calls.
// ImageLoader.Source is an attached string property on Image; setting it loads the picture from a file path,
// a file:// or avares:// URI (or http(s)) off the UI thread and puts it into Image.Source.
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;

namespace AsyncImageLoader
{
    public static class ImageLoader
    {
        private static readonly HttpClient Http = new();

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

            var bitmap = await Task.Run(() => LoadAsync(source));
            // Only the latest request may set the picture (items are recycled in lists).
            if (GetSource(image) == source)
                image.Source = bitmap;
            else
                bitmap?.Dispose();
        }

        private static async Task<Bitmap?> LoadAsync(string source)
        {
            try
            {
                if (source.StartsWith("avares://", StringComparison.OrdinalIgnoreCase))
                {
                    using var asset = AssetLoader.Open(new Uri(source));
                    return new Bitmap(asset);
                }
                if (source.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    source.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    using var ms = new MemoryStream(await Http.GetByteArrayAsync(source));
                    return new Bitmap(ms);
                }
                var path = Uri.TryCreate(source, UriKind.Absolute, out var uri) && uri.IsFile ? uri.LocalPath : source;
                if (!File.Exists(path))
                    return null;
                using var fs = File.OpenRead(path);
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
