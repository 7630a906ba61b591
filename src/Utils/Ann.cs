namespace WatermarkDesktop.Utils
{
    /// <summary>
    /// The contact the main screen copies to the clipboard.
    /// </summary>
    public static class Ann
    {
        public static string Text => "support@photomark.example";
    }
}
