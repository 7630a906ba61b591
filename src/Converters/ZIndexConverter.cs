using Avalonia.Data.Converters;
using System;
using System.Globalization;

namespace WatermarkDesktop.Converters
{
    /// <summary>
    /// IsSelected → the selected watermark is drawn above the others.
    /// </summary>
    public class ZIndexConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return value is true ? 1 : 0;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
