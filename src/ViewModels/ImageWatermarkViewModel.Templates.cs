/*
 * Applies a stored template to the selected photo and handles the popups and small edit commands
 * around it. SetStartTemplate and SetSavedTemplate clone the template's main-tile marks into
 * SelectedPhoto.Models, re-tile any that belong to a tile group, then resize, show, match fonts
 * and finally call UpdateTiling. The isTemplating and isCreatingTiling flags are shared with the
 * rest of the view model and are held while marks are added or taken apart. Popups share one
 * PopupOpacity value, which AnimateOpacity fades in or out.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels
{
    public partial class ImageWatermarkViewModel : ViewModelBase
    {

        [RelayCommand]
        private async Task SetStartTemplate(Tuple<ImageInfo, int> tuple)
        {
            // Both popups are closed and the dimming is cleared before any mark is added, so the
            // picked template replaces the open popup at once.
            IsSavedPopupOpen = false;
            IsTemplatePopupOpen = false;
            PopupOpacity = 0;

            isTemplating = true;
            // Only main tiles are taken from the template at index Item2; a tiled one gets its
            // group back from the CreateTiling call below rather than by copying.
            var tempList = new List<ItemModel>(Singleton.FullTemplates[tuple.Item2].Where(o => o.IsMainTile));
            // The marks are clones of the template's items, as in SetTemplate.
            tempList = tempList.Select(o => ItemModel.CopyFast(o, "")).ToList();
            foreach (var item in tempList)
            {
                SelectedPhoto.Models.Add(item);
                SelectedModel = SelectedPhoto.Models.Last();
                // The alpha is forced to 255, so every applied mark starts fully opaque whatever
                // alpha the template stored.
                SelectedModel.Color = new(255, SelectedModel.Color.R, SelectedModel.Color.G, SelectedModel.Color.B);

                // Each added mark gets one subscription, so its later edits reach
                // SelectedModelPropertyChanged like those of a mark made by hand.
                SelectedModel.PropertyChanged += SelectedModelPropertyChanged;

                IsText = true;
                IsPhoto = false;
                IsColor = false;
                IsShadowColor = false;
                IsSaved = false;
                MainVisibility = true;
                TemplateVisibility = false;
                TileIndex = -1;
                SelectedModel.IsTileVisible = false;
                // Each mark waits 300 ms before its tiling step, so three marks spend at least 900
                // ms in this loop.
                await Task.Delay(300);
                if (SelectedModel.TileGroup > 0)
                {
                    // The size comes from the template's last main tile, not from the current
                    // mark: with main tiles of size 20 and 36, 36 is used.
                    var fontSize = Singleton.FullTemplates[tuple.Item2].Where(o => o.IsMainTile).Last().Size;
                    SelectedModel.IsTileVisible = true;
                    isTemplating = true;
                    TileIndex = SelectedModel.TileIndex;
                    await CreateTiling(new(tuple.Item1, TileIndex));
                    // Only marks with the highest TileGroup number are resized; with groups 1 and
                    // 2 present, only group 2's marks take the size.
                    var ee = SelectedPhoto.Models.Select(o => o.TileGroup).Max();
                    for (int i = 0; i < SelectedPhoto.Models.Count; i++)
                    {
                        if (SelectedPhoto.Models[i].TileGroup == ee)
                        {
                            SelectedPhoto.Models[i].Size = fontSize;
                        }
                    }
                    isTemplating = false;
                }
            }
            // After the loop the flag is cleared, and the photo width and default size are applied
            // before visibility is restored.
            await Task.Delay(300);
            isTemplating = false;
            await SetWidthForPhotos();
            await ChangeSizeForDefault(tuple.Item1);

            // Marks outside any tile group (TileGroup 0 or -1) are shown here; tiled marks keep
            // the visibility set in the loop.
            for (int i = 0; i < SelectedPhoto.Models.Count; i++)
            {
                if (SelectedPhoto.Models[i].TileGroup < 1)
                {
                    SelectedPhoto.Models[i].IsTileVisible = true;
                }
            }

            foreach (var item in SelectedPhoto.Models)
            {
                // Swaps each font for the instance with the same name in Fonts so it matches the
                // font list. If no name matches, the item keeps its own font.
                // A bold or italic mark keeps its own font object, which holds its face; the list's holds the Regular one.
                if (item.IsBold || item.IsItalic) continue;
                item.Font = Fonts.FirstOrDefault(o => o.Name == item.Font.Name) ?? item.Font;
            }

            // SelectedModel is the last mark added, so its TileIndex becomes the one passed to
            // UpdateTiling.
            TileIndex = SelectedModel.TileIndex;

            await Task.Delay(800);
            // The caller's name goes to UpdateTiling as its last argument.
            await UpdateTiling(tuple.Item1.Width, tuple.Item1.Height, TileIndex, "SetStartTemplate");
        }

        [RelayCommand]
        private async Task SetSavedTemplate(Tuple<ImageInfo, int> tuple)
        {
            IsSavedPopupOpen = false;
            IsTemplatePopupOpen = false;
            PopupOpacity = 0;

            isTemplating = true;
            // Same steps as SetStartTemplate, but reading FullSavedTemplates and waiting 500 ms
            // instead of 800 ms before the final UpdateTiling.
            var tempList = new List<ItemModel>(Singleton.FullSavedTemplates[tuple.Item2].Where(o => o.IsMainTile));
            // The marks are clones of the template's items, as in SetTemplate.
            tempList = tempList.Select(o => ItemModel.CopyFast(o, "")).ToList();
            foreach (var item in tempList)
            {
                SelectedPhoto.Models.Add(item);
                SelectedModel = SelectedPhoto.Models.Last();
                SelectedModel.Color = new(255, SelectedModel.Color.R, SelectedModel.Color.G, SelectedModel.Color.B);

                SelectedModel.PropertyChanged += SelectedModelPropertyChanged;

                IsText = true;
                IsPhoto = false;
                IsColor = false;
                IsSaved = false;
                IsShadowColor = false;
                MainVisibility = true;
                TemplateVisibility = false;
                TileIndex = -1;
                SelectedModel.IsTileVisible = false;
                await Task.Delay(300);
                if (SelectedModel.TileGroup > 0)
                {
                    var fontSize = Singleton.FullSavedTemplates[tuple.Item2].Where(o => o.IsMainTile).Last().Size;
                    SelectedModel.IsTileVisible = true;
                    isTemplating = true;
                    TileIndex = SelectedModel.TileIndex;
                    await CreateTiling(new(tuple.Item1, TileIndex));
                    var ee = SelectedPhoto.Models.Select(o => o.TileGroup).Max();
                    for (int i = 0; i < SelectedPhoto.Models.Count; i++)
                    {
                        if (SelectedPhoto.Models[i].TileGroup == ee)
                        {
                            SelectedPhoto.Models[i].Size = fontSize;
                        }
                    }
                    isTemplating = false;
                }
            }
            await Task.Delay(300);
            isTemplating = false;
            await SetWidthForPhotos();
            await ChangeSizeForDefault(tuple.Item1);

            for (int i = 0; i < SelectedPhoto.Models.Count; i++)
            {
                if (SelectedPhoto.Models[i].TileGroup < 1)
                {
                    SelectedPhoto.Models[i].IsTileVisible = true;
                }
            }

            foreach (var item in SelectedPhoto.Models)
            {
                // A bold or italic mark keeps its own font object, which holds its face; the list's holds the Regular one.
                if (item.IsBold || item.IsItalic) continue;
                item.Font = Fonts.FirstOrDefault(o => o.Name == item.Font.Name) ?? item.Font;
            }

            TileIndex = SelectedModel.TileIndex;
           
            await Task.Delay(500);
            await UpdateTiling(tuple.Item1.Width, tuple.Item1.Height, TileIndex, "SetSavedTemplate");
        }

        [RelayCommand]
        private async Task UpdateAfterTemplate()
        {
            // Clears every side panel flag and returns to the main view without changing any mark.
            IsText = false;
            IsPhoto = false;
            IsColor = false;
            IsSaved = false;
            IsShadowColor = false;
            MainVisibility = true;
            TemplateVisibility = false;
        }

        [RelayCommand]
        private async Task OpenTemplates()
        {
            // The popup flag is toggled, but the fade direction is chosen by AnimateOpacity from
            // the current opacity, not from this flag.
            IsTemplatePopupOpen = !IsTemplatePopupOpen;
            AnimateOpacity();
        }

        [RelayCommand]
        private async Task OpenSavedTemplates()
        {
            IsSavedPopupOpen = !IsSavedPopupOpen;
            AnimateOpacity();
        }

        [RelayCommand]
        private async Task OpenEditPopup()
        {
            // With no mark selected there is no text to edit.
            if (SelectedModel is null)
                return;
            // Image marks have no text, so the edit popup does not open for them.
            if (SelectedModel.IsImage)
                return;
            IsEditOpen = !IsEditOpen;
            AnimateOpacity();
        }

        private async void AnimateOpacity()
        {

            // Opacity above 0 means a popup is showing, so this call fades out in 0.05 steps; the
            // float steps can pass below zero, hence the snap to exactly 0.
            if (PopupOpacity > 0)
            {
                while (PopupOpacity > 0)
                {
                    PopupOpacity -= 0.05f;
                    await Task.Delay(1);
                }
                PopupOpacity = 0;
                return;
            }
            // Otherwise it fades in to 0.65 and is snapped there, since repeated 0.05 additions
            // need not land on 0.65 exactly.
            while (PopupOpacity < 0.65f)
            {
                PopupOpacity += 0.05f;
                await Task.Delay(1);
            }
            PopupOpacity = 0.65f;
        }

        [RelayCommand]
        private async Task RemoveTiling()
        {
            // The group number is read before SelectedModel is cleared below.
            var group = SelectedModel.TileGroup;
            // Held while the group is taken apart: the selection changes below fire the font box, whose
            // off-thread SetFontForTilingNew would otherwise re-tile the survivor under its old group.
            isCreatingTiling = true;

            // ToList takes a separate list, so removing items from Models below does not change
            // the sequence being walked.
            var temp = SelectedPhoto.Models.Where(o => o.TileGroup == group && !o.IsMainTile).ToList();

            SelectedModel = null;
            IsText = false;
            IsPhoto = false;
            isTiling = false;
            IsColor = false;
            IsShadowColor = false;

            foreach (var item in temp)
            {
                SelectedPhoto.Models.Remove(item);
            }

            // After the removal, only the group's main tile is left with this group number, and it
            // becomes the selection.
            SelectedModel = SelectedPhoto.Models.FirstOrDefault(o => o.TileGroup == group);

            // TileGroup -1 puts the mark outside any group, matching the TileGroup < 1 checks used
            // when templates are applied; its borders and position are reset to 0.
            SelectedModel.TileGroup = -1;
            SelectedModel.TileId = -1;
            SelectedModel.TileIndex = 0;
            SelectedModel.XBorder = 0;
            SelectedModel.YBorder = 0;
            SelectedModel.XPos = 0;
            SelectedModel.YPos = 0;

            TileIndex = 0;
            isCreatingTiling = false;

            // The side panel reopens to match the kind of mark that remains.
            if (SelectedModel.IsText)
            {
                IsText = true;
            }
            else IsPhoto = true;
        }

        [RelayCommand]
        private async Task AddC()
        {
            // Each call adds another prefix, so two calls give "© © text".
            SelectedModel.Text = "© " + SelectedModel.Text;
        }

        [RelayCommand]
        private async Task OpenShadowColor()
        {
            // Only one side panel shows at a time, so the others are cleared before the shadow
            // colour panel opens.
            IsPhoto = false;
            IsText = false;
            IsColor = false;
            IsSaved = false;

            IsShadowColor = true;
        }

        [RelayCommand]
        private async Task MoveX(int x)
        {
            if (SelectedModel is not null)
            {
                // The offset is added to the current position, so a negative x moves left; nothing
                // happens with no mark selected.
                SelectedModel.XPos += x;
            }
        }

        [RelayCommand]
        private async Task MoveY(int y)
        {
            if (SelectedModel is not null)
            {
                SelectedModel.YPos += y;
            }
        }

        [RelayCommand]
        private async Task ItemTextChanged()
        {  
        }

        [RelayCommand]
        private async Task FilterFiles(string text)
        {
            // Matches only the part after the last '/' with a case-sensitive search; an empty text
            // keeps every file, and a path without '/' is matched whole.
            LeftFilePaths = new ObservableCollection<TPhoto>(FilePaths.Where(o => o.FilePath.Split("/").Last().Contains(text)));
        }

        [RelayCommand]
        public async Task PopupKeyDown()
        {
            // The opacity is set on the UI thread, since bound properties are read by Avalonia
            // there.
            await Dispatcher.UIThread.InvokeAsync(new Action(() =>
            {
                PopupOpacity = 1;
            }));
        }

        /// <summary>
        /// The effect choice beside the colour: picking a gradient draws the text with it.
        /// </summary>
        [RelayCommand]
        public async Task SelectionEffectChanged()
        {
            // Awaited, so the command finishes only once the gradient is set up.
            await ConfiguringGradient();
        }
    }
}
