/*
 * Holds the settings for one image conversion as mutable properties with defaults, together with
 * the enums those properties use. The class has no logic, so any range checks, and any rules about
 * which options go together, belong to the code that reads it.
 */
namespace Selmelia.Views {
    public class ImageConversionOptions {
        public enum QualityLevel { Low, Medium, High, Lossless }
        public enum CompressionOptimization { Balanced, ForWeb, ForPrint, ForStorage }
        public enum ColorHandling { KeepOriginal, Grayscale, Sepia, AutoEnhance }
        public enum ResizeMode { Original, CustomDimensions, FitToMax, ByPercentage }
        public enum GifDither { None, Bayer, Sierra2_4a, FloydSteinberg }
        public enum HdrToneMappingMode { Reinhard, Filmic, Aces }
        public enum ResizeFilter { Auto, Bilinear, Bicubic, Lanczos, Spline36, Nearest }
        public enum HdrOutputIntent { Auto, PreserveHdr, ForceTonemap }

        public QualityLevel Quality { get; set; } = QualityLevel.Medium;
        public int CompressionLevel { get; set; } = 75;
        public int MaxDimension { get; set; } = 1024;
        public bool PreserveMetadata { get; set; } = true;
        public bool EnableTransparency { get; set; } = true;
        public bool UseHardwareAcceleration { get; set; } = true;
        public GifDither GifDithering { get; set; } = GifDither.Bayer;
        public int GifMaxColors { get; set; } = 256;
        public int ResizePercentage { get; set; } = 100;
        /// <summary>
        /// Resize has no initializer, so it starts at the enum's first member, Original; ColorMode
        /// starts at KeepOriginal, Optimization at Balanced and ScaleFilter at Auto for the same
        /// reason.
        /// </summary>
        public ResizeMode Resize { get; set; }
        /// <summary>
        /// CustomWidth and CustomHeight start at 0 and are not checked here, so a reader that picks
        /// CustomDimensions must handle zero or negative sizes itself.
        /// </summary>
        public int CustomWidth { get; set; }
        public int CustomHeight { get; set; }
        public string TargetSizeUnit { get; set; } = "MB"; // Default
        public ColorHandling ColorMode { get; set; }
        public CompressionOptimization Optimization { get; set; }
        public bool ApplySharpen { get; set; }
        public ResizeFilter ScaleFilter { get; set; }
        /// <summary>
        /// GifLoopCount and ApngPlays also start at 0, because they have no initializer.
        /// </summary>
        public int GifLoopCount { get; set; }
        public int ApngPlays { get; set; }
        public bool HighColorFidelity { get; set; }
        public bool UseCustomCompression { get; set; } = false;
        public bool OptimizeToTargetSize { get; set; } = false;
        public int TargetSizeKB { get; set; } = 0;
        public bool AllowResizeDuringTargetSize { get; set; } = false;
        public bool ReplaceOriginal { get; set; } = false;
        public bool UseCustomSaveDirectory { get; set; } = false;
        public string CustomSaveDirectory { get; set; } = "";

        // HDR and advanced digital processing options
        public bool EnableHdrProcessing { get; set; } = true;
        public HdrToneMappingMode HdrToneMapping { get; set; } = HdrToneMappingMode.Reinhard;
        public HdrOutputIntent HdrOutput { get; set; } = HdrOutputIntent.Auto;
        public double HdrHighlightCompression { get; set; } = 1.2;
        public double HdrExposure { get; set; } = 0.0;
        public double HdrGamma { get; set; } = 2.2;
        public bool HdrPrefer16Bit { get; set; } = true;
    }
}
