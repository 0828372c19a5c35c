using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Processes color pop effect: keeps masked regions in full color while converting the rest to grayscale.
    /// </summary>
    public static class ColorPopProcessor
    {
        /// <summary>
        /// Applies the color pop effect using a mask image.
        /// White areas in the mask = keep color, black areas = grayscale.
        /// Grey areas get proportional blending.
        /// </summary>
        /// <param name="original">The original color image</param>
        /// <param name="mask">The mask image (white = color, black = grayscale)</param>
        /// <param name="invert">If true, invert the mask (black = color, white = grayscale)</param>
        public static Image<Rgba32> Apply(Image<Rgba32> original, Image<Rgba32> mask, bool invert = false)
        {
            // The result is a clone of original, so its size sets the mask size and the loop
            // bounds.
            int width = original.Width;
            int height = original.Height;

            // Resize mask to match original if needed
            Image<Rgba32> resizedMask = mask;
            bool ownsMask = false;
            if (mask.Width != width || mask.Height != height)
            {
                // The mask is resized to the original's size because the loop below reads both
                // images at the same x and y.
                resizedMask = mask.Clone(ctx => ctx.Resize(width, height));
                // Only the clone made here is disposed at the end. The caller's mask is never
                // disposed.
                ownsMask = true;
            }

            // Detect whether the mask carries any transparency
            bool hasAlpha = false;
            resizedMask.ProcessPixelRows(accessor =>
            {
                // The scan stops at the first pixel with alpha below 255. A fully opaque mask is
                // then read from its R channel.
                for (int y = 0; y < accessor.Height && !hasAlpha; y++)
                    foreach (var p in accessor.GetRowSpan(y))
                        if (p.A < 255) { hasAlpha = true; break; }
            });

            // Create result image
            var result = original.Clone();

            result.ProcessPixelRows(resizedMask, (origAccessor, maskAccessor) =>
            {
                for (int y = 0; y < height; y++)
                {
                    var origRow = origAccessor.GetRowSpan(y);
                    var maskRow = maskAccessor.GetRowSpan(y);

                    for (int x = 0; x < width; x++)
                    {
                        var origPixel = origRow[x];
                        var maskPixel = maskRow[x];

                        // Use alpha channel as primary mask signal when the mask has transparency.
                        // If the mask is fully opaque or alpha is 0, fall back to R channel.
                        float maskValue = (hasAlpha && maskPixel.A > 0 ? maskPixel.A : maskPixel.R) / 255f;

                        // Invert mask if requested
                        if (invert)
                            maskValue = 1f - maskValue;

                        // Calculate grayscale (luminance formula)
                        byte gray = (byte)(0.299f * origPixel.R + 0.587f * origPixel.G + 0.114f * origPixel.B);

                        // Blend between grayscale and color based on mask
                        // Lighter mask = more color retained
                        byte r = (byte)(gray + maskValue * (origPixel.R - gray));
                        // The result lies between gray and the original channel, so it stays
                        // within 0..255. For example, R=200, gray=100 and maskValue=0.5 give 150.
                        byte g = (byte)(gray + maskValue * (origPixel.G - gray));
                        byte b = (byte)(gray + maskValue * (origPixel.B - gray));

                        // The original alpha is kept. Only the colour channels are blended.
                        origRow[x] = new Rgba32(r, g, b, origPixel.A);
                    }
                }
            });

            if (ownsMask)
                resizedMask.Dispose();

            return result;
        }
    }
}
