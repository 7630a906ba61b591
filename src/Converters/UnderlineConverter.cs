/*
 * One-way converter from a boolean to the underline decoration.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;

namespace WatermarkDesktop.Converters
{
    /// <summary>
    /// IsUnderline → the underline decoration, or none.
    /// </summary>
    public class UnderlineConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Only boxed true underlines; false, null or any other value give no decoration.
            return value is true ? TextDecorations.Underline : null;
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            // Going back always yields null.
            return null;
        }
    }
}
