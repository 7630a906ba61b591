using AsyncImageLoader;
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using CommunityToolkit.Mvvm.Input;
using MsBox.Avalonia;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection.Metadata;
using System.Threading;
using System.Threading.Tasks;
using WatermarkDesktop.Common;
using WatermarkDesktop.Common.Enums;
using WatermarkDesktop.Common.Ex;
using WatermarkDesktop.Common.Managers;
using WatermarkDesktop.Models;

namespace WatermarkDesktop.ViewModels;

public partial class ImageWatermarkViewModel : ViewModelBase
{
			/// <summary>
			/// Builds the remaining tiles of a tiled group from one source model. Item1 is the
			/// model to tile, Item2 the tile group number. Does nothing when the argument or its
			/// model is null.
			/// </summary>
			[RelayCommand]
			private async Task CreateTiling(Tuple<ImageInfo, int> arg1)
			{
				if (arg1 == null || arg1.Item1 == null)
					return;

				var model = arg1.Item1;

				// When the current selection belongs to another group, selection moves to that
				// group's root item (TileId 0), or to null when the group has no root.
				if (SelectedModel.TileGroup != arg1.Item2)
					SelectedModel = Items.FirstOrDefault(d =>
							d.TileId == 0 &&
							d.TileGroup == arg1.Item2);

				// Every photo except the source becomes a candidate tile, so the loops below run
				// once per other photo in FilePaths.
				var filteredItems = FilePaths
						.Where(d => !d.Equals(model))
						.ToArray();

				// On the UI thread, tiles are built in one pass and added through the dispatcher.
				// Off the UI thread, each tile is built inside a dispatcher call so Items is only
				// read and changed there.
				if (Dispatcher.UIThread.CheckAccess())
				{
					var localItems = filteredItems
							.Select(d => new CustomItemModel(new TemplateModel(), 0)
							{
								Source = new Uri(d.FilePath!).LocalPath.EnsureHasNoSpace(),
							})
							.ToArray();
					// The root item of the group, if there is one. Each new tile is placed from
					// its position, and the root is then nudged so the next tile does not land on
					// the same spot.
					var remaining = Items
							.FirstOrDefault(d =>
									d.TileId == 0 &&
									d.TileGroup == arg1.Item2);

					// Loop counter. The do/while always runs at least once, so an empty
					// filteredItems still yields one tile.
					int x = filteredItems.Length;

					do
					{
						CustomItemModel a;

						// BitmapIndex is incremented before the comparison, so it carries across
						// calls. Once it passes the prebuilt items, fresh models are created
						// instead.
						if (localItems.Count() > ++BitmapIndex)
						{
							a = localItems[BitmapIndex];
						}
						else
						{
							a = new(new TemplateModel());
						}

						// Source is overwritten with the source model's path, so every tile shows
						// the same image whichever photo it was built for.
						a.Source = new Uri(model.FilePath!).LocalPath.EnsureHasNoSpace();
						a.TileGroup = arg1.Item2;
						// The tile id follows the shared BitmapIndex, not the tile's position in
						// localItems.
						a.TileId = BitmapIndex;

						if (remaining != null)
						{
							// Both axes take the same bounds: the root's position and twice that
							// minus 5. With SextonX = 20 the arguments are 20 and 35.
							a.SextonX = CalculateTileX(
									(double)remaining!.SextonX,
									(double)remaining.SextonX * 2 - 5
									);
							a.SextonY = CalculateTileY(
									(double)remaining!.SextonY,
									(double)remaining.SextonY * 2 - 5
									);

							// The root steps 2 units per tile and is capped at 99, the top of the
							// 0..99 range used for positions here.
							remaining.SextonX = Math.Min(99, remaining.SextonX + 2);
							remaining.SextonY = Math.Min(99, remaining.SextonY + 2);
						}
						await Dispatcher.UIThread.InvokeAsync(() =>
						{
							// Only freshly created models are added. Prebuilt ones at an index
							// inside localItems are never added to Items here.
							if (localItems.Count() <= BitmapIndex)
								Items.Add(a);
						});
						SetTemplate(a);
					}
					while (--x > 0);
				}
				else
				{

					// Off the UI thread, each tile is built and placed on the grid inside one
					// dispatcher call, so the grid lookups see the current Items.
					foreach (var file in filteredItems)
					{
						await Dispatcher.UIThread.InvokeAsync(async () =>
						{
							CustomItemModel a = new(new TemplateModel())
							{
								Source = new Uri(file.FilePath!).LocalPath.EnsureHasNoSpace(),
							};

							// The candidate photo's path is replaced at once by the source model's
							// path.
							a.Source = new Uri(model.FilePath!).LocalPath.EnsureHasNoSpace();
							a.TileGroup = arg1.Item2;
							// The id comes from the current Items count, so ids keep rising as
							// tiles are added one by one.
							a.TileId = Items.Count();


							// Looks for a free (XCount, YCount) cell next to the group's current
							// extent. A new column is opened on the last row, otherwise a new row
							// is started at column 0. The Max calls throw if the group has no
							// items yet.
							do
							{
								if (a.YCount == Items.Where(aw => aw.TileGroup == a.TileGroup).Max(d => d.YCount))
									a.XCount = Items.Where(aw => aw.TileGroup == a.TileGroup).Max(d => d.XCount) + 1;
								else if (a.XCount == 0)
									a.XCount = Items.Where(aw => aw.TileGroup == a.TileGroup).Max(d => d.XCount);
								else
									a.XCount = 0;

								if (a.XCount == 0)
									a.YCount = Items.Where(aw => aw.TileGroup == a.TileGroup).Max(d => d.YCount) + 1;
								else
									a.YCount = Items.Where(aw => aw.TileGroup == a.TileGroup).Max(d => d.YCount);


								// Stops as soon as no grouped item anywhere holds this cell,
								// whatever its group.
								if (Items.Count(ax => ax.TileGroup > 0 && ax.XCount == a.XCount && ax.YCount == a.YCount) == 0)
									break;
							}
							while (!Items.Where(d => d.TileGroup == a.TileGroup && a.TileId > 0).Select(d => new { d.YCount, d.XCount }).Contains(new { a.YCount, a.XCount }));

							// Bounded shift: when a column-0 tile shares the new row, later
							// columns are pushed right by one. The counter caps the pass at 31
							// tries in case the condition never changes.
							for (var c = 0; Items.Any(d => d.TileGroup == arg1.Item2 && d.TileId != 0 && d.XCount == 0 && a.YCount == 1);)
							{
								if (Items.Any(d => d.TileGroup == arg1.Item2 && d.TileId != 0 && d.XCount == 0 && a.YCount == d.YCount))
								{
									Items.Where(d => d.TileGroup == arg1.Item2
											&& d.TileId != 0
											&& d.XCount > a.XCount)
											.ToList()
											.ForEach(d =>
											{
												d.XCount += 1;
											});
									break;
								}
								c++;
								if (c > 30)
									break;
							}

							// Mirror pass for rows: when a row-0 tile clashes, tiles below are
							// pushed down by one. The same cap of 31 applies.
							for (var c = 0; Items.Any(d => d.TileGroup == arg1.Item2 && d.TileId != 0 && d.YCount == 0 && a.XCount == 1);)
							{
								if (Items.Any(d => d.TileGroup == arg1.Item2 && d.TileId != 0 && d.YCount == 0 && a.XCount == d.YCount))
								{
									Items.Where(d => d.TileGroup == arg1.Item2
											&& d.TileId != 0
											&& d.YCount > a.YCount)
											.ToList()
											.ForEach(d =>
											{
												d.YCount += 1;
											});
									break;
								}
								c++;
								if (c > 30)
									break;
							}

							Items.Add(a);

							SetTemplate(a);
						});
					}
				}

				// Keeps BitmapIndex at the last slot of Items, so the next UI-thread tiling run
				// starts after the existing items.
				Dispatcher.UIThread.Invoke(() => BitmapIndex = Items.Count - 1);
			}


