/*
 * Converts between an Avalonia Color and a solid brush in both directions.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace WatermarkDesktop.Converters
{
    /// <summary>
    /// A watermark's Color → a solid brush to paint it with.
    /// </summary>
    public class RectangleColorConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // A new brush is made on every call; anything but a Color gives null.
            return value is Color color ? new SolidColorBrush(color) : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only solid brushes convert back; a gradient brush gives null.
            return value is ISolidColorBrush brush ? brush.Color : null;
        }
    }
}
