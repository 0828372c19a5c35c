/*
 * Turns an animated GIF or video into an animation with its background removed. LoadMediaAsync
 * probes the file into an AnimatedMediaInfo, and the frames are extracted into that info's temp
 * directory. ProcessAllFramesAsync removes each frame's background, then applies effects and
 * background compositing into a separate composited_frames directory, and stitches that directory
 * into a GIF or, through FFmpeg, a video. The AnimatedMediaInfo passed between calls carries the
 * shared state (FramesExtracted, BackgroundRemovalComplete, LastProcessedModel), which lets a
 * later run skip extraction and skip frames whose matted output already exists. Matting goes
 * through a lazily created OnnxBackgroundRemover, or an RvmProcessor when chosen, with optional
 * temporal smoothing of masks; the watermark logo is cached in static fields shared by every
 * instance.
 */
using System.Diagnostics;
using System.IO;
using System.Windows.Media;
using SixLabors.Fonts;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Drawing.Processing;
using SixLabors.ImageSharp.Formats;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities;

/// <summary>
/// Orchestrates the processing of animated media (GIF, video).
/// Handles frame extraction, background removal on each frame, and reconstruction.
/// </summary>
public class AnimatedMediaProcessor : IDisposable
{
    /// <summary>
    /// Both processors are created per instance: GIF input and GIF output go through _gifProcessor,
    /// and every other media type goes through _ffmpegProcessor.
    /// </summary>
    private readonly GifFrameProcessor _gifProcessor = new();
    private readonly FFmpegProcessor _ffmpegProcessor = new();
    /// <summary>
    /// Either supplied by the caller or created on first need in ProcessAllFramesAsync.
    /// _ownsBackgroundRemover records which case applies, so Dispose releases only an instance this
    /// class created itself.
    /// </summary>
    private OnnxBackgroundRemover? _backgroundRemover;
    private bool _ownsBackgroundRemover;
    private bool _disposed;
    /// <summary>
    /// Static, so the loaded logo is shared by every instance. The lock lets only one thread load
    /// it, and the unlocked null check lets later calls skip locking.
    /// </summary>
    private static readonly object _logoLock = new();
    private static Image<Rgba32>? _cachedLogo;

    /// <summary>
    /// Settings for frame processing
    /// </summary>
    public class FrameProcessingSettings
    {
        /// <summary>
        /// Copied, together with SmoothAmount, into the EdgeSettings that is passed with every
        /// frame to the background remover.
        /// </summary>
        public int FeatherRadius { get; set; }
        public int SmoothAmount { get; set; }
        public bool AutoEnhance { get; set; }
        /// <summary>
        /// Brightness, Contrast and Saturation are percent offsets from neutral: 0 leaves that
        /// adjustment out, and 20 becomes a factor of 1.2 in ApplyEffectsToFrame.
        /// </summary>
        public float Brightness { get; set; }
        public float Contrast { get; set; }
        public float Saturation { get; set; }
        public bool AddShadow { get; set; }
        /// <summary>
        /// The shadow offsets, blur and opacity are copied into ShadowProcessor.ShadowSettings; the
        /// shadow's shape comes from the frame's alpha channel.
        /// </summary>
        public float ShadowOffsetX { get; set; } = 8;
        public float ShadowOffsetY { get; set; } = 8;
        public float ShadowBlur { get; set; } = 12;
        public float ShadowOpacity { get; set; } = 0.4f;

        // Post-processing effects
        public bool AddOutline { get; set; }
        /// <summary>
        /// The outline step runs only when AddOutline is set and this value is above zero.
        /// </summary>
        public int OutlineThickness { get; set; } = 4;
        public SixLabors.ImageSharp.Color OutlineColor { get; set; } = SixLabors.ImageSharp.Color.White;
        public float OutlineOpacity { get; set; } = 1.0f;
        public int OutlineSmoothing { get; set; }
        public bool AddReflection { get; set; }
        public float ReflectionOpacity { get; set; } = 0.4f;
        public int ReflectionOffset { get; set; } = 0;
        public bool AddEcho { get; set; }
        public int EchoCopies { get; set; } = 3;
        public int EchoDistance { get; set; } = 30;
        public float EchoOpacity { get; set; } = 0.5f;
        /// <summary>
        /// Cast directly to EchoEffectProcessor.Direction, so the integer has to match a member of
        /// that enum.
        /// </summary>
        public int EchoDirection { get; set; }

        // Background settings
        public BackgroundCompositor.BackgroundType BackgroundType { get; set; } = BackgroundCompositor.BackgroundType.Transparent;
        /// <summary>
        /// A WPF color; its R, G, B and A bytes are copied one to one into an ImageSharp pixel when
        /// the solid background is filled.
        /// </summary>
        public System.Windows.Media.Color SolidColor { get; set; } = System.Windows.Media.Colors.White;
        public BackgroundCompositor.GradientSettings? GradientSettings { get; set; }
        public string? BackgroundImagePath { get; set; }
        public BackgroundCompositor.ImageFitMode ImageFitMode { get; set; } = BackgroundCompositor.ImageFitMode.Fill;
        /// <summary>
        /// Multiplied by 0.4 to get the Gaussian blur radius, so 10 gives 4. Values that give 0.5
        /// or less, such as 1 (0.4), skip the blur.
        /// </summary>
        public int BackgroundBlurPercent { get; set; }
        /// <summary>
        /// When set and the frame's source file exists, the unprocessed source frame is used in
        /// place of BackgroundImagePath as the image behind the subject.
        /// </summary>
        public bool UseOriginalFrameBackground { get; set; }

        // ONNX Model settings
        public bool UseGpu { get; set; } = true;
        /// <summary>
        /// Its ToString value is stored in info.LastProcessedModel and compared on the next run to
        /// decide whether earlier output frames are stale.
        /// </summary>
        public OnnxBackgroundRemover.Model Model { get; set; } = OnnxBackgroundRemover.Model.Standard;

        // GIF settings
        public int MaxResolution { get; set; } = 2048;
        /// <summary>
        /// Used both when loading the model and on every per-frame call.
        /// </summary>
        public bool ComfortMode { get; set; } = true;
        public int GifLoopCount { get; set; }
        /// <summary>
        /// Passed through unchanged to the GIF stitcher, as are GifMaxColors and GifLoopCount.
        /// </summary>
        public string GifDithering { get; set; } = "none";
        public int GifMaxColors { get; set; } = 256;

