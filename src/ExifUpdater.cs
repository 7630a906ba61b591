using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Metadata.Profiles.Exif;
using System;
using System.Collections.Generic;
using System.IO;

public class ExifUpdater
{
    /// <summary>
    /// files must hold at least as many entries as finalResults, because its lookup runs outside
    /// the try, so a short list ends the whole loop with an exception.
    /// </summary>
    public static void UpdateExifData(
        List<string> finalResults,
        List<string> files,
        string copyrightText,
        string artist,
        string software)
    {
        var supportedExtensions = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { ".jpg", ".jpeg", ".tif", ".tiff", ".webp" };

        foreach (var result in finalResults)
        {
            // IndexOf returns the first match, so a path listed twice reads its fallbacks from the
            // files entry of its first occurrence.
            var identx = finalResults.IndexOf(result);
            var oldExifData = files[identx];

            // Перевірка існування файлу
            if (!File.Exists(result))
            {
                Console.WriteLine($"⚠️ Файл не знайдено: {result}. Пропускаємо.");
                continue;
            }

            // Перевірка розширення файлу
            var extension = Path.GetExtension(result).ToLowerInvariant();
            // Unlike a missing file, an unsupported extension is skipped without a message.
            if (!supportedExtensions.Contains(extension))
            {
                continue;
            }

            try
            {
                using var imageC = Image.Load(result);
                // ImageSharp 2 writes a TIFF's colour samples alone, so one with extra (alpha) samples
                // is kept as written.
                if (imageC.Frames.RootFrame.Metadata.ExifProfile?.GetValue(ExifTag.ExtraSamples) != null) continue;
                // Завантажуємо старі метадані
                // This is null when the original has no EXIF, and then every fallback becomes
                // empty.
                var oldExif = Image.Identify(oldExifData)?.Metadata.ExifProfile;
                // Переконаймося, що ExifProfile ініціалізовано
                var newExif = imageC.Metadata.ExifProfile ?? new ExifProfile();
                // Assigning the profile back attaches a newly created one, so the encoder has it
                // to write.
                imageC.Metadata.ExifProfile = newExif;
                // ImageSharp's TIFF encoder writes the tags of the picture's frame, not the image's profile.
                if (imageC.Frames.RootFrame.Metadata.ExifProfile is { } frameExif && extension is ".tif" or ".tiff") newExif = frameExif;

                // Отримуємо старі значення
                string? oldCopyrightValue = null;
                string? oldArtistValue = null;
                string? oldSoftwareValue = null;
                
                if (oldExif != null)
                {
                    oldCopyrightValue = oldExif.GetValue(ExifTag.Copyright)?.Value;
                    oldArtistValue = oldExif.GetValue(ExifTag.Artist)?.Value;
                    oldSoftwareValue = oldExif.GetValue(ExifTag.Software)?.Value;
                }

                // Визначаємо фінальні значення
                var finalCopyright = string.IsNullOrWhiteSpace(copyrightText) ? oldCopyrightValue ?? string.Empty : copyrightText;
                var finalArtist = string.IsNullOrWhiteSpace(artist) ? oldArtistValue ?? string.Empty : artist;
                var finalSoftware = string.IsNullOrWhiteSpace(software) ? oldSoftwareValue ?? string.Empty : software;


                // Встановлюємо метадані
                newExif.SetValue(ExifTag.Copyright, finalCopyright);
                newExif.SetValue(ExifTag.Artist, finalArtist);
                newExif.SetValue(ExifTag.Software, finalSoftware);

                // Зберігаємо зображення
                imageC.Save(result);
                Console.WriteLine($"✅ EXIF успішно оновлено для: {result}");
            }
            catch (ImageFormatException ex)
            {
                Console.WriteLine($"❌ Помилка формату зображення з {result}: {ex.Message}");
            }
            catch (UnauthorizedAccessException ex)
            {
                Console.WriteLine($"❌ Помилка доступу до файлу {result}: {ex.Message}");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"❌ Загальна помилка з {result}: {ex.Message}");
            }
        }
    }
}
