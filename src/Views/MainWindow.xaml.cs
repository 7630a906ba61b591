using Avalonia.Controls;

namespace WatermarkDesktop.Views;

public partial class MainWindow : Window
{
    public MainWindow()
    {
        // Loads the XAML; compiled bindings expect a MainWindowViewModel DataContext.
        InitializeComponent();
    }
}
