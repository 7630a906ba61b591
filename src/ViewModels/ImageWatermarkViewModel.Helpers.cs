/*
 * Helpers for the image watermark view model. They add a picked image as a new mark, load
 * file-list thumbnails on the UI thread, narrow the font list to the script of the mark's text,
 * and remove marks (a whole tile group at once). They also resolve the font face file for the bold
 * and italic flags. They share SelectedPhoto.Models, SelectedModel and the editor's mode flags,
 * and most wrap their body in a catch that discards any exception, so a failure ends the method
 * silently.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using Avalonia;
using System.IO;
using System.Text.Json;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using AsyncImageLoader;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Markup.Xaml;
using Avalonia.Media;
using SkiaSharp;
using WatermarkDesktop.Models;
using WatermarkDesktop.ViewModels;
using WatermarkDesktop.Services;
using WatermarkDesktop.Views;
using static System.Net.WebRequestMethods;
using Image = SixLabors.ImageSharp.Image;
using System.Net.Http;
using MsBox.Avalonia.Base;
using MsBox.Avalonia.Dto;
using tFont = WatermarkDesktop.Models.TFont;
using FontStyle = SkiaSharp.SKFontStyle;
using Bitmap = Avalonia.Media.Imaging.Bitmap;
using MsBox.Avalonia.Enums;
using Color = Avalonia.Media.Color;
using Size = System.Drawing.Size;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using WatermarkDesktop;
using File = System.IO.File;
using Avalonia.Platform.Storage;
using Avalonia.Platform;
using Avalonia.Styling;
using PDFtoImage;
using SixLabors.ImageSharp.PixelFormats;
using Microsoft.VisualBasic.FileIO;
using MsBox.Avalonia;

namespace WatermarkDesktop.ViewModels
{
    public partial class ImageWatermarkViewModel : ViewModelBase
    {
        private async Task addPhoto()
        {
            // The picker is parented to the main window of the classic desktop lifetime.
            var topLevel = TopLevel.GetTopLevel((Application.Current.ApplicationLifetime as IClassicDesktopStyleApplicationLifetime)?.MainWindow);
            var files = await topLevel?.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Select Images",
                AllowMultiple = false,
                FileTypeFilter = new List<FilePickerFileType> { FilePickerFileTypes.ImageAll }
            });

            // AllowMultiple is false, so at most one file comes back; a cancelled picker yields no
            // file and nothing changes.
            if (files?.FirstOrDefault() is { } file)
            {
                try
                {
                    var path = file.TryGetLocalPath();
                    // A new image mark starts at size 100 with no rotation and full opacity, as
                    // the visible main tile of its own group.
                    var model = new ItemModel()
                    {
                        ImagePath = path,
                        IsImage = true,
                        IsText = false,
                        Size = 100,
                        Rotation = 0,
                        Transparency = 1,
                        IsMainTile = true,
                        IsTileVisible = true,
                    };

                    SelectedPhoto.Models.Add(model);
                    // The mark just appended is selected and its property changes are routed to
                    // SelectedModelPropertyChanged so edits reach the view model.
                    SelectedModel = SelectedPhoto.Models.Last();
                    SelectedModel.PropertyChanged += SelectedModelPropertyChanged;

                    // The editor switches to image mode with the main panel shown and the template
                    // panel hidden; IsSaved is cleared because the photo now has an unsaved
                    // change.
                    IsText = false;
                    IsPhoto = true;
                    IsShadowColor = false;
                    IsColor = false;
                    IsSaved = false;
                    MainVisibility = true;
                    TemplateVisibility = false;

                    // TileIndex is reset to -1 before SetWidthForPhotos runs with the new mark in
                    // place.
                    TileIndex = -1;
                    await SetWidthForPhotos();
                }
                catch { }
            }
        }

        /// <summary>
        /// Matches only the non-main tiles of the selected mark's group; group 0 counts as
        /// ungrouped and never matches.
        /// </summary>
        bool IsSelectedGroupTile(ItemModel o) => o.TileGroup == SelectedModel.TileGroup && !o.IsMainTile && o.TileGroup > 0;
        /// <summary>
        /// Paths are compared with the default string equality, so the same file under a different
        /// letter case counts as new.
        /// </summary>
        bool IsNewFile(string o) => !FilePaths.Select(f => f.FilePath).Contains(o);
        /// <summary>
        /// The thumbnail is built on the calling thread; only the assignment to the bound list item
        /// is marshalled to the UI thread.
        /// </summary>
        async ValueTask LoadThumbnailAsync(string file, CancellationToken cancellationToken)
        {
            var bitmap = SelectedImagesViewModel.EnsureThumbnail(file, 192, 50);
            if (bitmap is null)
                return;

            await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // The item is looked up by path when the UI callback runs, so a file removed from
                // the list in the meantime is skipped.
                var item = LeftFilePaths.FirstOrDefault(x => x.FilePath == file);
                if (item is not null)
                    item.CachedFilePath = bitmap;
            });
        }

        async Task ActualizeFonts()
        {
            try
            {
                var text = SelectedModel.Text;
                var currentFont = SelectedModel.Font;
                if (string.IsNullOrEmpty(text))
                {
                    ActualFonts = new ObservableCollection<tFont>(Fonts);
                }
                else
                {
                    // A single character in the Cyrillic block U+0400 to U+04FF selects
                    // CyryllicFonts: "Привет" or "Hi Мир" gets that list, while "Hello" and empty
                    // text get the full Fonts list.
                    bool containsCyrillic = text.Any(ch => ch >= 0x0400 && ch <= 0x04FF);
                    if (containsCyrillic)
                    {
                        ActualFonts = new ObservableCollection<tFont>(CyryllicFonts);
                    }
                    else
                    {
                        ActualFonts = new ObservableCollection<tFont>(Fonts);
                    }
                }
                // The current font survives the list swap when a font of the same name is in the
                // new list, and is rebound to that list's instance; otherwise the first font is
                // taken, or null if the list is empty.
                if (currentFont is not null && ActualFonts.Any(f => f.Name == currentFont.Name))
                {
                    SelectedModel.Font = ActualFonts.First(f => f.Name == currentFont.Name);
                }
                else
                {
                    SelectedModel.Font = ActualFonts.FirstOrDefault();
                }
            }
            catch { }
        }

        /// <summary>
        /// With a tile group above 0, every mark in the group is removed, the main tile included,
        /// since the filter does not exclude IsMainTile.
        /// </summary>
        private async Task RemovingModel()
        {
            try
            {
                var tileGroup = SelectedModel.TileGroup;
                if (tileGroup > 0)
                {
                    // The matches are copied with ToList so that removing them does not modify the
                    // collection while it is being enumerated.
                    var models = SelectedPhoto.Models.Where(o => o.TileGroup == tileGroup).Where(o => o.TileGroup > 0).ToList();
                    foreach (var model in models)
                    {
                        SelectedPhoto.Models.Remove(model);
                    }
                }
                else
                {
                    SelectedPhoto.Models.Remove(SelectedModel);
                }

                // Clearing the selection also clears every panel mode flag, leaving the editor
                // with no mark in focus.
                SelectedModel = null;
                IsText = false;
                IsPhoto = false;
                IsColor = false;
                IsShadowColor = false;
                IsSaved = false;
            }
            catch { }
        }

        private async Task ConfiguringFonts()
        {
            try
            {
                if (SelectedModel is not null)
                {
                    var path = "";

                    // Both flags give BoldItalic.otf and neither gives Regular.otf; in the
                    // remaining case only one flag is set, so exactly one of the inner branches
                    // runs.
                    if (SelectedModel.IsItalic && SelectedModel.IsBold)
                        path = "BoldItalic.otf";
                    else if (!SelectedModel.IsItalic && !SelectedModel.IsBold)
                        path = "Regular.otf";
                    else
                    {
                        if (SelectedModel.IsItalic)
                            path = "Italic.otf";
                        if (SelectedModel.IsBold)
                            path = "Bold.otf";
                    }

                    // A mark without a font falls back to Serentina Script before any face lookup.
                    if (SelectedModel.Font == null)
                    {
                        SelectedModel.Font = new TFont
                        {
                            Name = "Serentina Script",
                            EmptyPath = $"avares://WatermarkDesktop/Assets/Fonts/Serentina Script",
                        };
                    }

                    // The bold and italic toggles are shown only when that face file exists on
                    // disk in the font's folder.
                    if (!File.Exists(AppPaths.FontFile($"{SelectedModel.Font.Name}/Bold.otf")))
                    {
                        IsBoldVisible = false;
                    }
                    else
                    {
                        IsBoldVisible = true;
                    }
                    if (!File.Exists(AppPaths.FontFile($"{SelectedModel.Font.Name}/Italic.otf")))
                    {
                        IsItalicVisible = false;
                    }
                    else
                    {
                        IsItalicVisible = true;
                    }
                    // The face name never contains a slash, so the split returns it unchanged. If
                    // the chosen face is missing, the method returns after updating the toggles
                    // but keeps the old Path and FontFamily.
                    if (!File.Exists(AppPaths.FontFile($"{SelectedModel.Font.Name}/{path.Split("/").Last()}")))
                    {
                        return;
                    }

                    // The family name read from the file follows the '#' in the avares URI, which
                    // Avalonia uses to pick the family inside that resource.
                    string newFamilyName = FontNames.FromFile(AppPaths.FontFile($"{SelectedModel.Font.Name}/{path.Split("/").Last()}"));
                    var fontSource = $"avares://WatermarkDesktop/Assets/Fonts/{SelectedModel.Font.Name}/{path}#{newFamilyName}";
                    new Avalonia.Media.FontFamily(fontSource);
                    // The face goes into a font object of this mark's own: the one it holds is the
                    // font list's, shared by every mark in that font.
                    SelectedModel.Font = new TFont { Name = SelectedModel.Font.Name, EmptyPath = SelectedModel.Font.EmptyPath };
                    SelectedModel.Font.Path = new Avalonia.Media.FontFamily(fontSource);
                    SelectedModel.FontFamily = path;
                }
            }
            catch { }
        }

        /// <summary>
        /// This mirrors ConfiguringFonts for a given model, but applies no default font. It also
        /// sets Path on the TFont object the model already holds, so every mark holding that same
        /// object sees the new face.
        /// </summary>
        async Task ConfiguringFontStyle(ItemModel? model)
        {
            try
            {
                var path = "";

                // The face is chosen by the same rules as in ConfiguringFonts.
                if (model.IsItalic && model.IsBold)
                    path = "BoldItalic.otf";
                else if (!model.IsItalic && !model.IsBold)
                    path = "Regular.otf";
                else
                {
                    if (model.IsItalic)
                        path = "Italic.otf";
                    if (model.IsBold)
                        path = "Bold.otf";
                }

                if (!File.Exists(AppPaths.FontFile($"{model.Font.Name}/Bold.otf")))
                {
                    IsBoldVisible = false;
                }
                else
                {
                    IsBoldVisible = true;
                }
                if (!File.Exists(AppPaths.FontFile($"{model.Font.Name}/Italic.otf")))
                {
                    IsItalicVisible = false;
                }
                else
                {
                    IsItalicVisible = true;
                }
                if (!File.Exists(AppPaths.FontFile($"{model.Font.Name}/{path.Split("/").Last()}")))
                {
                    return;
                }

                string newFamilyName = FontNames.FromFile(AppPaths.FontFile($"{model.Font.Name}/{path.Split("/").Last()}"));
                var fontSource = $"avares://WatermarkDesktop/Assets/Fonts/{model.Font.Name}/{path}#{newFamilyName}";
                new Avalonia.Media.FontFamily(fontSource);
                model.Font.Path = new Avalonia.Media.FontFamily(fontSource);
                model.FontFamily = path;
            }
            catch { }
        }

        async Task ConfiguringGradient()
        {
            try
            {
                // Choosing a gradient clears the text and image flags and puts the mark in
                // gradient mode; with no gradient selected, nothing changes.
                if (SelectedModel.SelectedGradient is not null)
                {
                    SelectedModel.IsText = false;
                    SelectedModel.IsImage = false;
                    SelectedModel.IsGradientSelected = true;
                }
            }
            catch { }
        }

        /// <summary>
        /// There is no await, so the flag is set synchronously and the returned task is already
        /// complete.
        /// </summary>
        async Task HidePhoto(TPhoto photo)
        {
            try
            {
                photo.IsVisible = false;
            }
            catch { }
        }

        /// <summary>
        /// This mirrors HidePhoto and sets the photo visible synchronously.
        /// </summary>
        async Task ShowPhoto(TPhoto photo)
        {
            try
            {
                photo.IsVisible = true;
            }
            catch { }
        }
    }
}
