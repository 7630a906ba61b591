/*
 * Starts the UI: loads the XAML, fills Gradient.Gradients with four presets, then, only under the
 * classic desktop lifetime, opens the main window with a main view model wired to a new navigation
 * service.
 */
using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Views;

namespace WatermarkDesktop;

public partial class App : Application
{
    public override void Initialize() => AvaloniaXamlLoader.Load(this);

    public override void OnFrameworkInitializationCompleted()
    {
        // The presets are assigned before the main window and its view model are created.
        Gradient.Gradients =
        [
            Preset(Colors.OrangeRed, Colors.Gold),
            Preset(Colors.DeepSkyBlue, Colors.MediumPurple),
            Preset(Colors.LimeGreen, Colors.Teal),
            Preset(Colors.HotPink, Colors.DarkOrange),
        ];
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            desktop.MainWindow = new MainWindow { DataContext = new MainWindowViewModel(new NavigationService()) };
        }
        base.OnFrameworkInitializationCompleted();
    }

    /// <summary>
    /// Each preset runs vertically, from the first colour at the top to the second at the bottom.
    /// </summary>
    private static LinearGradientBrush Preset(Color from, Color to) => new()
    {
        StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
        EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
        GradientStops = { new GradientStop(from, 0), new GradientStop(to, 1) },
    };
}
