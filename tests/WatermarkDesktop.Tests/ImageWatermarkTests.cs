/*
 * Drives the image watermark editor and its save screen through the same navigation a user
 * follows, in a headless window whose content is bound to the shared navigation service. Because
 * of that binding, each screen change is shown and can be clicked. Tests add marks, tile them,
 * apply templates and switch between photos by clicking the view. They then export and read the
 * written files back with ImageMagick, PDFtoImage or pixel probes. Pixel checks rely on solid
 * steelblue photos, so any drawn mark shows up as changed or red pixels. Each test starts in the
 * program's trial state with no saved templates, which the credit and template checks rely on.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using ImageMagick;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Views;
using Xunit;
using static WatermarkDesktop.Tests.TestApp;

namespace WatermarkDesktop.Tests;

/// <summary>
/// The image watermark editor and its save screen, reached from the main screen as the program joins them
/// (Watermark → Home → Upload images → review → next step), on images the tests make.
/// </summary>
public class ImageWatermarkTests : FolderTests
{
    /// <summary>
    /// Set by Editor and closed in Dispose, so a failed test does not leave its window open.
    /// </summary>
    private Window window;

    public ImageWatermarkTests() : base("imagewm")
    {
        // Puts the program in its trial state, which decides whether the credit mark is drawn and
        // how many templates are kept.
        Singleton.IsActivated = false;
        Singleton.IsNotActivated = true;
        // Templates saved by an earlier test would change what the home screen loads.
        if (File.Exists(AppPaths.SavedTemplates)) File.Delete(AppPaths.SavedTemplates);
    }

    public override void Dispose()
    {
        // Null when a test never opened the editor.
        window?.Close();
        base.Dispose();
    }

    /// <summary>
    /// A single flat colour, so Changed can treat any pixel that differs from steelblue as drawn.
    /// </summary>
    private string MakeImage(string name, int width, int height, string color = "steelblue")
    {
        using var image = new MagickImage(new MagickColor(color), (uint)width, (uint)height);
        var path = Path.Combine(dir, name);
        image.Write(path);
        return path;
    }


    /// <summary>
    /// Pumps UI jobs every 20 ms for the given time, so timers, bindings and async continuations
    /// queued during that time also run. A single RunJobs call would handle only the jobs queued so
    /// far.
    /// </summary>
    private static async Task Settle(int ms = 600)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        while (DateTime.Now < end)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
    }

    /// <summary>Main screen → Watermark → Home → Upload images → review → next step, with the editor shown in the main window.</summary>
    private async Task<(ImageWatermarkViewModel, ImageWatermarkView)> Editor(params string[] files)
    {
        // The same path as a user takes: main screen, Watermark, Home, upload, review and then the
        // editor.
        await new MainViewModel(nav).OpenWatermarkCommand.ExecuteAsync(null);
        await Assert.IsType<HomeViewModel>(nav.CurrentView).NavigateToImageSelectionCommand.ExecuteAsync(null);
        await Assert.IsType<ImageSelectionViewModel>(nav.CurrentView).NavigateToSelectedImagesCommand.ExecuteAsync(files.ToList());
        await Assert.IsType<SelectedImagesViewModel>(nav.CurrentView).NavigateToWatermarkEditorCommand.ExecuteAsync(null);
        var vm = Assert.IsType<ImageWatermarkViewModel>(nav.CurrentView);
        // The window's content is bound to nav.CurrentView, so later navigations such as Export
        // swap in their view and its controls can be found and clicked.
        window = new Window { Width = 1600, Height = 1000, Content = new ContentControl { [!ContentControl.ContentProperty] = new Avalonia.Data.Binding(nameof(nav.CurrentView)) { Source = nav } } };
        window.Show();
        await Settle();
        // The view is found in the window, not created, so it is the instance bound to vm.
        var view = window.GetVisualDescendants().OfType<ImageWatermarkView>().Single();
        return (vm, view);
    }

    private static T Named<T>(ImageWatermarkView view, string name) where T : Control => view.FindControl<T>(name)!;

    private void Click(Control control)
    {
        var p = control.TranslatePoint(new Point(control.Bounds.Width / 2, control.Bounds.Height / 2), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
    }

    /// <summary>
    /// Only visible labels count, because hidden panels may carry the same text.
    /// </summary>
    private static Border Button(ImageWatermarkView view, string text) =>
        view.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == text && t.IsEffectivelyVisible).FindAncestorOfType<Border>()!;

    private async Task<ItemModel> AddText(ImageWatermarkViewModel vm, ImageWatermarkView view)
    {
        Click(Button(view, "Add text"));
        // The test waits until the new mark is selected, measured and left-aligned before using
        // it.
        await Until(() => vm.SelectedModel is { IsText: true, Width: > 0 } && vm.SelectedModel.HAlignment == HorizontalWatermarkAlignment.Left, what: "the new text");
        await Settle();
        return vm.SelectedModel;
    }

    /// <summary>A press on a photo's card in the left list, until that photo is shown.</summary>
    private async Task ShowPhoto(ImageWatermarkViewModel vm, ImageWatermarkView view, int index, string name)
    {
        // Cards are Borders whose DataContext is a TPhoto, taken in visual order. The press lands
        // 20 px inside the card.
        var card = Named<ItemsControl>(view, "PhotosList").GetVisualDescendants().OfType<Border>().Where(b => b.DataContext is TPhoto).ToList()[index];
        var p = card.TranslatePoint(new Point(20, 20), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        // The wait ends only when the editor shows the photo whose path ends with the given name.
        await Until(() => vm.SelectedPhoto.FilePath.EndsWith(name), what: name);
    }

    /// <summary>Export, then save every photo as PNG into the out folder, to the main screen that follows.</summary>
    private async Task SavePng(ImageWatermarkView view)
    {
        // After Export the save screen comes in through the bound content, and the test sets its
        // properties directly.
        Click(Button(view, "Export"));
        await Until(() => nav.CurrentView is ImageSaveWatermarkViewModel, what: "the save screen");
        var save = (ImageSaveWatermarkViewModel)nav.CurrentView;
        save.SelectedFolder = outDir;
        save.SelectedType = "Png";
        save.SaveCommand.Execute(null);
        // Saving many photos can be slow, so the wait is given 60 seconds.
        await Until(() => nav.CurrentView is MainViewModel, 60000, "the save");
    }

    private static IMagickColor<byte> Pixel(string path, double fx, double fy)
    {
        using var image = new MagickImage(path);
        using var pixels = image.GetPixels();
        // fx and fy are fractions of the image. On a 1200×800 photo, 0.4 and 0.45 give the pixel
        // at (480, 360).
        return pixels.GetPixel((int)(fx * image.Width), (int)(fy * image.Height)).ToColor()!;
    }

    /// <summary>
    /// A 3 % fuzz absorbs compression and edge blending, so only real drawing counts as a change.
    /// </summary>
    private static bool Changed(string path, double fx, double fy) => !Pixel(path, fx, fy).FuzzyEquals(new MagickColor("steelblue"), new Percentage(3));

    [AvaloniaFact]
    public async Task TextMarkIsStyledMovedCentredFrozenAndDeleted()
    {
        var (vm, view) = await Editor(MakeImage("a.png", 1200, 800));
        Assert.Contains(vm.ActualFonts, f => f.Name == "Serentina Script");
        var mark = await AddText(vm, view);
        // A new text mark starts with a fixed default text and font.
        Assert.Equal(("Sample", "Bhiranni"), (mark.Text, mark.Font.Name));

        mark.Text = "Hello";
        Click(Button(view, "B"));
        Click(Button(view, "I"));
        Click(Button(view, "U"));
        await Settle();
        // Each style button toggles its flag, and bold plus italic selects the combined face file.
        Assert.True(mark.IsBold && mark.IsItalic && mark.IsUnderline);
        Assert.Equal("BoldItalic.otf", mark.FontFamily);
        Assert.Contains("Bhiranni/BoldItalic.otf", mark.Font.Path.ToString());

        Click(Button(view, "Colour"));
        await Settle(200);
        // The swatch is picked by its class, its exact colour and visibility, so a hidden palette
        // with the same colour is never clicked.
        Click(view.GetVisualDescendants().OfType<Border>().First(b => b.Classes.Contains("swatch") && b.Background is ISolidColorBrush { Color: var c } && c == Color.Parse("#EC452B") && b.IsEffectivelyVisible));
        Assert.Equal(Color.Parse("#EC452B"), mark.Color);

        var x = mark.XPos;
        view.Focus();
        // Holding the right arrow for a short time nudges the mark right.
        window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        await Settle(120);
        window.KeyRelease(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        Assert.True(mark.XPos > x);

        Click(Button(view, "Centre horizontally"));
        await Settle();
        var image = Named<Image>(view, "mainImage");
        Assert.Equal(HorizontalWatermarkAlignment.Center, mark.HAlignment);
        // Centring puts the mark's middle on the middle of the shown image, to within a pixel.
        Assert.Equal(image.Bounds.Width / 2, mark.XPos + mark.Width / 2, 1);

        var freeze = Button(view, "Freeze Y");
        // This press lands 5 px inside the button rather than at its centre.
        var p = freeze.TranslatePoint(new Point(5, 5), window)!.Value;
        window.MouseDown(p, MouseButton.Left);
        window.MouseUp(p, MouseButton.Left);
        Assert.True(mark.FreezeY);

        // Deleting the only mark leaves the photo with no models.
        Click(Button(view, "Delete watermark"));
        await Settle(200);
        Assert.Empty(vm.SelectedPhoto.Models);
        // with no mark selected there is nothing to edit
        await vm.OpenEditPopupCommand.ExecuteAsync(null);
        // The edit popup stays closed when nothing is selected.
        Assert.False(vm.IsEditOpen);
    }

    [AvaloniaFact]
    public async Task ABoldMarkKeepsItsFaceWhenATemplateIsApplied()
    {
        var (vm, view) = await Editor(MakeImage("a.png", 1200, 800));
        var mark = await AddText(vm, view);
        Click(Button(view, "B"));
        // The bold face is loaded asynchronously, so the test waits for its path.
        await Until(() => mark.Font.Path?.ToString().Contains("Bhiranni/Bold.otf") == true, what: "the bold face");

        Click(Button(view, "Templates"));
        await Settle(300);
        // Template cards are the 175-wide Borders, and the third one holds a "PREVIEW" mark.
        Click(Named<ItemsControl>(view, "TemplatesList").GetVisualDescendants().OfType<Border>().Where(b => b.Width == 175).ToList()[2]);
        await Until(() => vm.SelectedPhoto.Models.Any(m => m.Text == "PREVIEW"), what: "the popup template");
        await Settle(2500);
        // After the template's own marks have settled, the existing mark still uses the bold face
        // file.
        Assert.Contains("Bhiranni/Bold.otf", mark.Font.Path.ToString());
    }

    [AvaloniaFact]
    public async Task ABoldItalicMarkIsSavedAsWideAsTheEditorShowsIt()
    {
        var (vm, view) = await Editor(MakeImage("a.png", 1200, 800));
        var mark = await AddText(vm, view);
        mark.Text = "MARK";
        mark.Color = Colors.Red;
        mark.Transparency = 1;
        Click(Button(view, "B"));
        Click(Button(view, "I"));
        await Until(() => mark.Font.Path?.ToString().Contains("BoldItalic.otf") == true, what: "the bold italic face");
        await Settle();
        // the text's own width, inside the box's padding of 30 % of the size on each side, scaled to the photo
        var shown = (mark.Width - 0.6 * mark.Size) * 800 / Named<Image>(view, "mainImage").Bounds.Height;
        // The box width minus 0.6 × Size is the text's own width, scaled by 800 px over the
        // preview height. For example, a width of 200, a size of 50 and a preview height of 400
        // give (200 − 30) × 2 = 340.
        await SavePng(view);
        // Only the red extent is measured, which leaves out the white credit.
        var (left, _, right, _) = RedBounds(Path.Combine(outDir, "a.png"));
        // The saved red width must be within 4 % of the width shown in the editor.
        Assert.True(Math.Abs(right - left - shown) < shown * 0.04, $"{right - left} px wide in the file, {shown:0} in the editor");
    }

    [AvaloniaFact]
    public async Task TilingLaysTheMarkAcrossThePhotoAndNoTileRemovesIt()
    {
        var (vm, view) = await Editor(MakeImage("a.png", 1200, 800));
        var mark = await AddText(vm, view);

        // The copies in the mark's tile group, excluding the main tile and any hidden copies.
        List<ItemModel> Tiles() => vm.SelectedPhoto.Models.Where(o => o.TileGroup == mark.TileGroup && !o.IsMainTile && o.IsTileVisible).ToList();
        // The distance in XBorder between the two leftmost tiles in the first tile's row.
        static double Step(List<ItemModel> tiles) => tiles.Where(t => t.YBorder == tiles[0].YBorder).Select(t => t.XBorder).Order().Take(2).Aggregate((a, b) => b - a);
        // Index 2 of the tile list is the diagonal layout.
        Named<ComboBox>(view, "TileCombo").SelectedIndex = 2;
        // the copies start where the mark is; they are laid out (borders and positions) in one pass
        await Until(() => Tiles() is { Count: > 4 } t && t.Select(o => Math.Round(o.XPos)).Distinct().Count() > 2 && t.Select(o => Math.Round(o.YPos)).Distinct().Count() > 2, what: "the tiles");
        // The copies are taken only after they spread over more than two distinct x and y
        // positions, which shows that the layout pass has placed them.
        var tiles = Tiles();
        // diagonal: rows are staggered by half a step
        var rows = tiles.GroupBy(t => Math.Round(t.YBorder, 3)).OrderBy(g => g.Key).Take(2).Select(g => g.Min(t => t.XBorder)).ToList();
        // The leftmost tiles of the first two rows must start at different x positions.
        Assert.NotEqual(rows[0], rows[1], 3);

        // The baseline step, against which the wider spacing is compared.
        var step = Step(tiles);
        // a quick drag of the spacing slider: each value comes while the last one's layout still waits
        foreach (var space in new[] { 0.02f, 0.04f, 0.06f, 0.08f, 0.1f })
        {
            // Each value arrives before the previous layout runs. The final layout must use the
            // last spacing.
            vm.SpaceSize = space;
            await Settle(30);
        }
        // Spacing rising from 0.02 to 0.1 must widen the step by more than 0.05.
        await Until(() => Tiles() is { Count: > 1 } t && Step(t) > step + 0.05, what: "the wider spacing");

        // Index 0 turns tiling off.
        Named<ComboBox>(view, "TileCombo").SelectedIndex = 0;
        // removal is immediate; the pause checks it stays so (no late re-tiling brings the group back)
        await Settle(300);
        // Only the main mark remains, and its group is reset to −1.
        Assert.Single(vm.SelectedPhoto.Models);
        Assert.Equal(-1, vm.SelectedPhoto.Models[0].TileGroup);
    }

    [AvaloniaFact]
    public async Task ChoosingAStartTemplateOrAPopupTemplateAppliesIt()
    {
        var (vm, view) = await Editor(MakeImage("a.png", 1200, 800));
        // Start-template cards are the 175-wide Borders, with one card per template.
        var cards = Named<ItemsControl>(view, "StartTemplatesList").GetVisualDescendants().OfType<Border>().Where(b => b.Width == 175).ToList();
        Assert.Equal(vm.StartTemplates.Count, cards.Count);
        Assert.True(cards.Count >= 4);
        // a vertically centred mark stands in the middle of its 100 high card (its height is measured once drawn)
        var centred = vm.StartTemplates[2].Single(m => m.Text == "PREVIEW");
        // The third start template holds a vertically centred "PREVIEW" mark.
        Assert.Equal(VerticalWatermarkAlignment.Center, centred.VAlignment);
        // Its centre lies at 50 in a 100-high card, to within 2.5.
        Assert.Equal(50, centred.YPos + centred.Height / 2, tolerance: 2.5);

        // The first start template places a signature mark, and the test waits until it is
        // visible.
        Click(cards[0]);
        await Until(() => vm.SelectedPhoto.Models.Any(m => m.Text == "© Your Name" && m.IsTileVisible), what: "the template");
        await Settle(1500);
        var signature = vm.SelectedPhoto.Models.Single(m => m.Text == "© Your Name");
        var image = Named<Image>(view, "mainImage");
        // The signature lands in the lower-right quarter of the shown photo.
        Assert.True(signature.XPos > image.Bounds.Width / 2 && signature.YPos > image.Bounds.Height / 2);

        Click(Button(view, "Templates"));
        await Settle(300);
        Assert.True(vm.IsTemplatePopupOpen);
        var popupCards = Named<ItemsControl>(view, "TemplatesList").GetVisualDescendants().OfType<Border>().Where(b => b.Width == 175).ToList();
        // The third popup template is applied on top of the current layout.
        Click(popupCards[2]);
        await Until(() => vm.SelectedPhoto.Models.Any(m => m.Text == "PREVIEW"), what: "the popup template");
        // its vertically centred mark stands about the photo's middle, where the save draws it
        await Settle(2500);
        var preview = vm.SelectedPhoto.Models.Single(m => m.Text == "PREVIEW");
        // Its centre falls within 1/20 of the preview height from the middle.
        Assert.Equal(image.Bounds.Height / 2, preview.YPos + preview.Height / 2, tolerance: image.Bounds.Height / 20);
    }

    [AvaloniaFact]
    public async Task PhotosShareTheFirstLayoutUntilEditedAndCanBeSearchedAndRemoved()
    {
        // Two photos of different shapes, which share the first photo's layout.
        var (vm, view) = await Editor(MakeImage("first.png", 600, 400), MakeImage("second.jpg", 400, 600));
        var mark = await AddText(vm, view);
        view.Focus();
        // The nudge comes before the second photo is viewed, so the shared layout includes it.
        window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        await Settle(200);
        window.KeyRelease(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        var nudged = mark.XPos;
        await ShowPhoto(vm, view, 1, "second.jpg");
        // The second photo gets its own copy of the mark, not the same object.
        var copy = Assert.Single(vm.SelectedPhoto.Models);
        Assert.NotSame(mark, copy);
        Assert.Equal(mark.Text, copy.Text);

        // Editing the copy marks that photo as manual and leaves the first photo's mark as it was.
        copy.Text = "Only here";
        await ShowPhoto(vm, view, 0, "first.png");
        Assert.True(vm.AllWatermarks[1].IsManual);
        Assert.Equal("Sample", vm.SelectedPhoto.Models.Single().Text);
        // the first photo's mark, nudged with the arrow keys, stands where the nudge left it
        Assert.Equal(nudged, vm.SelectedPhoto.Models.Single().XPos, 0.5);

        // The editor's search box is matched by its Watermark text.
        view.GetVisualDescendants().OfType<TextBox>().Single(t => t.Watermark == "File name").Text = "sec";
        await Settle(200);
        Assert.Equal(new[] { "second.jpg" }, vm.LeftFilePaths.Select(f => Path.GetFileName(f.FilePath)));

        // Removing a photo removes it from both the full list and the filtered list.
        await vm.RemovePhotoCommand.ExecuteAsync(vm.FilePaths[1]);
        Assert.Equal(new[] { "first.png" }, vm.FilePaths.Select(f => Path.GetFileName(f.FilePath)));
        Assert.Equal(new[] { "first.png" }, vm.LeftFilePaths.Select(f => Path.GetFileName(f.FilePath)));
    }

    /// <summary>The bounds (left, top, right, bottom) of the red pixels: the mark, apart from the white trial credit.</summary>
    private static (int, int, int, int) RedBounds(string path)
    {
        using var image = new MagickImage(path);
        using var pixels = image.GetPixels();
        // Red means R above 180 with G and B below 100, which excludes both the steelblue
        // background and the white credit.
        var red = new List<(int X, int Y)>();
        for (int y = 0; y < image.Height; y++)
            for (int x = 0; x < image.Width; x++)
                if (pixels.GetPixel(x, y).ToColor() is { R: > 180, G: < 100, B: < 100 })
                    red.Add((x, y));
        // Min on an empty list throws, so a file with no red pixels fails the test here.
        return (red.Min(p => p.X), red.Min(p => p.Y), red.Max(p => p.X), red.Max(p => p.Y));
    }

    [AvaloniaFact]
    public async Task APhotoOfAnotherSizeGetsTheMarkPlacedAndScaledFromItsOwnSize()
    {
        var (vm, view) = await Editor(MakeImage("land.png", 1200, 800), MakeImage("port.png", 800, 1000));
        var mark = await AddText(vm, view);
        mark.Text = "MARK";
        mark.Color = Colors.Red;
        mark.Transparency = 1;
        await Settle();
        var image = Named<Image>(view, "mainImage");
        // The landscape preview height is kept for the scaling check after saving.
        var landPreview = image.Bounds.Height;
        // dragged as far as it goes: bottom-right
        var p = image.TranslatePoint(new Point(mark.XPos + mark.Width / 2, mark.YPos + mark.Height / 2), window)!.Value;
        // The drag starts on the mark's centre in window coordinates.
        window.MouseDown(p, MouseButton.Left);
        // A 2000 px move overshoots, so the mark is clamped into the bottom-right corner.
        window.MouseMove(p + new Point(2000, 2000));
        window.MouseUp(p + new Point(2000, 2000), MouseButton.Left);
        await Settle();
        // Clamping to the corner sets right and bottom alignment.
        Assert.Equal((HorizontalWatermarkAlignment.Right, VerticalWatermarkAlignment.Bottom), (mark.HAlignment, mark.VAlignment));

        await ShowPhoto(vm, view, 1, "port.png");
        await Settle();
        var portPreview = image.Bounds.Height;
        // A portrait photo is previewed taller than a landscape one.
        Assert.True(portPreview > landPreview * 1.2, "the portrait photo is shown taller");
        var copy = Assert.Single(vm.SelectedPhoto.Models, m => m.Text == "MARK");
        // in the editor the mark sits in the portrait photo's own bottom-right corner
        Assert.Equal(image.Bounds.Width, copy.XPos + copy.Width, 2.0);
        // In the editor the copy sits in the portrait photo's own corner: its right edge at the
        // shown width, and the font size above the bottom edge.
        Assert.Equal(image.Bounds.Height, copy.YPos + copy.Size, 2.0);

        await SavePng(view);

        // The landscape mark's height sets the expected height of the portrait mark.
        var (_, landTop, _, landBottom) = RedBounds(Path.Combine(outDir, "land.png"));
        var (left, top, right, bottom) = RedBounds(Path.Combine(outDir, "port.png"));
        // each photo scales the mark by its own size over its own preview height
        Assert.Equal((landBottom - landTop) * (1000 / portPreview) / (800 / landPreview), bottom - top, (bottom - top) * 0.1);
        // (the editor keeps the font size, not the padded box, above the bottom edge, so the letters may touch it)
        Assert.True(left > 400 && right > 700 && right < 799 && top > 800, $"the mark is in the bottom-right corner, not cut at the right: {(left, top, right, bottom)}");
    }

    [AvaloniaFact]
    public async Task TheSavedTilesStandWhereTheEditorShowsThemOnEachPhoto()
    {
        // The same two shapes as the scaling test, here with tiling.
        var (vm, view) = await Editor(MakeImage("land.png", 1200, 800), MakeImage("port.png", 800, 1000));
        var mark = await AddText(vm, view);
        mark.Text = "I";
        mark.Transparency = 1;
        // Tiles the mark diagonally and waits until there are more than four visible copies.
        Named<ComboBox>(view, "TileCombo").SelectedIndex = 2;
        await Until(() => vm.SelectedPhoto.Models.Count(o => !o.IsMainTile && o.IsTileVisible) > 4, what: "the tiles");
        // Wider spacing, then time for the layout to settle.
        vm.SpaceSize = 0.1f;
        await Settle(1500);
        var image = Named<Image>(view, "mainImage");
        // the middle of each tile lying wholly on the photo, as fractions of the photo shown
        List<(double, double, double)> Centres() => vm.SelectedPhoto.Models.Where(o => !o.IsMainTile && o.IsTileVisible && o.XPos >= 0 && o.YPos >= 0
            && o.XPos + o.Width <= image.Bounds.Width && o.YPos + o.Height <= image.Bounds.Height)
            .Select(o => ((o.XPos + o.Width / 2) / image.Bounds.Width, o.YPos / image.Bounds.Height, o.Height / image.Bounds.Height)).ToList();
        // Centres of the tiles that lie wholly on the landscape photo, as fractions: x of the
        // middle, the top, and the height.
        var land = Centres();
        await ShowPhoto(vm, view, 1, "port.png");
        await Settle(1500);
        var port = Centres();
        // showing the first photo again leaves its tiles as they were
        await ShowPhoto(vm, view, 0, "land.png");
        await Settle(1500);
        // Viewing the other photo must not move the first photo's tiles.
        Assert.Equal(land, Centres());

        await SavePng(view);

        // each "I" is drawn down the middle of its tile's box, within a few pixels, in straight and staggered rows
        foreach (var (name, centres) in new[] { ("land.png", land), ("port.png", port) })
        {
            // Each photo needs enough full tiles for the check to mean something.
            Assert.True(centres.Count > 4, name);
            // The written image is opened only to read its width for pixel offsets.
            using var written = new MagickImage(Path.Combine(outDir, name));
            // For each tile, some pixel within 3 px of its centre line, along ten steps down its
            // height, must differ from steelblue.
            Assert.All(centres, c => Assert.True(Enumerable.Range(-3, 7).Any(dx => Enumerable.Range(0, 10).Any(i =>
                Changed(Path.Combine(outDir, name), c.Item1 + dx / (double)written.Width, c.Item2 + c.Item3 * i / 10))), $"{name} {c}"));
        }
    }

    [AvaloniaFact]
    public async Task APhotoOnlyLookedAtTakesTheFirstPhotosLaterEditsAndOneWhoseMarkIsMovedKeepsItsOwn()
    {
        // Four photos: land is edited, port and square are only viewed, square gets a dragged tile
        // and wide gets a nudged mark.
        var (vm, view) = await Editor(MakeImage("land.png", 1200, 800), MakeImage("port.png", 800, 1000), MakeImage("square.png", 1000, 1000), MakeImage("wide.png", 1000, 500));
        var mark = await AddText(vm, view);
        mark.Transparency = 1;
        // The first tile layout, applied on the landscape photo.
        Named<ComboBox>(view, "TileCombo").SelectedIndex = 1;
        await Until(() => vm.SelectedPhoto.Models.Count(o => !o.IsMainTile && o.IsTileVisible) > 4, what: "the tiles");
        // Photos that are viewed but not edited keep following the first photo.
        await ShowPhoto(vm, view, 1, "port.png");
        await ShowPhoto(vm, view, 2, "square.png");
        await Settle();
        // A tile well inside the square photo is chosen to be dragged.
        var tile = vm.SelectedPhoto.Models.First(o => !o.IsMainTile && o.IsTileVisible && o.XPos > 100 && o.YPos > 100);
        var p = Named<Image>(view, "mainImage").TranslatePoint(new Point(tile.XPos + tile.Width / 2, tile.YPos + tile.Height / 2), window)!.Value;
        // A 10 px drag on the tile makes the square photo's layout its own.
        window.MouseDown(p, MouseButton.Left);
        window.MouseMove(p + new Point(-10, -10));
        window.MouseUp(p + new Point(-10, -10), MouseButton.Left);
        await ShowPhoto(vm, view, 3, "wide.png");
        view.Focus();
        // The arrow nudge on the wide photo also makes its layout its own.
        window.KeyPress(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        window.KeyRelease(Key.Right, RawInputModifiers.None, PhysicalKey.ArrowRight, null);
        await ShowPhoto(vm, view, 0, "land.png");
        await Settle();

        // Later edits to the first photo, switching to the diagonal layout and turning red, must
        // reach only the photos that were just viewed.
        Named<ComboBox>(view, "TileCombo").SelectedIndex = 2;
        vm.SelectedModel.Color = Colors.Red;
        await Settle(1500);
        await SavePng(view);

        // True if any colour in the saved file is red.
        bool Red(string name)
        {
            using var image = new MagickImage(Path.Combine(outDir, name));
            return image.Histogram().Keys.Any(c => c is { R: > 180, G: < 100, B: < 100 });
        }
        // Land and port get the red edit, while square and wide keep their own marks.
        Assert.Equal((true, true, false, false), (Red("land.png"), Red("port.png"), Red("square.png"), Red("wide.png")));
    }

    [AvaloniaFact]
    public async Task RemovingThePhotoOnScreenShowsTheNextWithTheLayoutAndDropsItsWatermarks()
    {
        // Three photos, so removing the shown one leaves a next photo to show.
        var (vm, view) = await Editor(MakeImage("first.png", 600, 400), MakeImage("second.jpg", 400, 600), MakeImage("third.png", 500, 500));
        var mark = await AddText(vm, view);
        mark.Text = "MARK";
        var image = Named<Image>(view, "mainImage");
        // dragged as far down as it goes
        var p = image.TranslatePoint(new Point(mark.XPos + mark.Width / 2, mark.YPos + mark.Height / 2), window)!.Value;
        // The mark is dragged 2000 px down and clamped to the bottom edge.
        window.MouseDown(p, MouseButton.Left);
        window.MouseMove(p + new Point(0, 2000));
        window.MouseUp(p + new Point(0, 2000), MouseButton.Left);
        // the mark "Add image" makes from a picked logo: the next photo's copy of it must lay out
        vm.SelectedPhoto.Models.Add(new ItemModel { ImagePath = MakeImage("logo.png", 150, 75, "red"), IsImage = true, IsText = false, Size = 100, Transparency = 1, IsMainTile = true, IsTileVisible = true });
        await Settle();

        // Removing the first photo while it is shown.
        await vm.RemovePhotoCommand.ExecuteAsync(vm.FilePaths[0]);
        await Settle();
        Assert.EndsWith("second.jpg", vm.MainPath);
        // The next photo receives one copy of the text mark and one of the image mark.
        var copy = Assert.Single(vm.SelectedPhoto.Models, m => m.IsText);
        Assert.Equal("MARK", copy.Text);
        Assert.Single(vm.SelectedPhoto.Models, m => m.IsImage);
        // The watermark list follows the file list after the removal.
        Assert.Equal(vm.FilePaths.Select(f => f.FilePath), vm.AllWatermarks.Select(w => w.FilePath));
        // the mark sits at the portrait photo's own bottom edge
        Assert.Equal(image.Bounds.Height, copy.YPos + copy.Size, 2.0);
        // Renders a frame with both copies laid out.
        window.CaptureRenderedFrame();
    }

    [AvaloniaFact]
    public async Task SaveDrawsTheMarkAndTheTrialCreditWritesMetadataAndATemplateHomeLoads()
    {
        // A PNG, a JPEG and a PDF, so every output path is covered.
        var png = MakeImage("a.png", 1200, 800);
        var jpg = MakeImage("b.jpg", 900, 900);
        var pdf = MakePdf("c.pdf", MagickColors.White);
        var (vm, view) = await Editor(png, jpg, pdf);
        var mark = await AddText(vm, view);
        mark.Text = "MARK";
        mark.Transparency = 1;
        // Centring on both axes places the mark around the middle, where the pixel checks look.
        Click(Button(view, "Centre horizontally"));
        Click(Button(view, "Centre vertically"));
        await Settle();

        Click(Button(view, "Export"));
        await Until(() => nav.CurrentView is ImageSaveWatermarkViewModel, what: "the save screen");
        var save = (ImageSaveWatermarkViewModel)nav.CurrentView;
        Assert.Contains(vm.AllWatermarks[0].Models, m => m.IsWatermarkCopyright && m.Font.Name == "Times New Roman");
        save.Quality = 90;
        // The test waits for a real size estimate: one with no "-" placeholder and not zero.
        await Until(() => save.FilesSize.StartsWith("Apprx. ") && !save.FilesSize.Contains('-'), what: "the size estimate");
        Assert.NotEqual("Apprx. 0 MB", save.FilesSize);

        save.SelectedFolder = outDir;
        await save.AddCopyrightCommand.ExecuteAsync("1");
        save.Metadata += "Owner";
        save.Artist = "Artist";
        save.Software = "Tool";
        save.SaveAsTemplate = true;
        // No type selected, so each file keeps its own format and name.
        save.SelectedType = null;
        save.SaveCommand.Execute(null);
        await Until(() => nav.CurrentView is MainViewModel, 60000, "the save");

        var outPng = Path.Combine(outDir, "a.png");
        using (var written = new MagickImage(outPng))
            Assert.Equal((1200u, 800u), (written.Width, written.Height));
        // Probes a row from 40 % to 59 % of the width at 45 % of the height, where the centred
        // mark is drawn.
        Assert.True(Enumerable.Range(0, 20).Any(i => Changed(outPng, 0.4 + i * 0.01, 0.45)), "the mark is drawn in the middle");
        Assert.False(Changed(outPng, 0.1, 0.1), "the rest is left");
        // The credit is looked for along the bottom strip, from 80 % to 99 % of the width.
        Assert.True(Enumerable.Range(0, 20).Any(i => Changed(outPng, 0.80 + i * 0.01, 0.975)), "the credit is drawn bottom-right");

        var outJpg = Path.Combine(outDir, "b.jpg");
        Assert.True(Enumerable.Range(0, 20).Any(i => Changed(outJpg, 0.4 + i * 0.01, 0.45)));
        using (var written = new MagickImage(outJpg))
        {
            var exif = written.GetExifProfile()!;
            // Metadata is checked on the JPEG, which carries EXIF.
            Assert.Equal("© Owner", exif.GetValue(ExifTag.Copyright)!.Value);
            Assert.Equal("Artist", exif.GetValue(ExifTag.Artist)!.Value);
            Assert.Equal("Tool", exif.GetValue(ExifTag.Software)!.Value);
        }
        // The marked PDF grows, and its first page, at 45 % of its height, has some pixel that is
        // not white.
        Assert.True(new FileInfo(Path.Combine(outDir, "c.pdf")).Length > new FileInfo(pdf).Length);
        // Read back with PDFium, as the program reads PDFs (ImageMagick would need Ghostscript).
        using (var stream = File.OpenRead(Path.Combine(outDir, "c.pdf")))
        using (var page = PDFtoImage.Conversion.ToImage(stream, 0))
            Assert.Contains(Enumerable.Range(0, page.Width), x => page.GetPixel(x, page.Height * 45 / 100) != SkiaSharp.SKColors.White);

        // Constructing the home screen loads the saved templates into the singleton.
        _ = new HomeViewModel(nav);
        var template = Assert.Single(Singleton.FullSavedTemplates);
        Assert.Equal("MARK", Assert.Single(template).Text);
    }

    [AvaloniaFact]
    public async Task TheSaveWaitsForAFolderAndGoesHomeOnce()
    {
        // A single small photo; the folder is left unset on purpose.
        var (vm, view) = await Editor(MakeImage("nofolder.png", 300, 200));
        await AddText(vm, view);
        Click(Button(view, "Export"));
        await Until(() => nav.CurrentView is ImageSaveWatermarkViewModel, what: "the save screen");
        var save = (ImageSaveWatermarkViewModel)nav.CurrentView;
        await Settle();
        var apply = window.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Apply watermarks").FindAncestorOfType<Border>()!;

        // no folder picked: nothing is written (the paths would start at the file system's root) and the screen stays
        Click(apply);
        await Settle(1500);
        // Without a folder the save screen stays, and no file is written at the file-system root.
        Assert.Same(save, nav.CurrentView);
        Assert.Empty(Directory.GetFiles("/", "nofolder*"));

        // a folder and no format: the photo keeps its own; the main screen comes once, from the UI thread
        var homes = new List<bool>();
        // Records, for each change on the navigation service, whether it was raised on the UI
        // thread.
        nav.PropertyChanged += (_, _) => homes.Add(Dispatcher.UIThread.CheckAccess());
        save.SelectedFolder = outDir;
        Click(apply);
        await Until(() => nav.CurrentView is MainViewModel, 60000, "the save");
        await Settle(1500);
        Assert.Equal(new[] { "nofolder.png" }, Directory.GetFiles(outDir).Select(Path.GetFileName));
        // Exactly one navigation, raised on the UI thread.
        Assert.Equal(new[] { true }, homes);
    }

    [AvaloniaFact]
    public async Task TrialKeepsTheLastThreeSavedTemplatesAndTheFormatFollowsTheChoice()
    {
        // Four saves, each with a different type (null keeps PNG), with the template saved every
        // time.
        var png = MakeImage("a.png", 200, 100);
        foreach (var (text, type) in new[] { ("one", null), ("two", "Webp"), ("three", "Jpeg"), ("four", "Png") })
        {
            var item = new ItemModel { Text = text, IsText = true, IsMainTile = true, IsTileVisible = true, Size = 20, Width = 60, Height = 24, XBorder = 0.1, YBorder = 0.1, Transparency = 1, FontFamily = "Regular.otf", Font = new TFont { Name = "Times New Roman" } };
            var photo = new CustomItemModel { FilePath = png, PreviewHeight = 100 };
            photo.Models.Add(item);
            // The save screen is built directly from the file list and the photo models.
            var save = new ImageSaveWatermarkViewModel(nav, Tuple.Create(new List<string> { png }, new List<CustomItemModel> { photo }, 100.0, 200.0))
            {
                SelectedFolder = Directory.CreateDirectory(Path.Combine(outDir, text)).FullName,
                SelectedType = type,
                SaveAsTemplate = true,
            };
            save.SaveCommand.Execute(null);
            // The save navigates to the main screen. The test also waits for the file, so the next
            // run starts after this one.
            await Until(() => nav.CurrentView is MainViewModel && Directory.GetFiles(save.SelectedFolder).Length == 1, 60000, "the save");
            // Going back to the save screen keeps nav pointing at it while its folder is checked.
            nav.Navigate(save);
            // The extension is the lower-cased type, or png when no type is set.
            Assert.Equal("a." + (type ?? "png").ToLower(), Path.GetFileName(Directory.GetFiles(save.SelectedFolder).Single()));
        }

        _ = new HomeViewModel(nav);
        // In the trial state only the last three templates remain.
        Assert.Equal(new[] { "two", "three", "four" }, Singleton.FullSavedTemplates.Select(t => t.Single().Text));
    }

    [AvaloniaFact]
    public async Task TheQualitySliderSetsTheJpegQuality()
    {
        var jpg = MakeImage("q.jpg", 200, 100);
        var photo = new CustomItemModel { FilePath = jpg };
        // A JPEG with no marks, saved as Jpeg at quality 40.
        var save = new ImageSaveWatermarkViewModel(nav, Tuple.Create(new List<string> { jpg }, new List<CustomItemModel> { photo }, 100.0, 200.0))
        {
            SelectedFolder = outDir,
            SelectedType = "Jpeg",
            Quality = 40,
        };
        save.SaveCommand.Execute(null);
        await Until(() => nav.CurrentView is MainViewModel, 60000, "the save");
        using var written = new MagickImage(Path.Combine(outDir, "q.jpeg"));
        // The written file reads back with quality 40, so the slider's value reaches the encoder.
        Assert.Equal(40u, written.Quality);
    }
}
