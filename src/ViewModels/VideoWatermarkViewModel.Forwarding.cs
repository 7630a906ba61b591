/*
 * Thin command wrappers that forward to the view model's font, removal and tiling routines, plus
 * two shared Ghostscript path fields.
 */
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Net.Http.Json;
using System.Net.Mail;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using AsyncImageLoader;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using WatermarkDesktop.Models;
using CommunityToolkit.Mvvm.Input;
using WatermarkDesktop.Views;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia;
using MsBox.Avalonia.Enums;

namespace WatermarkDesktop.ViewModels

{
    public partial class VideoWatermarkViewModel : ViewModelBase
    {

        /// <summary>
        /// Static: one value shared by every instance, empty until assigned.
        /// </summary>
        public static string gsPath = "";
        public static string ghostscriptDllDirectory = "";

        [ObservableProperty]
        private string font;

        [RelayCommand]
        async Task PopupKeyDown()
        {
            await RemoveWatemark();
        }

        [RelayCommand]
        async Task SetFontFamily()
        {
            await AddFont();
        }

        /// <summary>
        /// Template variant: passes the given item to the AddFont overload that takes one.
        /// </summary>
        [RelayCommand]
        async Task SetFontFamilyForTemplate(ItemModel model)
        {
            await AddFont(model);
        }

        /// <summary>
        /// A null SelectedModel makes the lifted comparison false, as do TileGroup values of -1 or
        /// 0, so untiled marks are left where they are.
        /// </summary>
        public async Task UpdateTiling(double width, double height, int index)
        {
            // Only a tiled mark is laid out: AddTiledView moves the selected mark to the pattern's start.
            if (SelectedModel?.TileGroup > 0)
                await AddTiledView(width, height, index);
        }

        /// <summary>
        /// Unlike UpdateTiling, this runs for the given items with no tile-group check.
        /// </summary>
        public async Task UpdateTilingForTemplate(List<ItemModel> items, double width, double height, int index)
        {
            await AddTiledTask(items, width, height, index);
        }
    }
}