			/// <summary>
			/// Adds a text watermark to the selected group. If the group has no tiles yet, it first
			/// builds a tiled image group from the preview photo.
			/// </summary>
			[RelayCommand]
			private async Task CreateText()
			{
				if (SelectedModel is null)
					return;

				var tileGroupItems = Items
						.Where(d => d.TileGroup == SelectedModel.TileGroup)
						.OrderBy(d => d.TileId)
						.ToArray();
				CustomItemModel tile;

				// A group made of only its root has no tiles, so a 512x512 tiled item is created
				// at the top-left (0,0) of the 0..99 range first.
				if (tileGroupItems.Count(d => d.TileId > 0) == 0)
				{
					double minx = 0, miny = 0, maxx = 99, maxy = 99;
					var itemModel = new ItemModel
					{
						TileId = 0,
						TileGroup = NewTileGroup,
						IsMainTile = false,
						SextonX = (int)minx,
						SextonY = (int)miny,
					};

					var items = SetTemplate(new(new(itemModel), 0)
					{
						Source = new Uri(SelectedImagesViewModel.PreviewPhoto!.FilePath!).LocalPath,
						Width = 512,
						Height = 512,
					}, true);

					// SetTemplate with true returns the created items. The first non-main one
					// becomes the selection and is marked as tiling set 3.
					SelectedModel = items.First(d => !d.IsMainTile);
					SelectedModel.IsTile = true;
					SelectedModel.TileSetId = 3;
					SetTemplate(SelectedModel);

					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						await CreateTiling(new(SelectedModel, SelectedModel.TileGroup));
					});

