/*
 * Drives the video tools end to end, as a user would, and checks the files they write. Each test
 * makes small clips with ffmpeg in `dir` and walks from the main screen through Home, selection
 * and review, all through the shared `nav`. It then works the editor, compress or convert screen,
 * sometimes by clicking and dragging in a headless window that shows `nav.CurrentView`. Results
 * are checked with ffprobe values and sampled frames taken from `outDir`. The calls must come in
 * order: `Review` or `Tool` first, then `ShowEditor` or `EditorWithText`, then a render helper
 * that waits for `nav` to come back to the main screen. Tests that save templates delete
 * `AppPaths.SavedTemplates` before and after, because that file outlives a single test.
 */
using System.Diagnostics;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using SkiaSharp;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Views;
using Xunit;
using static WatermarkDesktop.Tests.TestApp;

namespace WatermarkDesktop.Tests;

/// <summary>
/// Video selection and review, the video watermark editor and render, compress and convert, run from the main
/// screen as the program joins them, on short videos the tests make with ffmpeg's lavfi sources.
/// </summary>
public class VideoTests() : FolderTests("videos")
{

    /// <summary>
    /// Runs a command-line tool and returns its standard output with surrounding whitespace
    /// trimmed; ffprobe values reach the tests this way.
    /// </summary>
    private static string Run(string tool, params string[] args)
    {
        // Both streams are redirected so the tool's messages stay out of the test output; only
        // standard output is returned.
        var psi = new ProcessStartInfo(tool) { RedirectStandardOutput = true, RedirectStandardError = true };
        // Each argument goes in through ArgumentList, so values with spaces or colons, such as
        // filter strings, stay one argument with no shell quoting.
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var output = p.StandardOutput.ReadToEnd();
        // The error text is read and dropped; a failure is judged by the exit code alone.
        p.StandardError.ReadToEnd();
        p.WaitForExit();
        // A non-zero exit fails the test, and the message shows the tool and its arguments joined
        // by spaces.
        Assert.True(p.ExitCode == 0, $"{tool} {string.Join(' ', args)} failed");
        return output.Trim();
    }

    /// <summary>A testsrc clip of the given length, with a sine tone when audio is asked for.</summary>
    private string MakeVideo(string name, double seconds, bool audio = false, string copyright = null, int rotate = 0)
    {
        var path = Path.Combine(dir, name);
        // The testsrc pattern is always 320x240 at 25 frames per second, so the pixel loops and
        // resolution checks below can use those sizes as fixed numbers.
        var args = new List<string> { "-v", "error", "-y", "-f", "lavfi", "-i", $"testsrc=size=320x240:rate=25:duration={seconds}" };
        // The sine source is a second lavfi input, encoded as AAC; with audio false the clip has
        // no audio stream at all.
        if (audio) args.AddRange(["-f", "lavfi", "-i", $"sine=duration={seconds}", "-c:a", "aac"]);
        // H.264 in yuv420p, which the render, compress and convert tests rely on as their source
        // format.
        args.AddRange(["-c:v", "libx264", "-pix_fmt", "yuv420p"]);
        if (copyright != null) args.AddRange(["-metadata", $"copyright={copyright}"]);
        args.Add(path);
        Run("ffmpeg", [.. args]);
        // A second pass copies the streams unchanged into "r" plus the name and adds rotate
        // metadata to the first video stream; the assignment inside the call makes the method
        // return that rotated copy, while the unrotated file stays beside it.
        if (rotate != 0)
            Run("ffmpeg", "-v", "error", "-y", "-i", path, "-c", "copy", "-metadata:s:v:0", $"rotate={rotate}", path = Path.Combine(dir, "r" + name));
        return path;
    }

    /// <summary>An MP4 that holds a sine tone and no picture.</summary>
    private string MakeSound(string name)
    {
        // Audio only, one second long: the file has no video stream, which the no-picture test
        // needs.
        var path = Path.Combine(dir, name);
        Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", "sine=duration=1", "-c:a", "aac", path);
        return path;
    }

    /// <summary>
    /// Asks ffprobe for the given entries of one file; "default=nw=1:nk=1" prints bare values one
    /// per line, with no section wrappers or keys, so "stream=width,height" on a 320x240 clip
    /// returns "320\n240".
    /// </summary>
    private static string Probe(string path, string entries, string stream = null)
    {
        var args = new List<string> { "-v", "error" };
        // A stream specifier such as "v:0" or "a:0" limits the entries to that one stream; without
        // it, format entries such as duration or tags are read.
        if (stream != null) args.AddRange(["-select_streams", stream]);
        args.AddRange(["-show_entries", entries, "-of", "default=nw=1:nk=1", path]);
        return Run("ffprobe", [.. args]);
    }

    /// <summary>One frame of a video as a bitmap.</summary>
    private SKBitmap Frame(string video, double at)
    {
        // A random file name keeps frames taken in the same test from overwriting each other.
        var png = Path.Combine(dir, Guid.NewGuid().ToString("n") + ".png");
        // The time is formatted with the invariant culture so "-ss" always gets a decimal point;
        // only one frame, the first at or after that time, is written.
        Run("ffmpeg", "-v", "error", "-ss", at.ToString(System.Globalization.CultureInfo.InvariantCulture), "-i", video, "-frames:v", "1", png);
        // The caller owns the returned bitmap and disposes it.
        return SKBitmap.Decode(png);
    }


    /// <summary>
    /// Bare file names sorted ordinally, so assertions can list them in a fixed order; for example
    /// "t.mp4" sorts before "t_w.mp4" because '.' comes before '_'.
    /// </summary>
    private string[] Outputs() => Directory.GetFiles(outDir).Select(Path.GetFileName).Order(StringComparer.Ordinal).ToArray();

    /// <summary>Main screen → tool → Home → upload videos → review, as the user goes; returns the review screen.</summary>
    private async Task<SelectedVideosViewModel> Review(string tool, params string[] files)
    {
        // The main screen shares the test's `nav`, so every screen it opens becomes
        // `nav.CurrentView`, where the asserts below look for it.
        var main = new MainViewModel(nav);
        // At most one of these three matches; any other tool name leaves the main screen in place,
        // and the Home check below then fails.
        if (tool == "Watermark") await main.OpenWatermarkCommand.ExecuteAsync(null);
        if (tool == "Compress") await main.OpenCompressCommand.ExecuteAsync(null);
        if (tool == "Convert") await main.OpenConvertCommand.ExecuteAsync(null);
        // Each step asserts the screen type before using it, so a wrong turn fails at that step
        // and not later.
        await Assert.IsType<HomeViewModel>(nav.CurrentView).NavigateToVideoSelectionCommand.ExecuteAsync(null);
        var selection = Assert.IsType<VideoSelectionViewModel>(nav.CurrentView);
        // The file list is passed as the command parameter, as a file pick would pass it.
        await selection.NavigateToSelectedVideosCommand.ExecuteAsync(files.ToList());
        return Assert.IsType<SelectedVideosViewModel>(nav.CurrentView);
    }

    /// <summary>
    /// Like `Review`, but goes on to the tool's own screen and returns it typed as `T`.
    /// </summary>
    private async Task<T> Tool<T>(string tool, params string[] files) where T : ViewModelBase
    {
        var review = await Review(tool, files);
        // "Next step" is run only once every listed file has a cached preview, so the tool screen
        // starts from a finished list.
        await Until(() => review.FilePaths.All(p => p.CachedFilePath != null), what: "thumbnails");
        await review.NextStepCommand.ExecuteAsync(null);
        return Assert.IsType<T>(nav.CurrentView);
    }

    /// <summary>
    /// Presses and releases the left button at the control's centre, turned into window
    /// coordinates, so the window's hit testing picks the control as a real click would.
    /// </summary>
    private static void Click(Window window, Control control)
    {
        // TranslatePoint returns null when the control is not in the window's visual tree; the
        // null-forgiving operator makes that case throw here.
        var p = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        // Runs the work the click queued on the UI thread, so its effects can be checked right
        // after the call returns.
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Finds the first TextBlock whose text matches exactly and returns its nearest Border
    /// ancestor, the clickable card that holds it; it throws when no such text is shown.
    /// </summary>
    private static Border Button(Control view, string text) =>
        view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == text).FindAncestorOfType<Border>()!;

