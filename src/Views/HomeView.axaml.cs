/*
 * Code-behind for an Avalonia user control whose constructor only loads its markup.
 */
using Avalonia.Controls;

namespace WatermarkDesktop.Views;

public partial class HomeView : UserControl
{
    public HomeView()
    {
        // Builds the control tree declared in the paired markup file.
        InitializeComponent();
    }
}