					// Re-read after tiling, because CreateTiling has added items to this group.
					tileGroupItems = Items
							.Where(d => d.TileGroup == SelectedModel.TileGroup)
							.OrderBy(d => d.TileId)
							.ToArray();
				}

				// The new text tile takes the next id after the existing tiles and copies the
				// selection's tiling flags.
				tile = new()
				{
					TileId = tileGroupItems.Count(d => d.TileId > 0) + 1,
					TileGroup = NewTileGroup,
					IsText = true,
					IsTile = SelectedModel.IsTile,
					TileSetId = SelectedModel.TileSetId,
					SextonX = 0,
					SextonY = 0,
				};
				Items.Add(tile);

				await Dispatcher.UIThread.InvokeAsync(async () =>
				{
					await CreateTiling(new(tile, tile.TileGroup));
				});
				SelectedModel = tile;

				// With at most two items in the group (root plus this text), the colouring is
				// switched so the text stands apart from the image.
				if (Items.Count(d => d.TileGroup == SelectedModel.TileGroup) <= 2)
					SelectedModel.SwitchColoring();

				PickMorePhotosCommand?.Execute(default!);

				await OpenTemplates();
				// Applies the template again to the group as it was before the text was added.
				tileGroupItems.ToList().ForEach(SetTemplate);
			}

			[RelayCommand]
			#region navigation commands
			async Task NavigateHome()
			{
				MainViewModel.CurrentPageViewModel = MainViewModel.ImageWatermark;
				IsModeButtonVisible = true;
			}

			[RelayCommand]
			async Task NavigateSelection()
			{
				// Stays on the current page when a mode is chosen but the selection page has not
				// been created yet.
				if (SelectedMode is not null && MainViewModel.ImageSelectionViewModel is null)
					return;

				MainViewModel.CurrentPageViewModel = MainViewModel.ImageSelectionViewModel;
				IsModeButtonVisible = false;
			}

			/// <summary>
			/// Lets the user add photos. Stops at the first file already in FilePaths, so one
			/// duplicate cancels the whole batch. Each new file is copied and gets a free numbered
			/// temp slot.
			/// </summary>
			[RelayCommand]
			private async Task PickMorePhotos()
			{
				IReadOnlyList<IStorageFile>? files = null;
				await Dispatcher.UIThread.InvokeAsync(async () =>
				{
					files = await IStorageManager.FileStorage.OpenFilePickerAsync(new()
					{
						SuggestedFileName = "watermark_",
						FileTypeFilter = TConstants.SaveFileTypesFilter,
					});
				});
				// A cancelled picker can return null. In that case files?.Count is null, not 0,
				// and the next line's files.Count is reached.
				if (files?.Count == 0)
					return;

				int length = files.Count;
				for (int i = 0; i < length; i++)
				{
					// Store paths come as URIs. They are unescaped so they match the plain local
					// paths kept in FilePaths.
					var localFilePath = System.Uri.UnescapeDataString(new Uri(files[i].Path.ToString()).LocalPath);

					if (FilePaths.Count(d => d.FilePath == localFilePath) != 0)
						return;
				}

				await Task.Run(async () =>
				{
					int length2 = files.Count;
					List<string> newFiles = new();
					for (int i = 0; i < length2; i++)
					{
						List<string> datPath = new()
						{
							System.Uri.UnescapeDataString(new Uri(files[i].Path.ToString()).LocalPath),
						};

						// These copy calls are not awaited, so the copies may still be running
						// while the loop goes on.
						IStorageManager.LocalCopyFilesAsync(datPath);
						IStorageManager.TempCopyFilesAsync(datPath);

						DocumentProcessor.EnsureFileAccess(datPath[0]);

						// For a photo that already has a temp folder in the session, the first
						// free N.png is taken with its N.thumb.png. Both names are listed as
						// files, so the list also holds paths that do not exist yet.
						if (Directory.Exists(Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(datPath[0]) + "/"))
						{
							string filterString = Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(datPath[0]) + "/";

							for (int j = 1; true; j++)
							{
								if (!File.Exists(filterString + j + ".png"))
								{
									datPath.Add(filterString + j + ".png");
									datPath.Add(filterString + j + ".thumb.png");
									break;
								}
							}
						}

						newFiles.AddRange(datPath);
					}

					// FilePaths and LeftFilePaths are bound to the UI, so they are only changed on
					// the UI thread. New entries start hidden with no image.
					await Dispatcher.UIThread.InvokeAsync(() =>
					{
						foreach(var file in newFiles)
						{
							var tFile = new TPhoto() { FilePath = file, ImageSource = null, IsVisible = false };
							FilePaths.Add(tFile);
							LeftFilePaths.Add(tFile);
						}
					});
				});
			}

			/// <summary>
			/// A tile of the selected group: not the main tile, and only in a real group (TileGroup
			/// above 0).
			/// </summary>
			bool IsSelectedGroupTile(ItemModel o) => o.TileGroup == SelectedModel.TileGroup && !o.IsMainTile && o.TileGroup > 0;
			bool IsNewFile(string o) => !FilePaths.Select(f => f.FilePath).Contains(o);
			/// <summary>
			/// Makes a 192-pixel thumbnail and puts it on the matching left-list entry. Nothing
			/// happens if none could be made or the entry has since gone.
			/// </summary>
			async ValueTask LoadThumbnailAsync(string file, CancellationToken cancellationToken)
			{
				var bitmap = SelectedImagesViewModel.EnsureThumbnail(file, 192, 50);
				if (bitmap is null)
					return;

				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					var item = LeftFilePaths.FirstOrDefault(x => x.FilePath == file);
					if (item is not null)
						item.CachedFilePath = bitmap;
				});
			}

			/// <summary>
			/// Renders the preview photo with its watermarks into temp/&lt;name&gt;/full.png and
			/// thumb.png beside the photo. If that folder cannot be made, the session directory is
			/// used instead.
			/// </summary>
			[RelayCommand]
			private async Task CreateImage()
			{
				var date = DateTime.UtcNow;

				// Announces every tile (TileId other than 0) as added, so tracked state is
				// refreshed before rendering.
				await MateTrackerCommand_CommandExecuted(null, new NotifyCollectionChangedEventArgs(
						NotifyCollectionChangedAction.Add, 
						Items.Where(d => d.TileId != 0).ToArray()));

				if(Dispatcher.UIThread.CheckAccess())
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						string sourcePath = System.Uri.UnescapeDataString(new Uri(SelectedImagesViewModel.PreviewPhoto!.FilePath!).LocalPath);
						string modelPath = System.Uri.UnescapeDataString(new Uri(SelectedImagesViewModel.PreviewPhoto!.FilePath!).LocalPath);
						string fileOut;
						string fileThumb;

						// A failure from a read-only photo folder or a bad path falls into the
						// catch, which builds the same layout under the session directory.
						try
						{
							fileOut = Path.GetDirectoryName(modelPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/full.png";
							fileThumb = Path.GetDirectoryName(modelPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/thumb.png";

							if (!Directory.Exists(Path.GetDirectoryName(modelPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/"))
								Directory.CreateDirectory(Path.GetDirectoryName(modelPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/");
						}
						catch
						{
							fileOut = Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/full.png";
							fileThumb = Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/thumb.png";

							if (!Directory.Exists(Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/"))
								Directory.CreateDirectory(Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/");
						}

						// awa runs only when no grouped items exist.
						if (Items.Count(d => d.TileGroup > 0) == 0)
							awa();

						awb(sourcePath, fileOut, fileThumb);
					});
				}
				else
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						string sourcePath = System.Uri.UnescapeDataString(new Uri(SelectedImagesViewModel.PreviewPhoto!.FilePath!).LocalPath);
						string modelPath = System.Uri.UnescapeDataString(new Uri(SelectedImagesViewModel.PreviewPhoto!.FilePath!).LocalPath);
						string fileOut;
						string fileThumb;

						try
						{
							fileOut = Path.GetDirectoryName(modelPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/full.png";
							fileThumb = Path.GetDirectoryName(modelPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/thumb.png";

							if (!Directory.Exists(Path.GetDirectoryName(modelPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/"))
								Directory.CreateDirectory(Path.GetDirectoryName(modelPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/");
						}
						catch
						{
							fileOut = Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/full.png";
							fileThumb = Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/thumb.png";

							if (!Directory.Exists(Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/"))
								Directory.CreateDirectory(Path.GetDirectoryName(StorageManager.SessionPath) + "/temp/" + Path.GetFileNameWithoutExtension(modelPath) + "/");
						}

						if (Items.Count(d => d.TileGroup > 0) == 0)
							awa();

						awb(sourcePath, fileOut, fileThumb);
					});
				}

				// Logs start and end times of day in seconds, for timing the render.
				var date5 = DateTime.UtcNow;
				Debug.WriteLine($"[{date.TimeOfDay.TotalSeconds},\t{date5.TimeOfDay.TotalSeconds}]");
			}

			/// <summary>
			/// Opens the output page. Item1 and Item2 must both be non-zero, otherwise nothing
			/// happens.
			/// </summary>
			[RelayCommand]
			private async Task NavigateToOutput(Tuple<double, double> arg1)
			{
				if (arg1 == null || arg1.Item1 == 0 || arg1.Item2 == 0)
					return;

				if (Dispatcher.UIThread.CheckAccess())
				{
					var photo = MainViewModel.ImageWatermark?.SelectedPhoto;
					// The index is clamped to 0..Count. A photo not found gives -1, which becomes
					// 0.
					ReturnId = photo != null ? Math.Clamp(FilePaths.IndexOf(photo.FilePath!), 0, FilePaths.Count) : 0;

					if (MainViewModel.ImageOutput is null)
						MainViewModel.ImageOutput = new(arg1);
					else
						MainViewModel.ImageOutput.Load(null, arg1);

					MainViewModel.CurrentPageViewModel = MainViewModel.ImageOutput;

					if (IsBurger)
						BurgerButtonClick(null, null);
				}
				else
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						// Off the UI thread, the index is pushed up by FilePaths.Count, so after
						// the clamp it always reaches Count unless no photo is selected.
						int photo = Dispatcher.UIThread.Invoke(() => MainViewModel.ImageWatermark?.SelectedPhoto != null
											   ? MainViewModel.ImageWatermark.FilePaths.IndexOf(MainViewModel.ImageWatermark.SelectedPhoto.FilePath!)
												+ MainViewModel.ImageWatermark.FilePaths.Count
											   : 0);
						ReturnId = Math.Clamp(photo, 0, FilePaths.Count);

						MainViewModel.ImageOutput ??= new();
						MainViewModel.CurrentPageViewModel = MainViewModel.ImageOutput;
						MainViewModel.ImageOutput.Load(null, arg1);

						if (IsBurger)
							BurgerButtonClick(null, null);
					});
				}
			}
			#endregion
			#region photo commands
			/// <summary>
			/// Removes a photo and every item whose TileSetId equals its index, then reports the
			/// removed items to the tracker. A photo not in the list does nothing.
			/// </summary>
			[RelayCommand]
			async Task RemovePhoto(TPhoto? file)
			{
				int index = FilePaths.IndexOf(file);
				if (index < 0)
					return;

				// Closes the burger panel first if it was showing the photo being removed.
				if (SelectedImagesViewModel.PreviewPhoto == file && BurgerMode == 1)
					BurgerButtonClick(null, EventArgs.Empty);

				// Items are matched by the index taken before removal. TileSetId values of later
				// photos are left as they were, while their indexes drop by one.
				var removed = Items.Where(d => d.TileSetId == index).ToArray();
				removed.ToList().ForEach(d => Items.Remove(d));

				FilePaths.RemoveAt(index);
				if (FilePaths.Count == 0)
					SelectedImagesViewModel.PreviewPhoto = default;

				// When the removed photo was being previewed, the preview moves to the first
				// remaining photo, or null.
				if (SelectedImagesViewModel.PreviewPhoto == file)
					SelectedImagesViewModel.PreviewPhoto = FilePaths.FirstOrDefault();

				RemoveUnusedPhotos_CheckedChanged(null, default);

				await MateTrackerCommand_CommandExecuted(null, new NotifyCollectionChangedEventArgs(
						NotifyCollectionChangedAction.Remove,
						removed));
			}

			[RelayCommand]
			private async Task ShowDeleteButton(TPhoto? file)
			{
				if (file is null)
					return;

				file.IsVisible = true;
			}

			[RelayCommand]
			private async Task HideDeleteButton(TPhoto? file)
			{
				if (file is null)
					return;

				file.IsVisible = false;
			}

			/// <summary>
			/// Switches the vertical alignment between Top and Bottom. In multi-select each
			/// selected item is moved and flipped, then its group is tiled again. In single mode
			/// only SelectedModel is handled.
			/// </summary>
			[RelayCommand]
			private async Task SetVerticalAlignment()
			{
				if (SelectionMode != TListMode.Single && SelectedModels.Count != 0)
				{
					ItemModel[] collection = SelectedModels.ToArray();

					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						// SelectedModels is walked again inside the loop body. Each model's group
						// is read on the UI thread before it is changed.
						foreach (var model in SelectedModels)
						{
							var containered = Dispatcher.UIThread.Invoke(() => SelectedModels.Where(d => d.TileGroup == model.TileGroup).ToArray());

							await Dispatcher.UIThread.InvokeAsync(() =>
							{
								foreach (ItemModel itemModel in containered)
								{
									// A main tile of its own group is not moved. Only its
									// IsMainTile flag is flipped below.
									if (itemModel == model && model.IsMainTile)
										break;

									var tile = Items.Where(d => d.TileGroup == model.TileGroup
									&& d.TileId > 0)
										.OrderBy(d => d.TileId)
										.ToArray();

									// Half the column count, rounded. With columns 0..4 it is
									// (4+1)/2 = 2.5, rounded by RoundOff. Main tiles move at least
									// that far right.
									double half = ((double) (tile!.Max(d => d.XCount) + 1) / 2).RoundOff();
									int maxY = tile!.Max(d => d.YCount) + 1;

									if (itemModel.IsMainTile)
									{
										itemModel.VerticalAlignment = Models.EVAlignment.Top;

										itemModel.XCount = (int) Math.Max(half, itemModel.XCount - 1);
									}
									else
									{
										itemModel.VerticalAlignment = Models.EVAlignment.Bottom;

										itemModel.XCount = (int) Math.Min(tile!.Max(d => d.XCount), itemModel.XCount + 1);
									}

									// Starts the tile one row below the group's last row, then
									// steps away from taken cells.
									itemModel.YCount = maxY;

									// Steps away from any main tile's cell, upward for main tiles
									// and downward otherwise, for at most 131 steps.
									for (var c = 0;
											tile
													   .Where(d => d.IsMainTile)
													   .Select(d => new { d.YCount, d.XCount })
													   .Contains(new { itemModel.YCount, itemModel.XCount });)
									{
										if (itemModel.IsMainTile)
											--itemModel.YCount;
										else
											++itemModel.YCount;

										c++;
										if (c > 130)
											break;
									}

									// Same stepping against every tile in the group, so the chosen
									// cell is free.
									for (var c = 0;
										Items.Where(d => d.TileGroup == model.TileGroup
												&& d.TileId > 0)
												.Select(d => new { d.YCount, d.XCount })
												.Contains(new { itemModel.YCount, itemModel.XCount });)
									{
										if (itemModel.IsMainTile)
											--itemModel.YCount;
										else
											++itemModel.YCount;

										c++;
										if (c > 130)
											break;
									}

									// Stepping up can go below zero, so both coordinates are
									// clamped to 0.
									itemModel.YCount = Math.Max(0, itemModel.YCount);
									itemModel.XCount = Math.Max(0, itemModel.XCount);

									break;
								}

								// The flag is flipped after the move, so the branch above used the
								// state from before.
								model.IsMainTile = !model.IsMainTile;

								// A new main tile is moved after the later tiles of its group in
								// Items. The first later tile is then moved off the main tile's
								// row in 2-unit steps, at most 5 each, within 0..99.
								if (model.IsMainTile)
								{
									int id = model.TileId;
									var otherItems = Items.Where(aaa => aaa.TileId > id
											&& aaa.TileGroup == model.TileGroup)
											.ToList();

									int modelIndex = Items.IndexOf(model),
										modelY = model.SextonY;

									if (otherItems.Count > 0)
									{
										int index = Items.IndexOf(otherItems[0]);
										if (index > modelIndex)
											Items.Move(
												Items.IndexOf(model),
												Items.IndexOf(otherItems[^1]) + 1);
										if (index < modelIndex)
											Items.Move(
												Items.IndexOf(model),
												Items.Count - 1);

										// index was taken before Move, so Items[index] may now
										// point at another item than otherItems[0].
										for (
												int i = 0;
												i < 5 && Items[index].SextonY == modelY;
												i++
										)
										{
											if (Items[index].SextonX <= 50)
												Items[index].SextonX += 2;
											else
												Items[index].SextonX -= 2;
										}
										for (
												int i = 0;
												i < 5 && Items[index].SextonY > modelY && Items[index].SextonY < 99;
												i++
										)
											Items[index].SextonY = Math.Min(99, Items[index].SextonY + 2);

										for (
												int i = 0;
												i < 5 && Items[index].SextonY < modelY && Items[index].SextonY > 0;
												i++
										)
											Items[index].SextonY = Math.Max(0, Items[index].SextonY - 2);
									}
								}

							});
						}

						// Tiling is rebuilt for every item in the earlier copy, since
						// SelectedModels may have changed meanwhile.
						int collectionLength = collection.Length;
						for (var i = 0; i < collectionLength; i++)
						{
							ItemModel? itemModel = collection[i];
							if (itemModel is null)
								continue;

							await Dispatcher.UIThread.InvokeAsync(async () =>
							{
								await CreateTiling(new(itemModel, itemModel.TileGroup));
							});
						}

						Dispatcher.UIThread.Invoke(() => BitmapIndex = Items.Count - 1);
					});

					return;
				}

				if (SelectedModel is null)
					return;

				// Single-item path. It uses the same rules as above, with no flip of IsMainTile.
				// Max throws if the group has no tiles above id 0.
				var tile2= Items.Where(d => d.TileGroup == SelectedModel.TileGroup
				&& d.TileId > 0)
					.OrderBy(d => d.TileId)
					.ToArray();

				double half2 = ((double) (tile2!.Max(d => d.XCount) + 1) / 2).RoundOff();
				int maxY2 = tile2!.Max(d => d.YCount) + 1;

				if (SelectedModel.IsMainTile)
				{
					SelectedModel.VerticalAlignment = Models.EVAlignment.Top;

					SelectedModel.XCount = (int) Math.Max(half2, SelectedModel.XCount - 1);
				}
				else
				{
					SelectedModel.VerticalAlignment = Models.EVAlignment.Bottom;

					SelectedModel.XCount = (int) Math.Min(tile2!.Max(d => d.XCount), SelectedModel.XCount + 1);
				}

				SelectedModel.YCount = maxY2;

				for (var c = 0;
						tile2
										   .Where(d => d.IsMainTile)
										   .Select(d => new { d.YCount, d.XCount })
										   .Contains(new { SelectedModel.YCount, SelectedModel.XCount });)
				{
					if (SelectedModel.IsMainTile)
						--SelectedModel.YCount;
					else
						++SelectedModel.YCount;

					c++;
					if (c > 130)
						break;
				}

				for (var c = 0;
					Items.Where(d => d.TileGroup == SelectedModel.TileGroup
							&& d.TileId > 0)
							.Select(d => new { d.YCount, d.XCount })
							.Contains(new { SelectedModel.YCount, SelectedModel.XCount });)
				{
					if (SelectedModel.IsMainTile)
						--SelectedModel.YCount;
					else
						++SelectedModel.YCount;

					c++;
					if (c > 130)
						break;
				}

				SelectedModel.YCount = Math.Max(0, SelectedModel.YCount);
				SelectedModel.XCount = Math.Max(0, SelectedModel.XCount);

				await SetTemplateCommand_CommandExecuted(null, new(SelectedModel, SelectedModel.TileGroup));
			}

			/// <summary>
			/// The horizontal twin of SetVerticalAlignment, switching Left and Right with rows and
			/// columns swapped. Here the per-item loop stops on a selected item that is not a main
			/// tile.
			/// </summary>
			[RelayCommand]
			private async Task SetHorizontalAlignment()
			{
				if (SelectionMode != TListMode.Single && SelectedModels.Count != 0)
				{
					ItemModel[] collection = SelectedModels.ToArray();

					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						foreach (var model in SelectedModels)
						{
							var containered = Dispatcher.UIThread.Invoke(() => SelectedModels.Where(d => d.TileGroup == model.TileGroup).ToArray());

							await Dispatcher.UIThread.InvokeAsync(() =>
							{
								foreach (ItemModel itemModel in containered)
								{
									if (itemModel == model && !model.IsMainTile)
										break;

									var tile = Items.Where(d => d.TileGroup == model.TileGroup
										   && d.TileId > 0)
										   .OrderBy(d => d.TileId)
										   .ToArray();

									// Half the row count, rounded. Main tiles stay at least that
									// many rows down.
									double half = ((double) (tile!.Max(d => d.YCount) + 1) / 2).RoundOff();
									int maxX = tile!.Max(d => d.XCount) + 1;

									if(itemModel.IsMainTile)
									{
										itemModel.HorizontalAlignment = Models.EHAlignment.Left;

										itemModel.YCount = (int) Math.Max(half, itemModel.YCount - 1);
									}
									else
									{
										itemModel.HorizontalAlignment = Models.EHAlignment.Right;

										itemModel.YCount = (int) Math.Min(tile!.Max(d => d.YCount), itemModel.YCount + 1);
									}

									// Starts one column past the group's last column, then steps
									// left for main tiles or right otherwise until the cell is
									// free.
									itemModel.XCount = maxX;

									for (var c = 0;
											tile
													  .Where(d => d.IsMainTile)
													  .Select(d => new { d.YCount, d.XCount })
													  .Contains(new { itemModel.YCount, itemModel.XCount });)
									{
										if (itemModel.IsMainTile)
											--itemModel.XCount;
										else
											++itemModel.XCount;

										c++;
										if (c > 130)
											break;
									}

									for (var c = 0;
										Items.Where(d => d.TileGroup == model.TileGroup
												&& d.TileId > 0)
												.Select(d => new { d.YCount, d.XCount })
												.Contains(new { itemModel.YCount, itemModel.XCount });)
									{
										if (itemModel.IsMainTile)
											--itemModel.XCount;
										else
											++itemModel.XCount;

										c++;
										if (c > 130)
											break;
									}

									itemModel.YCount = Math.Max(0, itemModel.YCount);
									itemModel.XCount = Math.Max(0, itemModel.XCount);

									break;
								}

								model.IsMainTile = !model.IsMainTile;

								if(model.IsMainTile)
								{
									int id = model.TileId;
									var otherItems = Items.Where(aaa => aaa.TileId > id
									   && aaa.TileGroup == model.TileGroup)
									   .ToList();

									int modelIndex = Items.IndexOf(model),
										modelX = model.SextonX;

									if(otherItems.Count > 0)
									{
										int index = Items.IndexOf(otherItems[0]);
										if (index > modelIndex)
											Items.Move(
												Items.IndexOf(model),
												Items.IndexOf(otherItems[^1]) + 1);
										if (index < modelIndex)
											Items.Move(
												Items.IndexOf(model),
												Items.Count - 1);

										for (
												int i = 0;
												i < 5 && Items[index].SextonX == modelX;
												i++
										)
										{
											if (Items[index].SextonY <= 50)
												Items[index].SextonY += 2;
											else
												Items[index].SextonY -= 2;
										}
										for (
												int i = 0;
												i < 5 && Items[index].SextonX > modelX && Items[index].SextonX < 99;
												i++
										)
											Items[index].SextonX = Math.Min(99, Items[index].SextonX + 2);

										for (
												int i = 0;
												i < 5 && Items[index].SextonX < modelX && Items[index].SextonX > 0;
												i++
										)
											Items[index].SextonX = Math.Max(0, Items[index].SextonX - 2);
									}
								}

							});
						}

						int collectionLength = collection.Length;
						for (var i = 0; i < collectionLength; i++)
						{
							ItemModel? itemModel = collection[i];
							if (itemModel is null)
								continue;

							await Dispatcher.UIThread.InvokeAsync(async () =>
							{
								await CreateTiling(new(itemModel, itemModel.TileGroup));
							});
						}

						Dispatcher.UIThread.Invoke(() => BitmapIndex = Items.Count - 1);
					});

					return;
				}

				if (SelectedModel is null)
					return;

				var tile2 = Items.Where(d => d.TileGroup == SelectedModel.TileGroup
					   && d.TileId > 0)
					   .OrderBy(d => d.TileId)
					   .ToArray();

				double half2 = ((double) (tile2!.Max(d => d.YCount) + 1) / 2).RoundOff();
				int maxX2 = tile2!.Max(d => d.XCount) + 1;

				if (SelectedModel.IsMainTile)
				{
					SelectedModel.HorizontalAlignment = Models.EHAlignment.Left;

					SelectedModel.YCount = (int) Math.Max(half2, SelectedModel.YCount - 1);
				}
				else
				{
					SelectedModel.HorizontalAlignment = Models.EHAlignment.Right;

					SelectedModel.YCount = (int) Math.Min(tile2!.Max(d => d.YCount), SelectedModel.YCount + 1);
				}

				SelectedModel.XCount = maxX2;

				for (var c = 0;
						tile2
										  .Where(d => d.IsMainTile)
										  .Select(d => new { d.YCount, d.XCount })
										  .Contains(new { SelectedModel.YCount, SelectedModel.XCount });)
				{
					if (SelectedModel.IsMainTile)
						--SelectedModel.XCount;
					else
						++SelectedModel.XCount;

					c++;
					if (c > 130)
						break;
				}

				for (var c = 0;
					Items.Where(d => d.TileGroup == SelectedModel.TileGroup
							&& d.TileId > 0)
							.Select(d => new { d.YCount, d.XCount })
							.Contains(new { SelectedModel.YCount, SelectedModel.XCount });)
				{
					if (SelectedModel.IsMainTile)
						--SelectedModel.XCount;
					else
						++SelectedModel.XCount;

					c++;
					if (c > 130)
						break;
				}

				SelectedModel.YCount = Math.Max(0, SelectedModel.YCount);
				SelectedModel.XCount = Math.Max(0, SelectedModel.XCount);

				await SetTemplateCommand_CommandExecuted(null, new(SelectedModel, SelectedModel.TileGroup));
			}

			[RelayCommand]
			private async Task SetTemplate(Tuple<ImageInfo, int> arg1)
			{
				await SetTemplateCommand_CommandExecuted(null, arg1);
			}

			/// <summary>
			/// Applies the chosen template to a photo as a tiled item over the full 0..100 range.
			/// Alignments are clamped so Top or Left stays, Center becomes Bottom or Right, and
			/// anything else falls to the default.
			/// </summary>
			[RelayCommand]
			private async Task SetStartTemplate(Tuple<ImageInfo, int> arg1)
			{
				// Both branches do the same work through the dispatcher. Null input or a missing
				// template returns before that.
				if (arg1 == null || arg1.Item1 is null || !Dispatcher.UIThread.CheckAccess() || SelectedTemplateModel is null)
				{
					if (arg1 is null || arg1.Item1 is null || SelectedTemplateModel is null)
						return;

					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						await SetTemplateCommand_CommandExecuted(null, new(new(
								arg1.Item1)
						{
							MaxSextonX = 100,
							MinSextonX = 0,
							MaxSextonY = 100,
							MinSextonY = 0,
							IsTile = true,
							TileSetId = FilePaths.IndexOf(arg1.Item1),
							VerticalAlignment = SelectedTemplateModel.VerticalAlignment.Clamp(Models.EVAlignment.Top, Models.EVAlignment.Center) switch { Models.EVAlignment.Top => Models.EVAlignment.Top, Models.EVAlignment.Center => Models.EVAlignment.Bottom, _ => default },
							HorizontalAlignment = SelectedTemplateModel.HorizontalAlignment.Clamp(Models.EHAlignment.Left, Models.EHAlignment.Center) switch { Models.EHAlignment.Left => Models.EHAlignment.Left, Models.EHAlignment.Center => Models.EHAlignment.Right, _ => default },
							VerticalIntervalOffset = SelectedTemplateModel.VerticalIntervalOffset,
							HorizontalIntervalOffset = SelectedTemplateModel.HorizontalIntervalOffset,
							IntervalMargin = SelectedTemplateModel.IntervalMargin,
						}, 0)
						{
							Source = new Uri(
									SelectedImagesViewModel.PreviewPhoto?.FilePath!
							).LocalPath,
						}, true);
					});
				}
				else
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{

						await SetTemplateCommand_CommandExecuted(null, new(new(
								arg1.Item1)
						{
							MaxSextonX = 100,
							MinSextonX = 0,
							MaxSextonY = 100,
							MinSextonY = 0,
							IsTile = true,
							TileSetId = FilePaths.IndexOf(arg1.Item1),
							VerticalAlignment = SelectedTemplateModel.VerticalAlignment.Clamp(Models.EVAlignment.Top, Models.EVAlignment.Center) switch { Models.EVAlignment.Top => Models.EVAlignment.Top, Models.EVAlignment.Center => Models.EVAlignment.Bottom, _ => default },
							HorizontalAlignment = SelectedTemplateModel.HorizontalAlignment.Clamp(Models.EHAlignment.Left, Models.EHAlignment.Center) switch { Models.EHAlignment.Left => Models.EHAlignment.Left, Models.EHAlignment.Center => Models.EHAlignment.Right, _ => default },
							VerticalIntervalOffset = SelectedTemplateModel.VerticalIntervalOffset,
							HorizontalIntervalOffset = SelectedTemplateModel.HorizontalIntervalOffset,
							IntervalMargin = SelectedTemplateModel.IntervalMargin,
						}, 0)
						{
							Source = new Uri(
									SelectedImagesViewModel.PreviewPhoto?.FilePath!
							).LocalPath,
						}, true);
					});
				}
			}

			[RelayCommand]
			private async Task SetSavedTemplate(Tuple<ImageInfo, int> arg1)
			{
				if (arg1 == null || arg1.Item1 == null)
					return;

				if (!Dispatcher.UIThread.CheckAccess())
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						await SetSavedTemplateCommand_CommandExecuted(null, new(arg1.Item1, arg1.Item2));
					});
				}
				else
					SetSavedTemplateCommand_CommandExecuted(null, new(arg1.Item1, arg1.Item2));
			}

			[RelayCommand]
			private async Task UpdateAfterTemplate()
			{
				if (SelectedModel is null)
					return;

				var items = Items.ToArray();

				// Root items (TileId 0) that are tiled and not custom are shown again before the
				// template is reapplied.
				if (ShouldReloadVisibility)
				{
					items.Where(d => d.IsTile && !d.IsCustom && d.TileId == 0).ToList().ForEach(d => d.IsVisible = true);
				}

				await SetTemplateCommand_CommandExecuted(null, new(SelectedModel, SelectedModel.TileGroup));

				// Ordered by IsMainTile, so non-main tiles are applied first and main tiles last.
				items.OrderBy(d => d.IsMainTile)
						.Where(d => d.IsTile && d.TileGroup == SelectedModel.TileGroup)
						.ToList().ForEach(SetTemplate);
			}

			[RelayCommand]
			private async Task OpenTemplates()
			{
				if (!Dispatcher.UIThread.CheckAccess())
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						await this.OpenTemplatesCommand_CommandExecuted();
					});
				}
				else
					await this.OpenTemplatesCommand_CommandExecuted();
			}

			[RelayCommand]
			private async Task OpenSavedTemplates()
			{
				if (!Dispatcher.UIThread.CheckAccess())
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						var path = Path.Combine(StorageManager.SessionPath, "TemplatePresets");
						if (!Directory.Exists(path))
							Directory.CreateDirectory(path);
						// Opens the presets folder in Windows Explorer. The folder is created
						// first so the process gets a path that exists.
						Process.Start("explorer.exe", path);
					});
				}
				else
				{
					var path = Path.Combine(StorageManager.SessionPath, "TemplatePresets");
					if (!Directory.Exists(path))
						Directory.CreateDirectory(path);
					Process.Start("explorer.exe", path);
				}
			}

			[RelayCommand]
			private async Task OpenEditPopup()
			{
				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					if (MainViewModel.EditPopup is null)
					{
						MainViewModel.EditPopup = new();

						// The first time the popup is made, the current items and the position,
						// main-tile and opacity properties are sent to its tracker in the
						// background. The popup is shown at once without waiting.
						Task.Run(async () =>
						{
							await MainViewModel.EditPopup.MateTracker?.CollectionChanged?.Invoke(
									MainViewModel.EditPopup.MateTracker,
									new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Add, Items.ToList()));

							await MainViewModel.EditPopup.MateTracker?.PropertyChanged?.Invoke(
									MainViewModel.EditPopup.MateTracker,
									new PropertyChangedEventArgs(nameof(CustomItemModel.SextonX)));
							await MainViewModel.EditPopup.MateTracker?.PropertyChanged?.Invoke(
									MainViewModel.EditPopup.MateTracker,
									new PropertyChangedEventArgs(nameof(CustomItemModel.SextonY)));
							await MainViewModel.EditPopup.MateTracker?.PropertyChanged?.Invoke(
									MainViewModel.EditPopup.MateTracker,
									new PropertyChangedEventArgs(nameof(CustomItemModel.IsMainTile)));
							await MainViewModel.EditPopup.MateTracker?.PropertyChanged?.Invoke(
									MainViewModel.EditPopup.MateTracker,
									new PropertyChangedEventArgs(nameof(CustomItemModel.Opacity)));
						});
					}

					MainViewModel.ImageWatermarkViewModel = this;
					// Each call toggles whether the popup is shown.
					MainViewModel.EditPopup.IsVisible = !MainViewModel.EditPopup.IsVisible;
				});
			}

			[RelayCommand]
			private async Task RemoveTiling()
			{
				if (SelectedModel is null)
					return;

				if (!Dispatcher.UIThread.CheckAccess())
				{
					await Dispatcher.UIThread.InvokeAsync(async () =>
					{
						await RemoveTilingCommand_CommandExecuted(null, null);
					});
				}
				else
					await RemoveTilingCommand_CommandExecuted(null, null);
			}

			/// <summary>
			/// Inserts a copy of the selected tile right after it, offset 2 units toward the
			/// centre: down or right below 50, up or left above 49.
			/// </summary>
			[RelayCommand]
			private async Task AddC()
			{
				var TileGroupItems = Items.Where(d => d.TileGroup == SelectedModel!.TileGroup).ToArray();

				var index = Item_TileGroup_SelectedIndex;
				// Item_TileGroup_SelectedIndex indexes into this group's items, but the insert
				// below uses it as an index into the whole Items list.
				var item = TileGroupItems[index];

				Items.Insert(index + 1, new()
				{
					TileId = TileGroupItems.FirstOrDefault(d => d.TileGroup == item.TileGroup).TileId + 1,
					TileGroup = item.TileGroup,
					SextonX = item.SextonX + (item.SextonX > 49 ? -2 : 2),
					SextonY = item.SextonY + (item.SextonY > 49 ? -2 : 2),
					PresetName = item.PresetName,
					IntervalMargin = item.IntervalMargin,
					VerticalIntervalOffset = item.VerticalIntervalOffset,
					HorizontalIntervalOffset = item.HorizontalIntervalOffset,
					IsText = item.IsText
				});

				await Dispatcher.UIThread.InvokeAsync(async () =>
				{
					await CreateTiling(new(Items[index + 1], Items[index + 1].TileGroup));
				});
			}

			[RelayCommand]
			private async Task OpenShadowColor()
			{
				MainViewModel.ShadowColorPopup??= new();

				MainViewModel.ShadowColorPopup.ImageWatermarkViewModel = this;
				MainViewModel.ShadowColorPopup.IsVisible = !MainViewModel.ShadowColorPopup.IsVisible;
			}

			[RelayCommand]
			public async Task MoveX(int arg1)
			{
				// Moves the single selection, or every selected item in multi-select, by arg1
				// units.
				var selectedModels = SelectionMode == TListMode.Single || SelectedModels.Count == 0 ? [SelectedModel] : SelectedModels.ToArray();

				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					for (int i = 0; i < selectedModels.Length; i++)
					{
						// Clamped to -99..199, so an item can be pushed outside the 0..99 view.
						// The += has already written the unclamped value before the clamp.
						selectedModels[i]!.SextonX = Consts.Clamp(selectedModels[i]!.SextonX += arg1, -99, 199);
						UpdateTemplateCommand.Execute(selectedModels[i]);
					}
				});
			}

			[RelayCommand]
			public async Task MoveY(int arg1)
			{
				var selectedModels = SelectionMode == TListMode.Single || SelectedModels.Count == 0 ? [SelectedModel] : SelectedModels.ToArray();

				await Dispatcher.UIThread.InvokeAsync(() =>
				{
					for (int i = 0; i < selectedModels.Length; i++)
					{
						// The vertical range is -99..99, narrower than the horizontal one.
						selectedModels[i]!.SextonY = Consts.Clamp(selectedModels[i]!.SextonY += arg1, -99, 99);
						UpdateTemplateCommand.Execute(selectedModels[i]);
					}
				});
			}

			[RelayCommand]
			private async Task ItemTextChanged()
			{
				if(!Dispatcher.UIThread.CheckAccess())
					await Dispatcher.UIThread.InvokeAsync(() => UpdateTemplateCommand_CommandExecuted(null, new(SelectedModel, SelectedModel.TileGroup)));
				else
					await UpdateTemplateCommand_CommandExecuted(null, new(SelectedModel, SelectedModel.TileGroup));
			}

			[RelayCommand]
			private async Task FilterFiles(string? other)
			{
				// While unused photos are being removed, the filter text is ignored and the list
				// is rebuilt by that path.
				if(RemoveUnusedPhotos)
				{
					await RemoveUnusedPhotosCommand_CommandExecuted(null, new());

					return;
				}

				FilesWatcher.Filter = other;

				await FileWatcherCommand_CommandExecuted(null, new());
			}
			#endregion
}