    [AvaloniaFact]
    public async Task ReviewMakesThumbnailsRemovesAddsAndOpensTheChosenTool()
    {
        // Three clips of different lengths; only the longest has sound.
        var longer = MakeVideo("long.mp4", 3, audio: true);
        var shorter = MakeVideo("short.mp4", 1);
        var more = MakeVideo("more.mp4", 2.5);
        var review = await Review("Compress", longer, shorter);

        // Previews are made in the background, so the test waits for every cached path before
        // reading one.
        await Until(() => review.FilePaths.All(p => p.CachedFilePath != null), what: "thumbnails");
        // The preview of the 320x240 clip comes out 192 pixels wide, a downscaled thumbnail and
        // not a full frame.
        using (var thumbnail = SKBitmap.Decode(review.FilePaths[1].CachedFilePath))
            Assert.Equal(192, thumbnail.Width);

        // Index 0 is the longer clip, so only the shorter one is left.
        await review.RemoveVideoCommand.ExecuteAsync(review.FilePaths[0]);
        // The drop brings the shorter clip again along with a new one; the visible list below
        // holds it once, so a file already listed is not added a second time.
        await review.PickMoreVideosViaDropCommand.ExecuteAsync(new List<string> { shorter, more });
        Assert.Equal(new[] { shorter, more }, review.VisibleFilePaths.Select(p => p.FilePath));

        // With the list "Compress" was chosen for, "Next step" opens the compress screen.
        await review.NextStepCommand.ExecuteAsync(null);
        Assert.IsType<VideoCompressViewModel>(nav.CurrentView);

        // Clearing is done on the review view model even after it has navigated away, and it still
        // empties its own list.
        await review.ClearAllCommand.ExecuteAsync(null);
        Assert.Empty(review.VisibleFilePaths);
    }

    /// <summary>
    /// The editor, the current screen, in a window that shows the current screen as the program's main window does:
    /// the editor leaves it on "Next step" (still shown, it would lay out and place the marks added then).
    /// </summary>
    private (Window, VideoWatermarkView) ShowEditor()
    {
        // The window's content is bound to `nav.CurrentView`, so each navigation swaps the screen
        // shown, as the program's main window does; 1600x1000 leaves room for the editor's full
        // layout.
        var window = new Window { Width = 1600, Height = 1000, Content = new ContentControl { [!ContentControl.ContentProperty] = new Avalonia.Data.Binding(nameof(nav.CurrentView)) { Source = nav } } };
        window.Show();
        // Single fails when the current screen is not the watermark editor, or when more than one
        // is shown.
        return (window, window.GetVisualDescendants().OfType<VideoWatermarkView>().Single());
    }

    /// <summary>The editor on screen with one text mark added through its "Add text" button.</summary>
    private async Task<(Window, VideoWatermarkView, VideoWatermarkViewModel)> EditorWithText(string text, params string[] files)
    {
        // Reaches the editor through the full path, with the watermark tool chosen on the main
        // screen.
        var editor = await Tool<VideoWatermarkViewModel>("Watermark", files);
        var (window, view) = ShowEditor();
        // The preview image must have a width before a mark is added, because marks are placed
        // relative to it.
        await Until(() => view.FindControl<Image>("mainImage")!.Bounds.Width > 0, what: "the preview");
        Click(window, Button(view, "Add text"));
        // A newly added text is selected with left alignment; the wait uses that to know the add
        // has finished.
        await Until(() => editor.SelectedModel?.HAlignment == HorizontalWatermarkAlignment.Left, what: "the new text");
        editor.SelectedModel.Text = text;
        // Runs the text change's queued UI work, so the mark is measured with its new text before
        // the caller goes on.
        Dispatcher.UIThread.RunJobs();
        return (window, view, editor);
    }

