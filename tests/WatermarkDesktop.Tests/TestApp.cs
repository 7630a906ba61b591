using System.Reflection;
using Avalonia;
using Avalonia.Controls.Platform;
using Avalonia.Headless;
using Avalonia.Platform.Storage;
using ImageMagick;
using WatermarkDesktop;
using WatermarkDesktop.Models;

[assembly: AvaloniaTestApplication(typeof(WatermarkDesktop.Tests.TestApp))]
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]
[assembly: AvaloniaTestIsolation(AvaloniaTestIsolationLevel.PerAssembly)]

namespace WatermarkDesktop.Tests;

/// <summary>
/// The program's own App, started on Avalonia's headless platform with Skia drawing, so views lay out and render as on screen.
/// </summary>
public static class TestApp
{
    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UseSkia()
        .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
        .WithInterFont()
        .With(DispatchProxy.Create<IStorageProviderFactory, Picker>());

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

/// <summary>
/// The file picker that the headless platform lacks: every top level's picker hands back the files a test has named in
/// <see cref="Files"/>, as a user picks them in the program's dialog.
/// </summary>
public class Picker : DispatchProxy
{
    public static string[] Files = [];
    private Uri path;

    protected override object Invoke(MethodInfo method, object[] args) => method.Name switch
    {
        "CreateProvider" => Create<IStorageProvider, Picker>(),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(Files.Select(f =>
        {
            var file = Create<IStorageFile, Picker>();
            ((Picker)(object)file).path = new Uri(f);
            return file;
        }).ToList()),
        "get_Path" => path,
        _ => throw new NotSupportedException(method.Name),
    };
}

/// <summary>
/// A test class whose tests each get their own input folder with an "out" folder inside, and the program's
/// navigation, started behind a finished licence check.
/// </summary>
public abstract class FolderTests : IDisposable
{
    protected readonly string dir;
    protected readonly string outDir;
    protected readonly NavigationService nav = new();

    protected FolderTests(string name)
    {
        dir = Directory.CreateTempSubdirectory(name).FullName;
        outDir = Directory.CreateDirectory(Path.Combine(dir, "out")).FullName;
        Singleton.IsChecked = true;
    }

    public virtual void Dispose() => Directory.Delete(dir, true);

    /// <summary>A one-page PDF of a plain colour.</summary>
    protected string MakePdf(string name, MagickColor color)
    {
        using var image = new MagickImage(color, 300, 400) { Format = MagickFormat.Pdf };
        var path = Path.Combine(dir, name);
        image.Write(path);
        return path;
    }
}
