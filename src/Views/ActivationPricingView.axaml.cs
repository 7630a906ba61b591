/*
 * Code-behind for an Avalonia user control that adds nothing beyond loading its markup-defined
 * layout.
 */
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;

using WatermarkDesktop.Codes;
using WatermarkDesktop.ViewModels;

namespace WatermarkDesktop.Views;

public partial class ActivationPricingView : UserControl
{
    public ActivationPricingView()
    {
        // Builds the child controls declared in the paired XAML markup.
        this.InitializeComponent();
    }
}
