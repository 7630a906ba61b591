/*
 * Holds one watermark mark, text or image, as observable state for Avalonia bindings, with its
 * tiling, shadow and gradient settings. The observable fields raise change notifications through
 * their generated properties, while the plain properties further down do not. Several constructors
 * and CopyFast create copies, and each carries over a different set of fields: CompactItemModel
 * input is rescaled and rebuilt, while the tagged constructor and CopyFast deep-copy colours and
 * gradients and resolve the font file through one static cache. The static comparers walk two
 * lists item by item in index order, and AreItemModelListsAlike ignores only borders and
 * alignments.
 */
using Avalonia;
using Avalonia.Collections;
using Avalonia.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace WatermarkDesktop.Models;

public partial class ItemModel : ObservableObject {
    /// <summary>
    /// The initializer runs before any constructor body, so each new instance, every copy included,
    /// takes the current value of Singleton.ItemModelId and advances it; no copy path carries the
    /// source's Id over.
    /// </summary>
    public int Id { get; set; } = Singleton.ItemModelId++;

    [ObservableProperty] private float size;
    [ObservableProperty] private string text = string.Empty;
    [ObservableProperty] private double width;
    [ObservableProperty] private double height;
    [ObservableProperty] private bool isDiagonal = false;
    /// <summary>
    /// Starts as a fresh TFont; OnFontChanging below rejects null, so through the property Font can
    /// be replaced but never cleared.
    /// </summary>
    [ObservableProperty] private TFont font = new TFont();
    [ObservableProperty] private string fontFamily = string.Empty;
    [ObservableProperty] private float transparency;
    [ObservableProperty] private int rotation;
    [ObservableProperty] private bool isImage = false;
    [ObservableProperty] private bool isText = false;
    [ObservableProperty] private bool isBold = false;
    [ObservableProperty] private bool isItalic = false;
    [ObservableProperty] private bool isUnderline = false;
    [ObservableProperty] private string imagePath = string.Empty;
    [ObservableProperty] private Color color = Color.FromArgb(255, 255, 255, 255);
    [ObservableProperty] private double xPos;
    [ObservableProperty] private double yPos;
    [ObservableProperty] private double xBorder = -1;
    [ObservableProperty] private double yBorder = -1;
    [ObservableProperty] private VerticalWatermarkAlignment vAlignment;
    [ObservableProperty] private HorizontalWatermarkAlignment hAlignment;



    /// <summary>
    /// Starts null; once a brush is assigned through the property, OnSelectedGradientChanging stops
    /// it being set back to null that way.
    /// </summary>
    [ObservableProperty] private LinearGradientBrush selectedGradient;
    [ObservableProperty] private bool isGradientSelected = false;
    [ObservableProperty] private bool isMainTile;
    [ObservableProperty] private int tileGroup = -1;
    [ObservableProperty] private bool isTileVisible;
    [ObservableProperty] private int tileId = -1;
    [ObservableProperty] private bool switcher;
    [ObservableProperty] private bool isVerticalCentered;
    [ObservableProperty] private bool isHorizontalCentered;
    [ObservableProperty] private int tileIndex = -1;
    [ObservableProperty] private bool isSelected;
    [ObservableProperty] private bool isSelectedForAll;
    [ObservableProperty] private double xPosButton1;
    [ObservableProperty] private double xPosButton2;
    [ObservableProperty] private double yPosButton;
    [ObservableProperty] private bool freezeX;
    [ObservableProperty] private bool freezeY;
    [ObservableProperty] private int blurRadius = 10;
    [ObservableProperty] private double shadowOpacity;
    [ObservableProperty] private Color shadowColor = Color.FromArgb(255, 25, 25, 25);
    /// <summary>
    /// Plain field with no change notification; the tagged copy constructor and CopyFast set it
    /// true, and the other constructors leave it false.
    /// </summary>
    public bool isNotTemplate = false;

