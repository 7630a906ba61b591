using MsBox.Avalonia;

namespace WatermarkDesktop.Utils
{
    /// <summary>
    /// Tells the user that a part of the program is still being made.
    /// </summary>
    public static class DevelopMessageBox
    {
        /// <summary>
        /// Shows the box and goes on without waiting for it to be closed.
        /// </summary>
        public static void Show()
        {
            MessageBoxManager.GetMessageBoxStandard("Info", "This feature is in development").ShowAsync();
        }
    }
}
