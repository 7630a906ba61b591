/*
 * Keeps the last watermark text in one file in the app's local folder, so a later session can read
 * it back.
 */
using System.IO;

namespace WatermarkDesktop.Utils
{
    public class TextHelper
    {
        /// <summary>
        /// Save last text
        /// </summary>
        public static void SaveLastText(string text)
        {
            // Null or empty text is not written, so an earlier saved text survives a blank entry.
            if (string.IsNullOrEmpty(text)) return;
            var path = Path.Combine(Info.LocalFolder, "lasttext.txt");

            if (!File.Exists(path))
                File.Create(path).Dispose();

            File.WriteAllText(path, text);
        }

        /// <summary>
        /// Get last text
        /// </summary>
        public static string GetLastText()
        {
            var path = Path.Combine(Info.LocalFolder, "lasttext.txt");

            // Creating the file when it is absent makes a first read return an empty string.
            if (!File.Exists(path))
                File.Create(path).Dispose();

            return File.ReadAllText(path);
        }
    }
}