    [AvaloniaFact]
    public async Task EditorPutsATiledTextMarkOnEveryVideoAndTheRenderShowsIt()
    {
        // Two clips: the one with sound lets the test check that audio survives the render.
        var clip = MakeVideo("clip.mp4", 3, audio: true);
        var other = MakeVideo("other.mp4", 1);
        var (window, view, editor) = await EditorWithText("MARK", clip, other);
        var mark = editor.SelectedModel;
        // Large, fully opaque and magenta, so the mark's pixels differ strongly in green from the
        // test pattern under it.
        mark.Size = 60;
        mark.Transparency = 1;
        mark.Color = Avalonia.Media.Color.FromRgb(255, 0, 255);
        Dispatcher.UIThread.RunJobs();

        // Straight tiling keeps the mark and adds its copies.
        view.FindControl<ComboBox>("tilingBox")!.SelectedIndex = 1;
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.TileGroup == mark.TileGroup) == 513, what: "tiling");
        // Tiling keeps the original mark as one of the group, not just its copies.
        Assert.Contains(mark, editor.SelectedPhoto.Models);
        Assert.Contains(editor.SelectedPhoto.Models, m => !m.IsMainTile && m.IsTileVisible);
        // "No tile" leaves the mark alone and untiled, also after a pause (no late re-tiling); tiling it again works
        view.FindControl<ComboBox>("tilingBox")!.SelectedIndex = 0;
        // Pumps the UI queue for 300 ms, so any delayed re-tiling would have run before the check
        // below.
        for (var end = DateTime.Now.AddMilliseconds(300); DateTime.Now < end; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
        // Untiled, the mark is the only one on the video and its tile group is -1.
        Assert.Equal(-1, Assert.Single(editor.SelectedPhoto.Models).TileGroup);
        view.FindControl<ComboBox>("tilingBox")!.SelectedIndex = 1;
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.TileGroup == mark.TileGroup) == 513, what: "tiling again");

        // Leaving the editor moves `nav` to the save screen, which the window then shows.
        Click(window, Button(view, "Next step"));
        await Until(() => nav.CurrentView is VideoSaveWatermarkViewModel, what: "the save screen");
        var save = (VideoSaveWatermarkViewModel)nav.CurrentView;
        // Not activated: every video also carries the trial credit.
        Assert.All(editor.AllWatermarks, w => Assert.Contains(w.Models, m => m.Text == "Made with brandmaker.example"));

        // No folder chosen: nothing starts, and the button stays usable.
        save.SaveCommand.Execute(null);
        // A whole second of pumping gives a started save time to show itself; it must stay idle
        // and usable.
        for (var end = DateTime.Now.AddMilliseconds(1000); DateTime.Now < end; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
        Assert.False(save.IsWorking);
        Assert.True(save.CanSave);

        save.SelectedFolder = outDir;
        save.SelectedType = "Mp4";
        save.Copyright = "Video test";
        save.SaveCommand.Execute(null);
        // The two-video render gets a 120-second limit; the save screen sends `nav` back to the
        // main screen when it is done.
        await Until(() => nav.CurrentView is MainViewModel, 120000, "the render");

        // Each video is written under its own name into the chosen folder.
        Assert.Equal(new[] { "clip.mp4", "other.mp4" }, Outputs());
        var output = Path.Combine(outDir, "clip.mp4");
        // The two ffprobe lines are joined with commas; the render keeps the source size of
        // 320x240.
        Assert.Equal("320,240", Probe(output, "stream=width,height", "v:0").Replace("\n", ","));
        // The sound survives the render as AAC.
        Assert.Equal("aac", Probe(output, "stream=codec_name", "a:0"));
        Assert.Equal("Video test", Probe(output, "format_tags=copyright"));
        using var before = Frame(clip, 1);
        using var after = Frame(output, 1);
        // Every second pixel in both directions, 160 x 120 = 19200 samples; a green change over 80
        // counts as mark, since magenta has no green.
        int changed = 0;
        for (int y = 0; y < 240; y += 2)
            for (int x = 0; x < 320; x += 2)
                if (Math.Abs(before.GetPixel(x, y).Green - after.GetPixel(x, y).Green) > 80) changed++;
        // More than 100 changed samples means the mark is drawn into the written frames.
        Assert.True(changed > 100, $"only {changed} pixels show the mark");
        window.Close();
    }

    /// <summary>"Next step" from the editor to the save screen, set to render Mp4 into the out folder.</summary>
    private async Task<VideoSaveWatermarkViewModel> SaveScreenForMp4(Window window, VideoWatermarkView view)
    {
        // Clicks the editor's own button so its leave logic runs, then closes the window once the
        // save screen is current.
        Click(window, Button(view, "Next step"));
        await Until(() => nav.CurrentView is VideoSaveWatermarkViewModel, what: "the save screen");
        window.Close();
        var save = (VideoSaveWatermarkViewModel)nav.CurrentView;
        save.SelectedFolder = outDir;
        // Callers only add their own settings; output goes to `outDir` as Mp4.
        save.SelectedType = "Mp4";
        return save;
    }

    /// <summary>"Next step" from the editor, then the render to Mp4 in the out folder, back to the main screen.</summary>
    private async Task RenderMp4(Window window, VideoWatermarkView view, Action<VideoSaveWatermarkViewModel> set = null)
    {
        // The optional `set` changes the save screen, for example to save a template, after folder
        // and type are chosen and before saving starts.
        var save = await SaveScreenForMp4(window, view);
        set?.Invoke(save);
        save.SaveCommand.Execute(null);
        // The render is done once `nav` is back on the main screen, within 60 seconds.
        await Until(() => nav.CurrentView is MainViewModel, 60000, "the render");
    }

    [AvaloniaFact]
    public async Task DeleteRemovesTheSelectedMark()
    {
        // One single-second clip with one text mark, selected.
        var (window, view, editor) = await EditorWithText("GONE", MakeVideo("d.mp4", 1));
        var mark = editor.SelectedModel;
        // The text box empties with the selection: that change must not fail on the missing mark.
        Click(window, Button(view, "Delete"));
        // Deleting also empties the text box bound to the selection; pumping for 300 ms lets that
        // change run, and the test fails if it throws.
        for (var end = DateTime.Now.AddMilliseconds(300); DateTime.Now < end; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
        Assert.DoesNotContain(mark, editor.SelectedPhoto.Models);
        // Nothing is selected once the selected mark is gone.
        Assert.Null(editor.SelectedModel);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TilingASecondMarkKeepsTheFirstMarksTiles()
    {
        var (window, view, editor) = await EditorWithText("ONE", MakeVideo("s.mp4", 1));
        var first = editor.SelectedModel;
        var tiling = view.FindControl<ComboBox>("tilingBox")!;
        // Straight tiling on the first mark: 513 marks share its group.
        tiling.SelectedIndex = 1;
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.TileGroup == first.TileGroup) == 513, what: "the first tiling");
        // Diagonal on the tiled mark: the spacing's rebuild reads the pattern from the mark
        tiling.SelectedIndex = 2;
        await Until(() => first.IsDiagonal, what: "the diagonal pattern");

        // The new text is told from the first by identity as well as its left alignment, since the
        // first is tiled and could match too.
        Click(window, Button(view, "Add text"));
        await Until(() => editor.SelectedModel != first && editor.SelectedModel?.HAlignment == HorizontalWatermarkAlignment.Left, what: "the second text");
        var second = editor.SelectedModel;
        tiling.SelectedIndex = 2;
        // The second mark tiles diagonally into a 513-mark group of its own.
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.TileGroup == second.TileGroup) == 513, what: "the second tiling");
        Assert.Contains(first, editor.SelectedPhoto.Models);
        // The first mark's group still has all 513 members, so tiling the second did not remove or
        // take over its tiles.
        Assert.Equal(513, editor.SelectedPhoto.Models.Count(m => m.TileGroup == first.TileGroup));
        window.Close();
    }

    [AvaloniaFact]
    public async Task ALogoStaysWhenAnotherVideoIsShown()
    {
        var (window, view, editor) = await EditorWithText("MARK", MakeVideo("a.mp4", 1), MakeVideo("b.mp4", 1));
        var logo = Path.Combine(dir, "logo.png");
        // A 170x100 plain red PNG made in the test folder serves as the logo file.
        using (var bitmap = new SKBitmap(170, 100)) { bitmap.Erase(SKColors.Red); File.WriteAllBytes(logo, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray()); }
        // The mark "Add image" makes from the picked file.
        editor.SelectedPhoto.Models.Add(new ItemModel { ImagePath = logo, IsImage = true, IsText = false, Size = 100, Transparency = 1, IsMainTile = true, IsTileVisible = true });
        // The logo is added to the first video's list by hand, with the flags a picked image gets,
        // and its UI work is run before the switch.
        Dispatcher.UIThread.RunJobs();
        // The second video's layout is a copy of the first one's, the logo's included; laying it out must not fail.
        Click(window, view.FindControl<ItemsControl>("leftFiles")!.ContainerFromIndex(1)!.GetVisualDescendants().OfType<Border>().First());
        // A full second of pumping lets the switch and the layout of the copied marks run.
        for (var end = DateTime.Now.AddMilliseconds(1000); DateTime.Now < end; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
        Assert.EndsWith("b.mp4", editor.SelectedPhoto.FilePath);
        // Exactly one image mark on the shown video: the logo came along with the copied layout,
        // and only once.
        Assert.Single(editor.SelectedPhoto.Models, m => m.IsImage);
        // Rendering a frame forces layout and drawing of the logo on the second video.
        window.CaptureRenderedFrame();
        window.Close();
    }

    [AvaloniaFact]
    public async Task TrialRenderDrawsTheCreditInsideTheFrame()
    {
        var clip = MakeVideo("credit.mp4", 1);
        var editor = await Tool<VideoWatermarkViewModel>("Watermark", clip);
        var (window, view) = ShowEditor();
        // No mark is added here, so any change in the output comes from the trial credit alone.
        await Until(() => view.FindControl<Image>("mainImage")!.Bounds.Width > 0, what: "the preview");
        await RenderMp4(window, view);

        // No mark of the user's own: the near-white credit brightens the bottom-right corner.
        using var before = Frame(clip, 0.5);
        using var after = Frame(Path.Combine(outDir, "credit.mp4"), 0.5);
        int changed = 0;
        // The bottom-right quarter-height strip: rows 200 to 239 and columns 160 to 319, 6400
        // pixels.
        for (int y = 200; y < 240; y++)
            for (int x = 160; x < 320; x++)
                if (after.GetPixel(x, y).Red - before.GetPixel(x, y).Red > 100) changed++;
        Assert.True(changed > 100, $"only {changed} pixels show the credit");
    }

    [AvaloniaFact]
    public async Task SavedTemplatesLoadInTheEditorAndTrialKeepsThree()
    {
        // Starts with no saved templates, so the count below is the one from this test.
        File.Delete(AppPaths.SavedTemplates);
        var clip = MakeVideo("t.mp4", 1);
        // Four renders of the same clip, each with a new text T0 to T3 and each saved as a
        // template.
        for (int i = 0; i < 4; i++)
        {
            var (editorWindow, editorView, _) = await EditorWithText($"T{i}", clip);
            Click(editorWindow, Button(editorView, "Next step"));
            await Until(() => nav.CurrentView is VideoSaveWatermarkViewModel, what: "the save screen");
            editorWindow.Close();
            var save = Assert.IsType<VideoSaveWatermarkViewModel>(nav.CurrentView);
            save.SelectedFolder = outDir;
            // The first one in WebM, which holds no H.264: ffmpeg picks its own codecs.
            save.SelectedType = i == 0 ? "Webm" : "Mp4";
            // With this flag set, the save also stores the editor's marks as a template.
            save.IsSavingTemplate = true;
            save.SaveCommand.Execute(null);
            await Until(() => nav.CurrentView is MainViewModel, 60000, "the render");
        }

        // Each render with an existing name adds "_w"; the fourth template pushes out the first.
        Assert.Equal(new[] { "t.mp4", "t.webm", "t_w.mp4", "t_w_w.mp4" }, Outputs());
        // The WebM output's video is VP9.
        Assert.Equal("vp9", Probe(Path.Combine(outDir, "t.webm"), "stream=codec_name", "v:0"));
        var (window, next) = await ApplyFirstSavedTemplate(clip);
        // Only three templates remain, T1 to T3, oldest first; each card holds one mark, whose
        // text is read here.
        Assert.Equal(new[] { "T1", "T2", "T3" }, next.SavedTemplates.Select(t => t.Single().Text));
        // Pressing the first card loads T1 onto the shown video.
        await Until(() => next.SelectedPhoto.Models.Any(m => m.Text == "T1"), what: "the template");
        window.Close();
        // Removes the templates again so later tests start without them.
        File.Delete(AppPaths.SavedTemplates);
    }

    /// <summary>A new editor on the clip, shown, with the first card of "Saved templates" (or of the side list's "Templates") pressed.</summary>
    private async Task<(Window, VideoWatermarkViewModel)> ApplyFirstSavedTemplate(string clip, string list = "savedTemplatesList")
    {
        // A fresh walk from the main screen, so the new editor reads the templates saved so far.
        var next = await Tool<VideoWatermarkViewModel>("Watermark", clip);
        var (window, view) = ShowEditor();
        await Until(() => view.FindControl<Image>("mainImage")!.Bounds.Width > 0, what: "the preview");
        PressFirstCard(window, view, list);
        return (window, next);
    }

    /// <summary>Presses the first card of a template list, "Saved templates" opened for its own.</summary>
    private static void PressFirstCard(Window window, VideoWatermarkView view, string list)
    {
        // The saved list sits behind its own "Saved templates" button, so that is pressed first;
        // other lists are pressed as they are.
        if (list == "savedTemplatesList") Click(window, Button(view, "Saved templates"));
        // A template card is the first Border in the list that is exactly 175 wide.
        Click(window, view.FindControl<ItemsControl>(list)!.GetVisualDescendants().OfType<Border>().First(b => b.Width == 175));
    }

    [AvaloniaFact]
    public async Task ASavedTemplateTilesItsTiledMarkAndLeavesItsOtherText()
    {
        File.Delete(AppPaths.SavedTemplates);
        var clip = MakeVideo("p.mp4", 1);
        var (window, view, editor) = await EditorWithText("PLAIN", clip);
        var plain = editor.SelectedModel;
        // The first text's create command must finish before it is run again, or the second run
        // would not make a new mark.
        await Until(() => !editor.CreateTextCommand.IsRunning, what: "the first text");
        // Run as a command rather than a click, it adds a second text and selects it.
        await editor.CreateTextCommand.ExecuteAsync(null);
        Assert.NotSame(plain, editor.SelectedModel);
        editor.SelectedModel.Text = "TILED";
        view.FindControl<ComboBox>("tilingBox")!.SelectedIndex = 1;
        // Only the TILED text spreads into 513 marks; PLAIN stays a single mark.
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.Text == "TILED") == 513, what: "the tiling");
        await RenderMp4(window, view, save => save.IsSavingTemplate = true);

        var next = await Tool<VideoWatermarkViewModel>("Watermark", clip);
        // The next editor shows exactly one saved template.
        var card = Assert.Single(next.SavedTemplates);
        // The template keeps all 513 marks of the tiled text.
        Assert.Equal(513, card.Count(m => m.Text == "TILED"));
        // The plain text is saved once, and its border offset is zero or more, as it was placed.
        Assert.True(Assert.Single(card, m => m.Text == "PLAIN").XBorder >= 0, "the untiled text stays where it was saved");
        File.Delete(AppPaths.SavedTemplates);
    }

    [AvaloniaFact]
    public async Task GradientTextIsRenderedAndSavedAsATemplate()
    {
        File.Delete(AppPaths.SavedTemplates);
        var clip = MakeVideo("g.mp4", 1);
        var (window, view, editor) = await EditorWithText("GRAD", clip);
        // Index 1 of the gradients box puts a gradient on the selected text.
        view.FindControl<ComboBox>("gradientsBox")!.SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        Assert.True(editor.SelectedModel.IsGradientSelected);
        // The render and the template both read the gradient brush, which belongs to the UI thread.
        await RenderMp4(window, view, save => save.IsSavingTemplate = true);

        // One clip, one output: the save finished and wrote the file.
        Assert.Equal(new[] { "g.mp4" }, Outputs());
        var next = await Tool<VideoWatermarkViewModel>("Watermark", clip);
        // One template holding one mark: the gradient text.
        var saved = Assert.Single(Assert.Single(next.SavedTemplates));
        Assert.Equal("GRAD", saved.Text);
        // The gradient's first stop comes back as the colour saved.
        Assert.Equal(Avalonia.Media.Colors.DeepSkyBlue, saved.SelectedGradient.GradientStops[0].Color);
        File.Delete(AppPaths.SavedTemplates);
    }

    /// <summary>The box of dark pixels (the black mark) inside a rectangle of a picture, in fractions of that rectangle.</summary>
    private static (double, double, double, double) MarkBox(SKBitmap picture, Rect r)
    {
        // Starting values for the minima (1) and maxima (0) in fractions.
        double x0 = 1, y0 = 1, x1 = 0, y1 = 0;
        for (int y = (int)r.Y; y < (int)r.Bottom; y++)
            for (int x = (int)r.X; x < (int)r.Right; x++)
            {
                var p = picture.GetPixel(x, y);
                // A pixel is dark when its red, green and blue add up to 200 or less; brighter
                // ones are skipped.
                if (p.Red + p.Green + p.Blue > 200) continue;
                // Positions are fractions of the rectangle: in a 320-wide rectangle that starts at
                // 0, x = 160 gives 0.5.
                double fx = (x - r.X) / r.Width, fy = (y - r.Y) / r.Height;
                (x0, y0, x1, y1) = (Math.Min(x0, fx), Math.Min(y0, fy), Math.Max(x1, fx), Math.Max(y1, fy));
            }
        return (x0, y0, x1, y1);
    }

    [AvaloniaFact]
    public async Task EachVideoIsMarkedAtTheScaleOfItsOwnPreview()
    {
        // A landscape and a portrait video, grey with a little noise (so the encoder keeps a usable bitrate).
        var videos = new[] { ("wide.mp4", "320x180"), ("tall.mp4", "240x320") }.Select(v =>
        {
            // Same clips as `WideAndTall` makes: landscape 320x180 and portrait 240x320, one
            // second each.
            Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", $"color=c=gray:size={v.Item2}:rate=25:duration=1", "-vf", "noise=alls=6:allf=t+u", "-c:v", "libx264", "-pix_fmt", "yuv420p", Path.Combine(dir, v.Item1));
            return Path.Combine(dir, v.Item1);
        }).ToArray();
        var (window, view, editor) = await EditorWithText("MARK", videos);
        // Large, opaque and black, so `MarkBox` finds only the mark in both the preview and the
        // frame.
        editor.SelectedModel.Size = 80;
        editor.SelectedModel.Transparency = 1;
        editor.SelectedModel.Color = Avalonia.Media.Colors.Black;
        var image = view.FindControl<Image>("mainImage")!;
        var previews = new List<(double, double, double, double)>();
        for (int i = 0; i < 2; i++)
        {
            // Each video as the editor shows it (the second one picked in the file list, and so on screen at "next step").
            if (i == 1)
                Click(window, view.FindControl<ItemsControl>("leftFiles")!.ContainerFromIndex(1)!.GetVisualDescendants().OfType<Border>().First());
            // 1.5 seconds of pumping lets the shown video and its marks lay out before the
            // capture.
            for (var end = DateTime.Now.AddMilliseconds(1500); DateTime.Now < end; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
            await editor.RemoveSelectedModelsCommand.ExecuteAsync(null);
            Dispatcher.UIThread.RunJobs();
            var shot = Path.Combine(dir, $"preview{i}.png");
            // The window is drawn to a PNG, so the preview is measured in the same way as a video
            // frame.
            window.CaptureRenderedFrame()!.Save(shot);
            using var picture = SKBitmap.Decode(shot);
            // Only the pixels inside the preview image count, its top-left turned into window
            // coordinates.
            previews.Add(MarkBox(picture, new Rect(image.TranslatePoint(new Point(0, 0), window)!.Value, image.Bounds.Size)));
        }
        // Renders both videos to Mp4 in `outDir`.
        await RenderMp4(window, view);

        for (int i = 0; i < 2; i++)
        {
            // A frame half a second into each written file, matched to its preview by file name.
            using var frame = Frame(Path.Combine(outDir, Path.GetFileName(videos[i])), 0.5);
            var written = MarkBox(frame, new Rect(0, 0, frame.Width, frame.Height));
            var shown = previews[i];
            // Each edge may differ by less than 0.03 of the picture, about 10 pixels across the
            // 320-wide landscape video.
            Assert.True(Math.Abs(written.Item1 - shown.Item1) < 0.03 && Math.Abs(written.Item2 - shown.Item2) < 0.03
                && Math.Abs(written.Item3 - shown.Item3) < 0.03 && Math.Abs(written.Item4 - shown.Item4) < 0.03,
                $"{videos[i]}: the mark is written at {written}, the editor shows it at {shown}");
        }
    }

    [AvaloniaFact]
    public async Task CompressWritesEachVideoAndKeepsTheSourceCopyright()
    {
        var a = MakeVideo("a.mp4", 2, audio: true, copyright: "Source owner");
        var b = MakeVideo("b.mp4", 1);
        var compress = await Tool<VideoCompressViewModel>("Compress", a, b);
        compress.OutputFolder = outDir;
        compress.SelectedFormat = "Webm";
        compress.SelectedCompress = "High";
        compress.Copyright = "";
        compress.CompressCommand.Execute(null);
        // Compression is done once `nav` goes back to the main screen.
        await Until(() => nav.CurrentView is MainViewModel, 60000, "compression");

        // WebM holds no H.264, so ffmpeg picks its own codecs; the source formats go through libx264 (CompressPresetsSetTheCrf).
        Assert.Equal(new[] { "a.webm", "b.webm" }, Outputs());
        Assert.Equal("Source owner", Probe(Path.Combine(outDir, "a.webm"), "format_tags=copyright"));
        Assert.Equal("vp9", Probe(Path.Combine(outDir, "b.webm"), "stream=codec_name", "v:0"));
        // The batch is over, so no poller may still copy the shared progress into this screen.
        await AssertPollersStopped(() => compress.ProgressPercent);
    }

    /// <summary>No progress poller of a finished batch still reads the shared progress.</summary>
    private static async Task AssertPollersStopped(Func<double> percent)
    {
        // Sets the shared progress to a value no finished batch would show.
        Singleton.Progress = 42;
        // 1.2 seconds of pumping gives any poller still running time to copy the value.
        for (var end = DateTime.Now.AddMilliseconds(1200); DateTime.Now < end; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
        // The screen's percent is not 42, so no poller copied the value after the batch ended.
        Assert.NotEqual(42, percent());
    }

    [AvaloniaFact]
    public async Task ConvertWritesEveryOfferedFormatWithCopyright()
    {
        var a = MakeVideo("a.mp4", 1, audio: true);
        // H.264 without audio can be copied into MPEG by ffmpeg, which then holds no video
        var b = MakeVideo("b.mkv", 1);
        var convert = await Tool<VideoConvertViewModel>("Convert", a, b);
        // The same convert screen runs once for each format it offers.
        foreach (var type in convert.Formats)
        {
            convert.SelectedFolder = outDir;
            convert.SelectedFormat = type;
            convert.Copyright = "Convert test";
            convert.ConvertCommand.Execute(null);
            // Each conversion ends on the main screen, within 60 seconds.
            await Until(() => nav.CurrentView is MainViewModel, 60000, $"conversion to {type}");
            // Puts the same convert view model back on screen for the next format.
            nav.Navigate(convert);
        }

        // One output per clip and format, named a. and b. plus the lower-cased format, in ordinal
        // order.
        Assert.Equal(convert.Formats.SelectMany(t => new[] { "a.", "b." }.Select(n => n + t.ToLower())).Order(StringComparer.Ordinal), Outputs());
        foreach (var file in Outputs())
        {
            // A precision of 0 compares values rounded to whole seconds, so any duration from 0.5
            // to 1.5 passes as 1.
            Assert.Equal(1.0, double.Parse(Probe(Path.Combine(outDir, file), "format=duration"), System.Globalization.CultureInfo.InvariantCulture), 0);
            // Every output has a video stream with a codec name.
            Assert.NotEmpty(Probe(Path.Combine(outDir, file), "stream=codec_name", "v:0"));
        }
        Assert.Equal("Convert test", Probe(Path.Combine(outDir, "a.mkv"), "format_tags=copyright").ToString());
        await AssertPollersStopped(() => convert.ProgressPercent);
    }

    [AvaloniaFact]
    public async Task CompressPresetsSetTheCrf()
    {
        var a = MakeVideo("a.mp4", 1);
        // The preset names paired with the CRF each one must write.
        foreach (var (preset, crf) in new[] { ("No compress", 18), ("High", 25), ("Medium", 22), ("Low", 20) })
        {
            var compress = await Tool<VideoCompressViewModel>("Compress", a);
            // Each preset writes into its own subfolder, so the four outputs, all named a.mp4, do
            // not overwrite each other.
            compress.OutputFolder = Directory.CreateDirectory(Path.Combine(outDir, preset)).FullName;
            compress.SelectedCompress = preset;
            compress.CompressCommand.Execute(null);
            await Until(() => nav.CurrentView is MainViewModel, 60000, "compression");
            // The file's bytes are read as Latin-1 so the encoder settings stored inside it can be
            // searched as text.
            var encoded = System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(Path.Combine(compress.OutputFolder, "a.mp4")));
            // The CRF appears with one decimal, for example "crf=25.0" for High.
            Assert.Contains($"crf={crf}.0", encoded);
        }
    }

    /// <summary>
    /// A plain fact with no UI: it only calls the helper that reads a file's size and rotation.
    /// </summary>
    [Fact]
    public async Task ResolutionSwapsSidesForRotatedVideos()
    {
        var plain = await FFmpegHelper.GetResolution(MakeVideo("plain.mp4", 1));
        // `MakeVideo` returns the copy tagged with a 90-degree rotation.
        var turned = await FFmpegHelper.GetResolution(MakeVideo("turned.mp4", 1, rotate: 90));

        Assert.Equal((320, 240, 0), (plain.Width, plain.Height, plain.Rotation));
        // The rotated video reports its sides swapped, 240 wide and 320 high.
        Assert.Equal((240, 320), (turned.Width, turned.Height));
        // Only the size of the rotation is checked, so both 90 and -90 pass.
        Assert.Equal(90, Math.Abs(turned.Rotation));
    }

    [AvaloniaTheory]
    [InlineData("savedTemplatesList")]
    [InlineData("templatesList")]
    public async Task ASavedTemplateComesBackAsItWasSaved(string list)
    {
        File.Delete(AppPaths.SavedTemplates);
        var clip = MakeVideo("b.mp4", 1);
        var (window, view, editor) = await EditorWithText("TILE A", clip);
        var tiled = editor.SelectedModel;
        var wide = tiled.Width;
        tiled.Size = 50;
        // Waits until the text is narrower than at its old size, so the tiling below uses the new
        // width.
        await Until(() => tiled.Width < wide, what: "the smaller text");
        view.FindControl<ComboBox>("tilingBox")!.SelectedIndex = 1;
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.Text == "TILE A") == 513, what: "the tiling");
        // The tile spacing set here must come back with the template.
        editor.SpaceSize = 0.1f;
        Click(window, Button(view, "Add text"));
        await Until(() => editor.SelectedModel != tiled && editor.SelectedModel?.HAlignment == HorizontalWatermarkAlignment.Left, what: "the second text");
        var corner = editor.SelectedModel;
        corner.Text = "BR 2025";
        corner.Size = 40;
        Dispatcher.UIThread.RunJobs();
        // Dragged past the picture's bottom-right corner, where the editor stops it.
        var from = view.GetVisualDescendants().OfType<Border>().First(b => b.Name == "border" && b.DataContext == corner).TranslatePoint(new Point(20, 20), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        // The move goes 1000 pixels right and down, well past the picture's corner, where the
        // editor stops the mark and aligns it bottom-right.
        window.MouseMove(from + new Point(1000, 1000));
        window.MouseUp(from + new Point(1000, 1000), MouseButton.Left);
        await Until(() => corner.VAlignment == VerticalWatermarkAlignment.Bottom && corner.HAlignment == HorizontalWatermarkAlignment.Right, what: "the corner");
        // Renders to Mp4 and saves the editor's marks as a template on the way.
        await RenderMp4(window, view, save => save.IsSavingTemplate = true);
        // The main marks as saved, without the credit mark, with border offsets rounded to two
        // decimals so they can be compared.
        var saved = editor.SelectedPhoto.Models.Where(m => m.IsMainTile && !m.IsWatermarkCopyright).Select(m => (m.Text, m.HAlignment, m.VAlignment, Math.Round(m.XBorder, 2), Math.Round(m.YBorder, 2), m.Size)).ToList();

        var (nextWindow, next) = await ApplyFirstSavedTemplate(clip, list);
        // Both apply commands must have finished before the marks are read.
        await Until(() => next.SelectedPhoto.Models.Any(m => m.Text == "BR 2025") && !next.SetSavedTemplateCommand.IsRunning && !next.SetTemplateCommand.IsRunning, what: "the template");
        // The text stays at the bottom-right, the tiles keep their size and their spacing.
        Assert.Equal(saved, next.SelectedPhoto.Models.Where(m => m.IsMainTile).Select(m => (m.Text, m.HAlignment, m.VAlignment, Math.Round(m.XBorder, 2), Math.Round(m.YBorder, 2), m.Size)));
        Assert.Equal(0.1f, next.SpaceSize);
        // The marks are copies: recoloured here, the template comes again from "Saved templates" as it was saved.
        foreach (var m in next.SelectedPhoto.Models) m.Color = Avalonia.Media.Colors.Green;
        PressFirstCard(nextWindow, nextWindow.GetVisualDescendants().OfType<VideoWatermarkView>().Single(), "savedTemplatesList");
        // Applying again adds a second copy of the corner text.
        await Until(() => next.SelectedPhoto.Models.Count(m => m.Text == "BR 2025") == 2 && !next.SetSavedTemplateCommand.IsRunning, what: "the template again");
        // The two main marks of the second apply are not green, so the recolouring did not touch
        // the stored template.
        Assert.Equal(2, next.SelectedPhoto.Models.Count(m => m.IsMainTile && m.Color != Avalonia.Media.Colors.Green));
        nextWindow.Close();
        File.Delete(AppPaths.SavedTemplates);
    }

    /// <summary>Shows the file list's video at the index, as a press on its card does.</summary>
    private static async Task Show(Window window, VideoWatermarkView view, int index)
    {
        Click(window, view.FindControl<ItemsControl>("leftFiles")!.ContainerFromIndex(index)!.GetVisualDescendants().OfType<Border>().First());
        for (var end = DateTime.Now.AddMilliseconds(1000); DateTime.Now < end; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
    }

    /// <summary>A second text added on the first video reaches the second, whose layout is still the first's.</summary>
    private static async Task AddTextOnFirstAndShowSecond(Window window, VideoWatermarkView view, VideoWatermarkViewModel editor)
    {
        await Show(window, view, 0);
        Click(window, Button(view, "Add text"));
        await Until(() => editor.SelectedPhoto.Models.Count == 2 && editor.SelectedModel.HAlignment == HorizontalWatermarkAlignment.Left, what: "the second text");
        await Show(window, view, 1);
        // The second video is not marked as edited by hand: it still follows the first.
        Assert.False(editor.AllWatermarks[1].IsManual);
        // It shows both marks, including the one added on the first video after the switch.
        Assert.Equal(2, editor.SelectedPhoto.Models.Count);
    }

    [AvaloniaFact]
    public async Task AVideoDeletedAndAddedAgainKeepsTheMarksShownForIt()
    {
        var clips = WideAndTall();
        // Three videos: landscape, portrait and square.
        var (window, view, editor) = await EditorWithText("MARK", clips[0], clips[1], MakeVideo("square.mp4", 1));
        // Removes the portrait video from the editor's list.
        await editor.RemovePhotoCommand.ExecuteAsync(editor.FilePaths[1]);
        // "Add videos" opens the picker of the program's main window, and the deleted video is picked again. The
        // headless session has no lifetime and takes none once set up, so this window is made the main one for the step.
        Picker.Files = [clips[1]];
        // Application keeps its lifetime in a private field; setting it by reflection lets the
        // picker find this window as the main one.
        var lifetime = typeof(Application).GetField("_applicationLifetime", BindingFlags.NonPublic | BindingFlags.Instance)!;
        lifetime.SetValue(Application.Current, new ClassicDesktopStyleApplicationLifetime { MainWindow = window });
        try
        {
            Click(window, view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Add videos"));
            // The video is back once the list has three entries and the third has its preview
            // image.
            await Until(() => editor.FilePaths.Count == 3 && editor.LeftFilePaths[2].ImageSource != null, what: "the video added again");
        }
        finally { lifetime.SetValue(Application.Current, null); }
        // Index 2: the portrait video, now the last entry.
        await Show(window, view, 2);
        Click(window, Button(view, "Add text"));
        await Until(() => editor.SelectedPhoto.Models.Count == 2 && editor.SelectedModel.HAlignment == HorizontalWatermarkAlignment.Left, what: "the second text");
        editor.SelectedModel.Text = "BEE";

        // Shown again after each other video, it keeps both marks, and its one entry is the one the render writes.
        foreach (var other in new[] { 0, 1 })
        {
            await Show(window, view, other);
            await Show(window, view, 2);
            Assert.Equal(["MARK", "BEE"], editor.SelectedPhoto.Models.Select(m => m.Text));
        }
        // The shown set of marks is the one and only entry for the portrait file in
        // `AllWatermarks`, the list the render writes from.
        Assert.Same(editor.SelectedPhoto, Assert.Single(editor.AllWatermarks, w => w.FilePath == clips[1]));
        window.Close();
    }

    /// <summary>A landscape and a portrait video, grey with a little noise (so the encoder keeps a usable bitrate).</summary>
    private string[] WideAndTall() => new[] { ("wide.mp4", "320x180"), ("tall.mp4", "240x320") }.Select(v =>
    {
        Run("ffmpeg", "-v", "error", "-y", "-f", "lavfi", "-i", $"color=c=gray:size={v.Item2}:rate=25:duration=1", "-vf", "noise=alls=6:allf=t+u", "-c:v", "libx264", "-pix_fmt", "yuv420p", Path.Combine(dir, v.Item1));
        return Path.Combine(dir, v.Item1);
    }).ToArray();

    [AvaloniaFact]
    public async Task APortraitVideoIsMarkedFromItsBordersAndStillFollowsTheFirst()
    {
        var (window, view, editor) = await EditorWithText("ONE", WideAndTall());
        editor.SelectedModel.Size = 80;
        editor.SelectedModel.Transparency = 1;
        editor.SelectedModel.Color = Avalonia.Media.Colors.Black;
        var image = view.FindControl<Image>("mainImage")!;
        (double, double) OnPicture(ItemModel m)
        {
            var corner = image.TranslatePoint(new Point(0, 0), view.FindControl<Grid>("MainGrid")!)!.Value;
            return ((m.XPos - corner.X) / image.Bounds.Width, (m.YPos - corner.Y) / image.Bounds.Height);
        }
        // Showing a video gives the mark it selects its face: the first video shown again gives it to its own mark.
        await Show(window, view, 0);
        // The mark's place on the landscape video, as shown.
        var onWide = OnPicture(editor.SelectedModel);
        await Show(window, view, 1);
        var onTall = OnPicture(editor.SelectedModel);
        // On the portrait video it stands at the same fractions within 0.001 of the picture.
        Assert.True(Math.Abs(onWide.Item1 - onTall.Item1) < 0.001 && Math.Abs(onWide.Item2 - onTall.Item2) < 0.001, $"the mark stands at {onTall} on the portrait video, at {onWide} on the first");

        // Its layout is still the first video's, so a mark added there later reaches it, and it is written as shown.
        await AddTextOnFirstAndShowSecond(window, view, editor);
        await editor.RemoveSelectedModelsCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var shot = Path.Combine(dir, "preview.png");
        window.CaptureRenderedFrame()!.Save(shot);
        (double, double, double, double) shown;
        using (var picture = SKBitmap.Decode(shot))
            shown = MarkBox(picture, new Rect(image.TranslatePoint(new Point(0, 0), window)!.Value, image.Bounds.Size));
        await RenderMp4(window, view);
        using var frame = Frame(Path.Combine(outDir, "tall.mp4"), 0.5);
        var written = MarkBox(frame, new Rect(0, 0, frame.Width, frame.Height));
        // Only the left and top edges are compared, within 0.03 of the picture.
        Assert.True(Math.Abs(written.Item1 - shown.Item1) < 0.03 && Math.Abs(written.Item2 - shown.Item2) < 0.03,
            $"the mark is written at {written}, the editor shows it at {shown}");
    }

    /// <summary>Where the rows of dark marks begin inside a rectangle of a picture, in fractions of its height (rows cut by the top edge left out).</summary>
    private static List<double> RowStarts(SKBitmap picture, Rect r)
    {
        var starts = new List<double>();
        // Starts as if inside a row, so a row already running at the top edge is not counted.
        bool inRow = true;
        for (int y = (int)r.Y; y < (int)r.Bottom; y++)
        {
            int dark = 0;
            for (int x = (int)r.X; x < (int)r.Right; x++)
            {
                var p = picture.GetPixel(x, y);
                // Dark means red, green and blue add up to less than 200.
                if (p.Red + p.Green + p.Blue < 200) dark++;
            }
            // The start is stored as a fraction of the rectangle's height.
            if (dark > r.Width / 20 && !inRow) starts.Add((y - r.Y) / r.Height);
            inRow = dark > r.Width / 20;
        }
        return starts;
    }

    [AvaloniaFact]
    public async Task APortraitVideosTilesAreWrittenAsTheEditorShowsThem()
    {
        var (window, view, editor) = await EditorWithText("MARK", WideAndTall());
        var mark = editor.SelectedModel;
        mark.Size = 80;
        mark.Transparency = 1;
        mark.Color = Avalonia.Media.Colors.Black;
        // The tile spacing is set before tiling, so both the preview and the render use it.
        editor.SpaceSize = 0.1f;
        Dispatcher.UIThread.RunJobs();
        view.FindControl<ComboBox>("tilingBox")!.SelectedIndex = 1;
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.TileGroup == mark.TileGroup) == 513, what: "tiling");
        // The tiles on the portrait video, as the editor shows them.
        await Show(window, view, 1);
        await editor.RemoveSelectedModelsCommand.ExecuteAsync(null);
        Dispatcher.UIThread.RunJobs();
        var shot = Path.Combine(dir, "preview.png");
        window.CaptureRenderedFrame()!.Save(shot);
        var image = view.FindControl<Image>("mainImage")!;
        List<double> shown;
        using (var picture = SKBitmap.Decode(shot))
            shown = RowStarts(picture, new Rect(image.TranslatePoint(new Point(0, 0), window)!.Value, image.Bounds.Size));
        // The first video shown again, the portrait keeps its own layout of the same marks.
        await Show(window, view, 0);
        await RenderMp4(window, view);

        using var frame = Frame(Path.Combine(outDir, "tall.mp4"), 0.5);
        var written = RowStarts(frame, new Rect(0, 0, frame.Width, frame.Height));
        // Same number of rows, and each start within 0.02 of the picture's height.
        Assert.True(shown.Count == written.Count && shown.Zip(written).All(p => Math.Abs(p.First - p.Second) < 0.02),
            $"rows begin at {string.Join(" ", written.Select(v => v.ToString("0.000")))} in the file, at {string.Join(" ", shown.Select(v => v.ToString("0.000")))} in the editor");
    }

    [AvaloniaFact]
    public async Task AVideoShownAndLeftStillTakesTheFirstVideosNewMarks()
    {
        var (window, view, editor) = await EditorWithText("ONE", MakeVideo("a.mp4", 1), MakeVideo("b.mp4", 1));
        // The second video is shown once and left before the second text is added on the first.
        await Show(window, view, 1);
        await AddTextOnFirstAndShowSecond(window, view, editor);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AVideoOnlyLookedAtStillFollowsTheFirstAndOneWhoseMarkIsMovedKeepsItsOwn()
    {
        // Four videos: landscape, portrait, and two more clips.
        var (window, view, editor) = await EditorWithText("SYNC", [.. WideAndTall(), MakeVideo("c.mp4", 1), MakeVideo("d.mp4", 1)]);
        view.FindControl<ComboBox>("tilingBox")!.SelectedIndex = 1;
        // Tiles are found by a tile group above zero; 513 of them.
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.TileGroup > 0) == 513, what: "tiling");
        // The portrait video is only looked at; the third video is the one whose tile is then
        // dragged.
        await Show(window, view, 1);
        await Show(window, view, 2);
        // A visible copy, not the main mark, away from the top-left corner, so it can be taken
        // hold of.
        static bool Inside(ItemModel m) => !m.IsMainTile && m.IsTileVisible && m.XPos > 50 && m.YPos > 50;
        await Until(() => editor.SelectedPhoto.Models.Any(Inside), what: "the tiles");
        var tile = editor.SelectedPhoto.Models.First(Inside);
        // Takes hold of the tile's border 5 pixels in from its corner.
        var from = view.GetVisualDescendants().OfType<Border>().First(b => b.Name == "border" && b.DataContext == tile).TranslatePoint(new Point(5, 5), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        // Drags the tile 10 pixels up and left.
        window.MouseMove(from + new Point(-10, -10));
        window.MouseUp(from + new Point(-10, -10), MouseButton.Left);
        await Show(window, view, 3);
        // The view takes focus so the arrow key below reaches it.
        view.Focus();
        // A right-arrow press on the fourth video moves its selected mark.
        window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        window.KeyRelease(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        await Show(window, view, 0);
        // Entries after the first: the portrait video still follows the first, while the dragged
        // and the nudged videos are edited by hand.
        Assert.Equal([false, true, true], editor.AllWatermarks.Skip(1).Select(o => o.IsManual));
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheFirstVideosTilesStayAfterAnEditOnAVideoOfAnotherShape()
    {
        var (window, view, editor) = await EditorWithText("TT", WideAndTall());
        var mark = editor.SelectedModel;
        view.FindControl<ComboBox>("tilingBox")!.SelectedIndex = 1;
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.TileGroup == mark.TileGroup) == 513, what: "tiling");
        await Show(window, view, 0);
        // The distinct rounded heights of the visible tiles, in order: the rows the first video
        // shows.
        List<double> Rows() => editor.SelectedPhoto.Models.Where(m => m.TileGroup > 0 && m.IsTileVisible).Select(m => Math.Round(m.YPos)).Distinct().Order().ToList();
        var before = Rows();
        await Show(window, view, 1);
        Click(window, Button(view, "Add text"));
        // Two main marks: the tiled text and the text added on the portrait video.
        await Until(() => editor.SelectedPhoto.Models.Count(m => m.IsMainTile) == 2 && editor.SelectedModel.HAlignment == HorizontalWatermarkAlignment.Left, what: "the second text");
        await Show(window, view, 0);
        // Back on the first video, its tile rows are unchanged.
        Assert.Equal(before, Rows());
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheFirstVideosMarkStandsOnItsPictureAgainAfterAVideoOfAnotherShape()
    {
        var (window, view, editor) = await EditorWithText("BR 2025", WideAndTall());
        var corner = editor.SelectedModel;
        var wide = corner.Width;
        corner.Size = 40;
        // Waits for the smaller size to take effect before the drag.
        await Until(() => corner.Width < wide, what: "the smaller text");
        var from = view.GetVisualDescendants().OfType<Border>().First(b => b.Name == "border" && b.DataContext == corner).TranslatePoint(new Point(20, 20), window)!.Value;
        window.MouseDown(from, MouseButton.Left);
        // 1000 pixels down and right puts the mark past the picture's corner, where the editor
        // stops it.
        window.MouseMove(from + new Point(1000, 1000));
        window.MouseUp(from + new Point(1000, 1000), MouseButton.Left);
        await Until(() => corner.VAlignment == VerticalWatermarkAlignment.Bottom && corner.HAlignment == HorizontalWatermarkAlignment.Right, what: "the corner");
        // then nudged left with the arrow keys
        view.Focus();
        window.KeyPress(Key.Left, RawInputModifiers.None, PhysicalKey.ArrowLeft, null);
        // The left arrow is held for 200 ms while the UI queue is pumped, so its moves run before
        // the release.
        for (var end = DateTime.Now.AddMilliseconds(200); DateTime.Now < end; await Task.Delay(20)) Dispatcher.UIThread.RunJobs();
        window.KeyRelease(Key.Left, RawInputModifiers.None, PhysicalKey.ArrowLeft, null);
        // Rounded position after the nudge.
        var before = (Math.Round(corner.XPos), Math.Round(corner.YPos));
        await Show(window, view, 1);
        await Show(window, view, 0);
        // The first video's marks are copies of its own again, placed on its picture.
        Assert.Equal(before, (Math.Round(editor.SelectedPhoto.Models[0].XPos), Math.Round(editor.SelectedPhoto.Models[0].YPos)));
        window.Close();
    }

    /// <summary>"Next step", then a render to Mp4 that fails: the save screen comes back usable. Returns the message shown.</summary>
    private async Task<string> FailedRender(Window window, VideoWatermarkView view)
    {
        // Goes to the save screen set for Mp4 in the out folder.
        var save = await SaveScreenForMp4(window, view);
        string shown = null;
        // Watches every control's DataContext; when a message box's view model becomes one, its
        // message is kept; the watch ends with the method.
        using var watch = StyledElement.DataContextProperty.Changed.AddClassHandler<Control>((_, e) =>
        {
            if (e.NewValue is MsBox.Avalonia.ViewModels.AbstractMsBoxViewModel box) shown = box.ContentMessage;
        });
        save.SaveCommand.Execute(null);
        // Waits for the button to show "Running...", so the later wait cannot pass before the
        // render has begun.
        await Until(() => save.SaveButtonText == "Running...", what: "the render");
        // The save screen is usable again, idle, and a message has been shown, within 60 seconds.
        await Until(() => save.CanSave && !save.IsWorking && shown != null, 60000, "the screen back");
        // A failed render stays on the save screen and does not return to the main screen.
        Assert.Same(save, nav.CurrentView);
        Assert.Equal("Apply watermarks", save.SaveButtonText);
        return shown;
    }

    [AvaloniaFact]
    public async Task AVideoWithNoPictureIsPassedOverByTheReviewAndStopsTheRenderWithItsName()
    {
        var clip = MakeVideo("clip.mp4", 1);
        // A real clip and a sound-only MP4.
        var review = await Review("Watermark", clip, MakeSound("voice.mp4"));
        await Until(() => review.FilePaths[0].CachedFilePath != null, what: "the thumbnail");
        // The view loads the shown previews again on a release over the list: the sound has none to take.
        await review.LoadPreview(0, 1);
        Assert.Null(review.FilePaths[1].CachedFilePath);
        // "Next step" goes on even though the sound file has no preview.
        await review.NextStepCommand.ExecuteAsync(null);
        var (window, view) = ShowEditor();
        await Until(() => view.FindControl<Image>("mainImage")!.Bounds.Width > 0, what: "the preview");
        // The video before it is written; the sound has no picture to draw the marks on.
        Assert.Contains("voice.mp4", await FailedRender(window, view));
        // Only the video before it is written.
        Assert.Equal(new[] { "clip.mp4" }, Outputs());
    }

    [AvaloniaFact]
    public async Task AVideoFFmpegCannotWriteIsNotCountedAsDone()
    {
        // A camera's MOV with PCM sound, which MP4 cannot hold (the render and compress copy the sound).
        var camera = Path.Combine(dir, "camera.mov");
        // Takes the H.264 video unchanged and turns the sound into 16-bit PCM in a MOV.
        Run("ffmpeg", "-v", "error", "-y", "-i", MakeVideo("c.mp4", 1, audio: true), "-c:v", "copy", "-c:a", "pcm_s16le", camera);
        var (window, view, _) = await EditorWithText("PCM", camera);
        // The message names the Mp4 output that could not be written.
        Assert.Contains("camera.mp4", await FailedRender(window, view));

        var compress = await Tool<VideoCompressViewModel>("Compress", MakeVideo("a.mp4", 1), camera);
        compress.OutputFolder = outDir;
        compress.SelectedFormat = "Mp4";
        compress.CompressCommand.Execute(null);
        await Until(() => nav.CurrentView is MainViewModel, 60000, "compression");
        // Compress writes the good video and leaves out the camera file, so one video counts as
        // done.
        Assert.Equal(1, compress.ProcessedCount);
    }

    [AvaloniaFact]
    public async Task AStartTemplateAppliedTwiceGivesCopiesOfItsMarks()
    {
        // A one-second clip in the editor, with no text added.
        await Tool<VideoWatermarkViewModel>("Watermark", MakeVideo("s.mp4", 1));
        var (window, view) = ShowEditor();
        await Until(() => view.FindControl<Image>("mainImage")!.Bounds.Width > 0, what: "the preview");
        var editor = (VideoWatermarkViewModel)nav.CurrentView;
        for (int i = 1; i <= 2; i++)
        {
            // Opens the side list's "Templates" and presses its first card, twice in a row.
            Click(window, Button(view, "Templates"));
            PressFirstCard(window, view, "startTemplatesList");
            // Each press adds one mark: one after the first, two after the second.
            await Until(() => editor.SelectedPhoto.Models.Count == i && !editor.SetStartTemplateCommand.IsRunning, what: "the template");
        }
        // The two marks are separate objects.
        Assert.NotSame(editor.SelectedPhoto.Models[0], editor.SelectedPhoto.Models[1]);
        // No shown mark is the template's own object: each apply adds copies.
        Assert.DoesNotContain(editor.SelectedPhoto.Models, Singleton.FullTemplates[0].Contains);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnEmptiedListStaysOnTheReview()
    {
        var review = await Review("Watermark", MakeVideo("e.mp4", 1));
        // Empties the list before "Next step".
        await review.ClearAllCommand.ExecuteAsync(null);
        await review.NextStepCommand.ExecuteAsync(null);
        // With no files left, the review stays current.
        Assert.Same(review, nav.CurrentView);
    }

    [AvaloniaFact]
    public async Task AGradientOrABoldFacePickedForOneMarkStaysOnIt()
    {
        var (window, view, editor) = await EditorWithText("STYLE", MakeVideo("m.mp4", 1));
        var style = editor.SelectedModel;
        // Index 1 of the gradients box gives the selected text a gradient.
        view.FindControl<ComboBox>("gradientsBox")!.SelectedIndex = 1;
        Dispatcher.UIThread.RunJobs();
        Assert.True(style.IsGradientSelected);
        // The next text, selected as it is added, keeps its colour.
        await Until(() => !editor.CreateTextCommand.IsRunning, what: "the first text");
        await editor.CreateTextCommand.ExecuteAsync(null);
        var other = editor.SelectedModel;
        Assert.NotSame(style, other);
        // The new text takes no gradient from the first.
        Assert.False(other.IsGradientSelected);
        // Bold and italic on it: the first, in the same font, keeps its regular face, and the box still shows the font.
        Click(window, Button(view, "B"));
        Click(window, Button(view, "I"));
        // The new text switches to its font's bold italic file.
        await Until(() => other.Font.Path?.ToString().Contains("BoldItalic.otf") == true, what: "the bold italic face");
        // The first text, in the same font, keeps its regular file.
        Assert.Contains("Regular.otf", style.Font.Path.ToString());
        var fonts = view.FindControl<ComboBox>("fontsBox")!;
        // The font box still shows the same font family, not a face of it.
        Assert.Equal("Bhiranni", Assert.IsType<TFont>(fonts.SelectedItem).Name);
        // Another font picked for it shows that font's bold italic face at once, as the render draws it.
        fonts.SelectedItem = fonts.Items.OfType<TFont>().First(f => f.Name == "Times New Roman");
        Dispatcher.UIThread.RunJobs();
        // The new font's bold italic file is used at once, with no other step.
        Assert.Contains("Times New Roman/BoldItalic.otf", other.Font.Path.ToString());
        // The first text keeps its font and regular face.
        Assert.Contains("Bhiranni/Regular.otf", style.Font.Path.ToString());
        window.Close();
    }
}
