using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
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
using Font = SixLabors.Fonts.Font;
using FontStyle = SixLabors.Fonts.FontStyle;
using TextOptions = SixLabors.Fonts.TextOptions;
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
	private async Task CreateTiling(Tuple<ImageInfo, int> parameters)
	{
		Tuple<ImageInfo, int> tuple = parameters;

		// Puts every non-main tile of the selected group back on the canvas at its tile offset
		// plus its own offset before the grid is rebuilt. Group 0 is never touched here.
		foreach (ItemModel model in SelectedPhoto.Models.Where(o => o.TileGroup == SelectedModel.TileGroup && !o.IsMainTile && o.TileGroup > 0))
		{
			Canvas.SetLeft(model, model.TileX + model.X);
			Canvas.SetTop(model, model.TileY + model.Y);
		}

		int gridSize = tuple.Item2;
		double cellWidth = (double)SelectedModel.Width / gridSize;
		double cellHeight = (double)SelectedModel.Height / gridSize;

		for (int row = 0; row < gridSize; row++)
		{
			for (int col = 0; col < gridSize; col++)
			{
				// An earlier tile is matched by TileId, which holds the index of the selected
				// model in Models. Moving the selected model within Models breaks this match.
				ItemModel? existing = SelectedPhoto.Models.FirstOrDefault(o => o.TileId == SelectedPhoto.Models.IndexOf(SelectedModel) && o.TileGroup == SelectedModel.TileGroup && !o.IsMainTile);
				// Tile offsets snap to a multiple of 8 pixels. For example, cellWidth 250 at col 1
				// gives 250 / 8 = 31.25, which rounds to 31, so the offset is 248.
				double tileX = Math.Round((cellWidth * col) / 8.0) * 8;
				double tileY = Math.Round((cellHeight * row) / 8.0) * 8;

				if (existing != null)
				{
					tilingModels.Add(existing);

					// TileMode 2 stacks every tile at offset 0 instead of spreading them over the
					// grid.
					if (SelectedModel.TileMode == 2)
					{
						existing.TileX = 0;
						existing.TileY = 0;
					}
					else
					{
						// An axis only gets a grid offset while the matching TileX or TileY is
						// non-zero. Otherwise the tiles stay at 0 on that axis.
						existing.TileX = TileX != 0.0 ? tileX : 0;
						existing.TileY = TileY != 0.0 ? tileY : 0;
					}

					// A reused tile drops its own nudge, so only the tile offset places it.
					existing.X = 0;
					existing.Y = 0;
					continue;
				}

				if (SelectedModel.TileMode == 2)
				{
					tileX = 0;
					tileY = 0;
				}

				ItemModel? clone = (ItemModel?)SelectedModel.DeepCopy();
				if (clone == null)
					continue;

				// Clones start hidden from selection, are marked as non-main tiles and point back
				// to their source by its index.
				clone.TileId = SelectedPhoto.Models.IndexOf(SelectedModel);
				clone.TileX = tileX;
				clone.TileY = tileY;
				clone.X = 0;
				clone.Y = 0;
				clone.IsMainTile = false;
				clone.IsSelected = false;
				clone.IsTileVisible = true;
				tilingModels.Add(clone);
			}
		}
	}

	[RelayCommand]
	private async Task CreateText()
	{
		ItemModel model = new()
		{
			Text = "Tap to Edit",
			IsText = true,
			IsImage = false,
			Size = 50,
			Rotation = 0,
			Transparency = 1.0f,
			TextColor = new System.Drawing.Color(),
			IsMainTile = true,
			IsTileVisible = true
		};

		SelectedPhoto?.Models.Add(model);
		SelectedModel = SelectedPhoto?.Models.Last();

		SelectedModel.PropertyChanged += SelectedModelPropertyChanged;

		Save save = await Db.GetSettings();
		IsText = true;
		IsPhoto = false;
		IsColor = false;
		IsShadowColor = false;
		IsSaved = false;
		MainVisibility = true;
		TemplateVisibility = false;
		TileIndex = -1;
		await SetWidthForPhotos();
	}

	[RelayCommand]
	private async Task NavigateHome()
	{
		MainBox = new MainView();
	}

	[RelayCommand]
	private async Task NavigateSelection()
	{
		if (!IsText)
		{
			foreach (TextBox fTextBox in LabelAnchor.SelectedModels.Where(o => o.Text != null).ToList())
			{
				fTextBox.BorderThickness = new Thickness();
				fTextBox.BorderBrush = null;
				fTextBox.Background = new SolidColorBrush(Colors.Transparent);
				fTextBox.IsEnabled = false;
			}

			foreach (Image fImage in LabelAnchor.SelectedModels.Where(o => o.ImagePath != null).ToList())
				fImage.IsEnabled = false;
		}

		LabelAnchor.SelectedModels.Clear();
	}

	[RelayCommand]
	private async Task PickMorePhotos()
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
			IStorageFile? pickedFile = file.FirstOrDefault();
			if (pickedFile == null)
				return;

			// Keeps the part of the file URI after "///", which leaves the plain local path.
			var path = pickedFile.Path.ToString().Split("///")[1];
			ItemModel model = new()
			{
				ImagePath = path,
				IsImage = true,
				IsText = false,
				Size = 100,
				Rotation = 0,
				Transparency = 1.0f,
				IsMainTile = true,
				IsTileVisible = true
			};

			SelectedPhoto?.Models.Add(model);
			SelectedModel = SelectedPhoto?.Models.Last();

			SelectedModel.PropertyChanged += SelectedModelPropertyChanged;
			IsText = false;
			IsPhoto = true;
			IsColor = false;
			IsShadowColor = false;
			IsSaved = false;
			MainVisibility = true;
			TemplateVisibility = false;
			TileIndex = -1;
			await SetWidthForPhotos();
		}
		catch { }
	}

	[RelayCommand]
	private async Task CreateImage()
	{
		try
		{
			// The source must be an existing file. An empty path returns before any output is
			// started.
			string? galleryPath = CurrentPhoto[0].FilePath;

			if (galleryPath != null && !string.IsNullOrEmpty(galleryPath) && !File.Exists(galleryPath))
				return;

			if (string.IsNullOrEmpty(galleryPath))
				return;

			WatermarkTemp.tilingModels = tilingModels;

			bool isVideo = FileUpload.videoFiles.Any(o => o == Path.GetExtension(CurrentPhoto[0].FilePath));

			if(isVideo)
				WatermarkTemp.TranscodeImage(galleryPath);
			else
				WatermarkTemp.TranscodeVideo(galleryPath);
		}
		catch { }
	}

	[RelayCommand]
	private async Task NavigateToOutput(Tuple<double, double> parameters)
	{
	}

	[RelayCommand]
	private async Task RemovePhoto(TPhoto current)
	{
		SelectedPhoto = null;

		FilePaths?.Remove(current);

		// After a removal, the last remaining photo becomes the selected one.
		if (FilePaths != null && FilePaths.Count > 0)
			FilePaths[^1].IsSelected = true;

		MainVisibility = true;
		CommentVisibility = false;
		IsNameExport = false;
	}

	[RelayCommand]
	private async Task ShowDeleteButton(TPhoto current)
	{
		// Only one photo shows its delete button at a time.
		foreach (TPhoto file in FilePaths!)
			file.DeleteVisibility = false;

		current.DeleteVisibility = true;
	}

	[RelayCommand]
	private async Task HideDeleteButton(TPhoto current)
	{
		current.DeleteVisibility = false;
	}

	[RelayCommand]
	private async Task SetVerticalAlignment()
	{
		ItemModel model = SelectedModel;

		if (model == null)
			return;

		if (SelectedModels.Count > 0)
		{
			foreach (ItemModel selected in SelectedModels)
			{
				// Each call cycles the alignment Center, Top, Bottom and back to Center. A
				// selection of several models takes precedence over the single selected model.
				if (selected.VerticalAlignment == VerticalAlignment.Center)
					selected.VerticalAlignment = VerticalAlignment.Top;
				else if (selected.VerticalAlignment == VerticalAlignment.Top)
					selected.VerticalAlignment = VerticalAlignment.Bottom;
				else
					selected.VerticalAlignment = VerticalAlignment.Center;
			}
		}
		else
		{
			if (model.VerticalAlignment == VerticalAlignment.Center)
				model.VerticalAlignment = VerticalAlignment.Top;
			else if (model.VerticalAlignment == VerticalAlignment.Top)
				model.VerticalAlignment = VerticalAlignment.Bottom;
			else
				model.VerticalAlignment = VerticalAlignment.Center;
		}
	}

	[RelayCommand]
	private async Task SetHorizontalAlignment()
	{
		ItemModel model = SelectedModel;

		if (model == null)
			return;

		if (SelectedModels.Count > 0)
		{
			foreach (ItemModel selected in SelectedModels)
			{
				// Each call cycles the alignment Stretch, Left, Right and back to Stretch. Any
				// other value resets to Stretch.
				if (selected.HorizontalAlignment == HorizontalAlignment.Stretch)
					selected.HorizontalAlignment = HorizontalAlignment.Left;
				else if (selected.HorizontalAlignment == HorizontalAlignment.Left)
					selected.HorizontalAlignment = HorizontalAlignment.Right;
				else
					selected.HorizontalAlignment = HorizontalAlignment.Stretch;
			}
		}
		else
		{
			if (model.HorizontalAlignment == HorizontalAlignment.Stretch)
				model.HorizontalAlignment = HorizontalAlignment.Left;
			else if (model.HorizontalAlignment == HorizontalAlignment.Left)
				model.HorizontalAlignment = HorizontalAlignment.Right;
			else
				model.HorizontalAlignment = HorizontalAlignment.Stretch;
		}
	}

	[RelayCommand]
	private async Task ChangeSizeForDefault(ImageInfo info)
	{
		ItemModel model = SelectedModel;

		// A tile first takes its main model's size, found by its TileId in tilingModels.
		if (model.TileId >= 0)
		{
			ItemModel mainModel = tilingModels[model.TileId];

			model.Width = mainModel.Width;
			model.Height = mainModel.Height;
		}

		if (model.IsImage)
		{
			using ImageSharpImage image = ImageSharpImage.Load(model.ImagePath!);
			// Fits the image inside the target box while keeping its aspect ratio. For example, a
			// box of 1920x1080 and an 800x400 image give min(2.4, 2.7) = 2.4, so the image becomes
			// 1920x960.
			var scale = Math.Min((double)info.ImageWidth / image.Width, (double)info.ImageHeight / image.Height);
			var newWidth = (int)(image.Width * scale);
			var newHeight = (int)(image.Height * scale);

			model.ImageWidth = image.Width;
			model.ImageHeight = image.Height;
			model.Width = newWidth;
			model.Height = newHeight;

			model.WidthUI = newWidth * (double)info.CanvasSizeRatio;
			model.HeightUI = newHeight * (double)info.CanvasSizeRatio;

			model.SizeX = (double)info.ImageWidth / model.Width;
			model.SizeY = (double)info.ImageHeight / model.Height;
		}
		else
		{
			Save save = await Db.GetSettings();

			// Fonts whose names contain "Myanmar", and fonts missing from the configured list,
			// fall back to the UI text font from settings.
			if (model.FontName!.Contains("Myanmar") || !config.myFontsList!.Any(f => f.Name == model.FontName))
				model.FontName = save.FontFamilyUIText;

			// When the font name is not in myFonts, text is measured with the first system font at
			// 12 pt, so the size can differ from what is drawn.
			Font myFont = myFonts.Families.FirstOrDefault(f => f.Name == model.FontName) is { } family ? new Font(family, 12, FontStyle.Regular) : SystemFonts.Collection.Families.First().CreateFont(12, FontStyle.Regular);

			FontRectangle size = TextMeasurer.MeasureBounds(model.Text!.AsSpan(), new TextOptions(myFont));
			
			model.Width = (int)(size.Width);
			model.Height = (int)(size.Height);

			model.WidthUI = size.Width * info.CanvasSizeRatio;
			model.HeightUI = size.Height * info.CanvasSizeRatio;

			model.SizeX = 0.5;
			model.SizeY = 0.5;
		}
		
		// The factor becomes 4 only when both TextX and TextY hold the same non-null text.
		// Otherwise it is 1.
		double size2 = TextX.Text != null && TextY.Text != null && TextX.Text == TextY.Text ? 4 : 1;

		// SizeX is the share of the image width the model covers, times the factor. For example,
		// width 480 on a 1920-wide image with factor 1 gives 0.25. This overwrites the SizeX and
		// SizeY set in either branch above.
		model.SizeX = (((double)model.Width / 2) / ((double)info.ImageWidth / 2)) * size2;
		model.SizeY = (((double)model.Height / 2) / ((double)info.ImageHeight / 2)) * size2;

		if(model.TileId >= 0)
		{
			ItemModel mainModel = tilingModels[model.TileId];
			// A tile's scale is expressed relative to its main model's on-screen size. Its
			// position is then derived from the main model's anchor (X + XStart * SizeX).
			double x = (model.WidthUI * model.SizeX) / mainModel.WidthUI;
			double y = (model.HeightUI * model.SizeY) / mainModel.HeightUI;
			
			model.SizeX = x;
			model.SizeY = y;
			
			model.X = (mainModel.X + (mainModel.XStart * mainModel.SizeX)) - ((model.X + (model.XStart * model.SizeX)) * x);
			model.Y = (mainModel.Y + (mainModel.YStart * mainModel.SizeY)) - ((model.Y + (model.YStart * model.SizeY)) * y);
		}
		else
		{
			model.X += Canvas.GetLeft(model);
			model.Y += Canvas.GetTop(model);
		}

		foreach (ItemModel currentModel in SelectedPhoto.Models.Where(o => o.TileGroup == model.TileGroup && o.IsMainTile))
		{
			double x = Canvas.GetLeft(currentModel);
			double y = Canvas.GetTop(currentModel);

			// Canvas coordinates are converted to image pixels unless the canvas is at 1:1 and
			// Width parses as a TileXY value.
			if(!(info.CanvasSizeRatio == 1 && Enum.TryParse(Width.ToString(), out TileXY tileXY)))
			{
				double xRatio = info.ImageWidth / info.CanvasWidth;
				double yRatio = info.ImageHeight / info.CanvasHeight;

				x *= xRatio;
				y *= yRatio;
			}

			bool isLeft = x < info.ImageWidth / 2;
			bool isTop = y < info.ImageHeight / 2;
			// "Center" and "middle" mean within 10 pixels of the image's half width or half
			// height. The first matching branch wins, so their order decides the result.
			bool isCenter = x <= (info.ImageWidth / 2) + 10 && x >= (info.ImageWidth / 2) - 10;
			bool isMiddle = y <= (info.ImageHeight / 2) + 10 && y >= (info.ImageHeight / 2) - 10;

			if (!isLeft && !isCenter && !isMiddle)
				currentModel.HorizontalAlignment = HorizontalAlignment.Right;
			else if (isLeft && !isCenter && !isMiddle)
				currentModel.HorizontalAlignment = HorizontalAlignment.Left;
			else if (isCenter && !isTop && !isMiddle)
				currentModel.HorizontalAlignment = HorizontalAlignment.Center;
			else if (isCenter && isTop && !isMiddle)
				currentModel.VerticalAlignment = VerticalAlignment.Top;
			else if (isCenter && !isTop && !isMiddle)
				currentModel.VerticalAlignment = VerticalAlignment.Bottom;
			else if (isLeft && !isTop && !isMiddle)
			{
				currentModel.HorizontalAlignment = HorizontalAlignment.Left;
				currentModel.VerticalAlignment = VerticalAlignment.Top;
			}
			else if (isLeft && !isTop && isMiddle)
			{
				currentModel.HorizontalAlignment = HorizontalAlignment.Left;
				currentModel.VerticalAlignment = VerticalAlignment.Center;
			}
			else if (isLeft && isTop && !isMiddle)
			{
				currentModel.HorizontalAlignment = HorizontalAlignment.Left;
				currentModel.VerticalAlignment = VerticalAlignment.Bottom;
			}
			else if (!isLeft && isTop && !isMiddle)
			{
				currentModel.HorizontalAlignment = HorizontalAlignment.Right;
				currentModel.VerticalAlignment = VerticalAlignment.Top;
			}
			else if (!isLeft && isTop && isMiddle)
			{
				currentModel.HorizontalAlignment = HorizontalAlignment.Right;
				currentModel.VerticalAlignment = VerticalAlignment.Center;
			}
			else if (!isLeft && !isTop && isMiddle)
			{
				currentModel.HorizontalAlignment = HorizontalAlignment.Right;
				currentModel.VerticalAlignment = VerticalAlignment.Bottom;
			}
		}
	}

	[RelayCommand]
	private async Task SetTemplate(Tuple<ImageInfo, int> parameters)
	{
		Tuple<ImageInfo, int> tuple = parameters;

		// The template file is either a flat array of items or an array whose first element is
		// itself the item array. Looking at the kind of the first element picks which of the two
		// is deserialized.
		string json = File.ReadAllText(folderTemplates + "/" + themes[tuple.Item2]);
		JsonElement root = JsonDocument.Parse(json).RootElement;
		var type = JsonDocument.Parse(root[0].GetRawText()).RootElement.ValueKind;
		List<ItemModel> models;
	
		if(type != JsonValueKind.Object)
			models = root[0].Deserialize<List<ItemModel>>()!;
		else
			models = JsonSerializer.Deserialize<List<ItemModel>>(json)!;

		PastedModels = new List<ItemModel>();
		CopiedModels = new List<ItemModel>();
		
		// Before a template is applied, the current items are stored: into CurrentPhoto on the
		// first application, and into TemplateCachedPhoto once IsSaved is set.
		if(!IsSaved)
			CurrentPhoto.AddRange(SelectedPhoto?.Models!.DeepCopy()!);
		else
			TemplateCachedPhoto.AddRange(SelectedPhoto?.Models!.DeepCopy()!);
		
		ItemModel? mainModel = CurrentPhoto!.FirstOrDefault(o => o.IsMainTile);
		
		// The counter never advances, so this loop ends only because RemoveModel takes the item
		// out of Models.
		for (int i = 0; i < SelectedPhoto?.Models.Count;)
			RemoveModel(SelectedPhoto.Models[i]);
		
		foreach (ItemModel model in models)
		{
			// Text templates copy each template item. Image templates reuse the current main model
			// for every entry, so the result keeps the picture the user placed.
			ItemModel? itemModel = tuple.Item1.IsText ? model.DeepCopy() : mainModel?.DeepCopy();

			if (itemModel is { IsMainTile: true })
			{
				if (tuple.Item1.IsText)
				{
					Save save = SaveLoaded with { };

					if (model.FontName!.Contains("Myanmar"))
					{
						itemModel.FontName = save.FontFamilyUIText;
					}
				}
				else
				{
					itemModel.ImageHeight = mainModel.ImageHeight;
					itemModel.ImageWidth = mainModel.ImageWidth;
				}

				itemModel.X = (mainModel?.X ?? 0) + (mainModel?.XStart * mainModel?.SizeX ?? 0);
				itemModel.Y = (mainModel?.Y ?? 0) + (mainModel?.YStart * mainModel?.SizeY ?? 0);

				// The user's size change, measured against the main model, is carried over to the
				// template item. Negative results are clamped to 0.
				double sizeX = itemModel?.SizeX + (SelectedModel?.SizeX - mainModel?.SizeX ?? 0) ?? 0;
				double sizeY = itemModel?.SizeY + (SelectedModel?.SizeY - mainModel?.SizeY ?? 0) ?? 0;

				itemModel!.SizeX = Math.Max(sizeX, 0);
				itemModel!.SizeY = Math.Max(sizeY, 0);

				// WidthUI and HeightUI must be computed before Width and Height are rescaled.
				// Otherwise the size factor would be applied twice.
				itemModel.WidthUI = (itemModel.Width * itemModel.SizeX) * tuple.Item1.CanvasSizeRatio;
				itemModel.Width = itemModel.Width * itemModel.SizeX;
				
				itemModel.HeightUI = (itemModel.Height * itemModel.SizeY) * tuple.Item1.CanvasSizeRatio;
				itemModel.Height = itemModel.Height * itemModel.SizeY;

				// The anchor is reset to the centre of the item's source image.
				itemModel.XStart = itemModel.ImageWidth / 2;
				itemModel.YStart = itemModel.ImageHeight / 2;
			}

			InitAndUpdateItem(itemModel);
			DrawBoundingBox(itemModel!);

			SelectedModels.ToList().Clear();

			itemModel!.IsSelected = true;

			SelectedModels.ToList().Add(itemModel);
		}

		IsSaved = true;
	}

	[RelayCommand]
	private async Task SetStartTemplate(Tuple<ImageInfo, int> parameters)
	{
		SelectedPhoto?.Models.Clear();
		MainPanel.Children.Clear();

		// The current items are stored in CachedPhoto before the template replaces them.
		CachedPhoto.AddRange(CurrentPhoto.DeepCopy()!);
		
		if (FilePaths.Count > 0)
		{
			await SetWidthForPhotos();
			await SetTemplate(parameters);
		}
	}

	[RelayCommand]
	private async Task SetSavedTemplate(Tuple<ImageInfo, int> parameters)
	{
		SelectedPhoto?.Models.Clear();
		MainPanel.Children.Clear();

		CachedPhoto.AddRange(CurrentPhoto.DeepCopy()!);

		if (FilePaths.Count > 0)
		{
			await SetWidthForPhotos();
			await SetTemplate(parameters);
		}
	}

	[RelayCommand]
	public async Task UpdateAfterTemplate()
	{
		// As in SetTemplate, this loop ends only because RemoveModel shrinks Models.
		for (int i = 0; i < SelectedPhoto?.Models.Count;)
			RemoveModel(SelectedPhoto.Models[i]);

		ItemModel? mainModel = CurrentPhoto!.FirstOrDefault(o => o.IsMainTile);

		// Main tiles take their geometry from the first main model in CurrentPhoto. Text models
		// also take its Width and Height, while image models keep their own.
		foreach (ItemModel model in CurrentPhoto!.DeepCopy()!)
		{
			if (model.IsMainTile)
			{
				if (model.IsText)
				{
					model.Width = mainModel!.Width;
					model.Height = mainModel!.Height;
					model.WidthUI = mainModel!.WidthUI;
					model.HeightUI = mainModel!.HeightUI;
					model.SizeX = mainModel!.SizeX;
					model.SizeY = mainModel!.SizeY;
					model.XStart = mainModel!.XStart;
					model.YStart = mainModel!.YStart;
					model.X = mainModel!.X;
					model.Y = mainModel!.Y;
				}
				else
				{
					model.WidthUI = mainModel!.WidthUI;
					model.HeightUI = mainModel!.HeightUI;
					model.SizeX = mainModel!.SizeX;
					model.SizeY = mainModel!.SizeY;
					model.XStart = mainModel!.XStart;
					model.YStart = mainModel!.YStart;
					model.X = mainModel!.X;
					model.Y = mainModel!.Y;
				}
			}

			InitAndUpdateItem(model);
			DrawBoundingBox(model);
			model.IsSelected = false;
		}
	}

	[RelayCommand]
	private async Task OpenTemplates()
	{
		Save save = await Db.GetSettings();

		if (SelectedPhoto != null)
		{
			foreach (ItemModel model in SelectedPhoto.Models)
			{
				model.IsSelected = false;
				model.IsTileVisible = false;
			}
		}

		// Resets every cache and tile-group snapshot, then records the current models twice, once
		// in currentTileGroup and once in ccurrentTileGroup. Both lists hold the same copies.
		WatermarkTemp.savedIndex = 0;
		CurrentPhoto.Clear();
		CachedPhoto.Clear();
		SavedCachedPhoto.Clear();
		TemplateCachedPhoto.Clear();

		WatermarkTemp.AddRange(new ObservableCollection<int>(), CachedPhoto);
		WatermarkTemp.AddRange(new ObservableCollection<int>(), CurrentPhoto);
		WatermarkTemp.AddRange(new ObservableCollection<int>(SelectedPhoto?.Models.Select(o => o.TileGroup).Distinct().ToList()), CachedTileGroups);
		WatermarkTemp.AddRange(new List<ItemModel>(), currentTileGroup);
		WatermarkTemp.AddRange(new List<ItemModel>(), ccurrentTileGroup);
		CachedTiles.Clear();

		foreach (ItemModel model in SelectedPhoto!.Models)
		{
			ItemModel? itemModel = model.DeepCopy();

			currentTileGroup.Add(itemModel!);
			ccurrentTileGroup.Add(itemModel!);
		}

		CachedPhoto.AddRange(SelectedPhoto.Models.DeepCopy()!);

		IsSaved = false;

		// The templates panel and the right sidebar are shown in turn, controlled by the
		// IsTemplates setting.
		TemplateVisibility = save.IsTemplates;
		RightSidebarVisibility = !save.IsTemplates;
	}

	[RelayCommand]
	private async Task OpenSavedTemplates()
	{
		if (SelectedPhoto != null)
		{
			foreach (ItemModel model in SelectedPhoto.Models)
			{
				model.IsSelected = false;
				model.IsTileVisible = false;
			}
		}

		foreach (TemplateButton button in templateButtons)
			button.Panel.Children.Clear();

		WatermarkTemp.savedIndex = 0;
		CurrentPhoto.Clear();
		CachedPhoto.Clear();
		SavedCachedPhoto.Clear();
		TemplateCachedPhoto.Clear();

		WatermarkTemp.AddRange(new ObservableCollection<int>(), CachedPhoto);
		WatermarkTemp.AddRange(new ObservableCollection<int>(), CurrentPhoto);
		WatermarkTemp.AddRange(new ObservableCollection<int>(SelectedPhoto?.Models.Select(o => o.TileGroup).Distinct().ToList()), CachedTileGroups);
		WatermarkTemp.AddRange(new List<ItemModel>(), currentTileGroup);
		WatermarkTemp.AddRange(new List<ItemModel>(), ccurrentTileGroup);
		CachedTiles.Clear();

		foreach (ItemModel model in SelectedPhoto!.Models)
		{
			ItemModel? itemModel = model.DeepCopy();

			currentTileGroup.Add(itemModel!);
			ccurrentTileGroup.Add(itemModel!);
		}

		CachedPhoto.AddRange(SelectedPhoto.Models.DeepCopy()!);

		string[] files = Directory.GetFiles($"{Db.path}/Saved Templates");

		if (files.Length > 0)
		{
			Save save = await Db.GetSettings();

			SavingVisibility = true;
			SavedIndex = files.Length - 1;
			SavedIndexBottom = files.Length - 1;
			SavedIndexComplete = files.Length - 1;
			IsSaved = false;
			SavedVisibility = true;

			// Saved templates are paged as rows of WrapWidth / 182 buttons, using one row when
			// they fit and two otherwise. For example, WrapWidth 910 gives 5 per row. With 7 files
			// (fewer than 10), one row is used. SavedIndex starts at 6, and since 6 % 5 = 1,
			// SavedIndexBottom becomes 7 and SavedIndex becomes 6 / 5 + 1 = 2.
			int tile = files.Length < (save.WrapWidth / 182) * 2 ? 1 : 2;

			if (SavedIndex % ((save.WrapWidth / 182) * tile) != 0 || SavedIndex == 0)
				++SavedIndexBottom;

			SavedIndex = (SavedIndex / ((save.WrapWidth / 182) * tile)) + 1;

			TemplateVisibility = save.IsTemplates;
			RightSidebarVisibility = !save.IsTemplates;
		}
	}

	[RelayCommand]
	private async Task OpenEditPopup()
	{
		MainPanel.Children.Clear();
		SelectedPhoto.Models.Clear();

		TileIndex = -1;

		CurrentPhoto.Clear();
		CachedPhoto.Clear();
		SavedCachedPhoto.Clear();
		TemplateCachedPhoto.Clear();

		// Appending each element from the end and removing it at its old index reverses the list
		// in place. For example, [a,b,c] becomes [c,b,a].
		for (int index = CachedTileGroups.Count - 1; index >= 0; index--)
		{
			CachedTileGroups.Add(CachedTileGroups[index]);
			CachedTileGroups.RemoveAt(index);
		}

		if (WatermarkTemp.savedIndex > 0)
		{
			// When saved templates were visited, the first savedIndex tile groups are dropped, and
			// the recorded models are copied back into CurrentPhoto in reverse order.
			for (int i = 1; i <= WatermarkTemp.savedIndex; i++)
				CachedTileGroups.RemoveAt(0);

			for (int i = WatermarkTemp.savedIndex; i <= currentTileGroup.Count + WatermarkTemp.savedIndex; i++)
			{
				ItemModel model = currentTileGroup[currentTileGroup.Count - 1 - i + (WatermarkTemp.savedIndex * 2)];

				CurrentPhoto.Add(model.DeepCopy()!);
				CachedTileGroups.RemoveAt(currentTileGroup.Count - (i - WatermarkTemp.savedIndex));
			}

			List<ItemModel> tileGroups = new();

			// Walks CachedPhoto, and after each removal steps i back so that no element is
			// skipped. Items moved into tileGroups are appended again at the end.
			for (int i = 0; i < CachedPhoto.Count; i++)
			{
				int lastTileId = tileGroups.Count > 0 ? tileGroups[^1].TileId : -1;

				if (tileGroups.Count == 0)
				{
					if (CurrentPhoto.Any(o => o.TileId == CachedPhoto[i].TileId))
						CachedPhoto.RemoveAt(i--);
				}
				else if (CachedPhoto[i].TileId == 0)
					tileGroups.Add(CachedPhoto[i]);
				else if (CachedPhoto[i].TileId < lastTileId)
				{
					tileGroups.Add(CachedPhoto[i]);
					CachedPhoto.RemoveAt(i--);
				}
				else
				{
					if (CurrentPhoto.Any(o => o.TileId == CachedPhoto[i].TileId))
						CachedPhoto.RemoveAt(i--);
				}
			}

			CachedPhoto.AddRange(tileGroups);
			tileGroups.Clear();
		}
		else
		{
			// Without saved templates, CachedPhoto is trimmed to its recorded count, merged with
			// CurrentPhoto, and kept unique by Id and then by TileGroup.
			while (CachedPhoto.Count > WatermarkTemp.CachedPhotoCount)
				CachedPhoto.RemoveAt(CachedPhoto.Count - 1);

			CachedPhoto.AddRange(CurrentPhoto);
			CachedPhoto = new ObservableCollection<ItemModel>(CachedPhoto.DistinctBy(o => o.Id).DistinctBy(o => o.TileGroup));
		}

		ObservableCollection<TPhoto> tempPhotos = new ObservableCollection<TPhoto>(FilePaths);

		// Photos are removed and re-added as fresh TPhoto objects with empty Commands, copying
		// fields from cachedFilePaths at the same position.
		for (int index = FilePaths.Count - 1; index >= 0; index--)
			FilePaths.Remove(FilePaths[index]);

		for (int i = 0; i < tempPhotos.Count; i++)
		{
			TPhoto photo = cachedFilePaths[i];

			FilePaths.Add(new TPhoto()
			{
				FilePath = photo.FilePath,
				PhotoBitmap = photo.PhotoBitmap,
				IsSelected = photo.IsSelected,
				DeleteVisibility = photo.DeleteVisibility,
				Commands = new ObservableCollection<ItemModel>()
			});
		}

		foreach (TPhoto photo in cachedFilePaths!)
			photo.Commands.DeepCopy()!.AddRange(CachedPhoto.DeepCopy()!);

		int position = 0;

		for (int i = 0; i < cachedFilePaths!.Count; i++)
		{
			TPhoto photo = cachedFilePaths[i];

			// Picks the first font used by the commands whose name contains Cyrillic characters
			// (U+0400 to U+04FF). Otherwise it uses the configured UI font.
			string[] segments = photo.Commands.Select(o => o.FontName).Where(o => o != null && o!.Any(c => c >= 0x0400 && c <= 0x04FF)).Distinct().ToArray();
			IImmutableGlyphTypeface? family = myFonts.Families.FirstOrDefault(f => f.Name == (segments.Length > 0 ? segments[0] : config.FontFamilyUIText))!.GetTypefaces().First().GlyphTypeface;

			foreach (ItemModel model in photo.Commands)
			{
				TextCorrection(model.Text!, family!);

				// realVal holds the result of TextCorrection, so this line must come after that
				// call.
				model.Text = realVal;
				model.IsMainTile = true;
				model.IsTileVisible = false;

				if (model.IsImage)
					model.ImagePath = CachedPhoto.FirstOrDefault(o => o.Id == model.Id)?.ImagePath;
				else
				{
					model.ImageWidth = CachedPhoto.FirstOrDefault(o => o.Id == model.Id)!.ImageWidth;
					model.ImageHeight = CachedPhoto.FirstOrDefault(o => o.Id == model.Id)!.ImageHeight;
				}

				model.PropertyChanged += SelectedModelPropertyChanged;
			}

			// position ends as the last photo index processed while CachedPhoto contains a main
			// tile.
			if (CachedPhoto.Any(o => o.IsMainTile))
				position = i;
		}

		CurrentIndex = position;
		FilePaths.LastOrDefault()?.Commands.Add(CachedPhoto.First());
	}

	[RelayCommand]
	private async Task RemoveTiling()
	{
		foreach (ItemModel model in CurrentPhoto)
		{
			Canvas.SetLeft(model, model.TileX + model.X);
			Canvas.SetTop(model, model.TileY + model.Y);
		}
	}

	[RelayCommand]
	private async Task AddC()
	{
		await SetWidthForPhotos();
	}

	[RelayCommand]
	private async Task OpenShadowColor()
	{
		var Rectangle = MainWindow.mainWindow.GetControl<Rectangle>("Rectangle");
		// Positions the shadow colour marker 8 pixels left of x = 40.
		Canvas.SetLeft(Rectangle, 40 - 8);

		IsShadowColor = !IsShadowColor;
		IsColor = false;
		IsPhoto = false;
		IsText = false;
	}

	[RelayCommand]
	private async Task MoveX(int i)
	{
		ItemModel model = SelectedModel;

		if (!model.IsMainTile)
			return;

		var tile = SelectedModel.TileGroup;
		double x = 1.0f;

		if (Height > 0)
			x = 10;

		// Positive i moves the model left. The step is 10 pixels when Height is positive and 1
		// pixel otherwise.
		model.X -= x * i;

		if (model.TileId >= 0)
			model.XStart += -i * x;

		// Followers in the same non-zero tile group move by the same step. For an untiled main
		// model, a follower also snaps back to its TileX offset.
		foreach (ItemModel current in SelectedPhoto.Models.Where(o => o.TileGroup == tile && !o.IsMainTile && o.TileGroup > 0))
		{
			if (model.TileId >= 0)
				current.X -= x * i;
			else
				current.X += (current.TileX - Canvas.GetLeft(current)) - (x * i);
		}
	}

	[RelayCommand]
	private async Task MoveY(int i)
	{
		ItemModel model = SelectedModel;

		if (!model.IsMainTile)
			return;

		var tile = SelectedModel.TileGroup;
		double y = 1.0f;

		if (Height > 0)
			y = 10;

		// Positive i moves the model up, using the same step rule as MoveX.
		model.Y -= y * i;

		if (model.TileId >= 0)
			model.YStart += -i * y;

		foreach (ItemModel current in SelectedPhoto.Models.Where(o => o.TileGroup == tile && !o.IsMainTile && o.TileGroup > 0))
		{
			if (model.TileId >= 0)
				current.Y -= y * i;
			else
				current.Y += (current.TileY - Canvas.GetTop(current)) - (y * i);
		}
	}

	[RelayCommand]
	private async Task ItemTextChanged()
	{
		// Only non-main tiles copy the selected text, so the main tile keeps its own text.
		foreach (ItemModel model in tilingModels)
		{
			if (!model.IsMainTile)
				model.Text = SelectedModel.Text;
		}
	}

	[RelayCommand]
	private async Task FilterFiles(string option)
	{
		AccuracyRate = option;
		
		// Keeps files whose short-date write time matches the chosen date, unless the first filter
		// is chosen. Size is compared in whole megabytes of 1,000,000 bytes, so 2,500,000 bytes
		// matches "2".
		FileInfo[] files = new DirectoryInfo($"{folderUI}").GetFiles()
			.Where(o => ((o.LastWriteTime).ToString("d") == getFilters(ChosenDate) || ChosenDate == config.filters[0]) && ((o.Length / 1000000).ToString() == AccuracyRate || AccuracyRate == null)).ToArray();

		// Builds a summary such as "3 images in <folder> and One video". The video part is left
		// out when there are no .mp4 files.
		var processed = (files.Length == 0 ? "No images" : (files.Where(p => Path.GetExtension(p.Name) is ".jpg" or ".jpeg" or ".png" or ".heif" or ".heic").ToArray().Length == 1 ? "One image" : files.Where(p => Path.GetExtension(p.Name) is ".jpg" or ".jpeg" or ".png" or ".heif" or ".heic").ToArray().Length + " images")) + " in";
		var processed2 = (files.Where(q => Path.GetExtension(q.Name) == ".mp4").Count() == 1 ? "One video" : files.Where(q => Path.GetExtension(q.Name) == ".mp4").Count() + " videos");
		Foldering = processed + " " + folderUI.FolderName() + (files.Where(q => Path.GetExtension(q.Name) == ".mp4").Count() == 0 ? "" : " and " + processed2);

		// Only names containing a known photo or video extension are listed. Files already
		// uploaded start checked.
		FileUpload.TempFiles = new ObservableCollection<ComboData>(files.Select(o => new ComboData { FileName = o.Name, IsChecked = FileUploads.Any(p => Path.GetFileName(p)! == o.Name) }).Where(o => FileUpload.videoFiles.Any(q => o.FileName!.Contains(q))
		|| FileUpload.photoFiles.Any(q => o.FileName!.Contains(q))));
	}

	[RelayCommand]
	private async Task SetFontForTilingNew()
	{
		MenuItem? menuItem = PointedMenuItem ?? (MenuItem?)MainWindow.mainWindow!.Menu!.Items![4]!;

		foreach (var item in menuItem!.Items)
		{
			// Clears the earlier font highlight from the menu before new highlights are added.
			if (((MenuItem)item!)!.Classes!.Any(o => o!.ToString()!.EndsWith("CustomMenu")))
				((MenuItem)item).Classes.Remove(((MenuItem)item).Classes.Last());
		}

		ItemModel model = SelectedModel;

		foreach (ItemModel current in SelectedPhoto!.Models.Where(o => o!.TileGroup == model.TileGroup && !o.IsMainTile).DistinctBy(o => o.TileId))
			SelectedModel.TileFontName = current.FontName;

		foreach (ItemModel current in SelectedPhoto!.Models.Where(o => o!.TileGroup == model.TileGroup && !o.IsMainTile).DistinctBy(o => o.TileId))
		{
			// The font0 to font3 markers in the matched value pick which of the first four menu
			// items gets highlighted.
			string s = value.First(q => q!.Name!.ToString() == current.FontName);

			if (s.Contains("font0"))
				((MenuItem)menuItem.Items.ElementAt(0)!).Classes.Add("CustomMenu");
			else if (s.Contains("font1"))
				((MenuItem)menuItem.Items.ElementAt(1)!).Classes.Add("CustomMenu");
			else if (s.Contains("font2"))
				((MenuItem)menuItem.Items.ElementAt(2)!).Classes.Add("CustomMenu");
			else if (s.Contains("font3"))
				((MenuItem)menuItem.Items.ElementAt(3)!).Classes.Add("CustomMenu");
		}
	}
}