    /// <summary>
    /// These plain properties raise no change notification, so bound views do not see later changes
    /// to them.
    /// </summary>
    public string Base64Photo { get; set; } = string.Empty;
    public double ScaleCoff { get; set; } = 1;
    public double XScaleCoff { get; set; } = 1;
    public double YScaleCoff { get; set; } = 1;

    public ItemModel() {
    }

    /// <summary>
    /// Shallow copy through the generated setters: Font and SelectedGradient become the very
    /// objects the source holds, so editing one brush's stops shows in both. TileGroup, TileId,
    /// IsTileVisible, selection, button positions, freeze flags and scale factors are not copied,
    /// so the copy sits outside the source's tile group even though TileIndex carries over.
    /// </summary>
    public ItemModel(ItemModel model) {
        Size = model.Size;
        Width = model.Width;
        Height = model.Height;
        Text = model.Text;
        Font = model.Font;
        FontFamily = model.FontFamily;
        Transparency = model.Transparency;
        Rotation = model.Rotation;
        IsImage = model.IsImage;
        IsText = model.IsText;
        IsBold = model.IsBold;
        IsItalic = model.IsItalic;
        IsUnderline = model.IsUnderline;
        ImagePath = model.ImagePath;
        IsDiagonal = model.IsDiagonal;
        TileIndex = model.TileIndex;
        Color = model.Color;
        XPos = model.XPos;
        YPos = model.YPos;
        XBorder = model.xBorder;
        YBorder = model.yBorder;
        VAlignment = model.VAlignment;
        HAlignment = model.HAlignment;
        SelectedGradient = model.SelectedGradient;
        IsGradientSelected = model.IsGradientSelected;
        // Forced false rather than copied, so a copy of a group's main mark is never taken as a
        // second main mark.
        IsMainTile = false;
        ShadowColor = model.ShadowColor;
        ShadowOpacity = model.ShadowOpacity;
        BlurRadius = model.BlurRadius;
    }
    /// <summary>
    /// The generated setter only notifies when the value differs, so this raises PropertyChanged
    /// for Text without assigning it, making bindings re-read the current value.
    /// </summary>
    public void NotifyTextChanged() {
        OnPropertyChanged(nameof(Text));
    }
    /// <summary>
    /// None of the constructors or CopyFast below carries IsWatermarkCopyright over, and the list
    /// comparers ignore it.
    /// </summary>
    public double SpaceSize { get; set; } = 0;
    public bool IsWatermarkCopyright { get; set; } = false;

