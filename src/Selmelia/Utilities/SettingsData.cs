using System;
using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Settings class for app-level persistent preferences
    /// </summary>
    public class SettingsData
    {
        /// <summary>
        /// Gets or sets the default save directory for converted files.
        /// Set by user in Settings UI. Empty string means use default.
        /// </summary>
        public string DefaultCustomSaveDirectory { get; set; } = "";

        /// <summary>
        /// Default file type for saved images
        /// </summary>
        public string DefaultImageFileType { get; set; } = "PNG";

        /// <summary>
        /// UI theme
        /// </summary>
        public string Theme { get; set; } = "Dark";
        
        /// <summary>
        /// Last selected tab in the application
        /// </summary>
        public string LastActiveTab { get; set; } = "RemoveBackground";

        public int IsFirstRun { get; set; } = 1;

        /// <summary>
        /// Enable or disable GPU acceleration
        /// </summary>
        public bool EnableGPUAcceleration { get; set; } = true;

        /// <summary>
        /// Cached result of GPU encoder detection
        /// Nullable bool: null = not yet determined, false = no compatible GPU, true = compatible GPU found
        /// </summary>
        public bool? HasGpu { get; set; }

        /// <summary>
        /// Flag indicating if guided tour has been completed
        /// </summary>
        public bool GuidedTourCompleted { get; set; } = false;

        public bool FirstRunCompleted { get; set; } = false;
        public bool FeatureTourCompleted { get; set; } = false;
        public bool HasCompletedTutorial { get; set; } = false;

        /// <summary>
        /// Automatic masking
        /// </summary>
        public bool AutoMaskEnabled { get; set; } = true;

        public bool ComfortMode { get; set; } = true;

        /// <summary>
        /// Allow sending error reports
        /// </summary>
        public bool SendErrorReports { get; set; } = true;

        /// <summary>
        /// Minimize to the system tray instead of the taskbar
        /// </summary>
        public bool MinimizeToSystemTray { get; set; } = true;

        public bool SmoothScroll { get; set; } = true;

        /// <summary>
        /// Reduce UI motion
        /// </summary>
        public bool ReduceMotion { get; set; } = false;

        /// <summary>
        /// UI animation frame rate limit
        /// </summary>
        public int AnimationFpsLimit { get; set; } = 0;

        /// <summary>
        /// Main window size
        /// </summary>
        public double WindowWidth { get; set; } = 400;
        public double WindowHeight { get; set; } = 360;

        /// <summary>
        /// Image output settings
        /// </summary>
        public string DefaultImageQuality { get; set; } = "High"; // High, Medium, Low
        public string DefaultImageResizeMode { get; set; } = "None"; // None, Width, Height, Percentage
        public string DefaultImageColorMode { get; set; } = "Original"; // Original, Grayscale, Sepia, Negative
        public string DefaultImageOptimization { get; set; } = "None"; // None, Fast, Maximum

        /// <summary>
        /// Enable or disable transparency in image output
        /// </summary>
        public bool EnableImageTransparency { get; set; } = true;

        public int ImageMaxDimension { get; set; } = 1024;
        public int ImageCompressionLevel { get; set; } = 75;

        /// <summary>
        /// Image resize percentage (1-100%)
        /// </summary>
        public int ImageResizePercentage { get; set; } = 100;

        /// <summary>
        /// Image resize interpolation filter
        /// </summary>
        public string ImageResizeFilter { get; set; } = "Auto";

        public string ImageGifDithering { get; set; } = "Bayer";
        public int ImageGifMaxColors { get; set; } = 256;

        /// <summary>
        /// Enable HDR processing (auto-detects HDR sources)
        /// </summary>
        public bool ImageEnableHdrProcessing { get; set; } = true;

        /// <summary>
        /// HDR tone mapping method for SDR output
        /// </summary>
        public string ImageHdrToneMapping { get; set; } = "Reinhard";

        /// <summary>
        /// HDR output intent (affects format selection)
        /// </summary>
        public string ImageHdrOutputIntent { get; set; } = "Auto";

        /// <summary>
        /// HDR highlight compression (higher = more compression)
        /// </summary>
        public double ImageHdrHighlightCompression { get; set; } = 1.2;

        /// <summary>
        /// HDR gamma for linear to sRGB conversion
        /// </summary>
        public double ImageHdrGamma { get; set; } = 2.2;

        /// <summary>
        /// Prefer 16-bit output when HDR is detected
        /// </summary>
        public bool ImageHdrPrefer16Bit { get; set; } = true;

        /// <summary>
        /// Apply image sharpening after resize and color correction steps.
        /// </summary>
        public bool ApplyImageSharpen { get; set; } = false;

        /// <summary>
        /// Image custom width/height for resize (0 = not set)
        /// </summary>
        public int ImageCustomWidth { get; set; } = 0;
        public int ImageCustomHeight { get; set; } = 0;

        /// <summary>
        /// Image compression/optimization hints
        /// </summary>
        public bool UseCustomImageCompression { get; set; } = false;
        public bool ImageOptimizeToTargetSize { get; set; } = false;
        public int ImageTargetSizeKB { get; set; } = 0;
        public bool ImageAllowTargetResize { get; set; } = false;

        /// <summary>
        /// Image GIF/APNG tuning
        /// </summary>
        public int ImageGifLoopCount { get; set; } = 0;
        public int ImageApngPlays { get; set; } = 0;
        public bool ImageHighColorFidelity { get; set; } = false;

        /// <summary>
        /// Image HDR exposure override (EV stops)
        /// </summary>
        public double ImageHdrExposure { get; set; } = 0;

        /// <summary>
        /// Maximum resolution for BiRefNet background removal
        /// </summary>
        public int BiRefNetMaxResolution { get; set; } = 2048;

        /// <summary>
        /// Auto edge refinement
        /// </summary>
        public bool RemBgAutoEdgeRefinement { get; set; } = false;

        public int RemBgEdgeFeathering { get; set; } = 0;
        public int RemBgEdgeSharpening { get; set; } = 0;
        public bool RemBgEdgeSmoothing { get; set; } = false;
        public bool RemBgMatteCleanup { get; set; } = false;
        public bool RemBgHairRefinement { get; set; } = false;

        /// <summary>
        /// Upscale model preference (CPU/GPU)
        /// </summary>
        public string UpscaleModelPreference { get; set; } = "GPU"; // GPU or CPU

        /// <summary>
        /// My Shortcuts sidebar configuration (drag-reorderable items with per-item enable toggle).
        /// </summary>
        public List<SidebarItemConfig>? SidebarItems { get; set; }

        /// <summary>
        /// Upscale model type for images (Fast or Quality)
        /// </summary>
        public string UpscaleModelImage { get; set; } = "Quality"; // Fast or Quality

        /// <summary>
        /// Upscale model type for videos (Fast or Quality)
        /// </summary>
        public string UpscaleModelVideo { get; set; } = "Fast"; // Fast or Quality

        /// <summary>
        /// Backed by toggle: replace input file with output
        /// </summary>
        public bool ReplaceOriginalImage { get; set; } = false;

        /// <summary>
        /// Use custom save directory instead of the input file's directory
        /// </summary>
        public bool UseCustomSaveDirectory { get; set; } = false;

        /// <summary>
        /// Preserve image metadata/EXIF (best-effort)
        /// </summary>
        public bool PreserveImageMetadata { get; set; } = true;

        /// <summary>
        /// Animation speed multiplier (1.0 = unchanged).
        /// </summary>
        public double AnimationSpeed { get; set; } = 1.0;

        /// <summary>
        /// Keep audio for animated media output.
        /// </summary>
        public bool AnimatedMediaPreserveAudio { get; set; } = true;

        /// <summary>
        /// Backed by toggle: disable movement preview in video convert
        /// </summary>
        public bool DisableMovPreview { get; set; } = false;

        /// <summary>
        /// Automatically remove the background when files are dropped
        /// </summary>
        [JsonPropertyName("AutoConvertOnDrop")]
        public bool AutoRemoveOnDrop { get; set; } = false;

        /// <summary>
        /// Compact mode: toolbar + flyout controls
        /// </summary>
        public bool UseCompactMode { get; set; } = false;

        /// <summary>
        /// Output filename pattern for image conversions
        /// </summary>
        public string OutputFilePattern { get; set; } = "{original}_nobg";

        /// <summary>
        /// Last used save directory
        /// </summary>
        public string LastSaveDirectory { get; set; } = "";

        /// <summary>
        /// Always on top saving toggle state
        /// </summary>
        public bool AlwaysOnTop { get; set; } = false;

        /// <summary>
        /// Always show update highlights
        /// </summary>
        public bool ForceShowUpdateHighlights { get; set; } = false;

        /// <summary>
        /// Disable preview updates
        /// </summary>
        public bool DisableAllPreviews { get; set; } = false;

        /// <summary>
        /// Enable automatic live background removal when switching to BG removal tab
        /// </summary>
        public bool AutoLivePreview { get; set; } = false;

        /// <summary>
        /// Enable UI transparency effects (window, navigation frame, image panel)
        /// When enabled: UI transparency is enabled
        /// When disabled: UI transparency is disabled
        /// </summary>
        public bool EnableUITransparency { get; set; } = false;

        /// <summary>
        /// Last save format preference (png or webp)
        /// </summary>
        public string LastSaveFormat { get; set; } = "png";

        /// <summary>
        /// Last save quality preference (0-100, used for WebP)
        /// </summary>
        public int LastSaveQuality { get; set; } = 95;

        /// <summary>
        /// True if user checked the upscale toggle for last save
        /// </summary>
        public bool LastSaveUpscale { get; set; } = false;

        /// <summary>
        /// User's preferred language code (e.g., "en-US", "fr-FR", "de-DE")
        /// </summary>
        public string PreferredLanguage { get; set; } = "en-US";

        /// <summary>
        /// Last shown update notification version
        /// </summary>
        public string LastShownUpdateVersion { get; set; } = string.Empty;

        /// <summary>
        /// Version that user has chosen to skip
        /// </summary>
        public string SkippedVersion { get; set; } = "";

        /// <summary>
        /// Remove BG model tier preference: Fast, Standard, or Quality.
        /// </summary>
        public string RemBgModel { get; set; } = "Quality";

        /// <summary>
        /// Legacy JSON field. Portrait routing no longer uses this value.
        /// </summary>
        [Obsolete("Portrait models removed. Kept for JSON deserialization compatibility.")]
        public bool AllowPortraitModels { get; set; } = true;

        /// <summary>
        /// Temporal smoothing; reduces alpha edge flicker between video frames.
        /// </summary>
        public bool EnableTemporalSmoothing { get; set; } = true;

        /// <summary>
        /// Temporal smoothing filter strength (0.0 = passthrough, 1.0 = heavy smoothing).
        /// </summary>
        public float TemporalSmoothingStrength { get; set; } = 0.5f;

        /// <summary>
        /// Backed by toggle: use the RVM model for video.
        /// </summary>
        public bool UseRvmForVideo { get; set; } = true;

        /// <summary>
        /// Downsample ratio for the RVM model
        /// </summary>
        public float RvmDownsampleRatio { get; set; } = 0f;

        /// <summary>
        /// Scene-change threshold (0.0–1.0).
        /// Default 0.3.
        /// </summary>
        public float SceneChangeThreshold { get; set; } = 0.3f;

        /// <summary>
        /// Auto-update behavior: "Manual" (no updates) or "Automatic" (check and update).
        /// </summary>
        public string AutoUpdateBehavior { get; set; } = "Automatic";
    }
}