        // Video settings
        public bool PreserveAudio { get; set; } = true;
        /// <summary>
        /// Ignored when the RVM path is active, because that path never creates a TemporalSmoother.
        /// </summary>
        public bool EnableTemporalSmoothing { get; set; } = true;
        public float TemporalSmoothingStrength { get; set; } = 0.5f;
        /// <summary>
        /// Handed to TemporalSmoother.DetectSceneChange. A detected change resets the smoother or
        /// the RVM state, so state from the previous scene is not carried into the new one.
        /// </summary>
        public float SceneChangeThreshold { get; set; } = 0.3f;
        /// <summary>
        /// Takes effect only if the RVM model is available and loads, the run needs background
        /// removal, and there is more than one frame.
        /// </summary>
        public bool UseRvmForVideo { get; set; }
        /// <summary>
        /// Zero or less lets RvmProcessor.GetRecommendedDownsampleRatio pick a ratio from each
        /// frame's width and height.
        /// </summary>
        public float RvmDownsampleRatio { get; set; }

        // Watermark
        public bool AddWatermark { get; set; }
    }

    /// <summary>
    /// Progress information for frame processing
    /// </summary>
    public class FrameProgressInfo
    {
        /// <summary>
        /// One-based during the frame loop, 0 before it starts, and equal to TotalFrames during
        /// stitching.
        /// </summary>
        public int CurrentFrame { get; set; }
        public int TotalFrames { get; set; }
        public string? Phase { get; set; }
        /// <summary>
        /// Kept within 0 to 100 by ReportProgress; PercentComplete returns this same value.
        /// </summary>
        public int OverallPercent { get; set; }
        public int PercentComplete => OverallPercent;
    }

    /// <summary>
    /// A remover passed here is used but not owned: Dispose leaves it for the caller to release.
    /// </summary>
    public AnimatedMediaProcessor(OnnxBackgroundRemover? backgroundRemover = null)
    {
        _backgroundRemover = backgroundRemover;
    }

    /// <summary>
    /// Load media file and extract information
    /// </summary>
    public async Task<AnimatedMediaInfo> LoadMediaAsync(string filePath, CancellationToken cancellationToken = default)
    {
        if (!File.Exists(filePath))
        {
            throw new FileNotFoundException("Media file not found", filePath);
        }

        // Check for animated WebP and AVIF containers
        bool isAnimatedWebP = AnimatedMediaInfo.IsAnimatedWebP(filePath);
        bool isAvifContainer = AnimatedMediaInfo.IsAvifExtension(filePath);

        // The WebP and AVIF checks only matter when GetMediaType returns null; in that case either
        // one routes the file to the FFmpeg video path.
        var mediaType = AnimatedMediaInfo.GetMediaType(filePath);

        // AVIF and animated WebP map to video (FFmpeg path)
        if (mediaType == null && (isAnimatedWebP || isAvifContainer))
            mediaType = AnimatedMediaType.Video;

        // Anything still unrecognised is rejected before any processor or temp directory is
        // touched.
        if (mediaType == null)
        {
            throw new InvalidOperationException($"Unsupported file type: {Path.GetExtension(filePath)}");
        }

        AnimatedMediaInfo info;

        if (mediaType == AnimatedMediaType.Gif)
        {
            info = await _gifProcessor.GetInfoAsync(filePath, cancellationToken);
        }
        else
        {
            // EnsureAvailableAsync is tried only once. The second IsAvailable check decides
            // whether video work can go ahead or fails with an exception.
            if (!FFmpegProcessor.IsAvailable())
            {
                await FFmpegProcessor.EnsureAvailableAsync();
                if (!FFmpegProcessor.IsAvailable())
                {
                    throw new InvalidOperationException(
                        "FFmpeg is required for video processing but was not found in resources/ffmpeg/.");
                }
            }
            info = await _ffmpegProcessor.ProbeMediaAsync(filePath, cancellationToken);
        }

        // Temp directories are ensured before any earlier session is restored into the info.
        info.EnsureTempDirectories();
        info.TryRestorePreviousSession();
        return info;
    }

    /// <summary>
    /// Extract frames for preview
    /// </summary>
    public async Task<string> ExtractPreviewFrameAsync(
        AnimatedMediaInfo info,
        int frameIndex,
        CancellationToken cancellationToken = default)
    {
        if (info == null)
            throw new ArgumentNullException(nameof(info));

        // Keeps the index inside the frame range: with FrameCount 10, a request for 15 becomes 9.
        // A FrameCount of 0 gives an upper bound of Math.Max(0, -1) = 0, so the index becomes 0.
        frameIndex = Math.Clamp(frameIndex, 0, Math.Max(0, info.FrameCount - 1));
        info.PreviewFrameIndex = frameIndex;

        // Extract into the frames directory
        string outputPath = Path.Combine(info.TempFramesDirectory, $"preview_frame_{frameIndex:D5}.png");

        // The preview name starts with "preview_", so the "frame_*.png" listing in
        // ProcessAllFramesAsync does not pick it up, even though it sits in the same directory.
        if (info.MediaType == AnimatedMediaType.Gif)
        {
            await _gifProcessor.ExtractSingleFrameAsync(info.FilePath, frameIndex, outputPath, cancellationToken);
        }
        else
        {
            await _ffmpegProcessor.ExtractSingleFrameAsync(info.FilePath, frameIndex, info.Fps, outputPath, cancellationToken);
        }

        return outputPath;
    }

    /// <summary>
    /// Extract all frames to temp directory
    /// </summary>
    public async Task ExtractAllFramesAsync(
        AnimatedMediaInfo info,
        CancellationToken cancellationToken = default)
    {
        // Does nothing for null info or once frames are extracted. Neither processor gets a
        // progress reporter here.
        if (info == null || info.FramesExtracted)
            return;

        info.EnsureTempDirectories();

        if (info.MediaType == AnimatedMediaType.Gif)
        {
            await _gifProcessor.ExtractFramesAsync(info.FilePath, info.TempFramesDirectory, null, cancellationToken);
        }
        else
        {
            await _ffmpegProcessor.ExtractFramesAsync(info.FilePath, info.TempFramesDirectory, info.FrameCount, null, cancellationToken);
        }

        // Set only after extraction returns, so a cancelled or failed extraction is attempted
        // again on the next call.
        info.FramesExtracted = true;
    }

