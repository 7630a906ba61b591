/*
 * Turns a batch of videos into watermarked copies. For each file, the marks laid out in the editor
 * are scaled from preview pixels to frame pixels and drawn onto a PNG the size of the video's
 * frame. ffmpeg then overlays that PNG and re-encodes the result into the chosen container and
 * folder. Save starts SaveVideoFireAndForgetAsync, which runs ProcessVideosAsync off the UI
 * thread; that loop calls CreateVideo for each file on the UI thread, launches ffmpeg, and turns
 * its stderr time stamps into the progress bar. The fields past and ratioHeight carry the
 * frame-to-preview scale from one CreateVideo call to the next, so ProcessVideosAsync resets them
 * first and the files must be drawn in list order. After the batch, the first file's marks may be
 * appended, encrypted, to the saved templates, and the screen returns to the main view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using MsBox.Avalonia.Dto;
using MsBox.Avalonia.Enums;
using PDFtoImage;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.PixelFormats;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using WatermarkDesktop.Interfaces;
using WatermarkDesktop.Libraries;
using WatermarkDesktop.Models;
using WatermarkDesktop.Services;
using ImageMagick;
using SkiaSharp;
using CommunityToolkit.Mvvm.Messaging;
using HAlignment = WatermarkDesktop.Models.HorizontalWatermarkAlignment;
using VAlignment = WatermarkDesktop.Models.VerticalWatermarkAlignment;

namespace WatermarkDesktop.ViewModels
{
	public partial class VideoSaveWatermarkViewModel : ViewModelBase
	{
		private readonly INavigationService _navigationService;
		[ObservableProperty]
		int processedCount;
		/// <summary>
		/// Item1 holds the video paths in processing order, and Item2 holds the editor's marks for
		/// each file, matched by FilePath. Item3 and Item4 are the preview area's height and width,
		/// which PreviewHeight uses to work out the height each video was shown at.
		/// </summary>
		private Tuple<List<string>, List<CustomItemModel>, double, double> Tuple { get; set; }
		/// <summary>
		/// A new source is made before each file, so every ffmpeg wait gets a token of its own.
		/// </summary>
		private CancellationTokenSource _cts = new();
		[ObservableProperty]
		int max;
		[ObservableProperty]
		bool progressVisibility;
		[ObservableProperty]
		bool isWorking;
		[ObservableProperty]
		bool isSavingTemplate;
		[ObservableProperty]
		double progressPercent;
		/// <summary>
		/// Resolution of the previously drawn video. It is null until CreateVideo handles the first
		/// file of a run, and ProcessVideosAsync clears it before each run.
		/// </summary>
		Resolution past;
		/// <summary>
		/// Frame pixels per preview pixel for the video being drawn. ProcessVideosAsync sets it
		/// from the first file, and CreateVideo rescales it for each later file, so it works out to
		/// that file's frame height divided by its preview height.
		/// </summary>
		float ratioHeight;

		/// <summary>
		/// The editor fits each video into its preview area (Tuple: the area's height, then its width), so the height a
		/// video is shown at, which its marks are measured against, follows the video's own shape.
		/// </summary>
		double PreviewHeight(Resolution resolution) => Math.Min(Tuple.Item3, Tuple.Item4 * resolution.Height / resolution.Width);

		#region Copyright
		[ObservableProperty]
		string copyright = "";
		[ObservableProperty]
		bool isActivated = Singleton.IsActivated;
		[ObservableProperty]
		string endDate = Singleton.EndDate;
		[ObservableProperty]
		bool isNotActivated = Singleton.IsNotActivated;
		#endregion
		[ObservableProperty]
		string saveButtonText = "Apply watermarks";
		[ObservableProperty]
		bool canSave = true;
		[ObservableProperty]
		int quality = 100;
		[ObservableProperty]
		string selectedFolder = string.Empty;
		/// <summary>
		/// Counts the files whose ffmpeg run has finished; it is raised only after a zero exit
		/// code.
		/// </summary>
		int currentIndex = 0;
		/// <summary>
		/// Container choices. The picked entry, lowercased, becomes the output extension, so Mkv
		/// gives .mkv.
		/// </summary>
		[ObservableProperty]
		ObservableCollection<string> types = new()
		{
			"Mp4", "Avi", "Mkv", "Mov", "Wmv", "Flv", "Webm", "Mpeg", "Mpg", "Ogv"
		};
		/// <summary>
		/// An empty value means no container has been chosen; CreateVideo then returns null, which
		/// stops the batch with a message.
		/// </summary>
		[ObservableProperty]
		string selectedType = string.Empty;

		public VideoSaveWatermarkViewModel(
		INavigationService navigationService, Tuple<List<string>, List<CustomItemModel>, double, double> tuple
		)
		{
			_navigationService = navigationService;
			Tuple = tuple;
			// Max is the number of videos, the ceiling ProcessedCount climbs towards.
			Max = tuple.Item1.Count;

		}

		public (int width, int height) GetImageDimensions(string imagePath)
		{
			using var stream = File.OpenRead(imagePath);
			using var codec = SKBitmap.Decode(stream);
			int width = codec.Width;
			int height = codec.Height;
			return (width, height);
		}
		private SKEncodedImageFormat GetFormat()
		{
			switch (SelectedType)
			{
				case "Gif":
					return SKEncodedImageFormat.Gif;
				case "Heif":
					return SKEncodedImageFormat.Heif;
				case "Ico":
					return SKEncodedImageFormat.Ico;
				case "Jpg":
					return SKEncodedImageFormat.Jpeg;
				case "Ktx":
					return SKEncodedImageFormat.Ktx;
				case "Pkm":
					return SKEncodedImageFormat.Pkm;
				case "Png":
					return SKEncodedImageFormat.Png;
				case "Wbmp":
					return SKEncodedImageFormat.Wbmp;
				case "Webp":
					return SKEncodedImageFormat.Webp;
				case "Astc":
					return SKEncodedImageFormat.Astc;
				case "Avif":
					return SKEncodedImageFormat.Avif;
				case "Bmp":
					return SKEncodedImageFormat.Bmp;
				case "Dng":
					return SKEncodedImageFormat.Dng;
				default:
					return SKEncodedImageFormat.Jpeg;
			}
		}
		private SKEncodedImageFormat GetFormat(string type)
		{
			switch (type)
			{
				case "Gif":
					return SKEncodedImageFormat.Gif;
				case "Heif":
					return SKEncodedImageFormat.Heif;
				case "Ico":
					return SKEncodedImageFormat.Ico;
				case "Jpg":
					return SKEncodedImageFormat.Jpeg;
				case "Ktx":
					return SKEncodedImageFormat.Ktx;
				case "Pkm":
					return SKEncodedImageFormat.Pkm;
				case "Png":
					return SKEncodedImageFormat.Png;
				case "Wbmp":
					return SKEncodedImageFormat.Wbmp;
				case "Webp":
					return SKEncodedImageFormat.Webp;
				case "Astc":
					return SKEncodedImageFormat.Astc;
				case "Avif":
					return SKEncodedImageFormat.Avif;
				case "Bmp":
					return SKEncodedImageFormat.Bmp;
				case "Dng":
					return SKEncodedImageFormat.Dng;
				default:
					return SKEncodedImageFormat.Jpeg;
			}
		}
		[RelayCommand]
		private async Task GoHome()
		{
			_navigationService.Navigate(new MainViewModel(_navigationService));
		}

		[RelayCommand]
		private async Task NavigateToActivation()
		{
			_navigationService.Navigate(new ActivationViewModel(_navigationService));
		}

		/// <summary>
		/// Draws one video's marks onto a canvas of its frame size and writes it as a PNG to a temp
		/// file. It returns the source path, the folder path with the name's first part plus .png,
		/// and the temp path, in that order. It returns null when no folder or type is chosen or
		/// when any step throws, for instance a path missing from the marks list. It must be called
		/// per file in list order after ProcessVideosAsync has reset past and ratioHeight, because
		/// each call advances them.
		/// </summary>
		[RelayCommand]
		async Task<List<string>> CreateVideo(string path)
		{
			try
			{
				if (SelectedFolder == null || SelectedFolder == string.Empty || SelectedType == string.Empty)
				{
					return null;
				}
				IsWorking = true;
				ProgressVisibility = true;
				var models = Tuple.Item2;
				double maxHeightRes = Tuple.Item3;
				var firstRes = await FFmpegHelper.GetResolution(path);
				// Preview height this video was shown at. For example, 1920x1080 in an area 800
				// wide and 500 high gives min(500, 800*1080/1920) = 450.
				maxHeightRes = PreviewHeight(firstRes);
				// The canvas is in frame pixels, so the PNG lines up one to one with the video in
				// ffmpeg's overlay at 0:0.
				using var surface = SKSurface.Create(new SKImageInfo(firstRes.Width, firstRes.Height));
				var canvas = surface.Canvas;
				// For the first file of a run, ratioHeight already equals frame height over
				// preview height, so only the resolution is recorded.
				if (past == null)
				{
					past = await FFmpegHelper.GetResolution(path);
				}
				else
				{
					var stateRes = await FFmpegHelper.GetResolution(path);
					// The chained update keeps ratioHeight equal to this file's frame height over
					// its preview height. With the area above, 1920x1080 gives 1080/450 = 2.4; a
					// following 1080x1920 file has preview height 500, so 2.4 * (1920/1080) *
					// (450/500) = 3.84 = 1920/500.
					ratioHeight = ratioHeight * (stateRes.Height / (float)past.Height);
					// That holds while the files share one preview height. Each is fitted into the preview area
					// on its own, so the factor also moves from the previous file's preview height to this one's.
					ratioHeight *= (float)(PreviewHeight(past) / maxHeightRes);
					past = stateRes;
				}
				// Marks store Width, Height and Size in preview pixels; multiplying by this factor
				// gives frame pixels.
				var heightRat = ratioHeight;

				// Only marks flagged both visible and main tile are drawn. A tiled group is
				// rebuilt from its main tile by the loops below, and First throws (giving a null
				// result) if this path has no entry.
				var selectedModels = models.First(o => o.FilePath == path).Models.Where(o =>
					   o.IsTileVisible == true
					   && o.IsMainTile == true);
				// Every video sharing the editor's layout keeps its tiles' borders, and a tiled mark steps by them.
				(double, double) Steps(ItemModel main, double x, double y) => ItemModel.TileSteps(models.First(o => o.FilePath == path).Models, main, x, y);
				foreach (var savedModel in selectedModels)
				{
					// Each mark gets its own save and clip, restored after it is drawn, so one
					// mark's clip or transforms never reach the next.
					canvas.Save();
					canvas.ClipRect(new SKRect(0, 0, firstRes.Width, firstRes.Height), SKClipOperation.Intersect, true);
					if (savedModel.IsText)
					{
						float xAdjust = 0;
						// Left measures XBorder as a fraction of the frame width from the left
						// edge. Otherwise the text box's right edge sits XBorder from the right:
						// XBorder 0.05 and Width 100 at factor 2.4 on a 1920-wide frame give 1920
						// - 96 - 240 = 1584.
						if (savedModel.HAlignment == HAlignment.Left)
						{
							xAdjust = (float)savedModel.XBorder * firstRes.Width;
						}
						else
						{
							xAdjust = firstRes.Width - (float)savedModel.XBorder * firstRes.Width - (float)savedModel.Width * heightRat;
						}
						float yAdjust = 0;
						if (savedModel.VAlignment != VAlignment.Bottom)
						{
							yAdjust = (float)savedModel.YBorder * firstRes.Height;
						}
						else
						{
							// Bottom alignment measures the border below the text's Size, as SaveSize does; a centred
							// mark keeps the top margin that centres it, so it takes the top formula.
							yAdjust = firstRes.Height - (float)savedModel.YBorder * firstRes.Height - (float)savedModel.Size * heightRat;
						}
						// The font file is found from the font's name and the last '/'-separated
						// part of FontFamily, then loaded as a Skia typeface for drawing.
						var fontFamilyParts = savedModel.FontFamily.Split("/");
						var fontAsset = AppPaths.FontAsset(savedModel.Font.Name, fontFamilyParts.Last());
						var typeface = new Avalonia.Media.Typeface(savedModel.Font.Path);
						_ = typeface.GlyphTypeface;
						using var sKTypeface = SKTypeface.FromFile(AppPaths.FontFile(fontAsset));
						// A positive TileGroup marks a tiled mark: one copy is drawn at its
						// aligned position, then the loops repeat it in a grid across the frame.
						if (savedModel.TileGroup > 0)
						{
							ImageHelper.DrawWatermarkText(
							canvas,
							savedModel.Text,
							xAdjust,
							yAdjust,
							savedModel.Rotation,
							sKTypeface,
							savedModel.Size * heightRat,
							new SKColor(savedModel.Color.R, savedModel.Color.G, savedModel.Color.B),
							(byte)(savedModel.Transparency * 255),
							savedModel.IsBold,
							savedModel.IsItalic,
							savedModel.IsUnderline,
							savedModel.IsBold ? 5 : 2,
							savedModel.Size * ratioHeight * 0.1f,
							firstRes.Height,
							new SKColor(savedModel.ShadowColor.R, savedModel.ShadowColor.G, savedModel.ShadowColor.B),
							(float)savedModel.BlurRadius,
							(float)savedModel.BlurRadius * 0.5f,
							(float)savedModel.BlurRadius * 0.5f, (float)savedModel.ShadowOpacity);
							// Counts finished rows, so diagonal layouts can offset every second
							// row.
							int count = 0;

							// Absolute sine and cosine give the rotated mark's bounding box. At 45
							// degrees, a 240x72 box spans (240+72)*0.707, about 221 pixels, each
							// way.
							double angleRadians = savedModel.Rotation * Math.PI / 180.0;
							double cos = Math.Abs(Math.Cos(angleRadians));
							double sin = Math.Abs(Math.Sin(angleRadians));
							// The editor spaces the tiles by the text's padded box on screen, not by the
							// drawn text's bounds; that box, in frame pixels, is the text size used below.
							Singleton.TextWidth = savedModel.Width * heightRat;
							Singleton.TextHeight = savedModel.Height * heightRat;
							double rotatedWidth = (Singleton.TextWidth * cos) + (Singleton.TextHeight * sin); // Eni
							double rotatedHeight = (Singleton.TextWidth * sin) + (Singleton.TextHeight * cos); // Boyu

							// Steps are fractions of the frame plus TileSpace, so a 240-pixel-wide
							// box on a 1920 frame with a gap of 0.02 steps by 0.125 + 0.02 =
							// 0.145. ItemModel.TileSteps then supplies the final values.
							double intervalX = (rotatedWidth / firstRes.Width) + Singleton.TileSpace;
							double intervalY = (rotatedHeight / firstRes.Height) + Singleton.TileSpace;
							(intervalX, intervalY) = Steps(savedModel, intervalX, intervalY);
							// The grid is anchored at XBorder and YBorder; its first row starts
							// one step to the right, while later rows restart at XBorder.
							double xValue = savedModel.XBorder + intervalX;
							double yValue = savedModel.YBorder;

							// Looping up to 1.1 instead of 1.0 still draws the tiles that are only
							// partly inside the right and bottom edges; the clip trims what falls
							// outside.
							while (yValue < 1.1)
							{
								while (xValue < 1.1)
								{
									// koordinat hesablanır
									float eX = (float)xValue * firstRes.Width;
									float eY = (float)yValue * firstRes.Height;
									ImageHelper.DrawWatermarkText(
											canvas,
											savedModel.Text,
											eX,
											eY,
											savedModel.Rotation,
											sKTypeface,
											savedModel.Size * heightRat,
											new SKColor(savedModel.Color.R, savedModel.Color.G, savedModel.Color.B),
											(byte)(savedModel.Transparency * 255),
											savedModel.IsBold,
											savedModel.IsItalic,
											savedModel.IsUnderline,
											savedModel.IsBold ? 5 : 2,
											savedModel.Size * ratioHeight * 0.1f,
											firstRes.Height,
											new SKColor(savedModel.ShadowColor.R, savedModel.ShadowColor.G, savedModel.ShadowColor.B),
											(float)savedModel.BlurRadius,
											(float)savedModel.BlurRadius * 0.5f,
											(float)savedModel.BlurRadius * 0.5f, (float)savedModel.ShadowOpacity);
									xValue += intervalX;
								}
								count++;
								// Because count is raised before this test, the second, fourth and
								// later even rows are the ones shifted left to form the staggered
								// pattern.
								if (savedModel.IsDiagonal && count % 2 == 1)
								{
									xValue = savedModel.XBorder - (intervalX / 2);
									// and by half the gap more: the editor shifts these rows by half the mark's width alone.
									xValue -= Singleton.TileSpace / 2;
								}
								else
								{
									xValue = savedModel.XBorder;
								}
								yValue += intervalY;
							}
						}
						else
						{
							ImageHelper.DrawWatermarkText(
										canvas,
										savedModel.Text,
										xAdjust,
										yAdjust,
										savedModel.Rotation,
										sKTypeface,
										savedModel.Size * heightRat,
										new SKColor(savedModel.Color.R, savedModel.Color.G, savedModel.Color.B),
										(byte)(savedModel.Transparency * 255),
										savedModel.IsBold,
										savedModel.IsItalic,
										savedModel.IsUnderline,
										savedModel.IsBold ? 5 : 2,
										savedModel.Size * ratioHeight * 0.1f,
										firstRes.Height,
										new SKColor(savedModel.ShadowColor.R, savedModel.ShadowColor.G, savedModel.ShadowColor.B),
										(float)savedModel.BlurRadius,
										(float)savedModel.BlurRadius * 0.5f,
										(float)savedModel.BlurRadius * 0.5f, (float)savedModel.ShadowOpacity);
						}

					}
					else if (savedModel.IsGradientSelected)
					{
						float xAdjust = 0;
						if (savedModel.HAlignment == HAlignment.Left)
						{
							xAdjust = (float)savedModel.XBorder * firstRes.Width;
						}
						else
						{
							xAdjust = firstRes.Width - (float)savedModel.XBorder * firstRes.Width - (float)savedModel.Width * heightRat;
						}
						float yAdjust = 0;
						if (savedModel.VAlignment != VAlignment.Bottom)
						{
							yAdjust = (float)savedModel.YBorder * firstRes.Height;
						}
						else
						{
							yAdjust = firstRes.Height - (float)savedModel.YBorder * firstRes.Height - (float)savedModel.Size * heightRat;
						}
						var fontFamilyParts = savedModel.FontFamily.Split("/");
						var fontFile = AppPaths.FontFile(AppPaths.FontAsset(savedModel.Font.Name, fontFamilyParts.Last()));
						using var sKTypeface = SKTypeface.FromFile(fontFile);
						byte transparency = (byte)(savedModel.Transparency * 255);

						// The gradient is reduced to its first and last stops, each given the
						// mark's transparency as alpha. A brush that is not a GradientBrush makes
						// the cast null, which throws and turns the whole call into a null result.
						var colors = new SKColor[] { new SKColor(
							(savedModel.SelectedGradient as Avalonia.Media.GradientBrush).GradientStops.First().Color.R,
							(savedModel.SelectedGradient as Avalonia.Media.GradientBrush).GradientStops.First().Color.G,
							(savedModel.SelectedGradient as Avalonia.Media.GradientBrush).GradientStops.First().Color.B, transparency),
						new SKColor(
							(savedModel.SelectedGradient as Avalonia.Media.GradientBrush).GradientStops.Last().Color.R,
							(savedModel.SelectedGradient as Avalonia.Media.GradientBrush).GradientStops.Last().Color.G,
							(savedModel.SelectedGradient as Avalonia.Media.GradientBrush).GradientStops.Last().Color.B, transparency) };
						var positions = new float[] { 0.0f, 1.0f };
						// The shader runs vertically from y 0 to a quarter of the mark's stored
						// Height. Clamp mode gives every point beyond that the last colour.
						var shader = SKShader.CreateLinearGradient(
							new SKPoint(0, 0),
							new SKPoint(0, (float)savedModel.Height / 4),
							colors,
							positions,
							SKShaderTileMode.Clamp);
						if (savedModel.TileGroup > 0)
						{
							ImageHelper.DrawWatermarkText(
							canvas,
							savedModel.Text,
							xAdjust,
							yAdjust,
							savedModel.Rotation,
							sKTypeface,
							savedModel.Size * heightRat,
							shader,
							(byte)(savedModel.Transparency * 255),
							savedModel.IsBold,
							savedModel.IsItalic,
							savedModel.IsUnderline,
							savedModel.IsBold ? 5 : 2,
							savedModel.Size * ratioHeight * 0.1f,
							firstRes.Height,
							new SKColor(savedModel.ShadowColor.R, savedModel.ShadowColor.G, savedModel.ShadowColor.B, (byte)(savedModel.ShadowOpacity * 255)),
							(float)savedModel.BlurRadius,
							(float)savedModel.BlurRadius * 0.5f,
							(float)savedModel.BlurRadius * 0.5f,
							(float)savedModel.ShadowOpacity);
							// The grid below matches the plain text one; only the fill is the
							// shader instead of a solid colour.
							int count = 0;
							double angleRadians = savedModel.Rotation * Math.PI / 180.0;
							double cos = Math.Abs(Math.Cos(angleRadians));
							double sin = Math.Abs(Math.Sin(angleRadians));
							// The editor spaces the tiles by the text's padded box on screen, not by the
							// drawn text's bounds; that box, in frame pixels, is the text size used below.
							Singleton.TextWidth = savedModel.Width * heightRat;
							Singleton.TextHeight = savedModel.Height * heightRat;
							double rotatedWidth = (Singleton.TextWidth * cos) + (Singleton.TextHeight * sin); // Eni
							double rotatedHeight = (Singleton.TextWidth * sin) + (Singleton.TextHeight * cos); // Boyu

							double intervalX = (rotatedWidth / firstRes.Width) + Singleton.TileSpace;
							double intervalY = (rotatedHeight / firstRes.Height) + Singleton.TileSpace;
							(intervalX, intervalY) = Steps(savedModel, intervalX, intervalY);
							double xValue = savedModel.XBorder + intervalX;
							double yValue = savedModel.YBorder;

							while (yValue < 1.1)
							{
								while (xValue < 1.1)
								{
									// koordinat hesablanır
									float eX = (float)xValue * firstRes.Width;
									float eY = (float)yValue * firstRes.Height;
									ImageHelper.DrawWatermarkText(
											canvas,
											savedModel.Text,
											eX,
											eY,
											savedModel.Rotation,
											sKTypeface,
											savedModel.Size * heightRat,
											shader,
											(byte)(savedModel.Transparency * 255),
											savedModel.IsBold,
											savedModel.IsItalic,
											savedModel.IsUnderline,
											savedModel.IsBold ? 5 : 2,
											savedModel.Size * ratioHeight * 0.1f,
											firstRes.Height,
											new SKColor(savedModel.ShadowColor.R, savedModel.ShadowColor.G, savedModel.ShadowColor.B, (byte)(savedModel.ShadowOpacity * 255)),
											(float)savedModel.BlurRadius,
											(float)savedModel.BlurRadius * 0.5f,
											(float)savedModel.BlurRadius * 0.5f,
											(float)savedModel.ShadowOpacity);
									xValue += intervalX;
								}
								count++;
								if (savedModel.IsDiagonal && count % 2 == 1)
								{
									xValue = savedModel.XBorder - (intervalX / 2);
									// and by half the gap more: the editor shifts these rows by half the mark's width alone.
									xValue -= Singleton.TileSpace / 2;
								}
								else
								{
									xValue = savedModel.XBorder;
								}
								yValue += intervalY;
							}

						}
						else
						{
							ImageHelper.DrawWatermarkText(
										canvas,
										savedModel.Text,
										xAdjust,
										yAdjust,
										savedModel.Rotation,
										sKTypeface,
										savedModel.Size * heightRat,
										shader,
										(byte)(savedModel.Transparency * 255),
										savedModel.IsBold,
										savedModel.IsItalic,
										savedModel.IsUnderline,
										savedModel.IsBold ? 5 : 2,
										savedModel.Size * ratioHeight * 0.1f,
										firstRes.Height,
										new SKColor(savedModel.ShadowColor.R, savedModel.ShadowColor.G, savedModel.ShadowColor.B),
										(float)savedModel.BlurRadius,
										(float)savedModel.BlurRadius * 0.5f,
										(float)savedModel.BlurRadius * 0.5f,
										(float)savedModel.ShadowOpacity);
						}

					}
					else if (savedModel.IsImage)
					{
						using var stream = File.OpenRead(savedModel.ImagePath);
						using var original = SKBitmap.Decode(stream);

						// Image marks scale by frame height over preview height, the same factor
						// as ratioHeight: Size 80 at 1080/450 gives a 192-pixel-high image. Resize
						// takes truncated integer sizes.
						float newHeight = savedModel.Size * (firstRes.Height / (float)maxHeightRes);
						float newWidth = (float)(savedModel.Width * (firstRes.Height / (float)maxHeightRes));
						var resized = original.Resize(new SKImageInfo((int)newWidth, (int)newHeight), SKFilterQuality.High);
						canvas.Save();
						float xValue = 0;
						if (savedModel.HAlignment == HAlignment.Left)
						{
							xValue = (float)savedModel.XBorder * firstRes.Width;
						}
						else
						{
							xValue = firstRes.Width - (float)savedModel.XBorder * firstRes.Width - (float)(newWidth);
						}
						float yValue = 0;
						// Only Top measures YBorder from the frame's top edge; for every other
						// alignment, the image's bottom edge sits YBorder above the frame's
						// bottom.
						if (savedModel.VAlignment == VAlignment.Top)
						{
							yValue = (float)savedModel.YBorder * firstRes.Height;

						}
						else
						{
							yValue = firstRes.Height - (float)savedModel.YBorder * firstRes.Height - (float)(newHeight);
						}
						if (savedModel.TileGroup > 0)
						{
							ImageHelper.DrawWatermarkImage(canvas, resized, xValue, yValue, newWidth, newHeight, savedModel.Rotation, (float)savedModel.Transparency);
							int count = 0;
							double angleRadians = savedModel.Rotation * Math.PI / 180.0;
							double cos = Math.Abs(Math.Cos(angleRadians));
							double sin = Math.Abs(Math.Sin(angleRadians));
							// An image's tile step comes from its resized pixel size, while a
							// text's step comes from its editor box.
							double rotatedWidth = (newWidth * cos) + (newHeight * sin); // Eni
							double rotatedHeight = (newWidth * sin) + (newHeight * cos); // Boyu

							double intervalX = (rotatedWidth / firstRes.Width) + Singleton.TileSpace;
							double intervalY = (rotatedHeight / firstRes.Height) + Singleton.TileSpace;
							(intervalX, intervalY) = Steps(savedModel, intervalX, intervalY);
							double xValue2 = savedModel.XBorder + intervalX;
							double yValue2 = savedModel.YBorder;

							while (yValue2 < 1.1)
							{
								while (xValue2 < 1.1)
								{
									// koordinat hesablanır
									float eX = (float)xValue2 * firstRes.Width;
									float eY = (float)yValue2 * firstRes.Height;
									ImageHelper.DrawWatermarkImage(canvas, resized, eX, eY, newWidth, newHeight, savedModel.Rotation, (float)savedModel.Transparency);
									xValue2 += intervalX;
								}
								count++;
								if (savedModel.IsDiagonal && count % 2 == 1)
								{
									xValue2 = savedModel.XBorder - (intervalX / 2);
									// and by half the gap more: the editor shifts these rows by half the mark's width alone.
									xValue2 -= Singleton.TileSpace / 2;
								}
								else
								{
									xValue2 = savedModel.XBorder;
								}
								yValue2 += intervalY;
							}

						}
						else
						{
							ImageHelper.DrawWatermarkImage(canvas, resized, xValue, yValue, newWidth, newHeight, savedModel.Rotation, (float)savedModel.Transparency);
						}


					}
					canvas.Restore();
				}
				using var image = surface.Snapshot();
				// The overlay is always encoded as PNG, whatever container was chosen.
				using var data = image.Encode(SKEncodedImageFormat.Png, Quality);


				// The temp name is eight characters of a fresh GUID, so runs don't overwrite each
				// other's overlays.
				string tempPath = AppPaths.TempFile((Guid.NewGuid().ToString("n")[..8] + ".png"));
				using var stream2 = File.OpenWrite(tempPath);
				// Only the part before the first dot is kept, so my.clip.mp4 gives my.png here,
				// and in the end my.mp4.
				var name = Path.GetFileName(path).Split(".")[0];
				string outPath = $"{SelectedFolder}/{name}.png";
				data.SaveTo(stream2);
				stream2.Close();
				// ProcessVideosAsync reads this list by position: index 1 supplies the output
				// name, and index 2 is the overlay file it passes to ffmpeg and then deletes.
				List<string> res = new()
					{
						path,
						outPath,
						tempPath
					};
				return res;
			}
			catch (Exception)
			{
				return null;
			}
		}

		[RelayCommand]
		private async Task PickFolder()
		{
			try
			{
				// The picker needs the main window's TopLevel for its storage provider.
				var topLevel = TopLevel.GetTopLevel((Avalonia.Application.Current.ApplicationLifetime as ClassicDesktopStyleApplicationLifetime)?.MainWindow);
				var folders = await topLevel.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
				{
					Title = "Select save folder",
					AllowMultiple = false
				});
				// Cancelling the picker yields an empty list, so Last throws and the catch leaves
				// SelectedFolder as it was. A folder with no local path sets it to null.
				var data = folders.Last().Path.ToString();
				var retryPath = folders.Last().TryGetLocalPath();
				SelectedFolder = retryPath;
			}
			catch
			{

			}
		}
		private async Task ProcessFileAsync(CancellationToken token)
		{
			try
			{
				double max = (100.0 / Tuple.Item1.Count) * (currentIndex + 1);

				double step = (100.0 / Tuple.Item1.Count) / 40;
				for (int i = 0; i < 35; i++)
				{
					await Task.Delay(3500);
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						double increase = Math.Clamp(ProgressPercent + step, ProgressPercent, max - step * 3);
						ProgressPercent = Math.Round(increase, 2);
					});
				}

			}
			catch
			{

			}
		}
		[RelayCommand]
		private void Save()
		{
			try
			{
				// With no folder chosen nothing can be written, so the screen is left as it is.
				if (string.IsNullOrEmpty(SelectedFolder)) return;
				// Run without awaiting so the UI command returns at once; errors are swallowed
				// inside.
				// (None escapes: a failure there gives the screen back and is shown in a message.)
				_ = SaveVideoFireAndForgetAsync();
			}
			catch
			{

			}
		}

		/// <summary>
		/// Shows the busy state and runs the whole batch on the thread pool. It clears the busy
		/// flag, waits a second so the final progress stays visible, then navigates home. Any
		/// exception from the batch restores the Save button and is shown in a message.
		/// </summary>
		private async Task SaveVideoFireAndForgetAsync()
		{
			try
			{
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					SaveButtonText = "Running...";
					CanSave = false;
					IsWorking = true;
					ProgressVisibility = true;
					ProcessedCount = 0;
					ProgressPercent = 0;
				});

				await Task.Run(ProcessVideosAsync);

				await Dispatcher.UIThread.InvokeAsync(() => IsWorking = false);

				await Task.Delay(1000);

				Dispatcher.UIThread.Post(() =>
				{
					_navigationService.Navigate(new MainViewModel(_navigationService));
				});
			}
			catch (Exception ex)
			{
				// The screen is given back and the failure shown, so the user can try again or leave.
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					SaveButtonText = "Apply watermarks";
					CanSave = true;
					IsWorking = false;
				});
				MessengerBox.Show(ex.Message, "Error");
			}
		}

		/// <summary>
		/// Processes every video in order. It resets the shared scale from the first file and
		/// chooses one encoder for the run. For each file, it draws the overlay, runs ffmpeg into a
		/// free name in the folder, deletes the overlay and counts the file. At the end, it may
		/// store the layout as a template. The first failure throws and ends the batch.
		/// </summary>
		private async Task ProcessVideosAsync()
		{
			var fileNames = Tuple.Item1;
			double maxHeightRes = Tuple.Item3;
			// The first file fixes the starting scale; an empty file list makes First throw, which
			// ends the run with a message.
			var firstRes = await FFmpegHelper.GetResolution(fileNames.First());
			maxHeightRes = PreviewHeight(firstRes);
			// A run again after a failed one (another folder, say) chains from its own first file.
			past = null;
			// Starting factor for CreateVideo: 1080 frame rows shown 450 high give 2.4.
			ratioHeight = firstRes.Height / (float)maxHeightRes;
			// The hardware encoder is picked once and cached, so it is not probed again for each
			// file.
			FFmpegHelper.cachedEncoder = FFmpegHelper.GetBestHardwareEncoder();
			var models = Tuple.Item2;
			foreach (var file in fileNames)
			{
				// The previous ffmpeg run has already been awaited, so cancelling its old source
				// affects nothing still running.
				_cts.Cancel();
				_cts.Dispose();
				_cts = new CancellationTokenSource();
				// Progress restarts at zero for each file, because the bar shows the current
				// file's encoding progress.
				ProgressPercent = 0;
				// The overlay is drawn on the UI thread: the marks' gradient brushes belong to it.
				List<string> paths = await Dispatcher.UIThread.InvokeAsync(() => CreateVideo(file));
				// A video whose overlay could not be made (one with no picture, a mark that cannot be drawn) stops
				// the batch with a message that names it.
				if (paths == null) throw new Exception($"The watermarks could not be drawn on {Path.GetFileName(file)}.");
				var outPath = paths[1];
				var photoName = paths[2];

				string curTarget = $".{file.Split(".").Last()}";
				if (SelectedType != null)
				{
					curTarget = $".{SelectedType.ToLower()}";
				}
				// Rebuilds the name without its last extension: my.png gives "my", and a name with
				// more dots keeps all but the final part.
				string[] fileNameParts = outPath.Split("/").Last().Split(".");
				string fileName = string.Empty;
				for (int i = 0; i < fileNameParts.Length - 1; i++)
				{
					fileName += fileNameParts[i] + ".";
				}
				fileName = fileName.Substring(0, fileName.Length - 1);

				string postfix = string.Empty;

				// Existing files are never overwritten: if my.mp4 exists, _w is appended until a
				// free name is found, giving my_w.mp4, then my_w_w.mp4.
				string filePath = SelectedFolder + "/" + fileName + curTarget.ToLower();
				postfix = SelectedFolder + "/" + fileName;
				while (File.Exists(filePath))
				{
					postfix += "_w";
					filePath = (postfix) + curTarget.ToLower();
				}

				// ffmpeg's exit code: a file it could not write stops the batch, as a failed overlay does.
				int exitCode = 0;
				try
				{
					var ssfs = "";
					var ffmpegPath = FFmpegLocator.FFmpeg;
					var rotate = (await FFmpegHelper.GetResolution(file)).Rotation;
					// The rotation reported for the source decides the filter. The video and the
					// overlay pass through the same transpose or rotate, so they stay aligned when
					// the overlay is placed at 0:0. Both -90 and 270 use transpose=2.
					switch (rotate)
					{
						case 90:
							ssfs = "[0:v]transpose=1[v];[1:v]transpose=1[img];[v][img]overlay=0:0";
							break;
						case -90:
							ssfs = "[0:v]transpose=2[v];[1:v]transpose=2[img];[v][img]overlay=0:0";
							break;
						case 180:
							ssfs = "[0:v]rotate=PI[v];[1:v]rotate=PI[img];[v][img]overlay=0:0";
							break;
						case 270:
							ssfs = "[0:v]transpose=2[v];[1:v]transpose=2[img];[v][img]overlay=0:0";
							break;
						default:
							ssfs = "[0:v][1:v]overlay=0:0";
							break;
					}

					var asss = ssfs;

					string encoder = FFmpegHelper.cachedEncoder;
					int bitrate = FFmpegHelper.GetVideoBitrate(file);
					// The source bitrate, or 5 Mbit/s when none is found, is written in megabits
					// with up to two decimals and invariant culture. For example, 8,500,000 gives
					// "8.5" even on comma-decimal systems.
					string bitrateStr = ((bitrate > 0 ? bitrate : 5000000) / 1_000_000.0).ToString("0.##", CultureInfo.InvariantCulture);
					List<string> copyrightMetadata = new();
					if (!string.IsNullOrWhiteSpace(Copyright))
					{
						copyrightMetadata.Add("-metadata");
						copyrightMetadata.Add($"copyright={copyright}");
						copyrightMetadata.Add("-metadata:s:v:0");
						copyrightMetadata.Add($"copyright={copyright}");
					}
					string encoderOptions = string.Empty;

					// Each encoder gets its own rate-control flags. Every set copies the audio and
					// writes rotate=0, since the pixels were already turned by the filter.
					if (encoder == "h264_nvenc")
					{
						encoderOptions =
							$"-c:v h264_nvenc -preset p4 -b:v {bitrateStr}M -maxrate {bitrateStr}M -pix_fmt yuv420p -rc:v vbr -c:a copy -threads 0 -metadata:s:v rotate=0";
					}
					else if (encoder == "h264_qsv")
					{
						encoderOptions =
							$"-c:v h264_qsv -preset veryfast -b:v {bitrateStr}M -maxrate {bitrateStr}M -pix_fmt yuv420p -c:a copy -threads 0 -metadata:s:v rotate=0";
					}
					else if (encoder == "h264_videotoolbox")
					{
						encoderOptions =
							$"-c:v h264_videotoolbox -b:v {bitrateStr}M -maxrate {bitrateStr}M -pix_fmt yuv420p -c:a copy -threads 0 -metadata:s:v rotate=0";
					}
					else if (encoder == "h264_amf")
					{
						encoderOptions =
							$"-c:v h264_amf -quality balanced -rc vbr -b:v {bitrateStr}M -maxrate {bitrateStr}M -pix_fmt yuv420p -c:a copy -threads 0 -metadata:s:v rotate=0";
					}
					else
					{
						encoderOptions =
							$"-c:v libx264 -preset veryfast -b:v {bitrateStr}M -maxrate {bitrateStr}M -pix_fmt yuv420p -c:a copy -threads 0 -metadata:s:v rotate=0";
					}
					// WebM, MPEG and Ogg hold neither H.264 nor the copied audio, so ffmpeg picks their own codecs.
					if (FFmpegHelper.NeedsOwnCodecs(filePath))
					{
						encoderOptions = $"-b:v {bitrateStr}M -pix_fmt yuv420p -threads 0 -metadata:s:v rotate=0";
					}

					// ArgumentList passes each item as a separate argument, so paths with spaces
					// need no quoting; the options string is split on spaces into single tokens.
					var psi = new ProcessStartInfo
					{
						FileName = ffmpegPath,
						UseShellExecute = false,
						CreateNoWindow = true,
						RedirectStandardOutput = false
					};
					// Input order matters: the source video is input 0 and the overlay PNG is
					// input 1, as the filter's [0:v] and [1:v] expect.
					psi.ArgumentList.Add("-i");
					psi.ArgumentList.Add(file);
					psi.ArgumentList.Add("-i");
					psi.ArgumentList.Add(photoName);
					psi.ArgumentList.Add("-filter_complex");
					psi.ArgumentList.Add(asss);
					foreach (var option in encoderOptions.Split(' ', StringSplitOptions.RemoveEmptyEntries))
					{
						psi.ArgumentList.Add(option);
					}
					foreach (var metadata in copyrightMetadata)
					{
						psi.ArgumentList.Add(metadata);
					}
					psi.ArgumentList.Add(filePath);
					// Stderr is redirected because ffmpeg reports progress there;
					// BeginErrorReadLine reads it continuously so the pipe is drained while ffmpeg
					// runs.
					psi.RedirectStandardError = true;
					psi.StandardErrorEncoding = Encoding.UTF8;
					// Ensure UTF-8 in FFmpeg process
					psi.EnvironmentVariables["LANG"] = "C.UTF-8";
					psi.EnvironmentVariables["LC_ALL"] = "C.UTF-8"; // macOS/Linux fallback
					double duration = FFmpegHelper.GetVideoDuration(file);
					using var process = new Process();
					process.StartInfo = psi;
					process.ErrorDataReceived += (s, e) =>
					{
						if (string.IsNullOrEmpty(e.Data)) return;

						// Each progress line's time=HH:MM:SS.ss is converted to seconds and
						// divided by the duration. For example, time=00:01:30.50 in a 181-second
						// video gives 90.5/181, which is 50 percent.
						var timeMatch = System.Text.RegularExpressions.Regex.Match(e.Data, @"time=(\d{2}):(\d{2}):(\d{2}\.\d+)");
						if (timeMatch.Success)
						{
							double hours = double.Parse(timeMatch.Groups[1].Value, CultureInfo.InvariantCulture);
							double minutes = double.Parse(timeMatch.Groups[2].Value, CultureInfo.InvariantCulture);
							double seconds = double.Parse(timeMatch.Groups[3].Value, CultureInfo.InvariantCulture);

							double current = hours * 3600 + minutes * 60 + seconds;
							double localProgress = current / duration;
							Dispatcher.UIThread.Post(() =>
							{
								double percentProgress = Math.Round((localProgress  * 100), 2);
								// The value is clamped to 0 to 100, and the update is posted to
								// the UI thread because the handler runs on a reader thread.
								ProgressPercent = Math.Clamp(percentProgress, 0, 100);
							});
						}

					};
					process.Start();
					process.BeginErrorReadLine();
					await process.WaitForExitAsync(_cts.Token);
					// Exit code zero is taken as success; exitCode starts at zero, so it only
					// turns nonzero once ffmpeg exits with a failure.
					exitCode = process.ExitCode;
				}
				catch (Exception)
				{
				}
				// The overlay is removed before the exit check, so it is deleted whether or not
				// ffmpeg succeeded.
				File.Delete(photoName);
				if (exitCode != 0) throw new Exception($"ffmpeg could not write {Path.GetFileName(filePath)}.");
				currentIndex++;
				await Dispatcher.UIThread.InvokeAsync(async () =>
				{
					ProcessedCount += 1;


				});
			}
			//  ------- Saxlanma edirik--------   \\
			if (IsSavingTemplate)
			{
				string tempPath = AppPaths.SavedTemplates;
				if (!File.Exists(tempPath))
				{
					// Creates an empty store on first use, so the reader below always has a file
					// to open.
					File.Create(tempPath).Close();
				}
				var ffm = models;
				var val = ffm.First().Models.Where(o => o.IsImage);
				// Image marks are embedded as Base64 so the template does not depend on the image
				// file staying in place. This changes the editor's models in place, including
				// clearing Font.Path.
				foreach (var o in val.ToList())
				{
					o.Base64Photo = ImageHelper.SaveImageToJson(o.ImagePath);
					o.Font.Path = null;
				}
				var data = ffm.First().Models.Where(o => (o.TileGroup < 0 || o.IsMainTile == true) && o.IsWatermarkCopyright == false).Select(o => new CompactItemModel(o)).ToList();
				string encrypted = string.Empty;
				using (StreamReader reader = new StreamReader(AppPaths.SavedTemplates))
				{
					string savedTemplates = reader.ReadToEnd();
					List<List<CompactItemModel>> templates = new();
					if (!string.IsNullOrEmpty(savedTemplates))
					{
						// An empty store means no templates yet; otherwise the text is decrypted
						// with the file key and parsed as a list of templates.
						savedTemplates = Cipher.Decrypt(savedTemplates, Singleton.FileKey);
						templates = JsonSerializer.Deserialize<List<List<CompactItemModel>>>(savedTemplates);
					}

					templates.Add(data);
					// Without activation only the newest three are kept: adding a fourth to three
					// stored templates drops the oldest.
					if (templates.Count > 3 && !Singleton.IsActivated)
					{
						templates = templates.Skip(1).ToList();
					}
					encrypted = JsonSerializer.Serialize(templates);
					encrypted = Cipher.Encrypt(encrypted, Singleton.FileKey);
				}

				string emptyFile = string.Empty;
				// The reader above is closed by now, so the store can be emptied and rewritten
				// with the re-encrypted list.
				File.WriteAllText(AppPaths.SavedTemplates, emptyFile);
				using (StreamWriter writer = new StreamWriter(AppPaths.SavedTemplates))
				{
					writer.Write(encrypted);
				}
			}

		}

		[RelayCommand]
		private async Task AddCopyright()
		{
			Copyright = "© " + Copyright;
		}

	}

}
