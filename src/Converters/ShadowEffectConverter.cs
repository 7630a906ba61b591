/*
 * Builds a DropShadowEffect from a multi-binding of opacity, blur size and colour, and reuses one
 * instance for each distinct combination. The effects live in a static dictionary that all
 * converter instances share, guarded by a lock, and entries are never removed.
 */
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace WatermarkDesktop.Converters
{
    public class ShadowEffectConverter : IMultiValueConverter
    {
        private static readonly Dictionary<(int shadowIntensity, int shadowSize, uint colorValue), DropShadowEffect> _cache = new();

        public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
        {
            if (values.Count < 3) return null;

            if (values[0] is not double shadowIntensityDouble ||
                values[1] is not int shadowSize ||
                values[2] is not Color color)
            {
                return null;
            }

            // Zero or negative intensity means no shadow, so null is returned and nothing is
            // cached.
            if (shadowIntensityDouble <= 0)
                return null;

            // The opacity is rounded to thousandths for the key, so 0.3504 and 0.3496 both map to
            // 350 and share whichever effect was created first.
            int shadowIntensityInt = (int)Math.Round(shadowIntensityDouble * 1000);
            var key = (shadowIntensityInt, shadowSize, color.ToUInt32());

            lock (_cache)
            {
                if (!_cache.TryGetValue(key, out var effect))
                {
                    effect = new DropShadowEffect
                    {
                        BlurRadius = shadowSize,
                        Color = color,
                        Opacity = shadowIntensityDouble
                    };
                    _cache[key] = effect;
                }

                return effect;
            }
        }
    }
}
