/*
 * Drives the crop, resize, compress and convert tools the way the main screen reaches them, on
 * images and PDFs the tests write into their own folder, and checks the files each tool writes
 * into the output folder. Review and Tool walk the same navigation chain a user takes, and every
 * check of the screen reads state from the shared navigation service. The crop tests show the view
 * in a headless window and steer it with synthetic mouse and key input, using the Click, Drag and
 * Button helpers. The save-screen tests either set view-model properties and run the command, or
 * build the save view model directly. Most of them then wait for the navigation back to the main
 * or home screen before they read the output. Exif reads metadata back, including from TIFF
 * output.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ImageMagick;
using SkiaSharp;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Views;
using Xunit;
using static WatermarkDesktop.Tests.TestApp;

namespace WatermarkDesktop.Tests;

/// <summary>
/// Image selection and review, and the crop, resize, compress and convert tools, run from the main screen
/// as the program joins them, on images the tests make.
/// </summary>
public class ImageToolsTests() : FolderTests("imagetools")
{

    private string MakeImage(string name, int width, int height, string copyright = null, uint quality = 100)
    {
        // "plasma:" is an ImageMagick pseudo-format that renders a random fractal, so each call
        // gives a different picture at the requested size.
        using var image = new MagickImage("plasma:", new MagickReadSettings { Width = (uint)width, Height = (uint)height });
        if (copyright != null)
        {
            var exif = new ExifProfile();
            exif.SetValue(ExifTag.Copyright, copyright);
            image.SetProfile(exif);
        }
        // A quality of 100 keeps a JPEG large, which the compress test needs in order to show a
        // halving.
        image.Quality = quality;
        var path = Path.Combine(dir, name);
        image.Write(path);
        return path;
    }


    /// <summary>
    /// Sorted by ordinal comparison, so the order of the output names is the same on every
    /// platform, and tests can index the result and compare it with fixed name lists.
    /// </summary>
    private string[] Outputs() => Directory.GetFiles(outDir).Order(StringComparer.Ordinal).ToArray();

    /// <summary>Main screen → tool → (Home →) image selection → review, as the user goes; returns the review screen.</summary>
    private async Task<SelectedImagesViewModel> Review(string tool, params string[] files)
    {
        // A fresh main screen on the shared navigation service, so nav.CurrentView always reflects
        // the last screen opened.
        var main = new MainViewModel(nav);
        if (tool == "Crop") await main.OpenCropCommand.ExecuteAsync(null);
        if (tool == "Resize") await main.OpenResizeCommand.ExecuteAsync(null);
        if (tool == "Compress") await main.OpenCompressCommand.ExecuteAsync(null);
        if (tool == "Convert") await main.OpenConvertCommand.ExecuteAsync(null);
        // Some tools land on the home screen first and others go straight to image selection, so
        // the extra step runs only when home is showing.
        if (nav.CurrentView is HomeViewModel home)
            await home.NavigateToImageSelectionCommand.ExecuteAsync(null);
        var selection = Assert.IsType<ImageSelectionViewModel>(nav.CurrentView);
        // The selection command takes the chosen paths as a list, just as the picker would supply
        // them.
        await selection.NavigateToSelectedImagesCommand.ExecuteAsync(files.ToList());
        return Assert.IsType<SelectedImagesViewModel>(nav.CurrentView);
    }

    /// <summary>
    /// Goes one step past the review. The command named for the watermark editor opens whichever
    /// tool was chosen, and the result is asserted to be of type T.
    /// </summary>
    private async Task<T> Tool<T>(string tool, params string[] files) where T : ViewModelBase
    {
        var review = await Review(tool, files);
        // Uses the files currently in the review, so removals made there carry through to the
        // tool.
        await review.NavigateToWatermarkEditorCommand.ExecuteAsync(null);
        return Assert.IsType<T>(nav.CurrentView);
    }

    /// <summary>
    /// Hosts the crop view in a headless window. The size gives layout room for the image, the
    /// frame and the button rows, so that Bounds and TranslatePoint return real positions for
    /// input.
    /// </summary>
    private static (Window, CropView) Show(CropViewModel vm)
    {
        var view = new CropView { DataContext = vm };
        var window = new Window { Width = 1600, Height = 1000, Content = view };
        window.Show();
        return (window, view);
    }

    /// <summary>
    /// A left press and release at the control's centre, translated into window coordinates.
    /// Modifiers are passed to both events so that held keys take effect.
    /// </summary>
    private static void Click(Window window, Control control, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // The non-null assertion holds only while the control is in the window's visual tree.
        var p = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left, modifiers);
        window.MouseUp(p, MouseButton.Left, modifiers);
    }

    /// <summary>A press, moves in steps with a layout pass between them (as on screen), and a release.</summary>
    private static void Drag(Window window, Point from, Point to, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        // The press, every move and the release all carry the same modifiers, so Shift stays held
        // for the whole gesture.
        window.MouseDown(from, MouseButton.Left, modifiers);
        for (int step = 1; step <= 4; step++)
        {
            // The fraction runs 1/3, 2/3, 1, 1. From (0,0) to (90,30) the pointer moves to
            // (30,10), (60,20), (90,30) and then (90,30) again, so the last move repeats the end
            // point before the release.
            window.MouseMove(from + (to - from) * Math.Min(1, step / 3.0), modifiers);
            // A layout pass after each move lets the view update the frame's bounds before the
            // next step is measured from them.
            Dispatcher.UIThread.RunJobs();
        }
        window.MouseUp(to, MouseButton.Left, modifiers);
        Dispatcher.UIThread.RunJobs();
    }

    /// <summary>
    /// Finds the first TextBlock whose text matches exactly and returns its enclosing Border, which
    /// is the element the tests click. A label that is absent makes First throw.
    /// </summary>
    private static Border Button(CropView view, string text) =>
        view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == text).FindAncestorOfType<Border>()!;

    /// <summary>
    /// Returns the EXIF string for the tag, or falls back to the lower-cased "tiff:" attribute that
    /// matches the tag when the file has no EXIF profile or no such value.
    /// </summary>
    private static string Exif(string path, ExifTag<string> tag)
    {
        // The image is opened only to read metadata and is disposed when the method returns.
        using var image = new MagickImage(path);
        // (a TIFF keeps them as its own tags)
        return image.GetExifProfile()?.GetValue(tag)?.Value ?? image.GetAttribute($"tiff:{tag}".ToLower());
    }

    [AvaloniaFact]
    public async Task SelectingImagesOpensTheReviewWithThem()
    {
        var files = new[] { MakeImage("a.png", 64, 48), MakeImage("b.jpg", 64, 48) };

        // Two files of different formats go through the full path from the main screen to the
        // review.
        var review = await Review("Crop", files);

        // The review keeps the paths in the order they were chosen, and its counter is the count
        // as text.
        Assert.Equal(files, review.FilePaths.Select(p => p.FilePath));
        Assert.Equal("2", review.FilesToUploadText);
    }

    [AvaloniaFact]
    public async Task ReviewMakesThumbnailsRemovesAddsAndOpensTheChosenTool()
    {
        // A 900×600 thumbnail, scaled to 300 px wide, becomes 300×200, which is the size checked
        // below.
        var a = MakeImage("a.png", 900, 600);
        var b = MakeImage("b.jpg", 600, 900);
        var c = MakePdf("c.pdf", MagickColors.SteelBlue);
        var review = await Review("Resize", a, b);

        // The view loads the thumbnails of the cards it shows, as here, besides the ones the review starts with.
        await review.LoadPreview(0, 1);
        // Thumbnails are written in the background, so the test waits until every card has a
        // cached path.
        await Until(() => review.FilePaths.All(p => p.CachedFilePath != null));
        using (var thumbnail = new MagickImage(File.ReadAllBytes(review.FilePaths[0].CachedFilePath)))
            Assert.Equal((MagickFormat.Jpeg, 300u, 200u), (thumbnail.Format, thumbnail.Width, thumbnail.Height));
        Assert.StartsWith(AppPaths.TempDirectory, review.FilePaths[0].CachedFilePath);

        // After the first card is removed, b is added again and the PDF is dropped. Only the
        // visible list, b and c, is expected afterwards, so the repeat of b does not show twice.
        await review.ClearPhotoCommand.ExecuteAsync(review.FilePaths[0]);
        await review.PickMorePhotosViaDropCommand.ExecuteAsync(new List<string> { b, c });
        await review.LoadPreview(0, 1);
        await Until(() => review.VisibleFilePaths.All(p => p.CachedFilePath != null));
        Assert.Equal(new[] { b, c }, review.VisibleFilePaths.Select(p => p.FilePath));
        Assert.Equal("2", review.FilesToUploadText);

        // The tool receives the review's current list, not the files that opened it.
        await review.NavigateToWatermarkEditorCommand.ExecuteAsync(null);
        Assert.Equal(new[] { b, c }, Assert.IsType<ResizeViewModel>(nav.CurrentView).FilePaths.Select(p => p.FilePath));

        // Clearing everything empties the visible list. This runs after navigation, against the
        // same review object.
        await review.ClearAllPhotosCommand.ExecuteAsync(null);
        Assert.Empty(review.VisibleFilePaths);
    }

    [AvaloniaFact]
    public async Task CropWritesTheFramedPartWithMetadata()
    {
        var photo = MakeImage("photo.png", 800, 400);
        var other = MakeImage("other.jpg", 300, 200, "Old owner");
        var crop = await Tool<CropViewModel>("Crop", photo, other);
        var (window, view) = Show(crop);
        var image = view.FindControl<Image>("mainImage")!;
        var frame = view.FindControl<Border>("ResizableRect")!;
        // The test waits until the frame covers the whole shown image. Only then do the drag
        // distances below map onto fractions of the photo.
        await Until(() => crop.SelectedModel != null && image.Bounds.Width > 0 && frame.Bounds.Width == image.Bounds.Width);

        // The corner handle pulled in by a quarter of the photo, then the frame dragged to the far corner.
        var handle = view.FindControl<Border>("ResizeHandleCorner")!;
        // A point 8 px inside the corner handle, so the press lands on the handle and not on the
        // frame.
        var start = handle.TranslatePoint(new Point(8, 8), window)!.Value;
        var quarter = new Vector(image.Bounds.Width / 4, image.Bounds.Height / 4);
        // Pulling the corner in by a quarter of the shown size leaves a frame of 800 − 200 = 600
        // by 400 − 100 = 300 photo pixels.
        Drag(window, start, start - quarter);
        // The frame is dragged from near its top-left to where the corner started, so it ends
        // against the far corner. Its left border then sits at 0.25 of the width.
        Drag(window, frame.TranslatePoint(new Point(20, 20), window)!.Value, start);
        Assert.Equal((600, 300), ((int)crop.SelectedModel.CropWidth, (int)crop.SelectedModel.CropHeight));
        Assert.Equal(0.25, crop.SelectedModel.XBorder1, 2);

        // Clicking "Crop images" navigates to the save screen, which is then filled in through its
        // properties.
        Click(window, Button(view, "Crop images"));
        var save = Assert.IsType<SaveCropViewModel>(nav.CurrentView);
        save.SelectedFolder = outDir;
        save.SelectedType = "Jpeg";
        save.Metadata = "© Crop test";
        // The command returns before the files are written, so the test waits for the main screen
        // instead of reading the files at once.
        save.ApplyCropCommand.Execute(null);
        // The saves end on the main screen, a second after the last file: it empties the temp folder, which must not
        // happen in the next test, amid the thumbnails it makes there.
        await Until(() => nav.CurrentView is MainViewModel);

        // Output names keep the source name and use the chosen type's spelling as the extension.
        using var cropped = new MagickImage(Path.Combine(outDir, "photo.Jpeg"));
        Assert.Equal((MagickFormat.Jpeg, 600u, 300u), (cropped.Format, cropped.Width, cropped.Height));
        Assert.Equal("© Crop test", Exif(cropped.FileName!, ExifTag.Copyright));
        // The photo that was never framed is written at its full 300×200.
        using var whole = new MagickImage(Path.Combine(outDir, "other.Jpeg"));
        Assert.Equal((300u, 200u), (whole.Width, whole.Height));
        window.Close();
    }

    [AvaloniaFact]
    public async Task CropPresetsCustomSizesCircleAndReset()
    {
        // A photo large enough that every size preset, up to 1080×1920, fits inside it.
        var crop = await Tool<CropViewModel>("Crop", MakeImage("big.png", 2400, 2000));
        var (window, view) = Show(crop);
        var frame = view.FindControl<Border>("ResizableRect")!;
        await Until(() => crop.SelectedModel != null && frame.Bounds.Width > 0);

        // The order of this array matches the order of the model's Thicknesses flags, so the index
        // of a preset names the flag it should switch on.
        var presets = new (string Text, double W, double H)[]
        {
            ("1:1", 1, 1), ("3:2", 3, 2), ("2:3", 2, 3), ("4:3", 4, 3), ("3:4", 3, 4), ("16:9", 16, 9), ("6:9", 6, 9),
            ("16:10", 16, 10), ("10:16", 10, 16), ("1080x1080", 1080, 1080), ("1080x1920", 1080, 1920), ("1200x630", 1200, 630), ("820x312", 820, 312),
        };
        foreach (var (text, w, h) in presets)
        {
            Click(window, Button(view, text));
            // The preset is applied asynchronously, so the test waits and then runs UI jobs before
            // it reads the model.
            await Task.Delay(200);
            Dispatcher.UIThread.RunJobs();
            var m = crop.SelectedModel;
            Assert.Equal(w / h, m.CropWidth / m.CropHeight, 1);
            // Only the flag for the preset just clicked is checked; the message names the preset
            // that failed.
            Assert.True(m.Thicknesses[Array.FindIndex(presets, p => p.Text == text)], text);
            // Presets written as WxH also fix the output size in pixels, while ratio presets fix
            // only the shape.
            if (text.Contains('x'))
                Assert.Equal((w, h), (m.WantedWidth, m.WantedHeight));
        }

        // A ratio preset, 10:16 too, holds while the corner is pulled, also when the frame, moved to the photo's right
        // edge, is pulled past it.
        var handle = view.FindControl<Border>("ResizeHandleCorner")!;
        Click(window, Button(view, "10:16"));
        await Task.Delay(200);
        Dispatcher.UIThread.RunJobs();
        var start = handle.TranslatePoint(new Point(8, 8), window)!.Value;
        // Pulled up-left by an uneven 100×20, the frame must still keep 10:16.
        Drag(window, start, start - new Vector(100, 20));
        Assert.Equal(10d / 16d, crop.SelectedModel.CropWidth / crop.SelectedModel.CropHeight, 0.01);
        var inside = frame.TranslatePoint(new Point(20, 20), window)!.Value;
        // A 2000 px drag pushes the frame against the photo's right edge, and the next corner pull
        // tries to go past that edge.
        Drag(window, inside, inside + new Vector(2000, 0));
        start = handle.TranslatePoint(new Point(8, 8), window)!.Value;
        Drag(window, start, start + new Vector(300, 300));
        Assert.Equal(10d / 16d, crop.SelectedModel.CropWidth / crop.SelectedModel.CropHeight, 0.01);

        // The custom box is found by its placeholder and accepts either a ratio or a pixel size.
        var custom = view.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "16:9 or 800x600");
        custom.Text = "5:4";
        await Task.Delay(200);
        Assert.Equal(1.25, crop.SelectedModel.CropWidth / crop.SelectedModel.CropHeight, 1);
        // A pixel size sets the crop exactly, so this check is exact and has no tolerance.
        custom.Text = "600x300";
        await Task.Delay(200);
        Assert.Equal((600d, 300d), (crop.SelectedModel.CropWidth, crop.SelectedModel.CropHeight));

        // Circle mode forces a square frame on screen.
        Click(window, Button(view, "Circle"));
        Dispatcher.UIThread.RunJobs();
        Assert.True(crop.SelectedModel.IsCircle);
        Assert.Equal(frame.Bounds.Width, frame.Bounds.Height);

        // Shift keeps the frame's ratio while the corner is pulled.
        Click(window, Button(view, "Circle"));
        // The second Circle click turns circle mode off. Reset then returns the crop to the
        // photo's full 2400×2000.
        Click(window, Button(view, "Reset"));
        await Task.Delay(100);
        Assert.Equal((2400d, 2000d), (crop.SelectedModel.CropWidth, crop.SelectedModel.CropHeight));
        view.Focus();
        // The Shift press reaches the view because it was given focus just before. The drag also
        // carries the Shift modifier.
        window.KeyPress(Key.LeftShift, RawInputModifiers.Shift, PhysicalKey.ShiftLeft, null);
        start = handle.TranslatePoint(new Point(8, 8), window)!.Value;
        Drag(window, start, start - new Vector(200, 20), RawInputModifiers.Shift);
        // The frame shrinks and keeps the photo's 1.2 ratio.
        Assert.True(crop.SelectedModel.CropWidth < 2000);
        Assert.Equal(2400d / 2000d, crop.SelectedModel.CropWidth / crop.SelectedModel.CropHeight, 1);
        window.Close();
    }

    /// <summary>Crop images → save screen → PNG into the output folder; returns the file written for the shown photo.</summary>
    private async Task<MagickImage> SaveCropAsPng(Window window, CropView view, string photo)
    {
        // Shared by the circle and reset tests, and it closes the window itself. The caller
        // disposes the returned image.
        Click(window, Button(view, "Crop images"));
        var save = Assert.IsType<SaveCropViewModel>(nav.CurrentView);
        save.SelectedFolder = outDir;
        save.SelectedType = "Png";
        save.ApplyCropCommand.Execute(null);
        await Until(() => nav.CurrentView is MainViewModel);
        window.Close();
        // Png is the spelling of the chosen type, so "wide.png" is written as "wide.Png".
        return new MagickImage(Path.Combine(outDir, Path.GetFileNameWithoutExtension(photo) + ".Png"));
    }

    [AvaloniaFact]
    public async Task CropCircleWritesASquareMaskedInPhotoPixels()
    {
        var photo = MakeImage("wide.png", 1200, 800);
        var crop = await Tool<CropViewModel>("Crop", photo);
        var (window, view) = Show(crop);
        var image = view.FindControl<Image>("mainImage")!;
        var frame = view.FindControl<Border>("ResizableRect")!;
        await Until(() => crop.SelectedModel != null && image.Bounds.Width > 0 && frame.Bounds.Width == image.Bounds.Width);

        Click(window, Button(view, "Circle"));
        // On a 1200×800 photo the circle takes the shorter side, so the square is 800×800.
        Assert.Equal((800d, 800d), (crop.SelectedModel.CropWidth, crop.SelectedModel.CropHeight));
        // dragged to the right as far as it goes
        Dispatcher.UIThread.RunJobs();
        // The drag starts at the frame's centre so the press moves the frame rather than resizing
        // it.
        var from = frame.TranslatePoint(new Point(frame.Bounds.Width / 2, frame.Bounds.Height / 2), window)!.Value;
        Drag(window, from, from + new Vector(300, 0));

        using var circle = await SaveCropAsPng(window, view, photo);
        Assert.Equal((800u, 800u), (circle.Width, circle.Height));
        using var pixels = circle.GetPixels();
        // Alpha channel 3: a corner lies outside the circle and is fully transparent, while the
        // centre is fully opaque.
        Assert.Equal(0, pixels.GetPixel(5, 5).GetChannel(3));
        Assert.Equal(Quantum.Max, pixels.GetPixel(400, 400).GetChannel(3));
        // The square is the right part of the photo (to a pixel: the frame is laid out in whole pixels), not the whole photo squeezed.
        using var right = new MagickImage(photo);
        // The expected patch is the source's 200×200 region at (300,300) inside the moved square.
        // Its x is shifted by the frame's left border in pixels.
        right.Crop(new MagickGeometry((int)Math.Round(crop.SelectedModel.XBorder1 * 1200) + 300, 300, 200, 200));
        // Alpha is dropped before the comparison so that only colour is compared. The patch lies
        // inside the circle in any case.
        circle.HasAlpha = false;
        using var middle = circle.CloneArea(new MagickGeometry(300, 300, 200, 200));
        // A small RMS error allows for resampling but rules out a squeezed photo.
        Assert.True(middle.Compare(right, ErrorMetric.RootMeanSquared) < 0.03);
    }

    [AvaloniaFact]
    public async Task CropResetWritesTheFullPhoto()
    {
        var photo = MakeImage("tall.png", 800, 1000);
        var crop = await Tool<CropViewModel>("Crop", photo);
        var (window, view) = Show(crop);
        var frame = view.FindControl<Border>("ResizableRect")!;
        await Until(() => crop.SelectedModel != null && frame.Bounds.Width > 0);

        // A ratio is applied first so that Reset has something to undo.
        Click(window, Button(view, "16:9"));
        await Until(() => crop.SelectedModel.IsSet);
        Click(window, Button(view, "Reset"));
        // After Reset no preset flag stays set.
        Assert.DoesNotContain(true, crop.SelectedModel.Thicknesses);

        using var written = await SaveCropAsPng(window, view, photo);
        using var original = new MagickImage(photo);
        Assert.Equal((800u, 1000u), (written.Width, written.Height));
        written.HasAlpha = false;
        // Written at the photo's own size and nearly identical to it.
        Assert.True(written.Compare(original, ErrorMetric.RootMeanSquared) < 0.01);
    }

    [AvaloniaFact]
    public async Task CropPhotoListSwitchesSearchesAndRemoves()
    {
        var a = MakeImage("alpha.png", 400, 400);
        var b = MakeImage("beta.png", 800, 400);
        var crop = await Tool<CropViewModel>("Crop", a, b);
        // A photo whose crop model is still being built stays in both lists until it is there.
        Assert.Empty(crop.CropModels);
        // The second photo's model does not exist yet, so removing it leaves both lists at two
        // entries.
        await crop.RemovePhotoCommand.ExecuteAsync(crop.FilePaths[1]);
        Assert.Equal((2, 2), (crop.FilePaths.Count, crop.LeftFilePaths.Count));
        var (window, view) = Show(crop);
        await Until(() => crop.CropModels.Count == 2 && crop.SelectedModel != null);

        var search = view.GetVisualDescendants().OfType<TextBox>().Single(t => t.PlaceholderText == "File name");
        // The search filters the left list by file name, and the test waits until the view shows
        // only one card.
        search.Text = "bet";
        await Until(() => crop.LeftFilePaths.Count == 1);
        await Until(() => view.GetVisualDescendants().OfType<ItemsControl>().Single().GetRealizedContainers().Count() == 1);
        // The card is found by the TPhoto DataContext with b's path, and clicking it makes b the
        // shown and framed photo.
        var tile = view.GetVisualDescendants().OfType<Border>().First(o => o.DataContext is TPhoto { FilePath: var p } && p == b);
        Click(window, tile);
        await Task.Delay(100);
        Assert.Equal((b, b), (crop.MainPath, crop.SelectedModel.Path));

        search.Text = "";
        await Until(() => crop.LeftFilePaths.Count == 2);
        // Removing the shown photo falls back to the remaining one, which becomes MainPath.
        await crop.RemovePhotoCommand.ExecuteAsync(crop.FilePaths.Single(p => p.FilePath == b));
        Assert.Equal(new[] { a }, crop.FilePaths.Select(p => p.FilePath));
        Assert.Equal(a, crop.MainPath);
        // the ratio buttons act on the photo shown now
        Click(window, Button(view, "16:9"));
        await Until(() => crop.SelectedModel.IsSet);
        Assert.Equal((a, 1.78), (crop.SelectedModel.Path, Math.Round(crop.SelectedModel.CropWidth / crop.SelectedModel.CropHeight, 2)));

        Click(window, Button(view, "Clear all"));
        Assert.IsType<ImageSelectionViewModel>(nav.CurrentView);
        window.Close();
    }

    [Fact]
    public void CropTurnsBordersIntoPixelsAndMasksACircle()
    {
        using var source = new SKBitmap(1000, 500);
        source.Erase(SKColors.Red);
        var model = new CropModel { CropWidth = 600, CropHeight = 300 };

        // Read as fractions of the source, the borders leave 1000 × (1 − 0.1 − 0.3) = 600 by 500 ×
        // (1 − 0.2 − 0.2) = 300, which is the model's crop size.
        using var cut = SaveCropViewModel.Crop(model, source, 0.1, 0.2, 0.3, 0.2);
        Assert.Equal((600, 300), (cut.Width, cut.Height));

        model.WantedWidth = 100;
        model.WantedHeight = 100;
        // With borders of 0.25 on two sides, a 500×500 square remains. It is scaled to the wanted
        // 100×100 and masked.
        using var circle = SaveCropViewModel.Crop(model, source, 0.25, 0, 0.25, 0, isCircle: true);
        Assert.Equal((100, 100), (circle.Width, circle.Height));
        // The corner lies outside the mask and is transparent, while the centre keeps the source's
        // red.
        Assert.Equal(0, circle.GetPixel(2, 2).Alpha);
        Assert.Equal(SKColors.Red, circle.GetPixel(50, 50));
    }

    [AvaloniaFact]
    public async Task ResizeWritesTheAskedWidthWithMetadata()
    {
        var photo = MakeImage("photo.jpg", 1000, 500, "Old owner");
        var resize = await Tool<ResizeViewModel>("Resize", photo);
        // the height box shows the height that is passed on
        Assert.Equal(resize.HeightValue.ToString(), resize.Height);
        // "Exact width" keeps the aspect ratio, so a width of 400 on a 1000×500 photo gives
        // 400×200.
        resize.SelectedType = "Exact width";
        resize.Width = "400";
        await resize.GoToResizeCommand.ExecuteAsync(null);

        var save = Assert.IsType<SaveResizeViewModel>(nav.CurrentView);
        save.SelectedFolder = outDir;
        save.SelectedType = "Webp";
        save.Artist = "Resizer";
        save.ResizeCommand.Execute(null);
        await Until(() => nav.CurrentView is MainViewModel);

        using var output = new MagickImage(Path.Combine(outDir, "photo.Webp"));
        // Webp is the spelling of the chosen type, so the file is named "photo.Webp".
        Assert.Equal((MagickFormat.WebP, 400u, 200u), (output.Format, output.Width, output.Height));
        Assert.Equal("Resizer", Exif(output.FileName!, ExifTag.Artist));
        Assert.Equal("Old owner", Exif(output.FileName!, ExifTag.Copyright));
    }

    [AvaloniaTheory]
    [InlineData("Exact height", 0, 250, 500, 250)]
    [InlineData("Exact width and height", 300, 300, 300, 300)]
    [InlineData("Percentage", 0, 0, 250, 125)]
    public async Task ResizeModes(string mode, double width, double height, uint expectedWidth, uint expectedHeight)
    {
        var photo = MakeImage("photo.png", 1000, 500);
        // The constructor arguments are the files, width, height, percentage and mode. With 25 %
        // the photo becomes 250×125, an exact height of 250 keeps the aspect at 500×250, and exact
        // width and height forces 300×300.
        var save = new SaveResizeViewModel(nav, new List<string> { photo }, width, height, 25, mode) { SelectedFolder = outDir };
        save.ResizeCommand.Execute(null);
        await Until(() => nav.CurrentView is MainViewModel);

        // Kept source format: "photo.Png", not "photo..png".
        using var output = new MagickImage(Assert.Single(Outputs()));
        // No type was chosen, so the format is kept, and the extension is the format's name.
        Assert.Equal(("photo.Png", MagickFormat.Png), (Path.GetFileName(output.FileName), output.Format));
        Assert.Equal((expectedWidth, expectedHeight), (output.Width, output.Height));
    }

    [AvaloniaFact]
    public async Task AResizeThatCannotWriteAFileSaysSoAndStaysOnItsScreen()
    {
        // A text file with an image extension, so reading it fails.
        var broken = Path.Combine(dir, "broken.png");
        File.WriteAllText(broken, "not an image");
        var photo = MakeImage("photo.png", 1000, 500);
        // one file not read, then one the icon writer refuses (600 pixels wide, more than an icon holds)
        foreach (var (files, type, written) in new[] { (new List<string> { broken, photo }, "Png", 1), (new List<string> { photo }, "Ico", 0) })
        {
            // Each case is shown on screen so the test can check that a failure keeps the save
            // screen.
            var save = new SaveResizeViewModel(nav, files, 600, 300, 100, "Exact width") { SelectedFolder = outDir, SelectedType = type };
            nav.Navigate(save);
            save.ResizeCommand.Execute(null);
            // The button label returns to "Save" when a run ends, whether or not it succeeded.
            await Until(() => save.ButtonName == "Save");
            // Progress counts only the files written: the readable photo in the first case and
            // nothing in the second.
            Assert.Equal(written, save.Progress);
            Assert.Same(save, nav.CurrentView);
            Assert.True(save.ShowArtist && save.ShowMetadata);
        }
        using var output = new MagickImage(Path.Combine(outDir, "photo.Png"));
        Assert.Equal((600u, 300u), (output.Width, output.Height));
    }

    [AvaloniaFact]
    public async Task ANameClashGetsASuffix()
    {
        var photo = MakeImage("photo.png", 100, 100);
        for (int run = 1; run <= 2; run++)
        {
            // The same photo with the same settings, written twice into one folder.
            var save = new SaveResizeViewModel(nav, new List<string> { photo }, 50, 50, 100, "Exact width") { SelectedFolder = outDir, SelectedType = "Png" };
            nav.Navigate(save);
            save.ResizeCommand.Execute(null);
            await Until(() => nav.CurrentView is MainViewModel);
        }

        // The second write does not overwrite the first; it adds a "_resized" suffix.
        Assert.Equal(new[] { "photo.Png", "photo_resized.Png" }, Outputs().Select(Path.GetFileName));
    }

    [AvaloniaFact]
    public async Task CompressEstimatesAndWritesSmallerFilesWithMetadata()
    {
        var photo = MakeImage("photo.jpg", 800, 600, "Old owner", quality: 100);
        var compress = await Tool<CompressViewModel>("Compress", photo);
        // A new quality starts a size estimate. The placeholder "Apprx. - MB" shows until the
        // estimate is ready.
        compress.Quality = 30;
        await Until(() => compress.FilesSize.StartsWith("Apprx. ") && compress.FilesSize != "Apprx. - MB");

        compress.SelectedFolder = outDir;
        compress.Artist = "Compressor";
        compress.CompressCommand.Execute(null);
        await Until(() => nav.CurrentView is MainViewModel);

        // Compression writes a lower-case "jpeg" extension.
        var output = Path.Combine(outDir, "photo.jpeg");
        // Quality 30 against a source saved at 100 must at least halve the file.
        Assert.True(new FileInfo(output).Length < new FileInfo(photo).Length / 2);
        Assert.Equal(("Compressor", "Old owner"), (Exif(output, ExifTag.Artist), Exif(output, ExifTag.Copyright)));
    }

    [AvaloniaTheory]
    [InlineData("Jpeg", MagickFormat.Jpeg)]
    [InlineData("Tiff", MagickFormat.Tiff)]
    public async Task ConvertWritesEachFileInTheNewFormatWithItsOwnMetadata(string type, MagickFormat format)
    {
        // The a_ to d_ prefixes fix the ordinal output order, so Outputs()[1] and [2] are the c
        // and d photos.
        var broken = Path.Combine(dir, "a_broken.png");
        File.WriteAllText(broken, "not an image");
        // One unreadable file, one PDF page and two JPEGs with different owners.
        var files = new[] { broken, MakePdf("b_document.pdf", MagickColors.SteelBlue), MakeImage("c_photo.jpg", 200, 100, "Owner C"), MakeImage("d_photo.jpg", 200, 100, "Owner D") };
        var convert = await Tool<ConvertViewModel>("Convert", files);
        convert.SelectedFolder = outDir;
        convert.SelectedType = type;
        convert.Artist = "Converter";
        convert.ConvertCommand.Execute(null);
        // Convert ends on the home screen, not the main screen.
        await Until(() => nav.CurrentView is HomeViewModel);

        // The unreadable file produces no output, and the extension is the lower-cased type.
        Assert.Equal(new[] { "b_document.", "c_photo.", "d_photo." }.Select(n => n + type.ToLower()), Outputs().Select(Path.GetFileName));
        foreach (var output in Outputs())
        {
            using var image = new MagickImage(output);
            Assert.Equal(format, image.Format);
            // (a Tiff with alpha, as the PDF page renders, is kept as ImageMagick wrote it)
            if (!image.HasAlpha) Assert.Equal("Converter", Exif(output, ExifTag.Artist));
        }
        Assert.Equal(("Owner C", "Owner D"), (Exif(Outputs()[1], ExifTag.Copyright), Exif(Outputs()[2], ExifTag.Copyright)));
    }

    [AvaloniaFact]
    public async Task ConvertWritesEveryOfferedFormat()
    {
        var photo = MakeImage("photo.png", 600, 400);
        // its left half is transparent
        using (var image = new MagickImage(MagickColors.Transparent, 600, 400))
        {
            // The plasma is laid over the right half of a transparent canvas, then saved over the
            // same path.
            using var plasma = new MagickImage(photo);
            image.Composite(plasma, 300, 0, CompositeOperator.Over);
            image.Write(photo);
        }
        // The offered types are read from a view model built with no files.
        foreach (var type in new ConvertViewModel(nav, new List<string>()).Types)
        {
            // Each type writes into its own folder, so Assert.Single sees only that type's file.
            var folder = Directory.CreateDirectory(Path.Combine(outDir, type)).FullName;
            // A separate navigation service for each run, so the wait observes only this
            // conversion reaching home.
            var done = new NavigationService();
            var convert = new ConvertViewModel(done, new List<string> { photo }) { SelectedFolder = folder, SelectedType = type };
            convert.ConvertCommand.Execute(null);
            await Until(() => done.CurrentView is HomeViewModel);

            var output = Assert.Single(Directory.GetFiles(folder));
            Assert.Equal("photo." + type.ToLower(), Path.GetFileName(output));
            Assert.True(new FileInfo(output).Length > 0, type);
            if (type == "Tiff")
            {
                // it reads back as the picture converted, with its transparent half
                using var written = new MagickImage(output);
                using var source = new MagickImage(photo);
                // The absolute error must be zero, so TIFF is an exact round trip, alpha included.
                Assert.Equal(0, written.Compare(source, ErrorMetric.Absolute));
            }
            if (type == "Ico")
            {
                // wider than an icon holds, it is scaled down to 256 pixels, its aspect kept
                using var icon = new MagickImage(output);
                // Scaled to 256 wide: 400 × 256 / 600 = 170.7, which rounds to 171.
                Assert.Equal((256u, 171u), (icon.Width, icon.Height));
            }
        }
        // so is a PDF page, rendered at 2480x3508
        var icons = new NavigationService();
        // 2480×3508 scaled to 256 tall gives 2480 × 256 / 3508 = 181.0 wide.
        new ConvertViewModel(icons, [MakePdf("page.pdf", MagickColors.SteelBlue)]) { SelectedFolder = outDir, SelectedType = "Ico" }.ConvertCommand.Execute(null);
        await Until(() => icons.CurrentView is HomeViewModel);
        using var page = new MagickImage(Path.Combine(outDir, "page.ico"));
        Assert.Equal((181u, 256u), (page.Width, page.Height));
    }
}
