/*
 * Holds one image preset as plain settable properties; unset background, format and JPEG quality
 * default to "#FFFFFF", "jpg" and 95. ToString gives name and size, e.g. "Shop (1000x1000)".
 */
namespace Selmelia.Utilities
{
    public class MarketplacePreset
    {
        public string Name { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public int MinFillPercent { get; set; }
        public string BackgroundHex { get; set; } = "#FFFFFF";
        public bool RequiresWhiteBackground { get; set; }
        public string Format { get; set; } = "jpg";
        public int JpegQuality { get; set; } = 95;

        public override string ToString() => $"{Name} ({Width}x{Height})";
    }
}
