using MsBox.Avalonia;

namespace WatermarkDesktop.Libraries;

/// <summary>
/// A plain message box with an OK button.
/// </summary>
public static class MessengerBox
{
    public static void Show(string text, string title)
    {
        MessageBoxManager.GetMessageBoxStandard(title, text).ShowAsync();
    }
}
