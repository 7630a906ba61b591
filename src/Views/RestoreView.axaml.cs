/*
 * Avalonia user control whose code only loads its XAML layout.
 */
using Avalonia.Controls;

namespace WatermarkDesktop.Views {
    public partial class RestoreView : UserControl
    {
        public RestoreView()
        {
            // Builds the controls declared in the paired markup.
            InitializeComponent();
        }
    }
}
