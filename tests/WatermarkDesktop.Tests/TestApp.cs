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

    /// <summary>
    /// Lets the UI thread run until the condition holds (the program starts much of its work without awaiting it).
    /// </summary>
    public static async Task Until(Func<bool> done, int timeoutMs = 60000, string what = "the work")
    {
        var end = DateTime.Now.AddMilliseconds(timeoutMs);
        while (!done())
        {
            Xunit.Assert.True(DateTime.Now < end, $"timed out waiting for {what}");
            Avalonia.Threading.Dispatcher.UIThread.RunJobs();
            await Task.Delay(50);
        }
    }

    /// <summary>
    /// Each test run gets its own temp and data folders. The program deletes its temp folder whenever a main screen
    /// is made, and it keeps saved templates per user, so two runs at the same time would clear each other's
    /// thumbnails, overlays and templates.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void UsePrivateFolders()
    {
        var root = Directory.CreateTempSubdirectory("wmtests").FullName;
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(root, "tmp")).FullName);
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Directory.CreateDirectory(Path.Combine(root, "data")).FullName);
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(root, true); } catch (IOException) { } };
    }
}
