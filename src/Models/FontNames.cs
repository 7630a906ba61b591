using System;
using System.Collections.Concurrent;
using System.IO;
using SkiaSharp;

namespace WatermarkDesktop.Models;

/// <summary>
/// Reads a font's real family name out of a font file. Font files aren't
/// guaranteed to be named the same as the family SKTypeface/Avalonia resolve
/// at runtime. Results are cached — SKTypeface.FromFile reads the table
/// directory of the file.
/// </summary>
public static class FontNames
{
    /// <summary>
    /// Keys compare case-insensitively, so paths differing only in letter case share one entry.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Cache = new(StringComparer.OrdinalIgnoreCase);

    public static string FromFile(string fontFilePath)
    {
        // Blank input is not cached and yields an empty name.
        if (string.IsNullOrWhiteSpace(fontFilePath))
            return string.Empty;

        // Failures are cached as empty too, so a file that appears later under the same path still
        // reads as empty.
        return Cache.GetOrAdd(fontFilePath, path =>
        {
            try
            {
                if (!File.Exists(path))
                    return string.Empty;

                using SKTypeface? typeface = SKTypeface.FromFile(path);
                return typeface?.FamilyName ?? string.Empty;
            }
            catch
            {
                // Any read error becomes an empty name instead of an exception reaching the
                // caller.
                return string.Empty;
            }
        });
    }

    /// <summary>
    /// Resolves a path relative to the app's bundled font directory
    /// and reads its real family name.
    /// </summary>
    public static string FromAsset(string relativeFontPath)
        => FromFile(AppPaths.FontFile(relativeFontPath));
}
