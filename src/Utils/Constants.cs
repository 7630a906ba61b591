using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Utils
{
    /// <summary>
    /// Objects the window side shares.
    /// </summary>
    public static class Constants
    {
        /// <summary>
        /// The main screen the window opened on; it holds the window (Window) and shows the update window.
        /// </summary>
        public static MainViewModel MainVM { get; set; }
    }
}
