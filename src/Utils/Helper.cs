namespace WatermarkDesktop.Utils
{
    /// <summary>
    /// Steps the window runs around its own life.
    /// </summary>
    public static class Helper
    {
        /// <summary>
        /// Called as the window closes; this program has nothing to tell anyone then.
        /// </summary>
        public static void Notify()
        {
        }
    }
}