    /// <summary>
    /// Process all frames with background removal
    /// </summary>
    /// <param name="info">Media info</param>
    /// <param name="settings">Processing settings</param>
    /// <param name="outputPath">Output file path</param>
    /// <param name="progress">Progress reporter</param>
    /// <param name="cancellationToken">Cancellation token</param>
    /// <returns>Path to processed output file</returns>
    public async Task<string> ProcessAllFramesAsync(
        AnimatedMediaInfo info,
        FrameProcessingSettings settings,
        string outputPath,
        IProgress<FrameProgressInfo>? progress = null,
        CancellationToken cancellationToken = default)
    {
        if (info == null)
            throw new ArgumentNullException(nameof(info));
        if (settings == null)
            throw new ArgumentNullException(nameof(settings));

        var stopwatch = Stopwatch.StartNew();

        // Invalidate stale output frames if the AI model changed since last run
        string modelKey = settings.Model.ToString();
        // A run with a different model than the last recorded one calls InvalidateOutputFrames. An
        // empty LastProcessedModel, as on a first run, skips this, and the comparison ignores
        // case.
        if (!string.IsNullOrEmpty(info.LastProcessedModel) &&
            !string.Equals(info.LastProcessedModel, modelKey, StringComparison.OrdinalIgnoreCase))
        {
            info.InvalidateOutputFrames();
        }

        // Read after any invalidation above. When it is false, no model is loaded and the loop
        // only redoes effects and compositing from the existing output frames.
        bool needsBackgroundRemoval = !info.BackgroundRemovalComplete;

        // Only load the ONNX model when background removal is actually needed
        if (needsBackgroundRemoval)
        {
            // Recorded before frames are processed and written again after the loop completes.
            info.LastProcessedModel = modelKey;
            // The remover is created lazily and marked as owned, so Dispose releases it.
            if (_backgroundRemover == null)
            {
                _backgroundRemover = new OnnxBackgroundRemover();
                _ownsBackgroundRemover = true;
            }
            // Model loading gets CancellationToken.None, so the caller's token cannot interrupt it
            // partway through.
            await _backgroundRemover.LoadModelAsync(
                settings.Model, settings.UseGpu,
                progress: null, CancellationToken.None,
                comfortMode: settings.ComfortMode);
        }

        // Report start
        ReportProgress(progress, 0, info.FrameCount, "Processing...", 0);

        // Ensure frames are extracted
        if (!info.FramesExtracted)
        {
            // Extraction fills the first tenth of overall progress: an extraction value of 50
            // reports 5%, and 100 reports 10%.
            var extractProgress = new Progress<int>(p =>
            {
                int overallPercent = (int)(p * 0.1); // 0-10% for extraction
                ReportProgress(progress, 0, info.FrameCount, $"Processing... {overallPercent}%", overallPercent);
            });

            if (info.MediaType == AnimatedMediaType.Gif)
            {
                await _gifProcessor.ExtractFramesAsync(info.FilePath, info.TempFramesDirectory, extractProgress, cancellationToken);
            }
            else
            {
                await _ffmpegProcessor.ExtractFramesAsync(info.FilePath, info.TempFramesDirectory, info.FrameCount, extractProgress, cancellationToken);

                // Extract audio if video has audio
                if (info.HasAudio && settings.PreserveAudio)
                {
                    // The audio file sits beside the frames directory. Its extension comes from
                    // GetAudioExtension, for example ".ogg" for a .webm source.
                    string audioPath = Path.Combine(
                        Path.GetDirectoryName(info.TempFramesDirectory)!,
                        $"extracted_audio{GetAudioExtension(info.OriginalExtension)}");

                    // A failed audio extraction leaves ExtractedAudioPath null, and the video is
                    // later stitched without audio instead of the run failing.
                    try
                    {
                        info.ExtractedAudioPath = await _ffmpegProcessor.ExtractAudioAsync(
                            info.FilePath, audioPath, cancellationToken);
                    }
                    catch (Exception)
                    {
                        // Audio extraction failed, continue without audio
                        info.ExtractedAudioPath = null;
                    }
                }
            }

            // Marked extracted here as well, so ExtractAllFramesAsync and later runs skip
            // extraction.
            info.FramesExtracted = true;
        }

        // Get extracted frame files
        string[] frameFiles = Directory.GetFiles(info.TempFramesDirectory, "frame_*.png")
            .OrderBy(f => f)
            .ToArray();

        // The frame count comes from the files on disk, not from info.FrameCount. Names are sorted
        // as strings, which matches frame order when they are zero-padded.
        int totalFrames = frameFiles.Length;

        // Edge settings for AI models - simplified AI-only settings
        var edgeSettings = new OnnxBackgroundRemover.EdgeSettings
        {
            // Use AI model's native output - just apply basic feather/smooth
            FeatherRadius = settings.FeatherRadius,
            SmoothAmount = settings.SmoothAmount
        };

        // Create output directory for composited frames
        string compositedDir = Path.Combine(
            Path.GetDirectoryName(info.TempFramesDirectory)!,
            "composited_frames");

        // Composited frames go to their own sibling directory; that directory is what gets
        // stitched.
        if (!Directory.Exists(compositedDir))
            Directory.CreateDirectory(compositedDir);

        // Run face detection once on a few sample frames
        bool? hasFaces = null;
        // Faces are looked for once, not per frame, and only when frames will be matted and there
        // is more than one frame. Any failure leaves hasFaces null, and processing goes on.
        if (needsBackgroundRemoval && totalFrames > 1 && FaceDetector.IsModelAvailable())
        {
            try
            {
                using var faceDetector = new FaceDetector();
                await faceDetector.LoadModelAsync(settings.UseGpu, cancellationToken);

                // Three sample frames are used for six or more frames, one otherwise: 20 frames
                // give indices 0, 5 and 10, while 4 frames give only 0.
                int[] sampleIndices = totalFrames >= 6
                    ? [0, totalFrames / 4, totalFrames / 2]
                    : [0];

                // Starts false, so a completed search that finds no face is passed on as false.
                // hasFaces stays null when detection is skipped or throws.
                bool? detected = false;
                foreach (int idx in sampleIndices)
                {
                    // Guards the sample indices against the number of frame files.
                    if (idx >= frameFiles.Length) continue;
                    using var sampleImage = await Image.LoadAsync<Rgba32>(frameFiles[idx], cancellationToken);
                    var faceResult = await faceDetector.DetectFacesAsync(sampleImage, cancellationToken: cancellationToken);
                    if (faceResult.Success && faceResult.HasFaces)
                    {
                        detected = true;
                        break;
                    }
                }

                hasFaces = detected;
            }
            catch (Exception) { /* Face detection is optional */ }
        }

        // Initialize AI video matting processor (optional, for videos with background removal)
        RvmProcessor? rvmProcessor = null;
        // RVM is only tried for multi-frame runs that need matting and have the model available.
        bool useRvm = settings.UseRvmForVideo && RvmProcessor.IsModelAvailable() && needsBackgroundRemoval && totalFrames > 1;
        if (useRvm)
        {
            try
            {
                rvmProcessor = new RvmProcessor();
                // A load that returns false or throws disposes the processor and falls back to the
                // per-frame remover.
                if (!await rvmProcessor.LoadModelAsync(settings.UseGpu, cancellationToken))
                {
                    rvmProcessor.Dispose();
                    rvmProcessor = null;
                    useRvm = false;
                }
            }
            catch (Exception)
            {
                rvmProcessor?.Dispose();
                rvmProcessor = null;
                useRvm = false;
            }
        }

        // Initialize temporal smoother (skip when RVM is active — RVM handles temporal internally)
        TemporalSmoother? temporalSmoother = null;
        // Temporal smoothing is mutually exclusive with RVM, so at most one of them carries state
        // between frames.
        bool useSmoothing = !useRvm && settings.EnableTemporalSmoothing && needsBackgroundRemoval && totalFrames > 1;
        if (useSmoothing)
        {
            try
            {
                temporalSmoother = new TemporalSmoother();
                // If initialisation throws, the partly built smoother is disposed and frames are
                // matted without smoothing.
                await temporalSmoother.InitializeAsync(
                    settings.UseGpu,
                    settings.TemporalSmoothingStrength,
                    cancellationToken);
            }
            catch (Exception)
            {
                // Temporal smoother initialization failed, continue without it
                temporalSmoother?.Dispose();
                temporalSmoother = null;
                useSmoothing = false;
            }
        }

        // Previous frame for scene change detection
        Image<Rgba32>? previousOriginalFrame = null;

        // The finally block below disposes the smoother, the RVM processor and the held previous
        // frame even when the loop throws or is cancelled.
        try
        {
        // Process each frame
        for (int i = 0; i < totalFrames; i++)
        {
            // Checked once per frame, so cancellation takes effect between frames.
            cancellationToken.ThrowIfCancellationRequested();

            string inputFramePath = frameFiles[i];
            // The matted frame at outputFramePath is kept separate from the composited copy. This
            // lets a later run recomposite with new effect settings without matting again.
            string outputFramePath = info.GetOutputFramePath(i);
            string compositedPath = Path.Combine(compositedDir, $"frame_{i:D5}.png");

            // Translate per-frame progress to overall 0-90% range
            int progressOffset = needsBackgroundRemoval ? 10 : 0;
            // With matting, frames map onto 10–90%: frame 50 of 100 reports 10 + 0.5 × 80 = 50%.
            // Without matting, frames map onto 0–90%, so the same frame reports 45%.
            int overallPercent = progressOffset + (int)((double)i / totalFrames * (needsBackgroundRemoval ? 80 : 90));
            ReportProgress(progress, i + 1, totalFrames, $"Processing... {overallPercent}%", overallPercent);

            bool removeBackground = needsBackgroundRemoval;
            // An existing output frame means this frame was matted in an earlier run. The temporal
            // state is reset because the previous frame's mask was not produced in this run.
            if (needsBackgroundRemoval && File.Exists(outputFramePath))
            {
                // Frame already processed, reset temporal state and only composite
                temporalSmoother?.Reset();
                rvmProcessor?.ResetStates();
                removeBackground = false;
            }

            // Background removal path
            if (removeBackground)
            {
                if (useRvm && rvmProcessor != null)
                {
                    // RVM path: AI video matting with temporal propagation
                    try
                    {
                        // Disposed at the end of this block, which is why a clone is kept for the
                        // next frame's scene check.
                        using var originalFrame = await Image.LoadAsync<Rgba32>(inputFramePath, cancellationToken);

                        // Detect scene changes by comparing with previous frame
                        if (previousOriginalFrame != null && TemporalSmoother.DetectSceneChange(
                            previousOriginalFrame, originalFrame, settings.SceneChangeThreshold))
                        {
                            rvmProcessor.ResetStates();
                        }

                        // The old previous frame is released before a clone of this frame replaces
                        // it.
                        previousOriginalFrame?.Dispose();
                        previousOriginalFrame = originalFrame.Clone();

                        // A configured ratio above zero wins; otherwise the ratio is chosen from
                        // this frame's size.
                        float downsampleRatio = settings.RvmDownsampleRatio > 0
                            ? settings.RvmDownsampleRatio
                            : RvmProcessor.GetRecommendedDownsampleRatio(originalFrame.Width, originalFrame.Height);

                        var rvmResult = await rvmProcessor.ProcessFrameAsync(
                            originalFrame, downsampleRatio: downsampleRatio, cancellationToken: cancellationToken);

                        // Only a successful result with a matte is applied; any other outcome
                        // writes the unmatted frame, so every frame still has an output file.
                        if (rvmResult.Success && rvmResult.AlphaMatte != null)
                        {
                            // Apply alpha matte to original frame
                            ApplyMaskAndSave(originalFrame, rvmResult.AlphaMatte, outputFramePath);
                            rvmResult.AlphaMatte.Dispose();
                        }
                        else
                        {
                            File.Copy(inputFramePath, outputFramePath, overwrite: true);
                        }
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        // Cancellation is excluded from this catch so it propagates. Any other
                        // error writes the unmatted frame instead.
                        File.Copy(inputFramePath, outputFramePath, overwrite: true);
                    }
                }
                else
                {
                    // Detect scene changes against the previous frame
                    if (previousOriginalFrame != null)
                    {
                        // Loaded only for the scene check and disposed as soon as the check is
                        // done.
                        using var currentFrame = await Image.LoadAsync<Rgba32>(inputFramePath, cancellationToken);
                        if (TemporalSmoother.DetectSceneChange(previousOriginalFrame, currentFrame, settings.SceneChangeThreshold))
                        {
                            temporalSmoother?.Reset();
                        }
                    }

                    // Run background removal
                    bool returnMask = useSmoothing && temporalSmoother != null;
                    // The remover returns the mask only when the smoother will use it. The face
                    // result from the sampled frames is passed along as cachedHasFaces.
                    var processResult = await _backgroundRemover!.ProcessImageAsync(
                        inputFramePath,
                        outputFramePath,
                        settings.Model,
                        edgeSettings,
                        settings.UseGpu,
                        progress: null,
                        maskCombineMode: OnnxBackgroundRemover.MaskCombineMode.AIOnly,
                        externalMask: null,
                        cancellationToken: cancellationToken,
                        maxResolution: settings.MaxResolution,
                        comfortMode: settings.ComfortMode,
                        returnMask: returnMask,
                        cachedHasFaces: hasFaces);

                    // On failure the original frame is used as output, and any returned mask is
                    // released.
                    if (!processResult.Success)
                    {
                        File.Copy(inputFramePath, outputFramePath, overwrite: true);
                        processResult.Mask?.Dispose();
                        // Reset temporal smoother on failure so next frame doesn't inherit bad state
                        temporalSmoother?.Reset();
                    }
                    else
                    {
                        var mask = processResult.Mask;
                        // Smoothing needs a returned mask; without one, the remover's output
                        // stands as it is.
                        if (useSmoothing && temporalSmoother != null && mask != null)
                        {
                            try
                            {
                                using var originalFrame = await Image.LoadAsync<Rgba32>(inputFramePath, cancellationToken);

                                // Apply temporal smoothing to mask
                                using var smoothedMask = await temporalSmoother.SmoothMaskAsync(
                                    mask,
                                    originalFrame,
                                    cancellationToken);

                                // Clean up mask
                                mask.Dispose();
                                // Nulled after disposal so the catch below does not dispose it a
                                // second time.
                                mask = null;

                                // The current frame becomes the reference for the next frame's
                                // scene check.
                                previousOriginalFrame?.Dispose();
                                previousOriginalFrame = originalFrame.Clone();

                                // Re-apply smoothed mask
                                using var frameImage = await Image.LoadAsync<Rgba32>(inputFramePath, cancellationToken);
                                // The frame is loaded again, the smoothed mask becomes its alpha,
                                // and the result overwrites outputFramePath.
                                ApplyMaskAndSave(frameImage, smoothedMask, outputFramePath);
                            }
                            catch (Exception)
                            {
                                // If smoothing fails, the mask is released if still held, and
                                // whatever is at outputFramePath stays as this frame's result.
                                mask?.Dispose();
                            }
                        }
                        else
                        {
                            // Track original frame for next iteration's scene check
                            mask?.Dispose();
                            // Without smoothing, the previous frame is loaded only when none is
                            // held or on frame 0. Later scene checks therefore compare against
                            // that frame rather than the immediately preceding one.
                            if (previousOriginalFrame == null || i == 0)
                            {
                                previousOriginalFrame?.Dispose();
                                previousOriginalFrame = await Image.LoadAsync<Rgba32>(inputFramePath, cancellationToken);
                            }
                        }
                    }
                }
            }

            // Background compositing
            try
            {
                // Copy frame to composited directory first (for stitching)
                File.Copy(outputFramePath, compositedPath, overwrite: true);

                // Then apply effects and compositing
                await Task.Run(() => ApplyEffectsToFrame(compositedPath, inputFramePath, settings), cancellationToken);
            }
            catch (Exception)
            {
                // Use original if effects fail
                File.Copy(outputFramePath, compositedPath, overwrite: true);
            }

            // Force garbage collection every 10 frames to prevent memory buildup
            if (i > 0 && i % 10 == 0)
            {
                // Runs at frames 10, 20, 30 and so on; it is a non-blocking, optimized
                // generation-2 collection.
                GC.Collect(2, GCCollectionMode.Optimized, blocking: false);
            }
        }
        }
        finally
        {
            // Releases every per-run resource whether the loop finished, failed or was cancelled.
            temporalSmoother?.Dispose();
            rvmProcessor?.Dispose();
            previousOriginalFrame?.Dispose();
        }

        // Mark background removal as complete
        if (needsBackgroundRemoval)
        {
            // Set only after every frame completes. A cancelled or failed run leaves it false, so
            // the next run resumes and skips frames whose output already exists.
            info.BackgroundRemovalComplete = true;
            info.LastProcessedModel = settings.Model.ToString();
        }

        // Translate final stitching to 90-100% overall range
        ReportProgress(progress, totalFrames, totalFrames, "Processing... 90%", 90);

        // Stitch frames back into output
        var stitchProgress = new Progress<int>(p =>
        {
            // Stitching fills 90–99%: a stitch value of 50 reports 95%. 100 is capped at 99 so
            // that only the final "Complete!" report shows 100.
            int overallPercent = 90 + (int)(p * 0.1);
            ReportProgress(progress, totalFrames, totalFrames, $"Processing... {Math.Min(99, overallPercent)}%", Math.Min(99, overallPercent));
        });

        // The output extension, not the input type, picks the stitcher: ".gif" goes to the GIF
        // encoder, and anything else goes to FFmpeg.
        string outputExtension = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? "";

        if (outputExtension == ".gif")
        {
            string ditheringMode = settings.GifDithering;
            // The GIF is told to keep transparency only when no background is composited.
            bool hasTransparency = settings.BackgroundType == BackgroundCompositor.BackgroundType.Transparent;
            await _gifProcessor.StitchFramesAsync(
                compositedDir,
                outputPath,
                info,
                dithering: ditheringMode,
                maxColors: settings.GifMaxColors,
                loopCount: settings.GifLoopCount,
                hasTransparency: hasTransparency,
                progress: stitchProgress,
                cancellationToken);
        }
        else
        {
            // Audio is passed only when PreserveAudio is set. ExtractedAudioPath may still be
            // null, which stitches a silent video.
            await _ffmpegProcessor.StitchFramesAsync(
                compositedDir,
                inputAudioPath: settings.PreserveAudio ? info.ExtractedAudioPath : null,
                outputPath,
                info,
                stitchProgress,
                cancellationToken);
        }

        // 100% is reported only here, after stitching has returned.
        ReportProgress(progress, totalFrames, totalFrames, "Complete!", 100);

        stopwatch.Stop();

        return outputPath;
    }

