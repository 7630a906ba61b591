using WatermarkDesktop.Models;

namespace WatermarkDesktop.Utils
{
    /// <summary>
    /// The update check the window starts when it opens.
    /// </summary>
    public static class Update
    {
        /// <summary>
        /// The newer version the last check found; MainViewModel.ShowUpdateWindow shows it.
        /// </summary>
        public static UpdateInfo Available { get; private set; }

        /// <summary>
        /// True when the server offers a newer version than this one.
        /// </summary>
        public static async Task<bool> CheckUpdate()
        {
            Available = await UpdateService.CheckForUpdateAsync();
            return Available != null;
        }
    }
}
