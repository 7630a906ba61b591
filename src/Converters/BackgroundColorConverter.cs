using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace WatermarkDesktop.Converters
{
    /// <summary>
    /// A selected flag → the accent background for the chosen option, or the light one otherwise.
    /// </summary>
    public class BackgroundColorConverter : IValueConverter
    {
        private static readonly IBrush Selected = new SolidColorBrush(Color.FromUInt32(0xFFFF6510u));
        private static readonly IBrush NotSelected = new SolidColorBrush(Color.FromUInt32(0xFFF3F3F3u));

        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? Selected : NotSelected;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