    /// <summary>
    /// Apply mask to frame and save as PNG
    /// </summary>
    private static void ApplyMaskAndSave(Image<Rgba32> original, Image<L8> mask, string outputPath)
    {
        // If mask is smaller than original (RVM downsampling), scale it up
        using Image<L8> scaledMask = mask.Width == original.Width && mask.Height == original.Height
            ? mask.Clone()
            : mask.Clone(ctx => ctx.Resize(original.Width, original.Height));

        // The mask is cloned even when the sizes match, so the using disposes only the copy and
        // the caller still owns and disposes its mask. A smaller RVM mask is resized to the frame
        // first. Writing into a clone of the frame leaves the caller's image unchanged.
        using var result = original.Clone();

        // Apply mask as alpha channel
        result.ProcessPixelRows(scaledMask, (origAccessor, maskAccessor) =>
        {
            for (int y = 0; y < result.Height; y++)
            {
                var origRow = origAccessor.GetRowSpan(y);
                var maskRow = maskAccessor.GetRowSpan(y);

                for (int x = 0; x < result.Width; x++)
                {
                    var pixel = origRow[x];
                    // The mask's gray byte becomes alpha directly: 255 keeps the pixel opaque, 0
                    // makes it fully transparent and 128 half transparent. Color channels are
                    // untouched.
                    pixel.A = maskRow[x].PackedValue;
                    origRow[x] = pixel;
                }
            }
        });

        // Saved as an 8-bit RGBA PNG so the alpha channel is kept; any existing file at outputPath
        // is overwritten.
        var encoder = new PngEncoder
        {
            ColorType = PngColorType.RgbWithAlpha,
            BitDepth = PngBitDepth.Bit8
        };
        result.Save(outputPath, encoder);
    }

