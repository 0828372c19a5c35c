/*
 * Holds one country's ID photo size, in millimetres and in pixels, plus a background colour;
 * GetPresets builds the list and ToString gives its label.
 */
namespace Selmelia.Utilities
{
    public class PassportPreset
    {
        public string Country { get; set; }
        public int WidthMm { get; set; }
        public int HeightMm { get; set; }
        public int WidthPx { get; set; }
        public int HeightPx { get; set; }
        public string BackgroundHex { get; set; } = "#FFFFFF";

        public override string ToString() => $"{Country} ({WidthMm}x{HeightMm} mm)";
    }
}
