using WatermarkDesktop.Models;

namespace WatermarkDesktop.Utils
{
    /// <summary>
    /// Program-wide settings and folders the window side reads.
    /// </summary>
    public static class Info
    {
        /// <summary>
        /// Version the user chose to skip in the update window.
        /// </summary>
        public static string SkipVersion { get; set; }

        /// <summary>
        /// Per-user writable folder of the program.
        /// </summary>
        public static string LocalFolder => Path.GetDirectoryName(AppPaths.DataFile("lasttext.txt"));

        /// <summary>
        /// File name of the last unsaved image watermark session in LocalFolder.
        /// </summary>
        public static string LastWmFile { get; set; } = string.Empty;
    }
}