    /// <summary>
    /// Apply background effects and compositing to a frame
    /// </summary>
    private void ApplyEffectsToFrame(string framePath, string? originalFramePath, FrameProcessingSettings settings)
    {
        // img is disposed by the using statement. result starts as img, and each stage that
        // returns a new image replaces it; the previous image is disposed only if this method
        // created it.
        using var img = Image.Load<Rgba32>(framePath);
        var result = img;
        bool ownsResult = false;

        try
        {
            // Apply auto-enhance
            if (settings.AutoEnhance)
            {
                // Fixed mild boosts of 5% contrast and 3% saturation, applied before the user's
                // own adjustments.
                result.Mutate(ctx =>
                {
                    ctx.Contrast(1.05f);
                    ctx.Saturate(1.03f);
                });
            }

            // Apply brightness/contrast/saturation
            if (settings.Brightness != 0 || settings.Contrast != 0 || settings.Saturation != 0)
            {
                // Each nonzero percent becomes a factor: Brightness 20 gives 1.2, and Contrast −10
                // gives 0.9.
                result.Mutate(ctx =>
                {
                    if (settings.Brightness != 0)
                        ctx.Brightness(1f + settings.Brightness / 100f);
                    if (settings.Contrast != 0)
                        ctx.Contrast(1f + settings.Contrast / 100f);
                    if (settings.Saturation != 0)
                        ctx.Saturate(1f + settings.Saturation / 100f);
                });
            }

            // Draw shadow
            if (settings.AddShadow)
            {
                // The shadow is shaped from the frame's current alpha, copied into a grayscale
                // mask.
                using var mask = new Image<L8>(result.Width, result.Height);
                result.ProcessPixelRows(mask, (sourceAccessor, maskAccessor) =>
                {
                    for (int y = 0; y < sourceAccessor.Height; y++)
                    {
                        var row = sourceAccessor.GetRowSpan(y);
                        var maskRow = maskAccessor.GetRowSpan(y);
                        for (int x = 0; x < row.Length; x++)
                            maskRow[x] = new L8(row[x].A);
                    }
                });

                var shadowSettings = new ShadowProcessor.ShadowSettings
                {
                    Mode = ShadowProcessor.ShadowMode.GenerateDropShadow,
                    OffsetX = settings.ShadowOffsetX,
                    OffsetY = settings.ShadowOffsetY,
                    Blur = settings.ShadowBlur,
                    Opacity = settings.ShadowOpacity
                };
                // A null shadow layer or a null composite leaves result unchanged.
                using var shadowLayer = ShadowProcessor.GenerateDropShadow(mask, shadowSettings);
                if (shadowLayer != null)
                {
                    var result2 = ShadowProcessor.CompositeWithShadow(result, shadowLayer);
                    if (result2 != null)
                    {
                        // Disposing only owned images that are not img avoids disposing the loaded
                        // frame twice.
                        if (ownsResult && result != img)
                            result.Dispose();
                        result = result2;
                        ownsResult = true;
                    }
                }
            }

            // Apply outline
            if (settings.AddOutline && settings.OutlineThickness > 0)
            {
                var outlined = OutlineProcessor.ApplyOutline(
                    result,
                    settings.OutlineThickness,
                    settings.OutlineColor,
                    settings.OutlineOpacity,
                    settings.OutlineSmoothing);
                if (outlined != null)
                {
                    if (ownsResult && result != img)
                        result.Dispose();
                    result = outlined;
                    ownsResult = true;
                }
            }

            // Apply reflection
            if (settings.AddReflection)
            {
                // A non-null reflection replaces result, with the same ownership handover as the
                // other stages.
                var reflected = ReflectionProcessor.ApplyReflection(result, settings.ReflectionOpacity, 0.3f, settings.ReflectionOffset);
                if (reflected != null)
                {
                    if (ownsResult && result != img)
                        result.Dispose();
                    result = reflected;
                    ownsResult = true;
                }
            }

            // Apply echo
            if (settings.AddEcho)
            {
                var echoDir = (EchoEffectProcessor.Direction)settings.EchoDirection;
                var echoed = EchoEffectProcessor.Apply(
                    result,
                    settings.EchoCopies,
                    echoDir,
                    settings.EchoDistance,
                    settings.EchoOpacity);
                if (echoed != null)
                {
                    if (ownsResult && result != img)
                        result.Dispose();
                    result = echoed;
                    ownsResult = true;
                }
            }

            // Apply background
            if (settings.BackgroundType != BackgroundCompositor.BackgroundType.Transparent)
            {
                // Background compositing happens after all subject effects, so shadows, outlines,
                // reflections and echoes are blended onto the background as part of the subject.
                var composited = ApplyBackgroundImageSharp(result, originalFramePath, settings);
                if (composited != null)
                {
                    if (ownsResult && result != img)
                        result.Dispose();
                    result = composited;
                    ownsResult = true;
                }
            }

            // Apply watermark
            if (settings.AddWatermark)
            {
                // Drawn last, into result itself, so it sits above the background.
                DrawWatermark(result);
            }

            // Save result
            var encoder = new PngEncoder
            {
                ColorType = PngColorType.RgbWithAlpha,
                BitDepth = PngBitDepth.Bit8
            };
            // Overwrites framePath, which is the copy in the composited directory; the matted
            // frame in the output directory is not touched.
            result.Save(framePath, encoder);
        }
        finally
        {
            // Releases the last derived image; img itself is released by its using statement.
            if (ownsResult && result != img)
                result.Dispose();
        }
    }

