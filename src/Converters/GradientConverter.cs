using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace WatermarkDesktop.Converters
{
    /// <summary>
    /// A watermark's gradient → the brush to paint it with (a colour gives a solid brush).
    /// </summary>
    public class GradientConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value switch
            {
                IBrush brush => brush,
                Color color => new SolidColorBrush(color),
                _ => null
            };
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
