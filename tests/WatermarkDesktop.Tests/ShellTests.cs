/*
 * Runs the desktop app's shell against a real licensing server script started as a child process,
 * and checks navigation, licence checks, buying, restoring, templates and updates through the view
 * models and, in one test, a headless window. The LicensingServer fixture starts the script once,
 * points the app's HTTP client at it and collects everything it prints, so tests can wait for a
 * logged request or read an e-mail code it printed. All tests share that server and the static
 * Singleton state. Message boxes are detected by the NotSupportedException MsBox raises headless,
 * and their text is captured from the view model MsBox hands its view.
 */
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using WatermarkDesktop.Models;
using WatermarkDesktop.Utils;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Views;
using Xunit;
using static WatermarkDesktop.Tests.TestApp;

namespace WatermarkDesktop.Tests;

/// <summary>
/// The licensing stand-in (stubs/licensing_server.py) on a free port, with WatermarkWorker's client made anew from
/// WATERMARKDESKTOP_API pointing at it.
/// </summary>
public sealed class LicensingServer : IDisposable
{
    private readonly Process _process;
    private readonly List<string> _lines = [];

    public LicensingServer()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "stubs", "licensing_server.py"))) dir = dir.Parent;
        _process = Process.Start(new ProcessStartInfo("python3", $"\"{Path.Combine(dir.FullName, "stubs", "licensing_server.py")}\" 0")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
        });
        // Blocks until the script prints its first line and takes its last space-separated word as
        // the address, so the server is reachable before any test runs. The readers start only
        // afterwards, so this line never lands in _lines.
        var address = _process.StandardOutput.ReadLine().Split(' ')[^1];
        // Both pipes are drained in the background for the life of the process, which also keeps
        // stderr from filling up unread.
        Read(_process.StandardOutput);
        Read(_process.StandardError);
        // The variable must be set before ConfigureHttpClient runs, because the new client is
        // built from it and replaces whatever client existed before.
        Environment.SetEnvironmentVariable("WATERMARKDESKTOP_API", address);
        WatermarkWorker.HttpClient = WatermarkWorker.ConfigureHttpClient();
    }

    /// <summary>
    /// Fire-and-forget: the task ends when the stream reaches end of file, which happens once
    /// Dispose kills the process.
    /// </summary>
    private void Read(StreamReader reader) => Task.Run(() =>
    {
        for (string line; (line = reader.ReadLine()) != null;)
            lock (_lines) _lines.Add(line);
    });

    /// <summary>True once the stand-in has logged a request containing all the given pieces.</summary>
    public bool Logged(params string[] pieces)
    {
        // All pieces must appear on one and the same line. With no pieces, All is true, so any
        // logged line at all matches.
        lock (_lines) return _lines.Any(line => pieces.All(line.Contains));
    }

    /// <summary>The e-mail code the stand-in printed instead of sending it.</summary>
    public string CodeFor(string email)
    {
        // Last gives the most recent code when several were printed for the same address, and
        // throws if none was printed yet.
        lock (_lines) return _lines.Last(line => line.StartsWith($"code for {email}: ")).Split(' ')[^1];
    }

    public void Dispose() => _process.Kill();
}

/// <summary>
/// As a collection fixture, one server serves every test in the collection, and xUnit runs those
/// tests one after another, which the shared Singleton flags, PATH and saved-template file rely on.
/// </summary>
[CollectionDefinition("LicensingServer")]
public class LicensingServerCollection : ICollectionFixture<LicensingServer>;

[Collection("LicensingServer")]
public class ShellTests(LicensingServer server)
{
    private const string NoLifetime = "ApplicationLifetime is not supported";


    /// <summary>A message box is what the step ends in: headless, MsBox refuses to show for want of a desktop lifetime.</summary>
    private static async Task AssertMessageBox(Func<Task> step)
    {
        // ThrowsAsync demands exactly NotSupportedException, and the message check tells MsBox's
        // refusal apart from any other NotSupportedException the step might raise.
        var error = await Assert.ThrowsAsync<NotSupportedException>(step);
        Assert.Equal(NoLifetime, error.Message);
    }

    /// <summary>The text of the message box that the step ends in, read from the view model MsBox gives its view.</summary>
    private static async Task<string> ShownMessage(Func<Task> step)
    {
        string shown = null;
        // Watches every control's DataContext while the step runs. If several boxes appear, the
        // last one's text wins. If none appears, null is returned. The using disposes the
        // subscription when the method returns.
        using var watch = StyledElement.DataContextProperty.Changed.AddClassHandler<Control>((_, e) =>
        {
            if (e.NewValue is MsBox.Avalonia.ViewModels.AbstractMsBoxViewModel box) shown = box.ContentMessage;
        });
        await AssertMessageBox(step);
        return shown;
    }