    /// <summary>
    /// Stamps a logo, when one loads, above a text line in the bottom-right corner. Both are sized
    /// from the image height.
    /// </summary>
    private static void DrawWatermark(Image<Rgba32> image)
    {
        // 1. Try to load the custom logo (cached)
        if (_cachedLogo == null)
        {
            // Double-checked locking: the second null test stops a thread that waited on the lock
            // from loading the logo again.
            lock (_logoLock)
            {
                if (_cachedLogo == null)
                {
                    string logoPath = Path.Combine(AppContext.BaseDirectory, "resources", "assets", "logo.png");
                    if (File.Exists(logoPath))
                    {
                        try
                        {
                            // A failed load is swallowed and the field stays null, so the next
                            // call tries again and the text is drawn without a logo.
                            _cachedLogo = Image.Load<Rgba32>(logoPath);
                        }
                        catch { }
                    }
                }
            }
        }


        // 2. Size text relative to the image height (2.5%, min 12)
        float fontSize = Math.Max(12.0f, image.Height * 0.025f);

        Font font;
        // Two system fonts are tried in turn; if neither can be created, the watermark is skipped
        // entirely, including the logo.
        try
        {
            font = SystemFonts.CreateFont("Segoe UI", fontSize, FontStyle.Bold);
        }
        catch
        {
            try
            {
                font = SystemFonts.CreateFont("Arial", fontSize, FontStyle.Bold);
            }
            catch
            {
                return; // Font failed, skip text
            }
        }
        
        string watermarkText = "bgclear.example";
        // Measure text to understand its visual size
        FontRectangle textSize = TextMeasurer.MeasureSize(watermarkText, new RichTextOptions(font));

        float textHeight = textSize.Height;
        float textWidth = textSize.Width;
        
        // Logo height is 15% of the image height with a floor of 40: 1080 gives 162, while 200
        // gives 40. The width follows the logo's aspect ratio, or is square when there is no logo.
        int logoHeight = Math.Max(40, (int)(image.Height * 0.15f));
        float logoAspect = _cachedLogo != null ? (float)_cachedLogo.Width / _cachedLogo.Height : 1.0f;
        int logoWidth = (int)(logoHeight * logoAspect);
        
        // The text is anchored at its bottom-right corner, 10 pixels in from each edge.
        float textX = image.Width - 10;
        float textY = image.Height - 10;
        
        float logoX = image.Width - 10 - logoWidth;
        // The logo sits above the text with a 4-pixel gap and is right-aligned by default.
        float logoY = image.Height - 10 - textHeight - 4 - logoHeight;
        
        // A logo narrower than the text is centered over it: with a width of 1920, text 200 wide
        // and a logo 100 wide, logoX = 1920 − 10 − 100 − 50 = 1760.
        if (logoWidth < textWidth)
        {
            logoX = image.Width - 10 - (textWidth / 2f) - (logoWidth / 2f);
        }

        image.Mutate(ctx =>
        {
            // Draw logo
            if (_cachedLogo != null)
            {
                // The cached logo is resized and faded on a clone, so the shared image is never
                // modified.
                using var resizedLogo = _cachedLogo.Clone(x => x.Resize(logoWidth, logoHeight));
                resizedLogo.Mutate(lctx => lctx.Opacity(0.5f));
                ctx.DrawImage(resizedLogo, new Point((int)logoX, (int)logoY), 1f);
            }
            
            // Draw shadow black
            var shadowOptions = new RichTextOptions(font)
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Origin = new System.Numerics.Vector2(textX + 1, textY + 1)
            };
            // A half-transparent black copy of the text, offset by one pixel down and right, is
            // drawn first as a shadow under the white text.
            ctx.DrawText(shadowOptions, watermarkText, new SixLabors.ImageSharp.Drawing.Processing.SolidBrush(SixLabors.ImageSharp.Color.FromRgba(0, 0, 0, 128)));
            
            // Draw white text
            var textOptions = new RichTextOptions(font)
            {
                HorizontalAlignment = HorizontalAlignment.Right,
                VerticalAlignment = VerticalAlignment.Bottom,
                Origin = new System.Numerics.Vector2(textX, textY)
            };
            ctx.DrawText(textOptions, watermarkText, new SixLabors.ImageSharp.Drawing.Processing.SolidBrush(SixLabors.ImageSharp.Color.FromRgba(255, 255, 255, 180)));
        });
    }

    /// <summary>
    /// Apply background compositing using ImageSharp
    /// </summary>
    private Image<Rgba32>? ApplyBackgroundImageSharp(
        Image<Rgba32> subject,
        string? originalFramePath,
        FrameProcessingSettings settings)
    {
        // The background has the subject's exact size, which the row-by-row compositing below
        // relies on.
        int width = subject.Width;
        int height = subject.Height;

        // Create background
        var background = new Image<Rgba32>(width, height);

        // The caller owns the returned image. On any exception the background is disposed and the
        // exception is rethrown.
        try
        {
            switch (settings.BackgroundType)
            {
                case BackgroundCompositor.BackgroundType.SolidColor:
                    var bgColor = settings.SolidColor;
                    // The WPF color bytes map straight onto Rgba32 channels, alpha included.
                    var isharpColor = new Rgba32(bgColor.R, bgColor.G, bgColor.B, bgColor.A);
                    background.Mutate(ctx => ctx.BackgroundColor(new SixLabors.ImageSharp.Color(isharpColor)));
                    break;

                // Without gradient settings, the new image is left as it was created.
                case BackgroundCompositor.BackgroundType.Gradient:
                    if (settings.GradientSettings != null)
                    {
                        ApplyGradientBackground(background, settings.GradientSettings);
                    }
                    break;

                case BackgroundCompositor.BackgroundType.Image:
                    // Check if we should use original frame as blurred background
                    string? bgImagePath;
                    // The original frame is used as the backdrop only when requested and its file
                    // exists; otherwise the configured image path is used.
                    if (settings.UseOriginalFrameBackground &&
                        !string.IsNullOrEmpty(originalFramePath) &&
                        File.Exists(originalFramePath))
                    {
                        bgImagePath = originalFramePath;
                    }
                    else
                    {
                        bgImagePath = settings.BackgroundImagePath;
                    }

                    // A missing or empty path leaves the background unfilled rather than failing.
                    if (!string.IsNullOrEmpty(bgImagePath) && File.Exists(bgImagePath))
                    {
                        using var bgImage = Image.Load<Rgba32>(bgImagePath);

                        // Resize to match frame
                        BackgroundCompositor.FitToCanvas(bgImage, width, height, settings.ImageFitMode);

                        // Apply blur if specified
                        if (settings.BackgroundBlurPercent > 0)
                        {
                            // The blur radius is 0.4 per percent: 25% gives 10. Radii of 0.5 or
                            // less are not applied.
                            float blurRadius = settings.BackgroundBlurPercent * 0.4f;
                            if (blurRadius > 0.5f)
                            {
                                bgImage.Mutate(ctx => ctx.GaussianBlur(blurRadius));
                            }
                        }

                        // Draw onto background
                        background.Mutate(ctx => ctx.DrawImage(bgImage, 1f));
                    }
                    break;
            }

            // Composite subject over background
            background.ProcessPixelRows(subject, (bgAccessor, fgAccessor) =>
            {
                for (int y = 0; y < bgAccessor.Height; y++)
                {
                    var bgRow = bgAccessor.GetRowSpan(y);
                    var fgRow = fgAccessor.GetRowSpan(y);

                    for (int x = 0; x < bgRow.Length; x++)
                    {
                        Rgba32 src = fgRow[x];
                        // Alpha decides the blend: 255 copies the subject pixel, 10 to 254 mixes
                        // it with the background, and below 10 keeps the background pixel
                        // unchanged.
                        byte alpha = src.A;

                        if (alpha >= 255)
                        {
                            bgRow[x] = new Rgba32(src.R, src.G, src.B, 255);
                        }
                        else if (alpha > 0 && alpha >= 10)
                        {
                            // Blend example: a subject red of 200 at alpha 128 over a background
                            // red of 0 gives 200 × 0.502 + 0 + 0.5 ≈ 100.9, truncated to 100.
                            // Every blended or copied pixel ends fully opaque.
                            float fa = alpha / 255f;
                            float fainv = 1f - fa;

                            int fr = (int)(src.R * fa + bgRow[x].R * fainv + 0.5f);
                            int fg = (int)(src.G * fa + bgRow[x].G * fainv + 0.5f);
                            int fb = (int)(src.B * fa + bgRow[x].B * fainv + 0.5f);

                            bgRow[x] = new Rgba32(
                                (byte)Math.Min(255, fr),
                                (byte)Math.Min(255, fg),
                                (byte)Math.Min(255, fb),
                                255);
                        }
                    }
                }
            });

            // Returned as a new image; the subject passed in is not modified.
            return background;
        }
        catch
        {
            background.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Apply gradient background
    /// </summary>
    private static void ApplyGradientBackground(Image<Rgba32> canvas, BackgroundCompositor.GradientSettings gradientSettings)
    {
        // Copies each gradient end color's channels into Rgba32 and lets BackgroundCompositor fill
        // the canvas at the configured angle.
        var startColor = gradientSettings.StartColor;
        var endColor = gradientSettings.EndColor;

        var startRgba = new Rgba32(startColor.R, startColor.G, startColor.B, startColor.A);
        var endRgba = new Rgba32(endColor.R, endColor.G, endColor.B, endColor.A);
        BackgroundCompositor.FillGradient(canvas, startRgba, endRgba, gradientSettings.Angle);
    }

    /// <summary>
    /// ".webm" maps to ".ogg"; every other extension, including null, maps to ".aac".
    /// </summary>
    private static string GetAudioExtension(string? videoExtension)
    {
        return videoExtension?.ToLowerInvariant() switch
        {
            ".webm" => ".ogg",
            ".mp4" => ".aac",
            ".mov" => ".aac",
            _ => ".aac"
        };
    }

    /// <summary>
    /// A null reporter makes this a no-op. Out-of-range percentages are clamped to 0–100 before
    /// reporting.
    /// </summary>
    private static void ReportProgress(IProgress<FrameProgressInfo>? progress, int currentFrame, int totalFrames, string phase, int overallPercent)
    {
        progress?.Report(new FrameProgressInfo
        {
            CurrentFrame = currentFrame,
            TotalFrames = totalFrames,
            Phase = phase,
            OverallPercent = Math.Clamp(overallPercent, 0, 100)
        });
    }

    /// <summary>
    /// Clean up temporary files for a media file
    /// </summary>
    public void Cleanup(AnimatedMediaInfo info)
    {
        // A null info is ignored; otherwise cleanup of its temp files is left to the info itself.
        info?.Cleanup();
    }

    /// <summary>
    /// Releases only a remover this instance created; a second call does nothing because of
    /// _disposed.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
            if (_ownsBackgroundRemover)
            {
                _backgroundRemover?.Dispose();
                _backgroundRemover = null;
            }
            _disposed = true;
        }
    }
}