    /// <summary>
    /// Rebuilds a mark from a CompactItemModel. With flag true, Size, Width and Height are
    /// multiplied by the larger of XScaleCoff and YScaleCoff: Size 20 with XScaleCoff 1.5 and
    /// YScaleCoff 2 becomes 40. XPos, YPos and this instance's own scale properties stay at their
    /// defaults.
    /// </summary>
    public ItemModel(CompactItemModel model, bool flag) {
        if ( flag ) {
            Size = model.Size * (model.XScaleCoff > model.YScaleCoff ? ( float ) model.XScaleCoff : ( float ) model.YScaleCoff);
            Width = model.Width * (model.XScaleCoff > model.YScaleCoff ? ( float ) model.XScaleCoff : ( float ) model.YScaleCoff);
            Height = model.Height * (model.XScaleCoff > model.YScaleCoff ? ( float ) model.XScaleCoff : ( float ) model.YScaleCoff);
        } else {
            Size = model.Size;
            Width = model.Width;
            Height = model.Height;
        }


        XBorder = model.XBorder;
        YBorder = model.YBorder;
        Text = model.Text;
        IsDiagonal = model.IsDiagonal;
        SpaceSize = model.SpaceSize;
        // Font is rebuilt with a null Path, so no font file is resolved here, unlike the tagged
        // constructor and CopyFast.
        Font = new TFont {
            Name = model.Font.Name,
            EmptyPath = model.Font.EmptyPath,
            Path = null
        };
        FontFamily = model.FontFamily;
        Transparency = model.Transparency;
        Rotation = model.Rotation;
        IsImage = model.IsImage;
        IsText = model.IsText;
        IsBold = model.IsBold;
        IsItalic = model.IsItalic;
        IsUnderline = model.IsUnderline;
        ImagePath = model.ImagePath;
        Color = model.Color;
        VAlignment = model.VAlignment;
        HAlignment = model.HAlignment;
        SelectedGradient = model.SelectedGradient;
        IsGradientSelected = model.IsGradientSelected;
        IsMainTile = model.IsMainTile;
        IsTileVisible = model.IsTileVisible;
        TileGroup = model.TileGroup;
        IsTileVisible = IsTileVisible;
        Switcher = model.Switcher;
        IsVerticalCentered = model.IsVerticalCentered;
        IsHorizontalCentered = model.IsHorizontalCentered;
        TileId = model.TileId;
        Base64Photo = model.Base64Photo;
        TileIndex = model.TileIndex;
        
        // Replaces the Color set above: the colour is rebuilt from the separate channels with
        // alpha forced to 255, so any alpha in model.Color is dropped.
        Color = new Color(255, ( byte ) model.ColorR, ( byte ) model.ColorG, ( byte ) model.ColorB);
        ShadowColor = new Color(255, ( byte ) model.ShadowColorR, ( byte ) model.ShadowColorG, ( byte ) model.ShadowColorB);
        BlurRadius = model.BlurRadius;
        ShadowOpacity = model.ShadowOpacity;
        // Replaces the gradient with a vertical two-stop brush running from the first channel set
        // at the top to the second at the bottom. If building it throws, the empty catch leaves
        // the brush assigned from model.SelectedGradient above.
        try {
            SelectedGradient = new LinearGradientBrush {
                StartPoint = new RelativePoint(0, 0, RelativeUnit.Relative),
                EndPoint = new RelativePoint(0, 1, RelativeUnit.Relative),
                GradientStops = new GradientStops
                {
                    new GradientStop(Color.FromRgb(( byte ) model.ColorR1, ( byte ) model.ColorG1, ( byte ) model.ColorB1), 0),
                    new GradientStop(Color.FromRgb(( byte ) model.ColorR2, ( byte ) model.ColorG2, ( byte ) model.ColorB2), 1)
                }
            };
        } catch { }
    }

    /// <summary>
    /// The editor lays tiles out from borders on the picture they were tiled on: a tiled mark steps to its first tile
    /// and to its next row as they do, or by x and y when no tile of its group is shown.
    /// </summary>
    public static (double, double) TileSteps(IList<ItemModel> models, ItemModel main, double x, double y) {
        // Only visible, non-main members of the main mark's group count, so the main mark itself
        // is excluded even when it appears in models.
        var tiles = models.Where(o => o.TileGroup == main.TileGroup && !o.IsMainTile && o.IsTileVisible).ToList();
        // The x step is the offset from the main mark to the tile with TileId 0, which must exist
        // among the visible tiles or First throws. The y step reaches the nearest larger YBorder:
        // with main at 10 and tiles at 10, 60 and 110, the 0.001 margin drops 10, Min picks 60,
        // and the step is 50. Min throws if no tile has a larger YBorder.
        return tiles.Count == 0 ? (x, y) : (tiles.First(o => o.TileId == 0).XBorder - main.XBorder,
            tiles.Where(o => o.YBorder > main.YBorder + 0.001).Min(o => o.YBorder) - main.YBorder);
    }

