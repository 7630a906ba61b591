namespace WatermarkDesktop.Models;

public static class Enums
{
    /// <summary>
    /// The output formats offered on the save screens.
    /// </summary>
    public enum CommonImageFormats { Avif, Bmp, Gif, Heic, Heif, Ico, Jpeg, Png, Tga, Tiff, Webp, Pdf }
}
