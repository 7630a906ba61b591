/*
 * Code-behind for an Avalonia user control whose content is defined in markup.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;


namespace WatermarkDesktop.Views
{
    public partial class ActivationEmailView : UserControl
    {
        public ActivationEmailView()
        {
            // Builds the markup-defined content; child controls exist only after this call.
            InitializeComponent();
        }
    }
}
