/*
 * Turns a cut-out subject into a square sticker. It finds the box of pixels with alpha above 10,
 * crops to it with padding, and outlines the crop through OutlineProcessor.ApplyOutline. It then
 * centers the outlined image on a square canvas with a margin and resizes that canvas. The input
 * is never modified or disposed, and the returned image is a new one owned by the caller.
 */
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Handles sticker export with crop, outline, and resize.
    /// </summary>
    public static class StickerExporter
    {
        public static Image<Rgba32>? CreateSticker(Image<Rgba32> subject, int stickerSize = 900)
        {
            // Uses a 5% white outline with a smoothing radius of 10.
            return CreateStickerCustom(subject, 5, Color.White, stickerSize, 10);
        }

        /// <summary>
        /// Creates a sticker with customizable outline.
        /// </summary>
        public static Image<Rgba32>? CreateStickerCustom(Image<Rgba32> subject, int thicknessPercent = 5, Color? outlineColor = null, int stickerSize = 900, int smoothRadius = 10)
        {
            if (subject == null) return null;
            Color actualOutlineColor = outlineColor ?? Color.White;

            // 1. Calculate bounds
            int width = subject.Width;
            int height = subject.Height;
            // The bounds start inverted so the first qualifying pixel sets all four; if no pixel
            // qualifies, minX stays at width.
            int minX = width, maxX = 0, minY = height, maxY = 0;

            subject.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    Span<Rgba32> pixelRow = accessor.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        if (pixelRow[x].A > 10)
                        {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }
            });

            // Returns a clone of the whole input when no pixel qualifies or the opaque span is
            // only one pixel wide or tall.
            if (minX >= maxX || minY >= maxY) return subject.Clone();

            // 2. Crop with 10% padding
            int subjectW = maxX - minX + 1;
            int subjectH = maxY - minY + 1;
            // For example, a 200×100 subject gets padX 20 and padY 10, and the clamps below keep
            // the crop inside the image.
            int padX = (int)(subjectW * 0.1);
            int padY = (int)(subjectH * 0.1);

            int cropX = Math.Max(0, minX - padX);
            int cropY = Math.Max(0, minY - padY);
            int cropW = Math.Min(width - cropX, subjectW + padX * 2);
            int cropH = Math.Min(height - cropY, subjectH + padY * 2);

            Image<Rgba32> cropped = subject.Clone(ctx => ctx.Crop(new Rectangle(cropX, cropY, cropW, cropH)));

            // 3. Apply outline at 100% scale
            int minDim = Math.Min(cropped.Width, cropped.Height);
            // Thickness scales with the crop's shorter side and is at least 2; a 240-pixel side at
            // 5% gives 12.
            int thickness = Math.Max(2, (int)(minDim * (thicknessPercent / 100.0)));

            Image<Rgba32>? withOutline = OutlineProcessor.ApplyOutline(cropped, thickness, actualOutlineColor, 1.0f, smoothRadius);
            cropped.Dispose();

            // If the outline step yields nothing, the result falls back to an unmodified clone of
            // the input.
            if (withOutline == null) return subject.Clone();

            // 4. Final Canvas: 5% margin
            int outlinedW = withOutline.Width;
            int outlinedH = withOutline.Height;
            int maxDimension = Math.Max(outlinedW, outlinedH);
            int margin = (int)(maxDimension * 0.05);
            // For example, a 300×200 outlined image gives a margin of 15 and a 330-pixel canvas,
            // with offsets 15 and 65.
            int canvasSize = maxDimension + (margin * 2);

            Image<Rgba32> result = new Image<Rgba32>(canvasSize, canvasSize);
            int offsetX = (canvasSize - outlinedW) / 2;
            int offsetY = (canvasSize - outlinedH) / 2;

            // Copies the outlined pixels one by one, so canvas pixels outside that area keep the
            // new image's transparent default.
            result.ProcessPixelRows(withOutline, (dstAcc, srcAcc) =>
            {
                for (int srcY = 0; srcY < outlinedH; srcY++)
                {
                    int dstY = srcY + offsetY;
                    if (dstY >= 0 && dstY < canvasSize)
                    {
                        Span<Rgba32> dstRow = dstAcc.GetRowSpan(dstY);
                        Span<Rgba32> srcRow = srcAcc.GetRowSpan(srcY);
                        for (int srcX = 0; srcX < outlinedW; srcX++)
                        {
                            int dstX = srcX + offsetX;
                            if (dstX >= 0 && dstX < canvasSize)
                                dstRow[dstX] = srcRow[srcX];
                        }
                    }
                }
            });
            
            // Because the canvas is square, resizing it to stickerSize on both axes keeps the
            // subject's aspect ratio.
            withOutline.Dispose();

            // 5. Final resize to the sticker size
            result.Mutate(x => x.Resize(stickerSize, stickerSize));

            return result;
        }
    }
}
