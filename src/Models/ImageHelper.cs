/*
 * Turns an image file into a Base64 string and draws text or image watermarks onto a SkiaSharp
 * canvas. The two text overloads are the same except for the fill: one uses a solid colour with a
 * given alpha, the other a shader. Both turn the editor's top-left box position into a rotation
 * centre, can attach a drop shadow, draw the text and an underline, then write the measured ink
 * size to Singleton. Image marks go through DrawWatermarkImage, which finds the centre of the box
 * and rotates the canvas via DrawImageAt, and DrawImageCore then draws the bitmap around the
 * origin. Each transform is wrapped in Save/Restore, so the canvas state is unchanged afterwards.
 */
using System;
using SkiaSharp;
using Avalonia;
namespace WatermarkDesktop.Models
{
    public static class ImageHelper
    {
        /// <summary>
        /// Loads the file at imagePath into an Avalonia bitmap, encodes it again into a memory
        /// stream and returns those bytes as one bare Base64 string.
        /// </summary>
        public static string SaveImageToJson(string imagePath)
        {
            Avalonia.Media.Imaging.Bitmap myBitmap = new Avalonia.Media.Imaging.Bitmap(imagePath);
            using (var ms = new System.IO.MemoryStream())
            {
                myBitmap.Save(ms);
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// The alpha argument replaces the colour's own alpha. Rotation is in degrees about the
        /// text's centre, and cheight only scales the shadow offset.
        /// </summary>
        public static void DrawWatermarkText(SKCanvas canvas, string text, float x, float y, float rotation, SKTypeface typeface, float textSize, SKColor color,
    byte alpha, bool isBold, bool isItalic, bool isUnderline, float underlineThickness, float underlineOffset, float cheight, SKColor? shadowColor = null, float shadowBlur = 0, float shadowOffsetX = 0, float shadowOffsetY = 0, float shadowOpacity = 0)
        {
            // The typeface is the face file of the mark's style (Bold.otf, Italic.otf), drawn as the editor
            // shows it: no bold or slant is added on top.
            isBold = isItalic = false;
            using (var paint = new SKPaint
            {
                Color = color.WithAlpha(alpha),
                IsAntialias = true,
                TextSize = textSize,
                Typeface = typeface,
                FakeBoldText = isBold,
                TextSkewX = isItalic ? -0.25f : 0,
            })
            {
                // Scale is 1 for an 800-unit-high canvas, so a cheight of 1600 gives 2 and a
                // forced shadow offset of 6.
                var scale = cheight / 800;
                using (var shadowPaint = shadowColor.HasValue && shadowOpacity > 0 ? new SKPaint
                {
                    Color = shadowColor.Value,
                    IsAntialias = true,
                    TextSize = textSize * 1.01f,
                    Typeface = typeface,
                    ImageFilter = shadowBlur > 0 ? SKImageFilter.CreateBlur(shadowBlur, shadowBlur) : null,
                } : null)
                {
                    // The advance width centres the text horizontally, and the cap height, not the
                    // full line height, centres it vertically.
                    float textWidth = paint.MeasureText(text);
                    float textHeight = paint.FontMetrics.CapHeight;
                    // x and y are the top-left corner of the text box the editor shows: it pads the text by 30 % of
                    // the size on each side (TextBlock_SizeChanged), and its line starts with the ascent, so the
                    // text begins after the padding and the caps below the ascent.
                    x += textSize * 0.3f;
                    // Skia reports Ascent as negative. With an Ascent of -90 and a cap height of
                    // 70, y moves down by 20.
                    y -= paint.FontMetrics.Ascent + textHeight;

                    canvas.Save();
                    // Moving the origin to the middle of the text makes the rotation that follows
                    // pivot around that point.
                    canvas.Translate(x + textWidth / 2, y + textHeight / 2);
                    canvas.RotateDegrees(rotation);
                    // 绘制阴影
                    if (shadowPaint != null)
                    {
                        // Blur is kept at 1 or more. Values under 5 are tripled and the offsets
                        // are forced to 3 × scale: 0.5 becomes 1 and then 3, and 4 becomes 12.
                        // From 5 upward, the blur and offsets are used as given.
                        if (shadowBlur < 1)
                        {
                            shadowBlur = 1;
                        }
                        // 如果模糊值很小
                        if (shadowBlur < 5)
                        {
                            shadowBlur = shadowBlur * 3;
                            // 确保阴影偏移不会太小
                            shadowOffsetX = 3 * scale;
                            shadowOffsetY = 3 * scale;
                        }
                        // The shadow filter is set on the main paint, so the single DrawText draws
                        // both the shadow and the text.
                        paint.ImageFilter = SKImageFilter.CreateDropShadow(shadowOffsetX, shadowOffsetY, shadowBlur, shadowBlur, (SKColor)shadowColor);
                    }
                    // 绘制主文本
                    canvas.DrawText(text, -textWidth / 2, textHeight / 2, paint);

                    // 绘制下划线
                    if (isUnderline)
                    {
                        using (var underlinePaint = new SKPaint
                        {
                            Color = paint.Color,
                            StrokeWidth = underlineThickness,
                            IsAntialias = true
                        })
                        {
                            // The line runs across the advance width, underlineOffset below the
                            // baseline (positive y points down), using the text's colour and
                            // alpha.
                            canvas.DrawLine(-textWidth / 2, textHeight / 2 + underlineOffset, textWidth / 2, textHeight / 2 + underlineOffset, underlinePaint);
                        }
                    }
                    var textBounds = new SKRect();
                    // These are the tight glyph bounds, which can differ from the advance width
                    // used for layout above.
                    paint.MeasureText(text, ref textBounds);
                    Singleton.TextWidth = textBounds.Width;
                    Singleton.TextHeight = textBounds.Height;
                    // Restore undoes the translate and rotate, so later drawing on the canvas is
                    // not affected.
                    canvas.Restore();
                }
            }
        }

        /// <summary>
        /// Same layout and shadow rules as the solid-colour overload, but the fill comes from the
        /// shader, so opacity is whatever the shader's colours carry.
        /// </summary>
        public static void DrawWatermarkText(SKCanvas canvas, string text, float x, float y, float rotation, SKTypeface typeface, float textSize, SKShader color,
    byte alpha, bool isBold, bool isItalic, bool isUnderline, float underlineThickness, float underlineOffset, float cheight, SKColor? shadowColor = null, float shadowBlur = 0, float shadowOffsetX = 0, float shadowOffsetY = 0, float shadowOpacity = 0)
        {
            // The typeface is the face file of the mark's style (Bold.otf, Italic.otf), drawn as the editor
            // shows it: no bold or slant is added on top.
            isBold = isItalic = false;
            using (var paint = new SKPaint
            {
                Shader = color,
                IsAntialias = true,
                TextSize = textSize,
                Typeface = typeface,
                FakeBoldText = isBold,
                TextSkewX = isItalic ? -0.25f : 0,
            })
            {
                using (var shadowPaint = shadowColor.HasValue && shadowOpacity > 0 ? new SKPaint
                {
                    Color = shadowColor.Value,
                    IsAntialias = true,
                    TextSize = textSize * 1.01f,
                    Typeface = typeface,
                    ImageFilter = shadowBlur > 0 ? SKImageFilter.CreateBlur(shadowBlur, shadowBlur) : null,
                } : null)
                {
                    float textWidth = paint.MeasureText(text);
                    float textHeight = paint.FontMetrics.CapHeight;
                    // x and y are the top-left corner of the text box the editor shows: it pads the text by 30 % of
                    // the size on each side (TextBlock_SizeChanged), and its line starts with the ascent, so the
                    // text begins after the padding and the caps below the ascent.
                    x += textSize * 0.3f;
                    y -= paint.FontMetrics.Ascent + textHeight;

                    canvas.Save();
                    canvas.Translate(x + textWidth / 2, y + textHeight / 2);
                    canvas.RotateDegrees(rotation);
                    // Same scale as in the other overload: cheight / 800 sets the forced shadow
                    // offset.
                    var scale = cheight / 800;
                    // 绘制阴影
                    if (shadowPaint != null)
                    {
                        // 如果模糊值很小
                        if (shadowBlur < 1)
                        {
                            shadowBlur = 1;
                        }
                        if (shadowBlur < 5)
                        {
                            shadowBlur = shadowBlur * 3;
                            // 确保阴影偏移不会太小
                            shadowOffsetX = 3 * scale;
                            shadowOffsetY = 3 * scale;
                        }
                        // As in the other overload, the drop shadow rides on the text paint
                        // itself.
                        paint.ImageFilter = SKImageFilter.CreateDropShadow(shadowOffsetX, shadowOffsetY, shadowBlur, shadowBlur, (SKColor)shadowColor);
                    }

                    // 绘制主文本
                    canvas.DrawText(text, -textWidth / 2, textHeight / 2, paint);

                    // 绘制下划线
                    if (isUnderline)
                    {
                        // The underline is filled with the same shader as the text.
                        using (var underlinePaint = new SKPaint
                        {
                            Shader = paint.Shader,
                            StrokeWidth = underlineThickness,
                            IsAntialias = true
                        })
                        {
                            canvas.DrawLine(-textWidth / 2, textHeight / 2 + underlineOffset, textWidth / 2, textHeight / 2 + underlineOffset, underlinePaint);
                        }
                    }
                    var textBounds = new SKRect();
                    paint.MeasureText(text, ref textBounds);
                    Singleton.TextWidth = textBounds.Width;
                    Singleton.TextHeight = textBounds.Height;
                    canvas.Restore();
                }
            }
        }

        // 绘制图片的方法
        public static void DrawImageCore(SKCanvas canvas, SKBitmap bitmap, float width, float height, byte alpha)
        {
            // A white colour leaves the bitmap's colours as they are, while its alpha scales the
            // bitmap's opacity. High filter quality smooths the resize to width × height.
            using (var paint = new SKPaint { Color = SKColors.White.WithAlpha(alpha), IsAntialias = true, FilterQuality = SKFilterQuality.High })
            {
                // The rectangle is centred on the origin, so the caller's translate sets where the
                // image's middle lands.
                canvas.DrawBitmap(bitmap, new SKRect(-width / 2, -height / 2, width / 2, height / 2), paint);
            }
        }
        /// <summary>
        /// Rotation pivots at (x, y), and Save/Restore keeps the translate and rotate out of later
        /// drawing.
        /// </summary>
        public static void DrawImageAt(SKCanvas canvas, float x, float y, float rotation, Action drawAction)
        {
            canvas.Save();
            canvas.Translate(x, y);
            canvas.RotateDegrees(rotation);
            drawAction();
            canvas.Restore();
        }
        public static void DrawWatermarkImage(SKCanvas canvas, SKBitmap sourceBitmap, float x, float y, float width, float height, float rotation, float transparency)
        {
            // Transparency is used as opacity: 1 gives 255 (opaque), and 0.5 gives 127 because the
            // cast truncates 127.5.
            byte alpha = (byte)(transparency * 255);
            // x and y are the box's top-left corner, so adding half the size places the rotation
            // pivot at the image's centre.
            DrawImageAt(canvas, x + width / 2, y + height / 2, rotation, () => DrawImageCore(canvas, sourceBitmap, width, height, alpha));
        }
    }
}
