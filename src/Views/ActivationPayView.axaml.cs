using Avalonia.Controls;

namespace WatermarkDesktop.Views;

/// <summary>
/// View for confirming the purchase of the selected plan with a recap of the buyer details
/// </summary>
public partial class ActivationPayView : UserControl
{
    /// <summary>
    /// Loads the paired AXAML layout; without it the view renders empty.
    /// </summary>
    public ActivationPayView() => InitializeComponent();
}
