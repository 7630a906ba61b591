using Avalonia.Controls;
using Avalonia.Input;

namespace WatermarkDesktop.Views;

public partial class MainWindow : Window
{
    /// <summary>
    /// Drops on the window itself do nothing: the selection screens take their own drops.
    /// </summary>
    private void Drop(object sender, DragEventArgs e)
    {
    }
}
