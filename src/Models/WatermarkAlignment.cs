/*
 * Horizontal and vertical anchor positions used to place a watermark.
 */
namespace WatermarkDesktop.Models;

public enum HorizontalWatermarkAlignment
{
    Left,
    Center,
    Right
}

public enum VerticalWatermarkAlignment
{
    Top,
    Center,
    Bottom
}
