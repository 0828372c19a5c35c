using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Adds a mirrored, fading copy of the subject beneath it (floor reflection)
    /// </summary>
    public static class ReflectionProcessor
    {
        /// <summary>
        /// Apply a reflection below the subject
        /// </summary>
        /// <param name="src">Subject on a transparent background</param>
        /// <param name="opacity">Opacity of the reflection where it meets the subject (0-1), fading to 0</param>
        /// <param name="heightFraction">Reflection height as a fraction of the subject's height</param>
        /// <param name="offsetPx">Gap between the subject's bottom edge and the reflection</param>
        /// <returns>New image (caller disposes), taller by the room the reflection can need, or null when there is no reflection</returns>
        public static Image<Rgba32>? ApplyReflection(Image<Rgba32> src, float opacity, float heightFraction, int offsetPx)
        {
            if (src == null || opacity <= 0 || heightFraction <= 0) return null;

            // Vertical extent of the subject
            int top = -1, bottom = -1;
            src.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < row.Length; x++)
                    {
                        if (row[x].A > 10)
                        {
                            if (top < 0) top = y;
                            bottom = y;
                            break;
                        }
                    }
                }
            });

            // The canvas grows by the most the reflection can need, so every frame of an animation keeps one size
            int height = src.Height + Math.Max(0, offsetPx) + (int)(src.Height * heightFraction);
            var result = new Image<Rgba32>(src.Width, height);

            if (top >= 0)
            {
                int reflectionHeight = Math.Max(1, (int)((bottom - top + 1) * heightFraction));
                int startY = bottom + 1 + offsetPx;
                result.ProcessPixelRows(src, (dstAccessor, srcAccessor) =>
                {
                    for (int i = 0; i < reflectionHeight && bottom - i >= 0; i++)
                    {
                        int dstY = startY + i;
                        if (dstY < 0 || dstY >= height) continue;

                        float fade = opacity * (1f - (float)i / reflectionHeight);
                        var srcRow = srcAccessor.GetRowSpan(bottom - i);
                        var dstRow = dstAccessor.GetRowSpan(dstY);
                        for (int x = 0; x < srcRow.Length; x++)
                        {
                            var p = srcRow[x];
                            dstRow[x] = new Rgba32(p.R, p.G, p.B, (byte)(p.A * fade));
                        }
                    }
                });
            }

            // Subject on top of its reflection
            result.Mutate(ctx => ctx.DrawImage(src, new Point(0, 0), 1f));
            return result;
        }
    }
}
