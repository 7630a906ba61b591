/*
 * Avalonia user control whose constructor only loads its markup-defined layout.
 */
using Avalonia.Controls;

namespace WatermarkDesktop.Views;

public partial class MainView : UserControl
{
    public MainView()
    {
        // Without this call, the control displays none of its markup content.
        InitializeComponent();
    }
}
