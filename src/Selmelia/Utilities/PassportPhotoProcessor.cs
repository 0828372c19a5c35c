using System.Collections.Generic;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// ID/passport photos: the cut-out placed on a plain background at the country's size (300 DPI).
    /// </summary>
    public static class PassportPhotoProcessor
    {
        public static List<PassportPreset> GetPresets() => new()
        {
            new PassportPreset { Country = "United States", WidthMm = 51, HeightMm = 51, WidthPx = 600, HeightPx = 600, BackgroundHex = "#FFFFFF" },
            new PassportPreset { Country = "United Kingdom", WidthMm = 35, HeightMm = 45, WidthPx = 413, HeightPx = 531, BackgroundHex = "#EEEEEE" },
            new PassportPreset { Country = "European Union (Schengen)", WidthMm = 35, HeightMm = 45, WidthPx = 413, HeightPx = 531, BackgroundHex = "#F0F0F0" },
            new PassportPreset { Country = "Canada", WidthMm = 50, HeightMm = 70, WidthPx = 591, HeightPx = 827, BackgroundHex = "#FFFFFF" },
            new PassportPreset { Country = "Australia", WidthMm = 35, HeightMm = 45, WidthPx = 413, HeightPx = 531, BackgroundHex = "#FFFFFF" },
            new PassportPreset { Country = "India", WidthMm = 51, HeightMm = 51, WidthPx = 600, HeightPx = 600, BackgroundHex = "#FFFFFF" },
            new PassportPreset { Country = "China", WidthMm = 33, HeightMm = 48, WidthPx = 390, HeightPx = 567, BackgroundHex = "#FFFFFF" },
            new PassportPreset { Country = "Japan", WidthMm = 35, HeightMm = 45, WidthPx = 413, HeightPx = 531, BackgroundHex = "#FFFFFF" }
        };

        /// <summary>
        /// Returns a new image of the preset's size: the subject filling frameFill of the frame, centred,
        /// moved down by verticalPos (a fraction of the height, negative moves up), on bgHex.
        /// </summary>
        public static Image<Rgba32> CreatePassportPhoto(Image<Rgba32> subject, PassportPreset preset, string bgHex, double frameFill, double verticalPos)
        {
            var frame = new MarketplacePreset { Width = preset.WidthPx, Height = preset.HeightPx, BackgroundHex = bgHex };
            using var centered = MarketplacePresets.CreateProductImage(subject, frame, frameFill);

            var photo = new Image<Rgba32>(preset.WidthPx, preset.HeightPx, Color.ParseHex(bgHex).ToPixel<Rgba32>());
            photo.Mutate(ctx => ctx.DrawImage(centered, new Point(0, (int)(verticalPos * preset.HeightPx)), 1f));
            return photo;
        }
    }
}
