using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.VisualTree;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Views;
using Xunit;

namespace WatermarkDesktop.Tests;

public class StartTests
{
    [AvaloniaFact]
    public void MainWindowOpensOnTheMainScreen()
    {
        var window = new MainWindow { DataContext = new MainWindowViewModel(new NavigationService()) };
        window.Show();

        var view = window.GetVisualDescendants().OfType<MainView>().Single();
        Assert.IsType<MainViewModel>(view.DataContext);
    }
}