    /// <summary>
    /// Items are compared at equal indexes, so the same marks in a different order count as
    /// different. Transparency, borders and shadow opacity allow a 0.0001 tolerance, and Size is
    /// compared exactly. Width, Height, XPos, YPos, ImagePath, Base64Photo and selection state are
    /// not compared, so lists that differ only there count as identical.
    /// </summary>
    public static bool AreItemModelListsIdentical(IList<ItemModel> list1, IList<ItemModel> list2) {
        if ( list1 == null && list2 == null ) {
            return true;
        }

        if ( list1 == null || list2 == null ) {
            return false;
        }

        if ( list1.Count != list2.Count ) {
            return false;
        }

        for ( int i = 0; i < list1.Count; i++ ) {
            ItemModel item1 = list1[i];
            ItemModel item2 = list2[i];

            if ( item1.Size != item2.Size ) {
                return false;
            }
            if ( item1.Text != item2.Text ) {
                return false;
            }
            if ( item1.IsDiagonal != item2.IsDiagonal ) {
                return false;
            }

            // Fonts match by name alone, null-safely, so two copies still match even if only one
            // of them resolved its font file.
            if ( item1.Font?.Name != item2.Font?.Name || item1.FontFamily != item2.FontFamily ) {
                return false;
            }
            if ( Math.Abs(item1.Transparency - item2.Transparency) > 0.0001f ) {
                return false;
            }
            if ( item1.Rotation != item2.Rotation ) {
                return false;
            }
            if ( item1.IsImage != item2.IsImage ) {
                return false;
            }
            if ( item1.IsText != item2.IsText ) {
                return false;
            }
            if ( item1.IsBold != item2.IsBold ) {
                return false;
            }
            if ( item1.IsItalic != item2.IsItalic ) {
                return false;
            }
            if ( item1.IsUnderline != item2.IsUnderline ) {
                return false;
            }
            if ( !item1.Color.Equals(item2.Color) ) {
                return false;
            }
            if ( Math.Abs(item1.XBorder - item2.XBorder) > 0.0001 ) {
                return false;
            }
            if ( Math.Abs(item1.YBorder - item2.YBorder) > 0.0001 ) {
                return false;
            }
            if ( item1.VAlignment != item2.VAlignment ) {
                return false;
            }
            if ( item1.HAlignment != item2.HAlignment ) {
                return false;
            }
            if ( item1.IsGradientSelected != item2.IsGradientSelected ) {
                return false;
            }
            if ( item1.IsMainTile != item2.IsMainTile ) {
                return false;
            }
            if ( item1.TileGroup != item2.TileGroup ) {
                return false;
            }
            if ( item1.IsTileVisible != item2.IsTileVisible ) {
                return false;
            }
            if ( item1.TileId != item2.TileId ) {
                return false;
            }
            if ( item1.IsVerticalCentered != item2.IsVerticalCentered ) {
                return false;
            }
            if ( item1.IsHorizontalCentered != item2.IsHorizontalCentered ) {
                return false;
            }
            if ( item1.TileIndex != item2.TileIndex ) {
                return false;
            }

            if ( item1.FreezeX != item2.FreezeX ) {
                return false;
            }
            if ( item1.FreezeY != item2.FreezeY ) {
                return false;
            }
            if ( item1.BlurRadius != item2.BlurRadius ) {
                return false;
            }
            if ( Math.Abs(item1.ShadowOpacity - item2.ShadowOpacity) > 0.0001 ) {
                return false;
            }
            if ( !item1.ShadowColor.Equals(item2.ShadowColor) ) {
                return false;
            }

            // Brushes are compared by their stops only; see AreGradientsEqual.
            if ( !AreGradientsEqual(item1.SelectedGradient, item2.SelectedGradient) ) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Whether the lists match apart from where their items stand. A photo or video shown lays its marks out on its own
    /// picture, which gives them other borders and anchors; a mark moved by hand flags its file as it moves.
    /// </summary>
    public static bool AreItemModelListsAlike(IList<ItemModel> list1, IList<ItemModel> list2) =>
        list1.Count == list2.Count && AreItemModelListsIdentical(list1, list2.Select((o, i) => {
            // Each list2 item is copied with CopyFast, so list2 itself is left untouched. The copy
            // then takes the borders and alignments of list1's item at the same index, which makes
            // those fields equal by construction while every other field must still match. The
            // count check before this keeps list1[i] in range.
            var copy = CopyFast(o, "");
            (copy.XBorder, copy.YBorder, copy.HAlignment, copy.VAlignment) = (list1[i].XBorder, list1[i].YBorder, list1[i].HAlignment, list1[i].VAlignment);
            return copy;
        }).ToList());

    /// <summary>
    /// Two null brushes are equal. Stops are compared in order, by colour and by offset within
    /// 0.0001. StartPoint and EndPoint are not compared, so a vertical brush and a horizontal brush
    /// with the same stops count as equal.
    /// </summary>
    private static bool AreGradientsEqual(LinearGradientBrush g1, LinearGradientBrush g2) {
        if ( g1 == null && g2 == null ) {
            return true;
        }

        if ( g1 == null || g2 == null ) {
            return false;
        }

        AvaloniaList<GradientStop> stops1 = g1.GradientStops;
        AvaloniaList<GradientStop> stops2 = g2.GradientStops;

        if ( stops1.Count != stops2.Count ) {
            return false;
        }

        for ( int i = 0; i < stops1.Count; i++ ) {
            GradientStop s1 = stops1[i];
            GradientStop s2 = stops2[i];
            if ( !s1.Color.Equals(s2.Color) ) {
                return false;
            }
            if ( Math.Abs(s1.Offset - s2.Offset) > 0.0001 ) {
                return false;
            }
        }

        return true;
    }

    /// <summary>
    /// Deep copy through the generated setters, so change notifications and the Changing hooks run
    /// on the new instance. Unlike the plain copy constructor, it keeps the tiling, selection,
    /// freeze flags, scale factors and Base64Photo. The copy also gets its own Font, colours and
    /// gradient objects, so later edits to the copy never reach the original.
    /// </summary>
    public ItemModel(ItemModel original, string tag) {
        isNotTemplate = true;
        Size = original.Size;
        Width = original.Width;
        Height = original.Height;
        Text = original.Text;
        IsDiagonal = original.IsDiagonal;
        IsText = original.IsText;
        IsBold = original.IsBold;
        IsItalic = original.IsItalic;
        Font = new TFont {
            Name = original.Font.Name,
            EmptyPath = original.Font.EmptyPath,
        };



        try {
            // The style file follows the two flags: bold and italic give BoldItalic.otf, italic
            // alone Italic.otf, bold alone Bold.otf, and neither Regular.otf. A font named Roboto
            // with only IsBold set gives the key Roboto/Bold.otf.
            string italicBold = original.IsItalic ? (original.IsBold ? "BoldItalic.otf" : "Italic.otf") : (original.IsBold ? "Bold.otf" : "Regular.otf");
            string fontPath = original.Font.Name + "/" + italicBold;
            // GetOrAdd builds a FontFamily only on the first request for a key, and concurrent
            // first requests all receive the one stored instance. A factory that throws stores
            // nothing, so the key is tried again on the next copy, and the catch leaves Font.Path
            // unassigned here.
            Font.Path = _fontCache.GetOrAdd(fontPath, key => {
                string familyName = FontNames.FromFile(AppPaths.FontFile(key));
                return new FontFamily($"avares://WatermarkDesktop/Assets/Fonts/{key}#{familyName}");
            });
        }
        catch {
            // ignore font load failures
        }
        FontFamily = original.FontFamily;
        Transparency = original.Transparency;
        Rotation = original.Rotation;
        IsImage = original.IsImage;
        IsUnderline = original.IsUnderline;
        ImagePath = original.ImagePath;

        Color = new Color(original.Color.A, original.Color.R, original.Color.G, original.Color.B);
        XPos = original.XPos;
        YPos = original.YPos;
        XBorder = original.XBorder;
        YBorder = original.YBorder;
        VAlignment = original.VAlignment;
        HAlignment = original.HAlignment;

            // With a null source gradient the copy's brush stays null. Otherwise each stop is
            // cloned, so the new brush shares no GradientStop objects with the original.
            if(original.SelectedGradient is not null ) {
            GradientStops gs = new GradientStops();
            foreach ( GradientStop stop in original.SelectedGradient.GradientStops ) {
                gs.Add(new GradientStop(new Color(stop.Color.A, stop.Color.R, stop.Color.G, stop.Color.B), stop.Offset));
            }
            SelectedGradient = new LinearGradientBrush {
                StartPoint = original.SelectedGradient.StartPoint,
                EndPoint = original.SelectedGradient.EndPoint,
                GradientStops = gs
            };
        }
        IsGradientSelected = original.IsGradientSelected;
        IsMainTile = original.IsMainTile;
        TileGroup = original.TileGroup;
        IsTileVisible = original.IsTileVisible;
        TileId = original.TileId;
        Switcher = original.Switcher;
        IsVerticalCentered = original.IsVerticalCentered;
        IsHorizontalCentered = original.IsHorizontalCentered;
        TileIndex = original.TileIndex;
        IsSelected = original.IsSelected;
        IsSelectedForAll = original.IsSelectedForAll;
        XPosButton1 = original.XPosButton1;
        XPosButton2 = original.XPosButton2;
        YPosButton = original.YPosButton;
        FreezeX = original.FreezeX;
        FreezeY = original.FreezeY;
        BlurRadius = original.BlurRadius;
        ShadowOpacity = original.ShadowOpacity;
        // Copies the colour channel by channel into a new struct, so the copy keeps the original's
        // alpha.
        ShadowColor = new Color(original.ShadowColor.A, original.ShadowColor.R, original.ShadowColor.G, original.ShadowColor.B);  // Copy ShadowColor

        Base64Photo = original.Base64Photo;
        ScaleCoff = original.ScaleCoff;
        XScaleCoff = original.XScaleCoff;
        YScaleCoff = original.YScaleCoff;
        SpaceSize = original.SpaceSize;

    }
    /// <summary>
    /// Static, so all instances share it, and both the tagged constructor and CopyFast read from
    /// it. Keys have the form font name, slash, style file.
    /// </summary>
    private static readonly ConcurrentDictionary<string, Avalonia.Media.FontFamily> _fontCache = new ConcurrentDictionary<string, Avalonia.Media.FontFamily>();
    /// <summary>
    /// Sets the same fields as the tagged constructor but writes the generated backing fields
    /// directly. As a result, no PropertyChanging or PropertyChanged events fire and the
    /// OnFontChanging and OnSelectedGradientChanging checks are bypassed. That suits throwaway
    /// copies such as those made by AreItemModelListsAlike. Later changes to the copy through its
    /// properties still notify as usual.
    /// </summary>
    public static ItemModel CopyFast(ItemModel original, string tag) {
        ItemModel ret = new ItemModel();
        ret.isNotTemplate = true;
        ret.size = original.Size;
        ret.width = original.Width;
        ret.height = original.Height;
        ret.text = original.Text;
        ret.isDiagonal = original.IsDiagonal;
        ret.isText = original.IsText;
        ret.isBold = original.IsBold;
        ret.isItalic = original.IsItalic;
        ret.font = new TFont {
            Name = original.Font.Name,
            EmptyPath = original.Font.EmptyPath,
        };
        // The font is resolved the same way as in the tagged copy constructor, so both copy paths
        // share cached FontFamily instances.
        // An image mark has no font name, so its copy keeps no font.
        if (!original.IsImage)
        try {
            // Because of the if above, image marks skip this whole block, and their ret.font.Path
            // is left unassigned.
            string italicBold = original.IsItalic ? (original.IsBold ? "BoldItalic.otf" : "Italic.otf") : (original.IsBold ? "Bold.otf" : "Regular.otf");
            string fontPath = original.Font.Name + "/" + italicBold;
            ret.font.Path = _fontCache.GetOrAdd(fontPath, key => {
                string familyName = FontNames.FromFile(AppPaths.FontFile(key));
                return new FontFamily($"avares://WatermarkDesktop/Assets/Fonts/{key}#{familyName}");
            });
        }
        catch {
            // ignore font load failures
        }

        ret.fontFamily = original.FontFamily;
        ret.transparency = original.Transparency;
        ret.rotation = original.Rotation;
        ret.isImage = original.IsImage;
        ret.isUnderline = original.IsUnderline;
        ret.imagePath = original.ImagePath;

        ret.color = new Color(original.Color.A, original.Color.R, original.Color.G, original.Color.B);
        ret.xPos = original.XPos;
        ret.yPos = original.YPos;
        ret.xBorder = original.XBorder;
        ret.yBorder = original.YBorder;
        ret.vAlignment = original.VAlignment;
        ret.hAlignment = original.HAlignment;

        // Assigned to the field, so a null source leaves selectedGradient null without passing
        // through the Changing hook.
        if ( original.SelectedGradient is not null ) {
            GradientStops gs = new GradientStops();
            foreach ( GradientStop stop in original.SelectedGradient.GradientStops ) {
                gs.Add(new GradientStop(new Color(stop.Color.A, stop.Color.R, stop.Color.G, stop.Color.B), stop.Offset));
            }
            ret.selectedGradient = new LinearGradientBrush {
                StartPoint = original.SelectedGradient.StartPoint,
                EndPoint = original.SelectedGradient.EndPoint,
                GradientStops = gs
            };
        }
        ret.isGradientSelected = original.IsGradientSelected;
        ret.isMainTile = original.IsMainTile;
        ret.tileGroup = original.TileGroup;
        ret.isTileVisible = original.IsTileVisible;
        ret.tileId = original.TileId;
        ret.switcher = original.Switcher;
        ret.isVerticalCentered = original.IsVerticalCentered;
        ret.isHorizontalCentered = original.IsHorizontalCentered;
        ret.tileIndex = original.TileIndex;
        ret.isSelected = original.IsSelected;
        ret.isSelectedForAll = original.IsSelectedForAll;
        ret.xPosButton1 = original.XPosButton1;
        ret.xPosButton2 = original.XPosButton2;
        ret.yPosButton = original.YPosButton;
        ret.freezeX = original.FreezeX;
        ret.freezeY = original.FreezeY;
        ret.blurRadius = original.BlurRadius;
        ret.shadowOpacity = original.ShadowOpacity;
        // Copies the colour channel by channel into a new struct, so alpha is kept along with the
        // colour channels.
        ret.shadowColor = new Color(original.ShadowColor.A, original.ShadowColor.R, original.ShadowColor.G, original.ShadowColor.B);  // Copy ShadowColor

        ret.Base64Photo = original.Base64Photo;
        ret.ScaleCoff = original.ScaleCoff;
        ret.XScaleCoff = original.XScaleCoff;
        ret.YScaleCoff = original.YScaleCoff;
        ret.SpaceSize = original.SpaceSize;

        return ret;
    }

    /// <summary>
    /// The generated Font setter calls this before storing a new value, and only when that value
    /// differs from the current one. Throwing here aborts the assignment. CopyFast writes the field
    /// directly and bypasses this check.
    /// </summary>
    partial void OnFontChanging(TFont value) {
        if ( value is null ) {
            throw new InvalidOperationException("Font cannot be changed externally.");
        }
    }

    /// <summary>
    /// Guards SelectedGradient the same way: it may start null, but once a brush is assigned
    /// through the property it cannot be set back to null through it.
    /// </summary>
    partial void OnSelectedGradientChanging(LinearGradientBrush value) {
        if ( value is null ) {
            throw new InvalidOperationException("Font cannot be changed externally.");
        }
    }
}
