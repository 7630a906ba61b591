/*
 * Binding converter that turns a font folder name into an embedded font family and passes existing
 * FontFamily values through; conversion is one-way.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Globalization;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.Converters
{
    /// <summary>
    /// A font folder's name → its Regular face, embedded under Assets/Fonts/&lt;name&gt;/Regular.otf. A FontFamily passes through.
    /// </summary>
    public class FontFamilyConverter : IValueConverter
    {
        public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
        {
            if (value is FontFamily family) return family;
            // Null, a non-string or an empty string falls back to the default family.
            if (value is not string name || string.IsNullOrEmpty(name)) return FontFamily.Default;

            string relative = AppPaths.FontAsset(name, "Regular.otf");
            // The part after # picks the family inside the embedded file, named by
            // FontNames.FromAsset.
            return new FontFamily($"avares://WatermarkDesktop/Assets/Fonts/{relative}#{FontNames.FromAsset(relative)}");
        }

        public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        {
            return null;
        }
    }
}
