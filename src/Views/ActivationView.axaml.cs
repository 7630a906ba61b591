/*
 * A user control whose constructor runs component initialization, and which can load its own XAML
 * markup on request.
 */
using System.Diagnostics.CodeAnalysis;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Markup.Xaml;
using Avalonia.Data.Converters;
using Avalonia.Platform;
using Avalonia.Controls.Chrome;
namespace WatermarkDesktop.Views{
    public partial class ActivationView : UserControl
    {
        public ActivationView()
        {
            InitializeComponent(true);
        }

        public void LoadComponent(bool loadXaml = true)
        {
            // Passing false makes this method do nothing.
            if (loadXaml)
            {
                AvaloniaXamlLoader.Load(this);
            }
        }
    }
}
