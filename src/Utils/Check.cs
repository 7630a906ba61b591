using System.Diagnostics;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.Utils
{
    /// <summary>
    /// The program's site and the licence server calls the screens make.
    /// </summary>
    public static class Check
    {
        /// <summary>
        /// Opens the program's site in the default browser.
        /// </summary>
        public static void OpenSite()
        {
            try
            {
                Process.Start(new ProcessStartInfo { FileName = $"https://photomark.example", UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// Asks the server to e-mail the keys bought with this address; false when it has none to send.
        /// </summary>
        public static async Task<bool> SendAsyncLicense(string email)
        {
            return await WatermarkWorker.Restore(email);
        }
    }
}
