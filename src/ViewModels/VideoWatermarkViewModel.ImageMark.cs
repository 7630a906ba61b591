/*
 * Adds a picked picture as a new image watermark on the selected photo, selects it, switches the
 * editor into image mode and sizes it; also toggles the per-photo delete buttons.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Threading.Tasks;
using WatermarkDesktop.Classes;
using WatermarkDesktop.DataModels;
using WatermarkDesktop.Models;
using WatermarkDesktop.Views;
using Point = System.Drawing.Point;
using AvaloniaColor = Avalonia.Media.Color;
using Rectangle = Avalonia.Controls.Shapes.Rectangle;
using Image = Avalonia.Controls.Image;
using ImageSharpImage = SixLabors.ImageSharp.Image;
using HorizontalAlignment = Avalonia.Layout.HorizontalAlignment;
using VerticalAlignment = Avalonia.Layout.VerticalAlignment;
using ImageSharpRectangle = SixLabors.ImageSharp.Rectangle;
using SizeF = SixLabors.ImageSharp.SizeF;
using ImageSharpPoint = SixLabors.ImageSharp.Point;

namespace WatermarkDesktop.ViewModels;

public partial class VideoWatermarkViewModel : ViewModelBase
{
	[RelayCommand]
	private async Task CreateImage()
	{
		// Only one image can be picked at a time. A cancelled dialog returns before any model is
		// added.
		IReadOnlyList<IStorageFile>? file = await (Avalonia.Application.Current?.ApplicationLifetime as Avalonia.Controls.ApplicationLifetimes.IClassicDesktopStyleApplicationLifetime)?.MainWindow
			.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
			{
				Title = "Select Images",
				AllowMultiple = false,
				FileTypeFilter = new[] { FilePickerFileTypes.ImageAll }
			});

		try
		{
			// A null picker result or any later exception lands in the empty catch, so the command
			// simply ends; steps already done stay done.
			IStorageFile? pickedFile = file.FirstOrDefault();
			if (pickedFile == null)
				return;

			var path = pickedFile.TryGetLocalPath();
			// Size 100 sets the image height in the view, and Transparency 1.0 draws it fully
			// opaque.
			ItemModel model = new()
			{
				ImagePath = path,
				IsImage = true,
				IsText = false,
				Size = 100,
				Rotation = 0,
				Transparency = 1.0f,
				IsMainTile = true,
				// Placed centred on the picture first, then anchored top-left below, as CreateText does.
				HAlignment = HorizontalWatermarkAlignment.Center,
				VAlignment = VerticalWatermarkAlignment.Center,
				IsTileVisible = true
			};

			// With no selected photo nothing is added, SelectedModel becomes null and the
			// subscription below throws into the catch.
			SelectedPhoto?.Models.Add(model);
			SelectedModel = SelectedPhoto?.Models.Last();

			// The new model's edits now reach SelectedModelPropertyChanged.
			SelectedModel.PropertyChanged += SelectedModelPropertyChanged;
			// Editor flags switch to image mode and hide the template panel, and TileIndex is
			// reset to -1.
			IsText = false;
			IsPhoto = true;
			IsColor = false;
			IsShadowColor = false;
			IsSaved = false;
			MainVisibility = true;
			TemplateVisibility = false;
			TileIndex = -1;
			// Photo widths are set first; after a 250 ms pause SaveSize and then ChangeSize run
			// with _imageInfo.
			await SetWidthForPhotos();
			await Task.Delay(250);
			await SaveSize(_imageInfo);
			await ChangeSize(_imageInfo);
			// The anchor moves to top-left only after sizing, so any sizing step that reads the
			// alignment sees it centred.
			SelectedModel.HAlignment = HorizontalWatermarkAlignment.Left;
			SelectedModel.VAlignment = VerticalWatermarkAlignment.Top;
		}
		catch { }
	}

	/// <summary>
	/// Clearing every photo first leaves the given one as the only visible delete button; FilePaths
	/// must not be null.
	/// </summary>
	[RelayCommand]
	private async Task ShowDeleteButton(TPhoto current)
	{
		// Only one photo shows its delete button at a time.
		foreach (TPhoto file in FilePaths!)
			file.RemoveButtonVisibility = false;

		current.RemoveButtonVisibility = true;
	}

	[RelayCommand]
	private async Task HideDeleteButton(TPhoto current)
	{
		current.RemoveButtonVisibility = false;
	}
}
