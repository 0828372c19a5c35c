using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Draws a coloured outline around the subject (sticker style)
    /// </summary>
    public static class OutlineProcessor
    {
        /// <summary>
        /// Apply an outline around the subject's shape
        /// </summary>
        /// <param name="src">Subject on a transparent background</param>
        /// <param name="thicknessPx">Outline width in pixels; the canvas grows by this much on every side</param>
        /// <param name="color">Outline color</param>
        /// <param name="opacity">Outline opacity (0-1)</param>
        /// <param name="smoothRadius">Blur radius that rounds the outline's contour (0 = follow the subject exactly)</param>
        /// <returns>New outlined image (caller disposes), or null when there is no outline to draw</returns>
        public static Image<Rgba32>? ApplyOutline(Image<Rgba32> src, int thicknessPx, Color color, float opacity, int smoothRadius)
        {
            if (src == null || thicknessPx <= 0 || opacity <= 0) return null;

            int pad = thicknessPx;
            int w = src.Width + pad * 2;
            int h = src.Height + pad * 2;

            // Distance from each canvas pixel to the nearest subject pixel (two-pass chamfer transform)
            float[] dist = new float[w * h];
            Array.Fill(dist, float.MaxValue);
            src.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < row.Length; x++)
                    {
                        if (row[x].A >= 128)
                            dist[(y + pad) * w + x + pad] = 0f;
                    }
                }
            });

            const float diagonal = 1.41421356f;
            for (int y = 0; y < h; y++)
            {
                for (int x = 0; x < w; x++)
                {
                    int i = y * w + x;
                    float d = dist[i];
                    if (x > 0) d = Math.Min(d, dist[i - 1] + 1f);
                    if (y > 0)
                    {
                        d = Math.Min(d, dist[i - w] + 1f);
                        if (x > 0) d = Math.Min(d, dist[i - w - 1] + diagonal);
                        if (x < w - 1) d = Math.Min(d, dist[i - w + 1] + diagonal);
                    }
                    dist[i] = d;
                }
            }
            for (int y = h - 1; y >= 0; y--)
            {
                for (int x = w - 1; x >= 0; x--)
                {
                    int i = y * w + x;
                    float d = dist[i];
                    if (x < w - 1) d = Math.Min(d, dist[i + 1] + 1f);
                    if (y < h - 1)
                    {
                        d = Math.Min(d, dist[i + w] + 1f);
                        if (x < w - 1) d = Math.Min(d, dist[i + w + 1] + diagonal);
                        if (x > 0) d = Math.Min(d, dist[i + w - 1] + diagonal);
                    }
                    dist[i] = d;
                }
            }

            // Outline shape: everything within the thickness, with an anti-aliased edge
            using var mask = new Image<L8>(w, h);
            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < h; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < w; x++)
                        row[x] = new L8((byte)(Math.Clamp(thicknessPx + 0.5f - dist[y * w + x], 0f, 1f) * 255));
                }
            });
            if (smoothRadius > 0)
                mask.Mutate(ctx => ctx.GaussianBlur(smoothRadius));

            // Outline layer in the outline color, then the subject on top
            var outlineColor = color.ToPixel<Rgba32>();
            var result = new Image<Rgba32>(w, h);
            result.ProcessPixelRows(mask, (dstAccessor, maskAccessor) =>
            {
                for (int y = 0; y < h; y++)
                {
                    var dstRow = dstAccessor.GetRowSpan(y);
                    var maskRow = maskAccessor.GetRowSpan(y);
                    for (int x = 0; x < w; x++)
                    {
                        float a = maskRow[x].PackedValue / 255f;
                        // Cut the blurred shape back at half level: rounded contour, 1 px anti-aliased edge
                        if (smoothRadius > 0)
                            a = Math.Clamp((a - 0.5f) * 2.5f * smoothRadius + 0.5f, 0f, 1f);
                        dstRow[x] = new Rgba32(outlineColor.R, outlineColor.G, outlineColor.B, (byte)(a * opacity * outlineColor.A));
                    }
                }
            });
            result.Mutate(ctx => ctx.DrawImage(src, new Point(pad, pad), 1f));

            return result;
        }
    }
}
