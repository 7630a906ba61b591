using Avalonia;
using Avalonia.Headless;
using WatermarkDesktop;

[assembly: AvaloniaTestApplication(typeof(WatermarkDesktop.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace WatermarkDesktop.Tests;

/// <summary>
/// The program's own App, started on Avalonia's headless platform with Skia drawing, so views lay out and render as on screen.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont();
}
