/*
 * Holds a fixed table of marketplace image presets and composes product photos to match one of
 * them. CreateProductImage trims a transparent-background subject to the box of pixels with alpha
 * above 10. It scales that crop to fill fillTarget of the preset canvas without changing its
 * aspect ratio, then alpha-blends it centred onto a canvas filled with the preset's background
 * colour. No state is shared between calls, and every path returns a new image.
 */
using System;
using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    public static class MarketplacePresets
    {
        /// <summary>
        /// Each call builds a new list of seven presets, so a caller changing an entry or the list
        /// leaves later calls unaffected. Only the Amazon entry sets MinFillPercent, and Shopify,
        /// the one PNG entry, sets no JpegQuality.
        /// </summary>
        public static List<MarketplacePreset> GetAll() => new()
        {
            new MarketplacePreset
            {
                Name = "Amazon",
                Width = 2000,
                Height = 2000,
                MinFillPercent = 85,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = true,
                Format = "jpg",
                JpegQuality = 95
            },
            new MarketplacePreset
            {
                Name = "eBay",
                Width = 1600,
                Height = 1600,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 90
            },
            new MarketplacePreset
            {
                Name = "Etsy",
                Width = 2000,
                Height = 2000,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 95
            },
            new MarketplacePreset
            {
                Name = "Shopify",
                Width = 2048,
                Height = 2048,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "png"
            },
            new MarketplacePreset
            {
                Name = "WooCommerce",
                Width = 1200,
                Height = 1200,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 90
            },
            new MarketplacePreset
            {
                Name = "Instagram Shop",
                Width = 1080,
                Height = 1080,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 95
            },
            new MarketplacePreset
            {
                Name = "Facebook Marketplace",
                Width = 1200,
                Height = 1200,
                BackgroundHex = "#FFFFFF",
                RequiresWhiteBackground = false,
                Format = "jpg",
                JpegQuality = 90
            }
        };

        /// <summary>
        /// The subject trimmed to its pixels, scaled to fillTarget of the preset's canvas and centred on its background.
        /// Shared by ProductPhotoWizard, the tab's preset save and PassportPhotoProcessor.
        /// </summary>
        public static Image<Rgba32> CreateProductImage(Image<Rgba32> subject, MarketplacePreset preset, double fillTarget = 0.85)
        {
            // The canvas takes the preset size exactly; fillTarget comes from the caller, and
            // MinFillPercent is not read here.
            int targetW = preset.Width, targetH = preset.Height;

            // First, compute tight bounding box around non-transparent pixels
            int minX = subject.Width, maxX = 0, minY = subject.Height, maxY = 0;
            // The scan starts with the minimums at the far edges and the maximums at zero, so the
            // first kept pixel sets all four bounds.
            subject.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < accessor.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < row.Length; x++)
                    {
                        if (row[x].A > 10) // threshold for anti-aliased edges
                        {
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }
            });

            // If image is fully transparent, fallback
            if (minX >= maxX || minY >= maxY)
            {
                // Nothing passed the alpha test, so the bounds never moved and the test above
                // holds; the input is returned as an untouched copy at its own size, not the
                // preset size.
                return subject.Clone();
            }

            // Bounds are inclusive, hence the +1: pixels kept from column 10 to 19 give a width of
            // 10.
            int subjectW = maxX - minX + 1;
            int subjectH = maxY - minY + 1;

            // Crop the image to just the subject
            using var cropped = subject.Clone(ctx => ctx.Crop(new Rectangle(minX, minY, subjectW, subjectH)));

            // Scale subject to occupy fillTarget% of the canvas (maintaining aspect ratio)
            double scaleW = targetW * fillTarget / cropped.Width;
            double scaleH = targetH * fillTarget / cropped.Height;
            // The smaller factor makes the subject fit both sides. Example: a 400x200 crop on
            // Amazon's 2000x2000 with 0.85 gives 1700/400 = 4.25 and 1700/200 = 8.5, so the scale
            // is 4.25 and the result is 1700x850.
            double scale = Math.Min(scaleW, scaleH);

            // The cast truncates, and the floor of 1 keeps a very small scale from asking Resize
            // for a zero size.
            int scaledW = Math.Max(1, (int)(cropped.Width * scale));
            int scaledH = Math.Max(1, (int)(cropped.Height * scale));

            cropped.Mutate(ctx => ctx.Resize(scaledW, scaledH));

            // Parse background color
            var bg = SixLabors.ImageSharp.Color.ParseHex(preset.BackgroundHex);

            // Create canvas
            var canvas = new Image<Rgba32>(targetW, targetH);

            // Fill background
            var bgPixel = bg.ToPixel<Rgba32>();
            // Every canvas pixel is set to the background first, so areas the subject leaves
            // uncovered show the preset colour.
            canvas.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < targetH; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < targetW; x++)
                    {
                        row[x] = bgPixel;
                    }
                }
            });

            // Center the subject on the canvas
            int offsetX = (targetW - scaledW) / 2;
            // Centring for the example above gives (2000 - 1700) / 2 = 150 and (2000 - 850) / 2 =
            // 575.
            int offsetY = (targetH - scaledH) / 2;

            // Blend the subject onto the canvas pixel by pixel
            canvas.ProcessPixelRows(cropped, (dstAccessor, srcAccessor) =>
            {
                for (int sy = 0; sy < scaledH; sy++)
                {
                    int dy = sy + offsetY;
                    // With a fillTarget above 1 the subject can outgrow the canvas and the offsets
                    // turn negative; this check and the column check below clip such rows and
                    // columns.
                    if (dy < 0 || dy >= targetH) continue;

                    var dstRow = dstAccessor.GetRowSpan(dy);
                    var srcRow = srcAccessor.GetRowSpan(sy);

                    for (int sx = 0; sx < scaledW; sx++)
                    {
                        int dx = sx + offsetX;
                        if (dx < 0 || dx >= targetW) continue;

                        var srcPixel = srcRow[sx];
                        if (srcPixel.A == 255)
                        {
                            // Fully opaque — replace
                            dstRow[dx] = srcPixel;
                        }
                        else if (srcPixel.A > 0)
                        {
                            // Alpha blend with destination
                            float alpha = srcPixel.A / 255f;
                            float invAlpha = 1f - alpha;
                            var dstPixel = dstRow[dx];
                            // A partly transparent pixel is mixed over the background and written
                            // fully opaque. Example: black at alpha 128 over white gives about 255
                            // * 0.498, near 127, per channel once the byte cast truncates.
                            dstRow[dx] = new Rgba32(
                                (byte)(srcPixel.R * alpha + dstPixel.R * invAlpha),
                                (byte)(srcPixel.G * alpha + dstPixel.G * invAlpha),
                                (byte)(srcPixel.B * alpha + dstPixel.B * invAlpha),
                                255);
                        }
                        // Skip fully transparent pixels
                    }
                }
            });

            // The caller owns the returned canvas; the cropped working copy is disposed when the
            // method ends.
            return canvas;
        }
    }
}