    /// <summary>
    /// Both flags are set to the activated state so the tests can see the licence check flip them
    /// to trial.
    /// </summary>
    private static void StartTrialUnchecked()
    {
        Singleton.IsActivated = true;
        Singleton.IsNotActivated = false;
    }

    [AvaloniaFact]
    public async Task StartOpensTheMainScreenMaximisedAndTheRefusedLicenceShowsTheTrialBanner()
    {
        StartTrialUnchecked();
        var window = new MainWindow { DataContext = new MainWindowViewModel(new NavigationService()) };
        window.Show();

        var view = window.GetVisualDescendants().OfType<MainView>().Single();
        var vm = Assert.IsType<MainViewModel>(view.DataContext);
        Assert.Same(vm, Constants.MainVM);
        Assert.Same(window, vm.Window);
        Assert.Equal(WindowState.Maximized, window.WindowState);

        // The main view model starts the licence check itself. The server refuses it, so
        // IsNotActivated turning true shows the refusal reached the view model.
        await Until(() => vm.IsNotActivated);
        Assert.False(Singleton.IsActivated);
        await Until(() => server.Logged("/api/activation/check/", "404"), 5000, "the stand-in's log");
        // The trial banner is the only button bound to the activation command. Single fails if it
        // is missing or duplicated.
        var banner = view.GetVisualDescendants().OfType<Button>().Single(b => b.Command == vm.NavigateToActivationCommand);
        Assert.True(banner.IsEffectivelyVisible);
        Assert.Contains("Trial version", banner.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text));
    }

    [AvaloniaFact]
    public async Task MainScreenToolsOpenHomeOrImageSelectionAndPremiumOpensActivation()
    {
        var nav = new NavigationService();
        var main = new MainViewModel(nav);

        // Actions 1 to 3 lead to the home screen. Actions 4 and 5, in the next loop, go straight
        // to image selection.
        foreach (var (command, action) in new[] { (main.OpenWatermarkCommand, 1), (main.OpenCompressCommand, 2), (main.OpenConvertCommand, 3) })
        {
            await command.ExecuteAsync(null);
            Assert.IsType<HomeViewModel>(nav.CurrentView);
            Assert.Equal(action, Singleton.ActionType);
        }
        foreach (var (command, action) in new[] { (main.OpenResizeCommand, 4), (main.OpenCropCommand, 5) })
        {
            await command.ExecuteAsync(null);
            Assert.IsType<ImageSelectionViewModel>(nav.CurrentView);
            Assert.Equal(action, Singleton.ActionType);
        }
        await main.NavigateToActivationCommand.ExecuteAsync(null);
        Assert.IsType<ActivationViewModel>(nav.CurrentView);
        // "How to Use" tells the user the guide is in development.
        await AssertMessageBox(() => main.ShowCommand.ExecuteAsync(null));
        // With no program to open mail links, the contact button does nothing.
        var path = Environment.GetEnvironmentVariable("PATH");
        // A PATH pointing at the temp folder leaves no mail program to find. The command must
        // finish without throwing, and the finally restores PATH even if it does not.
        Environment.SetEnvironmentVariable("PATH", Path.GetTempPath());
        try { await main.NavigateContactCommand.ExecuteAsync(null); }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [AvaloniaFact]
    public async Task HomeLoadsTheBuiltInTemplatesAndOpensImageOrVideoSelectionOrGoesBack()
    {
        var nav = new NavigationService();
        var home = new HomeViewModel(nav);
        // Constructing HomeViewModel fills the template lists, each compact template paired with a
        // full one.
        Assert.NotEmpty(Singleton.Templates);
        Assert.Equal(Singleton.Templates.Count, Singleton.FullTemplates.Count);

        await home.NavigateToImageSelectionCommand.ExecuteAsync(null);
        Assert.IsType<ImageSelectionViewModel>(nav.CurrentView);
        Assert.True(Singleton.IsPhoto);
        await home.NavigateToVideoSelectionCommand.ExecuteAsync(null);
        Assert.IsType<VideoSelectionViewModel>(nav.CurrentView);
        Assert.False(Singleton.IsPhoto);
        await home.NavigateHomeCommand.ExecuteAsync(null);
        Assert.IsType<MainViewModel>(nav.CurrentView);
    }

    [AvaloniaFact]
    public void HomeShowsUpToThreeSavedTemplatesFirstThenBuiltInOnesUpToNine()
    {
        var builtIn = JsonNode.Parse(Cipher.Decrypt(File.ReadAllText(AppPaths.BuiltInTemplates), Singleton.FileKey)).AsArray();
        var saved = new JsonArray();
        // Five saved copies of the first built-in template, every item's text set to "saved i" so
        // their order can be traced in the combined list.
        for (var i = 0; i < 5; i++)
        {
            var template = builtIn[0].DeepClone();
            foreach (var item in template.AsArray()) item["Text"] = $"saved {i}";
            saved.Add(template);
        }
        var file = AppPaths.SavedTemplates;
        var kept = File.Exists(file) ? File.ReadAllText(file) : null;
        File.WriteAllText(file, Cipher.Encrypt(saved.ToJsonString(), Singleton.FileKey));
        try
        {
            _ = new HomeViewModel(new NavigationService());
        }
        finally
        {
            // The user's own saved file is put back, or the test file removed, before any
            // assertion can fail.
            if (kept == null) File.Delete(file); else File.WriteAllText(file, kept);
        }

        Assert.Equal(5, Singleton.SavedTemplates.Count);
        // Three saved templates plus the built-in ones, capped at nine. With eight built-in, 3 + 8
        // = 11, so 9 are shown.
        Assert.Equal(Math.Min(9, 3 + builtIn.Count), Singleton.CombinedTemplates.Count);
        Assert.Equal(Singleton.CombinedTemplates.Count, Singleton.FullCombinedTemplates.Count);
        Assert.Equal(new[] { "saved 0", "saved 1", "saved 2" }, Singleton.CombinedTemplates.Take(3).Select(t => t[0].Text));
        Assert.DoesNotContain(Singleton.CombinedTemplates.Skip(3), t => t[0].Text.StartsWith("saved"));
    }

    [Fact]
    public void TemplateFilesRoundTripThroughTheCipherAndOnlyWithTheFileKey()
    {
        var json = Cipher.Decrypt(File.ReadAllText(AppPaths.BuiltInTemplates), Singleton.FileKey);
        Assert.NotEmpty(JsonSerializer.Deserialize<List<List<CompactItemModel>>>(json));

        var encrypted = Cipher.Encrypt(json, Singleton.FileKey);
        // No "[" in the output shows the JSON array is not stored as readable text.
        Assert.DoesNotContain("[", encrypted);
        Assert.Equal(json, Cipher.Decrypt(encrypted, Singleton.FileKey));
        // Another key gives no readable text (its padding check fails, or, now and then, passes on other bytes).
        string other = null;
        // A wrong key either throws, leaving other null, or yields different text. Both cases fail
        // the equality.
        try { other = Cipher.Decrypt(encrypted, "another key"); } catch (System.Security.Cryptography.CryptographicException) { }
        Assert.NotEqual(json, other);
    }

    [AvaloniaFact]
    public async Task ActivatingAKeyIsRefusedByTheServerAndTheProgramStaysInTrial()
    {
        var nav = new NavigationService();
        var activation = new ActivationViewModel(nav);
        // Navigating first lets the test show that a refused key leaves the activation screen in
        // place.
        nav.Navigate(activation);

        // An empty key: the harmless mistake. The refusal's message box fails headless inside WatermarkWorker,
        // which swallows it as the code does for every error.
        await activation.ActivateCommand.ExecuteAsync(null);

        await Until(() => server.Logged("/api/activation/activate/", "400"), 5000, "the stand-in's log");
        Assert.False(Singleton.IsActivated);
        Assert.True(Singleton.IsNotActivated);
        Assert.Same(activation, nav.CurrentView);
        // Checking this machine's MAC address with the server also gives false, so no licence was
        // recorded.
        Assert.False(await WatermarkWorker.Check(Singleton.GetMacAddress()));
    }

    [AvaloniaFact]
    public async Task BuyGoesFromPlanToVerifiedEmailToPayAndSurvivesTheUnpaidAnswer()
    {
        var nav = new NavigationService();
        // Buying starts behind the refused licence check, which the main screen runs as the program starts.
        StartTrialUnchecked();
        var main = new MainViewModel(nav);
        // Buying is tested from the trial state, so the test waits for the refused check before
        // opening pricing.
        await Until(() => main.IsNotActivated, what: "the licence check");
        var pricing = new ActivationPricingViewModel(nav);
        // Premium annual selection gives role 2, which later appears in the pay request path.
        pricing.IsBasicPlanSelected = false;
        pricing.IsAnnualPlanSelected = true;
        await pricing.BuyPremiumCommand.ExecuteAsync(null);
        Assert.Equal(2, Singleton.Role);
        var email = Assert.IsType<ActivationEmailViewModel>(nav.CurrentView);

        email.Email = "buyer@example.com";
        await email.SendCodeCommand.ExecuteAsync(null);
        Assert.Equal("Verify email", email.SendCodeButtonText);
        var code = server.CodeFor("buyer@example.com");

        // Picks a code that always differs from the printed one: "111111" if the server printed
        // "000000", otherwise "000000".
        email.Code = code == "000000" ? "111111" : "000000";
        // The wrong code must end in a message box and leave the e-mail screen current.
        await AssertMessageBox(() => email.SendCodeCommand.ExecuteAsync(null));
        Assert.Same(email, nav.CurrentView);

        email.Code = code;
        await email.SendCodeCommand.ExecuteAsync(null);
        var pay = Assert.IsType<ActivationPayViewModel>(nav.CurrentView);
        Assert.Equal(("Annual plan", "$8.99/year", "buyer@example.com"), (pay.Text, pay.Price, pay.Email));

        await pay.PayCommand.ExecuteAsync(null);
        // The pay request carries the e-mail address and role 2, and the server answers 402, so
        // activation stays off.
        await Until(() => server.Logged("/api/activation/pay/buyer@example.com/2", "402"), 5000, "the stand-in's log");
        Assert.False(Singleton.IsActivated);

        await pay.GoBackCommand.ExecuteAsync(null);
        Assert.IsType<ActivationEmailViewModel>(nav.CurrentView);
        await pricing.NavigateToActivationCommand.ExecuteAsync(null);
        Assert.IsType<ActivationViewModel>(nav.CurrentView);
        foreach (var home in new[] { pricing.GoHomeCommand, email.GoHomeCommand, pay.NavigateToHomeCommand })
        {
            // Each home command starts from pricing, so arriving on MainViewModel shows that the
            // command itself navigated.
            nav.Navigate(pricing);
            await home.ExecuteAsync(null);
            Assert.IsType<MainViewModel>(nav.CurrentView);
        }
    }

    [AvaloniaFact]
    public async Task RestoreAsksTheServerForTheKeysAndTellsTheUser()
    {
        var nav = new NavigationService();
        var restore = new RestoreViewModel(nav);

        restore.Email = "nobody@example.com";
        Assert.Equal("No purchases were found for this email", await ShownMessage(() => restore.RestoreCommand.ExecuteAsync(null)));
        await Until(() => server.Logged("/api/activation/get-activations/nobody@example.com", "404"), 5000, "the stand-in's log");

        // A malformed address is refused before the server is asked.
        restore.Email = "nobody-at-example";
        Assert.Equal("Email Address Invalid !!", await ShownMessage(() => restore.RestoreCommand.ExecuteAsync(null)));
        // The malformed address appears in no logged line, proving no request was sent.
        Assert.False(server.Logged("nobody-at-example"));

        await restore.NavigateToHomeCommand.ExecuteAsync(null);
        Assert.IsType<MainViewModel>(nav.CurrentView);
    }

    [AvaloniaFact]
    public async Task UpdateDownloadsTheServedFileWithProgressChecksItAndApplyFollowsThePlatformCheck()
    {
        var info = await WatermarkWorker.GetLatestVersion();
        // The server offers a newer version than the running one, so an update is available.
        Assert.True(info.ParsedVersion > UpdateService.CurrentVersion);
        // The check itself is Windows-only, as is the apply step.
        Assert.Equal(OperatingSystem.IsWindows(), await Update.CheckUpdate());

        var vm = new UpdateWindowViewModel(info);
        var progress = new List<double>();
        // Records every Progress value the download reports, so reaching 100 can be checked
        // afterwards.
        vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(vm.Progress)) progress.Add(vm.Progress); };
        if (OperatingSystem.IsWindows()) return; // Applying would replace this program.
        await vm.UpdateCommand.ExecuteAsync(null);

        Assert.Contains(100, progress);
        var downloaded = Path.Combine(UpdateService.WorkDirectory, Path.GetFileName(new Uri(info.Url).LocalPath));
        // The downloaded file, named after the URL's last segment, must match the advertised size
        // exactly.
        Assert.Equal(info.Size, new FileInfo(downloaded).Length);
        // Off Windows the apply step fails after the download, reporting its error and returning
        // the view model to idle.
        Assert.StartsWith("Update failed: ", vm.ErrorText);
        Assert.True(vm.IsIdle);
    }

    [AvaloniaFact]
    public async Task UpdatesAreOfferedOnlyForNewerVersionsAndABadChecksumDiscardsTheDownload()
    {
        Assert.Equal(new Version(1, 2, 3, 0), UpdateService.ParseVersion("v1.2.3-beta"));
        Assert.Null(UpdateService.ParseVersion("latest"));
        // Versions compare by number, not text: minor 10 is greater than minor 9.
        Assert.True(UpdateService.ParseVersion("1.10") > UpdateService.ParseVersion("1.9.9"));

        var info = await WatermarkWorker.GetLatestVersion();
        // Sixty-four hex digits have the length of a SHA-256 digest but do not match the file, so
        // the check fails after the download.
        info.Sha256 = new string('0', 64);
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateService.DownloadAsync(info, null));
        // The failed checksum leaves no partial ".part" file behind in the work directory.
        Assert.Empty(Directory.EnumerateFiles(UpdateService.WorkDirectory, "*.part"));
    }
}
