using Avalonia.Controls;
using Avalonia.Styling;

namespace WatermarkDesktop.Utils
{
    /// <summary>
    /// Gives a window the program's theme.
    /// </summary>
    public static class ThemeChanger
    {
        /// <summary>
        /// The program is drawn in the light theme only.
        /// </summary>
        public static void Changer(Window window)
        {
            window.RequestedThemeVariant = ThemeVariant.Light;
        }
    }
}
