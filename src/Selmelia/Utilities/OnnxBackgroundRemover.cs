using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Background remover service — unified entry point for all model tiers.
    /// Delegates to BiRefNetProcessor (Quality) or BEN2Processor (Fast/Standard).
    /// Includes optional FaceDetector and MODNet for face-aware enhancement.
    /// </summary>
    public class OnnxBackgroundRemover : IDisposable
    {
        /// <summary>
        /// Created lazily on first Quality use when none was injected. _ownsBiRefNet decides
        /// whether Dispose frees it.
        /// </summary>
        private BiRefNetProcessor? _birefnet;
        private readonly bool _ownsBiRefNet;

        private FaceDetector? _faceDetector;
        private MODNetProcessor? _modnetProcessor;

        /// <summary>Active BEN2 delegation processor (null if using BiRefNet).</summary>
        private BEN2Processor? _ben2Processor;

        private readonly bool _ownsFaceDetector;
        private readonly bool _ownsModNet;

        private bool _disposed;

        /// <summary>Whether the last inference used BiRefNet (true) or BEN2 (false).</summary>
        private bool? _lastUsedBiRefNet;

        // ─── Global model file names for fallback chain ───────────────────────
        private const string MODEL_FAST     = "nobg_fast.cfm";
        private const string MODEL_STANDARD = "nobg_standard.cfm";
        private const string MODEL_QUALITY  = "nobg_quality.cfm";

        /// <summary>
        /// Injected processors are borrowed and never disposed by this class. Any processor left
        /// null is created on demand and owned, and Dispose frees it.
        /// </summary>
        public OnnxBackgroundRemover(
            BiRefNetProcessor? birefnet = null,
            FaceDetector? faceDetector = null,
            MODNetProcessor? modnetProcessor = null)
        {
            if (birefnet != null)
            {
                _birefnet = birefnet;
                _ownsBiRefNet = false;
            }
            else
            {
                _ownsBiRefNet = true;
            }

            if (faceDetector != null)
            {
                _faceDetector = faceDetector;
                _ownsFaceDetector = false;
            }
            else
            {
                _ownsFaceDetector = true;
            }

            if (modnetProcessor != null)
            {
                _modnetProcessor = modnetProcessor;
                _ownsModNet = false;
            }
            else
            {
                _ownsModNet = true;
            }
        }

        /// <summary>
        /// Model quality/speed tiers.
        /// Fast and Standard use BEN2Processor, Quality uses BiRefNetProcessor.
        /// </summary>
        public enum Model
        {
            Fast,
            Standard,
            Quality
        }

        /// <summary>
        /// How an external mask is combined with the AI mask.
        /// </summary>
        public enum MaskCombineMode
        {
            /// <summary>
            /// With AIOnly the external mask is ignored and CombineMasks is not called.
            /// </summary>
            AIOnly = 0,
            SAMOnly = 1,
            Union = 2,
            Intersection = 3,
            SAMRefinement = 4,
            SAMGuidedKeep = 5,
            SAMGuidedRemove = 6,
            SAMBoundaryAIAlpha = 7
        }

        /// <summary>
        /// Result of background removal processing.
        /// </summary>
        public class ProcessResult
        {
            public bool Success { get; set; }
            public bool IsCancelled { get; set; }
            public string? OutputPath { get; set; }
            public string? ErrorMessage { get; set; }
            public TimeSpan ProcessingTime { get; set; }
            /// <summary>
            /// Set only when returnMask is true. It is a clone that the caller must dispose.
            /// </summary>
            public SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>? Mask { get; set; }
            /// <summary>Set when a higher tier failed and a lower tier was used instead.</summary>
            public Model? FallbackModelUsed { get; set; }
        }

        /// <summary>
        /// Settings for edge refinement (feathering, smoothing, sharpening).
        /// </summary>
        public class EdgeSettings
        {
            public int FeatherRadius { get; set; }
            public int SmoothAmount { get; set; }
            public int SharpenAmount { get; set; }
            public bool HairFurMode { get; set; }
            public bool TransparentObjectMode { get; set; }
            public bool ColorDecontamination { get; set; }
            /// <summary>
            /// At the default 0.5, decontamination strength reduces to 1 − alpha/255.
            /// </summary>
            public float ColorDecontaminationIntensity { get; set; } = 0.5f;
            public bool AutoEnhance { get; set; }
            public bool SmartCrop { get; set; }
            public int SmartCropPadding { get; set; } = 10;
        }

        /// <summary>
        /// Check if the remover is ready (at least one model available).
        /// </summary>
        public static bool IsReady()
        {
            // True when any tier's model is present, so processing can run on a fallback tier.
            return BiRefNetProcessor.IsModelAvailable() || BEN2Processor.IsModelAvailable(MODEL_FAST) ||
                   BEN2Processor.IsModelAvailable(MODEL_STANDARD);
        }

        /// <summary>
        /// Gets the display name for a model tier.
        /// </summary>
        public static string GetModelDisplayName(Model model)
        {
            // Every value other than Fast and Standard shows as "Quality".
            return model switch
            {
                Model.Fast => "Fast",
                Model.Standard => "Standard",
                _ => "Quality"
            };
        }

        /// <summary>
        /// Check if a specific model is downloaded.
        /// </summary>
        public static bool IsModelDownloaded(Model model)
        {
            return model switch
            {
                Model.Fast     => BEN2Processor.IsModelAvailable(MODEL_FAST),
                Model.Standard => BEN2Processor.IsModelAvailable(MODEL_STANDARD),
                Model.Quality  => BiRefNetProcessor.IsModelAvailable(),
                _              => BiRefNetProcessor.IsModelAvailable()
            };
        }

        /// <summary>
        /// Gets the model file name for a given tier.
        /// </summary>
        private static string GetBaseModelFile(Model model)
        {
            return model switch
            {
                Model.Fast     => MODEL_FAST,
                Model.Standard => MODEL_STANDARD,
                Model.Quality  => MODEL_QUALITY,
                _              => MODEL_QUALITY
            };
        }

        /// <summary>
        /// Load the model for the specified tier.
        /// Routes to BiRefNetProcessor for Quality, BEN2Processor for Fast/Standard.
        /// 
        /// The comfortMode flag is passed through to the processor's model loading.
        /// </summary>
        public async Task<bool> LoadModelAsync(Model model, bool useGpu = true,
            IProgress<int>? progress = null, CancellationToken cancellationToken = default,
            bool comfortMode = false)
        {
            // The tier is resolved before loading. A missing Fast or Standard model therefore
            // loads whatever FallbackTier picks, not the requested tier.
            var tier = ResolveAutoTier(model);
            var baseModelFile = GetBaseModelFile(tier);

            if (tier == Model.Quality)
            {
                _birefnet ??= new BiRefNetProcessor(MODEL_QUALITY);
                var result = await _birefnet.LoadModelAsync(
                    useGpu,
                    cancellationToken,
                    comfortMode);
                // Progress jumps straight to 100 once loading finishes. No intermediate values are
                // reported here.
                progress?.Report(100);
                return result;
            }
            else
            {
                // ResolveAutoTier returns Fast or Standard only after this same availability check
                // has passed.
                if (BEN2Processor.IsModelAvailable(baseModelFile))
                {
                    _ben2Processor ??= new BEN2Processor(baseModelFile);
                    var result = await _ben2Processor.LoadModelAsync(
                        useGpu,
                        cancellationToken,
                        comfortMode);
                    progress?.Report(100);
                    return result;
                }
                else
                {
                    // Fast/Standard not downloaded — fall back to Quality
                    _birefnet ??= new BiRefNetProcessor(MODEL_QUALITY);
                    var result = await _birefnet.LoadModelAsync(
                        useGpu,
                        cancellationToken,
                        comfortMode);
                    progress?.Report(100);
                    return result;
                }
            }
        }

        /// <summary>
        /// Resolves the actual model tier to use based on what's downloaded.
        /// If requested model isn't downloaded, falls back to a downloaded one.
        /// Priority: Quality → Standard → Fast
        /// </summary>
        private Model ResolveAutoTier(Model selected)
        {
            var modelFile = GetBaseModelFile(selected);

            // Quality availability is checked through BiRefNetProcessor without a file name. Fast
            // and Standard are checked by their own file names.
            if (selected == Model.Quality)
            {
                if (!BiRefNetProcessor.IsModelAvailable())
                {
                    // Use the best available fallback that's already downloaded
                    return FallbackTier();
                }
                return Model.Quality;
            }

            // For Fast/Standard, if the model file isn't downloaded, fall back.
            if (!BEN2Processor.IsModelAvailable(modelFile))
            {
                return FallbackTier();
            }
            return selected;
        }

        /// <summary>
        /// Returns the best available fallback tier when the selected tier's model(s) aren't downloaded.
        /// </summary>
        private static Model FallbackTier()
        {
            // Quality is preferred whenever its model is present. As a result, a missing Fast or
            // Standard model can resolve upward to Quality. When nothing is downloaded, Quality is
            // still returned.
            if (BiRefNetProcessor.IsModelAvailable()) return Model.Quality;
            if (BEN2Processor.IsModelAvailable(MODEL_STANDARD)) return Model.Standard;
            if (BEN2Processor.IsModelAvailable(MODEL_FAST)) return Model.Fast;
            // Nothing downloaded — default to Quality
            return Model.Quality;
        }

        /// <summary>
        /// Returns the ordered list of model tiers to try for a given requested tier.
        /// </summary>
        private static System.Collections.Generic.List<Model> GetFallbackChain(Model requested)
        {
            // The requested tier always comes first. Standard and Fast are added only when
            // downloaded, and they are never added above the requested tier. Fast yields a
            // single-entry chain.
            var chain = new System.Collections.Generic.List<Model> { requested };

            if (requested == Model.Quality)
            {
                // Quality → Standard → Fast
                if (BEN2Processor.IsModelAvailable(MODEL_STANDARD))
                    chain.Add(Model.Standard);
                if (BEN2Processor.IsModelAvailable(MODEL_FAST))
                    chain.Add(Model.Fast);
            }
            else if (requested == Model.Standard)
            {
                if (BEN2Processor.IsModelAvailable(MODEL_FAST))
                    chain.Add(Model.Fast);
            }

            return chain;
        }

        /// <summary>
        /// Process an image and remove its background with fallback chain.
        /// Falls back through available model tiers if a higher tier fails to produce a mask.
        /// 
        /// The comfortMode flag is passed through to mask generation.
        /// </summary>
        public async Task<ProcessResult> ProcessImageAsync(
            string inputPath,
            string outputPath,
            Model model = Model.Quality,
            EdgeSettings? edgeSettings = null,
            bool useGpu = true,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>? externalMask = null,
            MaskCombineMode maskCombineMode = MaskCombineMode.AIOnly,
            IProgress<int>? progress = null,
            CancellationToken cancellationToken = default,
            int maxResolution = 2048,
            bool comfortMode = false,
            bool returnMask = false,
            bool? cachedHasFaces = null)
        {
            // Failures come back as a ProcessResult instead of an exception. The missing-file
            // result leaves ProcessingTime at zero.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();

            // Use default edge settings when none are given
            edgeSettings ??= new EdgeSettings();

            if (!File.Exists(inputPath))
            {
                return new ProcessResult
                {
                    Success = false,
                    ErrorMessage = $"Input file not found: {inputPath}"
                };
            }

            progress?.Report(1); // 1% - Starting image processing
            progress?.Report(2); // 2% - Loading input image

            try
            {
                using var image = await SixLabors.ImageSharp.Image.LoadAsync<SixLabors.ImageSharp.PixelFormats.Rgba32>(
                    inputPath, cancellationToken);

                var originalWidth = image.Width;
                var originalHeight = image.Height;

                // ---- Multi-Model Fallback: try selected tier first, fall back if it fails ----
                progress?.Report(5); // 5% - Checking model availability
                progress?.Report(-70);

                // Resolve the selected model tier — check what's actually downloaded
                var resolvedTier = ResolveAutoTier(model);

                // Build fallback list: try resolved tier first, then progressively lower tiers
                var fallbackChain = GetFallbackChain(resolvedTier);

                SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>? maskFromModel = null;
                Model actualTierUsed = resolvedTier;
                Model? fallbackUsed = null;

                // The chain holds at least the resolved tier. After it come only lower tiers whose
                // files are already downloaded.
                foreach (var tier in fallbackChain)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var tierModelFile = GetBaseModelFile(tier);
                    // This decides the architecture used by the unload check below. BiRefNet is
                    // unloaded only when this instance owns it, so an injected BiRefNetProcessor
                    // stays loaded. BEN2 is always owned here, so it is unloaded whenever the
                    // switch goes the other way.
                    var useBiRefNet = tier == Model.Quality;

                    // Switch architecture if needed (e.g., from BEN2 → BiRefNet)
                    if (_lastUsedBiRefNet.HasValue && _lastUsedBiRefNet.Value != useBiRefNet)
                    {
                        // Unload the other model type to free VRAM
                        if (_lastUsedBiRefNet.Value && _ownsBiRefNet)
                            _birefnet?.UnloadModel();
                        else if (!_lastUsedBiRefNet.Value)
                            _ben2Processor?.UnloadModel();
                    }

                    try
                    {
                        if (useBiRefNet)
                        {
                            _birefnet ??= new BiRefNetProcessor(MODEL_QUALITY);

                            var maskResult = await _birefnet.GenerateMaskAsync(
                                image, useGpu, cancellationToken, maxResolution, comfortMode);

                            if (maskResult.Success && maskResult.Mask != null)
                            {
                                maskFromModel = maskResult.Mask;
                                actualTierUsed = tier;
                                break; // Success — use this mask
                            }

                            // This tier failed — report and continue to next
                            var errorMsg = maskResult.ErrorMessage ?? "Unknown mask generation error";

                            // When a load error is recorded, only that error is reported and the
                            // generation error is skipped. Either way the loop moves on to the
                            // next tier.
                            if (_birefnet?.LastLoadError != null)
                            {
                                ErrorReportService.SendErrorReport(
                                    "BiRefNet model loading", _birefnet.LastLoadError);
                                continue;
                            }

                            ErrorReportService.SendErrorReport(
                                "BiRefNet mask generation", errorMsg);
                        }
                        else
                        {
                            // BEN2 segmentation for Fast/Standard
                            if (_ben2Processor == null || _ben2Processor.CurrentModelFilename != tierModelFile)
                            {
                                // A BEN2 processor is bound to one model file. Moving between Fast
                                // and Standard disposes the old processor and creates a new one,
                                // rather than reusing it.
                                _ben2Processor?.Dispose();
                                _ben2Processor = new BEN2Processor(tierModelFile);
                            }

                            var maskResult = await _ben2Processor.GenerateMaskAsync(
                                image, useGpu, cancellationToken,
                                maxResolution, comfortMode);

                            if (maskResult.Success && maskResult.Mask != null)
                            {
                                maskFromModel = maskResult.Mask;
                                actualTierUsed = tier;
                                break;
                            }

                            var errorMsg = maskResult.ErrorMessage ?? "Unknown mask generation error";

                            if (_ben2Processor?.LastLoadError != null)
                            {
                                ErrorReportService.SendErrorReport(
                                    $"{tierModelFile} model loading", _ben2Processor.LastLoadError);
                                continue;
                            }

                            ErrorReportService.SendErrorReport(
                                $"{tierModelFile} mask generation", errorMsg);
                        }
                    }
                    catch (OperationCanceledException)
                    {
                        // This rethrow skips the remaining tiers. The outer handler turns it into
                        // a result with IsCancelled set, instead of the error message for all
                        // tiers failing.
                        throw; // Cancellation propagates immediately, no fallback
                    }
                    catch (Exception ex)
                    {
                        // Any other exception from one tier is reported and treated like a failed
                        // mask, so the next tier in the chain still gets a chance.
                        ErrorReportService.SendErrorReport($"{tier} tier inference", ex);
                        continue; // Try next tier
                    }
                }

                // The loop leaves this null only when every tier in the chain failed. No output
                // file is written in that case.
                if (maskFromModel == null)
                {
                    return new ProcessResult
                    {
                        Success = false,
                        ErrorMessage = "All model tiers failed. Please check your system resources and try again."
                    };
                }

                // FallbackModelUsed is compared against the resolved tier, not the requested one.
                // When ResolveAutoTier already swapped an undownloaded tier for another, the
                // result reports no fallback; it reports one only when a tier in the chain failed
                // at runtime.
                if (actualTierUsed != resolvedTier)
                {
                    fallbackUsed = actualTierUsed;
                }

                // Set only after a mask exists. A tier that fails inside the loop does not update
                // it, so the unload check at the top of the loop compares against the architecture
                // of the last successful call.
                _lastUsedBiRefNet = actualTierUsed == Model.Quality;

                // Use the mask from the successfully generated tier
                var mask = maskFromModel!;
                // Step order matters. Combining runs before cleanup so the 0/255 snapping applies
                // to the combined mask. Feather, smooth and sharpen run after snapping, so they
                // can bring intermediate values back.
                try
                {
                    // ---- Hair/Fur Refinement ----
                    progress?.Report(72);
                    if (edgeSettings.HairFurMode)
                    {
                        if (actualTierUsed == Model.Quality)
                        {
                            // This returns either the same mask reference, when nothing was
                            // refined, or a new image, and the reference check below depends on
                            // that. The model file passed is always MODEL_QUALITY here, because
                            // this branch runs only for the Quality tier.
                            var multiResMask = await TryApplyMultiResolutionRefinement(image, mask, useGpu, cancellationToken, GetBaseModelFile(actualTierUsed), cachedHasFaces);
                            // The old mask is disposed only when a new one replaced it. Disposing
                            // on equality would free the image that is still in use.
                            if (multiResMask != mask)
                            {
                                mask.Dispose();
                                mask = multiResMask;
                            }
                        }
                        // Trimap-aware alpha matting for hair, semi-transparent edges, and fuzzy boundaries
                        TrimapAlphaMatting.Refine(image, mask);
                    }

                    // ---- External Mask Combine ----
                    if (externalMask != null && maskCombineMode != MaskCombineMode.AIOnly)
                    {
                        // The external mask is resized to the input image's size. The model mask
                        // is assumed to already have that size, and ApplyMaskToImage relies on the
                        // same assumption.
                        CombineMasks(mask, externalMask, maskCombineMode, originalWidth, originalHeight);
                    }

                    // ---- Auto Mask Cleanup ----
                    // Mild antialiasing blur, then near-transparent and near-opaque pixels are snapped to 0/255.
                    ApplyAutoMaskCleanup(mask, image);

                    progress?.Report(78);

                    // ---- Transparent Object Mode ----
                    if (edgeSettings.TransparentObjectMode)
                    {
                        ApplyTransparentObjectHandling(image, mask);
                    }

                    progress?.Report(82);

                    // ---- Edge Refinement (feathering, smoothing, sharpening) ----
                    if (edgeSettings.FeatherRadius > 0 || edgeSettings.SmoothAmount > 0 || edgeSettings.SharpenAmount > 0)
                    {
                        ApplyEdgeRefinement(mask, edgeSettings, image);
                    }

                    progress?.Report(86);

                    // ---- Apply Mask to Image ----
                    using var result = ApplyMaskToImage(image, mask);

                    // ---- Color Decontamination ----
                    if (edgeSettings.ColorDecontamination)
                    {
                        // Foreground estimation runs on the masked result before decontamination.
                        // Decontamination then samples background colours from the untouched
                        // original.
                        ForegroundColorEstimator.EstimateForeground(result, mask, 2, 8);
                        ApplyColorDecontamination(result, mask, image, edgeSettings.ColorDecontaminationIntensity);
                    }

                    // ---- Auto-Enhance ----
                    if (edgeSettings.AutoEnhance)
                    {
                        ApplyAutoEnhance(result);
                    }

                    progress?.Report(90);

                    // ---- Smart Auto-Crop ----
                    Image<Rgba32> finalResult = result;
                    // A cropped image is separate from result and needs its own disposal. The
                    // uncropped result is freed by its using declaration.
                    bool needsDisposeFinal = false;
                    if (edgeSettings.SmartCrop)
                    {
                        // Null means no pixel had alpha above 10. The uncropped result is saved in
                        // that case.
                        var croppedResult = ApplySmartCrop(result, edgeSettings.SmartCropPadding);
                        if (croppedResult != null)
                        {
                            finalResult = croppedResult;
                            needsDisposeFinal = true;
                        }
                    }

                    progress?.Report(94);

                    // ---- Save Output ----
                    var outputDir = Path.GetDirectoryName(outputPath);
                    // A bare file name gives an empty directory, and the file is then written
                    // relative to the current directory.
                    if (!string.IsNullOrEmpty(outputDir) && !Directory.Exists(outputDir))
                    {
                        Directory.CreateDirectory(outputDir);
                    }

                    // The clone is taken before the finally block disposes the mask. Result.Mask
                    // is then owned by the caller and survives this method.
                    var returnedMask = returnMask ? mask.Clone() : null;

                    // Save as PNG to preserve transparency
                    var encoder = new PngEncoder
                    {
                        ColorType = PngColorType.RgbWithAlpha,
                        BitDepth = PngBitDepth.Bit8
                    };

                    // The output is always 8-bit RGBA PNG, whatever the input format, so the alpha
                    // from the mask is kept.
                    await finalResult.SaveAsPngAsync(outputPath, encoder, cancellationToken);

                    if (needsDisposeFinal)
                    {
                        finalResult.Dispose();
                    }

                    progress?.Report(100); // 100% - Done

                    stopwatch.Stop();

                    return new ProcessResult
                    {
                        Success = true,
                        OutputPath = outputPath,
                        ProcessingTime = stopwatch.Elapsed,
                        Mask = returnedMask,
                        FallbackModelUsed = fallbackUsed
                    };
                }
                finally
                {
                    // The working mask is disposed on every path. Anything handed to the caller
                    // must be a clone made before this point.
                    mask?.Dispose();
                }
            }
            catch (OperationCanceledException)
            {
                stopwatch.Stop();
                return new ProcessResult
                {
                    Success = false,
                    IsCancelled = true,
                    ErrorMessage = "Operation was cancelled.",
                    ProcessingTime = stopwatch.Elapsed
                };
            }
            catch (Exception ex)
            {
                stopwatch.Stop();
                return new ProcessResult
                {
                    Success = false,
                    ErrorMessage = $"Processing failed: {ex.Message}",
                    ProcessingTime = stopwatch.Elapsed
                };
            }
        }

        /// <summary>
        /// Apply edge refinement to the mask (feathering, smoothing, sharpening).
        /// </summary>
        private void ApplyEdgeRefinement(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask,
            EdgeSettings settings,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>? guideImage = null)
        {
            // Resolution-adaptive scaling: maintain consistent edge softness between low-res and high-res outputs
            var resScale = Math.Sqrt((double)mask.Width * mask.Height / (1024.0 * 1024.0));
            // Scale is the square root of the megapixel ratio against 1024×1024. For example,
            // 2048×2048 gives 2.0, and the value is clamped to 0.15..3.0.
            resScale = Math.Clamp(resScale, 0.15, 3.0);

            // Feathering: Gaussian blur for soft edges
            float featherSigma = 0;
            if (settings.FeatherRadius > 0)
            {
                // Example: FeatherRadius 6 at scale 2.0 gives sigma 6 / 3 × 2 = 4. The 0.1 floor
                // keeps very small images from getting a zero sigma.
                featherSigma = Math.Max((float)(settings.FeatherRadius / 3.0f * resScale), 0.1f);
            }

            if (featherSigma > 0)
            {
                mask.Mutate(ctx => ctx.GaussianBlur(featherSigma));
            }

            // Smoothing: use edge-preserving guided filter when original image is available
            if (settings.SmoothAmount > 0)
            {
                if (guideImage != null)
                {
                    // Guided filter: smooths mask noise while preserving semantic silhouette edges
                    int gfRadius = Math.Max(5, (int)((settings.SmoothAmount / 5.0) * resScale));
                    // For SmoothAmount 0..100 this gives epsilon 0.01..0.1. For example, 50 gives
                    // 0.055, and at scale 2.0 the radius is max(5, 50 / 5 × 2) = 20.
                    float epsilon = 0.01f + (settings.SmoothAmount / 100.0f) * 0.09f; // range: 0.01-0.1

                    using var smoothed = FastGuidedFilter.Apply(guideImage, mask, gfRadius, epsilon, 4);
                    // Copy smoothed result into original mask
                    smoothed.ProcessPixelRows(mask, (srcAcc, dstAcc) =>
                    {
                        // The filtered image is assumed to have the mask's size. Each row copies
                        // exactly mask.Width pixels.
                        for (int y = 0; y < mask.Height; y++)
                        {
                            var srcRow = srcAcc.GetRowSpan(y);
                            var dstRow = dstAcc.GetRowSpan(y);
                            srcRow.Slice(0, mask.Width).CopyTo(dstRow);
                        }
                    });
                }
                else
                {
                    // Fallback to Gaussian blur when no guide image is available
                    float smoothSigma = Math.Max((float)(settings.SmoothAmount / 50.0f * resScale), 0.1f);
                    // Example: SmoothAmount 50 at scale 2.0 gives sigma 2.
                    mask.Mutate(ctx => ctx.GaussianBlur(smoothSigma));
                }
            }

            // Sharpening: unsharp masking
            if (settings.SharpenAmount > 0)
            {
                // Sharpening runs last, so it acts on the already feathered and smoothed edges.
                ApplyUnsharpMask(mask, settings.SharpenAmount);
            }
        }

        /// <summary>
        /// Apply unsharp mask for edge sharpening.
        /// </summary>
        private void ApplyUnsharpMask(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask, int amount)
        {
            if (amount <= 0) return;
            
            // Create a blurred copy
            // Sigma 1.5f captures intermediate frequency noise/tearing
            using var blurred = mask.Clone();
            var sigma = 1.5f;
            {
                blurred.Mutate(ctx => ctx.GaussianBlur(sigma));
            }

            // Apply unsharp mask: original + (original - blurred) * strength
            var strength = amount / 100f;
            // Strength is amount / 100, and values above 100 push further than the difference
            // itself. Example: amount 50 with original 200 and blurred 180 gives 200 + 10 = 210.
            mask.ProcessPixelRows(blurred, (origAccessor, blurAccessor) =>
            {
                for (int y = 0; y < mask.Height; y++)
                {
                    var origRow = origAccessor.GetRowSpan(y);
                    var blurRow = blurAccessor.GetRowSpan(y);

                    for (int x = 0; x < mask.Width; x++)
                    {
                        var orig = origRow[x].PackedValue;
                        var blur = blurRow[x].PackedValue;
                        var diff = orig - blur;
                        // The sum is clamped because subtraction can go below 0 and the boost can
                        // exceed 255.
                        var sharpened = orig + (int)(diff * strength);
                        origRow[x] = new SixLabors.ImageSharp.PixelFormats.L8((byte)Math.Clamp(sharpened, 0, 255));
                    }
                }
            });
        }

        /// <summary>
        /// Smooths jagged mask edges with a mild, resolution-scaled blur, then snaps
        /// near-transparent pixels (≤5) to 0 and near-opaque pixels (≥250) to 255.
        /// Intermediate edge values (hair, semi-transparent objects) stay untouched.
        /// </summary>
        private static void ApplyAutoMaskCleanup(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> guide)
        {
            var w = mask.Width;
            var h = mask.Height;

            // Edge antialiasing: mild Gaussian blur smooths jagged staircase edges.
            // Scaled by resolution so it stays subtle at any output size.
            double antiRes = Math.Clamp(Math.Sqrt((double)w * h / (1024.0 * 1024.0)), 0.3, 2.0);
            // The clamp keeps sigma between 0.15 and 1.0. Sigma stays at or below 0.2 when the
            // scale is 0.4 or less, which is under roughly 168,000 pixels (about 410×410), and the
            // blur is skipped there.
            float aaSigma = (float)(0.5 * antiRes);
            if (aaSigma > 0.2f)
            {
                mask.Mutate(ctx => ctx.GaussianBlur(aaSigma));
            }

            // Snap near-transparent and near-opaque values to pure 0/255
            mask.ProcessPixelRows(acc =>
            {
                for (int y = 0; y < h; y++)
                {
                    var span = acc.GetRowSpan(y);
                    for (int x = 0; x < w; x++)
                    {
                        var orig = span[x].PackedValue;
                        // Snapping happens after the blur, so pixels that the blur pushed close to
                        // 0 or 255 are also snapped. Values 6..249 pass through unchanged.
                        if (orig <= 5)
                        {
                            span[x] = new SixLabors.ImageSharp.PixelFormats.L8(0);
                        }
                        else if (orig >= 250)
                        {
                            span[x] = new SixLabors.ImageSharp.PixelFormats.L8(255);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apply mask to image to create transparent background.
        /// </summary>
        private SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> ApplyMaskToImage(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> original,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask)
        {
            // The original alpha is replaced by the mask and not multiplied with it. The mask must
            // be at least as large as the image in both directions.
            var result = original.Clone();

            result.ProcessPixelRows(mask, (origAccessor, maskAccessor) =>
            {
                for (int y = 0; y < result.Height; y++)
                {
                    var origRow = origAccessor.GetRowSpan(y);
                    var maskRow = maskAccessor.GetRowSpan(y);

                    for (int x = 0; x < result.Width; x++)
                    {
                        var maskValue = maskRow[x].PackedValue;
                        origRow[x] = new SixLabors.ImageSharp.PixelFormats.Rgba32(
                            origRow[x].R,
                            origRow[x].G,
                            origRow[x].B,
                            maskValue);
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Combine AI mask with external SAM 3 mask for SAM-guided fine-tuning.
        /// Ensures masks are correctly aligned and handles resize if needed.
        /// </summary>
        private void CombineMasks(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> aiMask,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> externalMask,
            MaskCombineMode mode,
            int targetWidth,
            int targetHeight)
        {
            if (aiMask == null || externalMask == null) return;

            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> alignedExternal = externalMask;
            bool needsDispose = false;

            // Resize external mask to match AI mask dimensions if they don't match
            if (externalMask.Width != targetWidth || externalMask.Height != targetHeight)
            {
                // The caller's external mask is never modified. A resized copy is made with the
                // default resampler and disposed at the end.
                alignedExternal = externalMask.Clone();
                alignedExternal.Mutate(ctx => ctx.Resize(targetWidth, targetHeight));
                needsDispose = true;
            }

            // For SAMGuidedKeep, external values above 200 force full keep, 129..200 take the
            // union, and 128 or below leave the AI value. For SAMGuidedRemove, high external
            // values lower the alpha: for example, external 150 caps the AI value at 105, and
            // above 200 forces 0.
            aiMask.ProcessPixelRows(alignedExternal, (aiAcc, extAcc) =>
            {
                for (int y = 0; y < aiMask.Height; y++)
                {
                    var aiRow  = aiAcc.GetRowSpan(y);
                    var extRow = extAcc.GetRowSpan(y);

                    for (int x = 0; x < aiMask.Width; x++)
                    {
                        byte aiVal  = aiRow[x].PackedValue;
                        byte extVal = extRow[x].PackedValue;

                        // Only the AI mask is written. The external mask is read-only in every
                        // mode, and unknown modes keep the AI value.
                        byte combined = mode switch
                        {
                            MaskCombineMode.SAMOnly      => extVal,
                            MaskCombineMode.Union        => Math.Max(aiVal, extVal),
                            MaskCombineMode.Intersection => Math.Min(aiVal, extVal),

                            // SAM Fine-Tuning (AI + SAM Refine): AI result is the BASE
                            // where it is confident (>200 or <50); where the AI is
                            // uncertain, the SAM mask is blended in with higher weight.
                            MaskCombineMode.SAMRefinement =>
                                CombineForRefinement(aiVal, extVal),

                            // SAM Refine + AI: keep uses SAM where it strongly indicates keep
                            MaskCombineMode.SAMGuidedKeep =>
                                extVal > 200 ? (byte)255
                                : extVal > 128 ? Math.Max(aiVal, extVal)
                                : aiVal,

                            // SAM Refine mode: SAM mask only removes background, doesn't fill holes
                            MaskCombineMode.SAMGuidedRemove =>
                                extVal > 200 ? (byte)0
                                : extVal > 128 ? Math.Min(aiVal, (byte)(255 - extVal))
                                : aiVal,

                            // SAM Refine safety: filters AI's edge alpha through SAM's precise boundaries
                            MaskCombineMode.SAMBoundaryAIAlpha =>
                                CombineSAMBoundaryWithAIAlpha(aiVal, extVal),

                            _ => aiVal
                        };
                        
                        aiRow[x] = new SixLabors.ImageSharp.PixelFormats.L8(combined);
                    }
                }
            });

            if (needsDispose)
            {
                alignedExternal.Dispose();
            }
        }

        /// <summary>
        /// Combines AI and SAM masks for fine-tuning refinement.
        /// AI is kept where confident, SAM corrects where AI is uncertain.
        /// </summary>
        private static byte CombineForRefinement(byte aiValue, byte samValue)
        {
            // Confident AI → trust AI
            if (aiValue > 200 || aiValue < 50)
            {
                // The bounds are exclusive, so 50 and 200 count as uncertain and go to the blend
                // below. Example: AI 120 with SAM 255 gives 36 + 178.5 = 214.
                return aiValue; // Confident AI: keep as is
            }

            // Uncertain AI (50-200): use SAM as guide, weighted toward SAM but keeping AI smoothness
            return (byte)(aiValue * 0.3f + samValue * 0.7f);
        }

        private static byte CombineSAMBoundaryWithAIAlpha(byte aiValue, byte samValue)
        {
            // SAM has definitive boundary (< 50 = background), AI has alpha gradient
            // Use SAM to gate AI's alpha: if SAM says background, force transparent; otherwise blend
            if (samValue < 50)
            {
                // SAM says background - force transparent regardless of AI
                return 0;
            }
            
            if (samValue > 200)
            {
                // SAM says strong foreground - keep AI's alpha (preserves hair/fur gradients)
                return aiValue;
            }

            // SAM in gray zone (50-200): modulate AI alpha by SAM's boundary confidence
            var samAlpha = (samValue - 50) / 150f;
            // SAM 50..200 maps linearly to a factor of 0..1 on the AI alpha. Example: SAM 125
            // gives 0.5, so AI 200 becomes 100.
            return (byte)(aiValue * samAlpha);
        }

        private void ApplyHairFurRefinement(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>? guideImage = null)
        {
            var width = mask.Width;
            var height = mask.Height;

            // Resolution-aware blur sigmas
            double resScale = Math.Sqrt((double)width * height / (1024.0 * 1024.0));
            // The clamp of 0.5..4.0 gives a fine sigma of 0.6..4.8 and a wide sigma of 1.5..12.
            // The guided-filter radii below are fixed and do not scale with resolution.
            resScale = Math.Clamp(resScale, 0.5, 4.0);
            float fineBlurSigma = (float)(1.2 * resScale);
            float wideBlurSigma = (float)(3.0 * resScale);

            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> blurredFine, blurredWide;

            if (guideImage != null)
            {
                int gfRadiusFine = 12;
                float gfEpsFine = 0.03f;
                blurredFine = FastGuidedFilter.Apply(guideImage, mask, gfRadiusFine, gfEpsFine, 4);

                int gfRadiusWide = 30;
                float gfEpsWide = 0.08f;
                blurredWide = FastGuidedFilter.Apply(guideImage, mask, gfRadiusWide, gfEpsWide, 8);
            }
            else
            {
                blurredFine = mask.Clone();
                blurredFine.Mutate(ctx => ctx.GaussianBlur(fineBlurSigma));
                
                blurredWide = mask.Clone();
                blurredWide.Mutate(ctx => ctx.GaussianBlur(wideBlurSigma));
            }

            // Pre-extract grayscale pixel buffers
            var blurFineData = new byte[width * height];
            var blurWideData = new byte[width * height];
            // The filtered images must match the mask's size, because each buffer holds exactly
            // width × height bytes.
            blurredFine.CopyPixelDataTo(blurFineData);
            blurredWide.CopyPixelDataTo(blurWideData);
            blurredFine.Dispose();
            blurredWide.Dispose();

            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        var origVal = row[x].PackedValue;
                        // Only the 15..240 band is changed. Pixels outside it keep the AI value
                        // exactly.
                        if (origVal <= 240 && origVal >= 15)
                        {
                            int index = y * width + x;

                            // Edge band: triangle wave peaking at 128,
                            // 0.0 at boundaries 15 and 240
                            float smoothFactor;
                            if (origVal <= 128)
                            {
                                smoothFactor = (origVal - 15.0f) / 113.0f;
                            }
                            else
                            {
                                smoothFactor = (240.0f - origVal) / 112.0f;
                            }
                            // Example: value 128 gives a smooth factor of 1, a blend of 0.85 and a
                            // fine weight of about 0.80. Values 15 and 240 give a blend of 0.
                            smoothFactor = Math.Clamp(smoothFactor, 0.0f, 1.0f);

                            // Max blend factor 0.85 to leave some original sharp high-frequency details
                            float blendFactor = smoothFactor * 0.85f;

                            // Brighter mask values weight the fine-filtered data more
                            float colorFactor = origVal / 255.0f;
                            float fineWeight = 0.6f + 0.4f * colorFactor;
                            float wideWeight = 1.0f - fineWeight;
                            float blendedVal = (blurFineData[index] * fineWeight) + (blurWideData[index] * wideWeight);

                            // Combine original AI confidence with refined smooth alpha
                            float finalVal = (origVal * (1.0f - blendFactor)) + (blendedVal * blendFactor);
                            row[x] = new SixLabors.ImageSharp.PixelFormats.L8((byte)Math.Clamp(finalVal, 0.0f, 255.0f));
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Light edge-aware smoothing of semi-transparent mask pixels.
        /// Pixels on a strong gradient or with high-frequency detail are blended 30% toward their neighbor mean.
        /// </summary>
        private void ApplyEdgeAwareRefinement(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> source,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask)
        {
            var width = mask.Width;
            var height = mask.Height;
            // The loop below skips the one-pixel border, so images narrower or shorter than 3
            // pixels have no interior to work on.
            if (width < 3 || height < 3) return;
            
            // Read mask data
            var maskData = new byte[width * height];
            mask.CopyPixelDataTo(maskData);
            
            // Create refined output
            var refined = new byte[width * height];
            // Reads come from the unmodified snapshot and writes go to the copy. Each pixel is
            // therefore judged against original neighbours, regardless of scan order.
            Array.Copy(maskData, refined, maskData.Length);
            
            source.ProcessPixelRows(acc =>
            {
                for (int y = 1; y < height - 1; y++)
                {
                    var row = acc.GetRowSpan(y);
                    for (int x = 1; x < width - 1; x++)
                    {
                        var val = maskData[y * width + x];
                        
                        // Only process semi-transparent edges
                        if (val < 10 || val > 245) continue;
                        
                        var top = maskData[(y - 1) * width + x];
                        var bottom = maskData[(y + 1) * width + x];
                        var left = maskData[y * width + (x - 1)];
                        var right = maskData[y * width + (x + 1)];
                        
                        var minNeighbor = Math.Min(Math.Min(top, bottom), Math.Min(left, right));
                        var maxNeighbor = Math.Max(Math.Max(top, bottom), Math.Max(left, right));
                        // The + 2 rounds the integer mean. Example: value 150 with all four
                        // neighbours at 100 has a spread of 0 and a difference of 50, so it
                        // becomes 0.7 × 150 + 0.3 × 100 = 135.
                        var neighborSpread = maxNeighbor - minNeighbor;
                        
                        // Difference from the rounded neighbor mean
                        var centerDiff = Math.Abs(val - (top + bottom + left + right + 2) / 4);
                        
                        // Smooth on significant gradients or high-frequency detail
                        if (neighborSpread > 30 || centerDiff > 20)
                        {
                            var smoothed = (top + bottom + left + right) * 0.25f;
                            float smoothingStrength = 0.3f;
                            
                            var blended = val * (1.0f - smoothingStrength) + smoothed * smoothingStrength;
                            refined[y * width + x] = (byte)Math.Clamp(blended, 0f, 255f);
                        }
                    }
                }
            });
            
            // Write refined data back
            mask.ProcessPixelRows(acc =>
            {
                for (int y = 0; y < height; y++)
                {
                    var row = acc.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        row[x] = new SixLabors.ImageSharp.PixelFormats.L8(refined[y * width + x]);
                    }
                }
            });
        }

        /// <summary>
        /// Transparent object handling: semi-transparent mask pixels whose image color is
        /// bright and low-saturated (typical of glass/plastic) get their alpha reduced.
        /// </summary>
        private void ApplyTransparentObjectHandling(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> original, SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask)
        {
            original.ProcessPixelRows<SixLabors.ImageSharp.PixelFormats.L8>(mask, (origAcc, maskAcc) =>
            {
                for (int y = 0; y < original.Height; y++)
                {
                    var origRow = origAcc.GetRowSpan(y);
                    var maskRow = maskAcc.GetRowSpan(y);

                    for (int x = 0; x < original.Width; x++)
                    {
                        var origPixel = origRow[x];
                        var maskValue = maskRow[x].PackedValue;

                        // Only semi-transparent regions (30-225) are analyzed
                        if (maskValue > 30 && maskValue < 225)
                        {
                            // Calculate saturation and brightness
                            var max = Math.Max(Math.Max(origPixel.R, origPixel.G), origPixel.B);
                            var min = Math.Min(Math.Min(origPixel.R, origPixel.G), origPixel.B);
                            // Saturation is defined as 0 for black, which avoids dividing by zero.
                            // A pixel such as (255, 250, 240) has saturation 0.06 and brightness
                            // 1.0, so it qualifies.
                            var saturation = max == 0 ? 0 : (float)(max - min) / max;
                            var brightness = (float)max / 255;

                            // Glass/plastic typically has low saturation (<0.2) and is bright (>0.6)
                            if (saturation < 0.2f && brightness > 0.6f)
                            {
                                var reducedValue = (byte)(maskValue * 0.7f);
                                // Alpha drops by 30% but never below 30, so reduced pixels stay
                                // visible. For example, 100 becomes 70, and 40 becomes 30 rather
                                // than 28.
                                maskRow[x] = new SixLabors.ImageSharp.PixelFormats.L8(Math.Max(reducedValue, (byte)30));
                            }
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apply color decontamination to remove background color bleeding into edges.
        /// Samples background colors next to the foreground and subtracts that color
        /// component from edge pixels to remove halos.
        /// </summary>
        private void ApplyColorDecontamination(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> result,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> original,
            float intensity = 0.5f)
        {
            var w = original.Width;
            var h = original.Height;

            // Sample background color from high-transparency regions
            var maskBytes = new byte[w * h];
            mask.CopyPixelDataTo(maskBytes);

            // Sample from pixels that are adjacent to foreground
            var sampleRadius = 8;
            float avgBgR = 0, avgBgG = 0, avgBgB = 0;
            int bgSamples = 0;

            original.ProcessPixelRows(accessor =>
            {
                // Pixels within 8 of the border are never sampled. Images of 16 pixels or less on
                // a side get no samples and are returned unchanged.
                for (int y = sampleRadius; y < h - sampleRadius; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = sampleRadius; x < w - sampleRadius; x++)
                    {
                        byte maskVal = maskBytes[y * w + x];
                        // Strict background sampling: mask < 30 (fully background)
                        if (maskVal < 30)
                        {
                            // A background pixel (mask below 30) counts only if a pixel with mask
                            // above 100 lies in its 17×17 window. This keeps far-away background
                            // out of the average.
                            bool nearForeground = false;
                            for (int dy = -sampleRadius; dy <= sampleRadius && !nearForeground; dy++)
                            {
                                int rowIdx = (y + dy) * w;
                                for (int dx = -sampleRadius; dx <= sampleRadius && !nearForeground; dx++)
                                {
                                    // Check if any neighbor within radius has mask > 100 (foreground)
                                    if (maskBytes[rowIdx + x + dx] > 100)
                                        nearForeground = true;
                                }
                            }

                            if (nearForeground)
                            {
                                var px = row[x];
                                avgBgR += px.R;
                                avgBgG += px.G;
                                avgBgB += px.B;
                                bgSamples++;
                            }
                        }
                    }
                }
            });

            if (bgSamples == 0) return;

            avgBgR /= bgSamples;
            avgBgG /= bgSamples;
            avgBgB /= bgSamples;

            // Compute the direction of the average background color
            // so we subtract only along that axis, preserving other hues.
            float bgMag = (float)Math.Sqrt(avgBgR * avgBgR + avgBgG * avgBgG + avgBgB * avgBgB);
            // A near-black average gives no usable direction and would divide by almost zero, so
            // nothing is changed.
            if (bgMag < 1f) return;
            float bgDirR = avgBgR / bgMag;
            float bgDirG = avgBgG / bgMag;
            float bgDirB = avgBgB / bgMag;

            // Apply color decontamination to edge pixels
            result.ProcessPixelRows(resultAcc =>
            {
                for (int y = 0; y < h; y++)
                {
                    var row = resultAcc.GetRowSpan(y);
                    for (int x = 0; x < w; x++)
                    {
                        byte maskVal = maskBytes[y * w + x];

                        // Process edge/soft regions (mask between 5-250)
                        if (maskVal > 5 && maskVal < 250)
                        {
                            var pixel = row[x];

                            // Decontamination strength: stronger at edges, weaker inside
                            float edgeWeight = maskVal / 255f;
                            // Example: with intensity 0.5, strength equals 1 − alpha/255, so mask
                            // 64 gives about 0.75. The cap of 1 stops at removing the full
                            // background projection.
                            float strength = (1f - edgeWeight) * intensity * 2f;
                            strength = Math.Min(strength, 1f);

                            if (strength < 0.01f) continue;

                            // Subtractive decontamination: remove only the background-color
                            // component from each pixel.
                            // Formula: newColor = color - (bg_direction * (color · bg_direction) * strength)
                            float origR = pixel.R;
                            float origG = pixel.G;
                            float origB = pixel.B;

                            float bgComponent = origR * bgDirR + origG * bgDirG + origB * bgDirB;
                            // At strength 1 the new colour has no component along the background
                            // direction. Lower strengths remove a proportional part of it.
                            float newR = origR - bgDirR * bgComponent * strength;
                            float newG = origG - bgDirG * bgComponent * strength;
                            float newB = origB - bgDirB * bgComponent * strength;

                            // Partially restore luminance to avoid darkening edges
                            float origLum = 0.299f * origR + 0.587f * origG + 0.114f * origB;
                            float newLum = 0.299f * newR + 0.587f * newG + 0.114f * newB;

                            if (newLum > 1f && origLum > 1f)
                            {
                                float lumScale = origLum / newLum;
                                // The weight is 0.3 + 0.7 × the luminance ratio. Example: a ratio
                                // of 1.5 scales the channels by 1.35, which recovers part of the
                                // lost brightness.
                                float luminanceWeight = 0.30f + 0.70f * lumScale;
                                newR *= luminanceWeight;
                                newG *= luminanceWeight;
                                newB *= luminanceWeight;
                            }

                            // Only RGB changes. The alpha set from the mask is kept.
                            row[x] = new SixLabors.ImageSharp.PixelFormats.Rgba32(
                                (byte)Math.Clamp(newR, 0f, 255f),
                                (byte)Math.Clamp(newG, 0f, 255f),
                                (byte)Math.Clamp(newB, 0f, 255f),
                                pixel.A);
                        }
                    }
                }
            });
        }

        /// <summary>
        /// Apply auto-enhance: mild contrast boost and saturation lift.
        /// </summary>
        private void ApplyAutoEnhance(SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image)
        {
            // Contrast: +5%, Saturation: +3% (color depth enhancement)
            image.Mutate(ctx => ctx
                .Contrast(1.05f)
                .Saturate(1.03f));
        }
        /// <summary>
        /// Apply smart auto-crop to trim transparent padding around the subject.
        /// Returns cropped image or null if no content found.
        /// </summary>
        private SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>? ApplySmartCrop(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image,
            int padding)
        {
            // Find bounding box of non-transparent pixels
            int minX = image.Width, minY = image.Height;
            int maxX = 0, maxY = 0;
            // Pixels with alpha 10 or below count as empty. This keeps faint cleanup residue from
            // widening the box.
            bool foundContent = false;

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < image.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < image.Width; x++)
                    {
                        // Alpha threshold: consider pixels with alpha > 10 as content
                        if (row[x].A > 10)
                        {
                            foundContent = true;
                            if (x < minX) minX = x;
                            if (x > maxX) maxX = x;
                            if (y < minY) minY = y;
                            if (y > maxY) maxY = y;
                        }
                    }
                }
            });

            if (!foundContent)
                return null;

            // Apply padding
            minX = Math.Max(0, minX - padding);
            // Padding is clamped to the image. Example: content at x 100..299 with padding 10
            // gives x 90..309, a width of 220.
            minY = Math.Max(0, minY - padding);
            maxX = Math.Min(image.Width - 1, maxX + padding);
            maxY = Math.Min(image.Height - 1, maxY + padding);

            // Calculate crop dimensions
            int cropWidth = maxX - minX + 1;
            int cropHeight = maxY - minY + 1;

            // This can only trigger with negative padding, which shrinks the box below nothing.
            if (cropWidth <= 0 || cropHeight <= 0)
                return null;

            // Create cropped image using pixel copy
            var cropped = new SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32>(cropWidth, cropHeight);

            image.ProcessPixelRows(cropped, (srcAcc, dstAcc) =>
            {
                for (int y = 0; y < cropHeight; y++)
                {
                    var srcRow = srcAcc.GetRowSpan(minY + y);
                    var dstRow = dstAcc.GetRowSpan(y);
                    for (int x = 0; x < cropWidth; x++)
                    {
                        dstRow[x] = srcRow[minX + x];
                    }
                }
            });

            return cropped;
        }

        /// <summary>
        /// Try to apply portrait enhancement using MODNet + FaceDetector for improved hair/skin edges.
        /// Returns enhanced mask if successful, otherwise the original mask.
        /// </summary>
        private async Task<SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>?> TryApplyPortraitEnhancement(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> mask,
            bool useGpu,
            CancellationToken cancellationToken)
        {
            try
            {
                // Check if models are available
                if (!FaceDetector.IsModelAvailable() || !MODNetProcessor.IsModelAvailable())
                {
                    // The input mask reference is returned whenever nothing was enhanced, so
                    // callers must compare references before disposing.
                    return mask; // No enhancement available
                }

                // Initialize processors if needed
                _faceDetector ??= new FaceDetector();
                
                var faceResult = await _faceDetector.DetectFacesAsync(
                    image,
                    confidenceThreshold: 0.7f,
                    cancellationToken: cancellationToken);

                if (!faceResult.Success || faceResult.Faces.Count == 0)
                {
                    return mask; // No faces detected, skip enhancement
                }

                // Only a single face is enhanced
                if (faceResult.Faces.Count > 1)
                {
                    // Only a single detected face is enhanced. With several faces the mask is left
                    // as is.
                    return mask; // Multiple faces, skip enhancement
                }

                // Initialize MODNet if needed
                _modnetProcessor ??= new MODNetProcessor();

                // Generate portrait matte using MODNet
                var matteResult = await _modnetProcessor.GenerateMatteAsync(image, cancellationToken);

                if (!matteResult.Success || matteResult.AlphaMatte == null)
                {
                    return mask; // MODNet failed, keep original mask
                }

                // Combine mask with MODNet matte
                var enhancedMask = MODNetProcessor.CombineMaskWithMatte(
                    mask,
                    matteResult.AlphaMatte,
                    image,
                    edgeWidth: 15);

                // The matte is freed once combined. The returned mask is a separate image.
                matteResult.AlphaMatte.Dispose();

                return enhancedMask;
            }
            catch (Exception)
            {
                // Portrait enhancement failure should not break main processing
                return mask;
            }
        }

        private async Task<SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>?> TryApplyMultiResolutionRefinement(
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image,
            SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8> globalMask,
            bool useGpu,
            CancellationToken cancellationToken,
            string? actualModelFile = null,
            bool? cachedHasFaces = null)
        {
            try
            {
                // A cached "no faces" answer skips detection entirely. Null means unknown, and
                // detection runs.
                if (cachedHasFaces.HasValue && !cachedHasFaces.Value) return globalMask;
                if (!FaceDetector.IsModelAvailable()) return globalMask;

                _faceDetector ??= new FaceDetector();
                var faceResult = await _faceDetector.DetectFacesAsync(image, confidenceThreshold: 0.7f, cancellationToken: cancellationToken);

                if (!faceResult.Success || faceResult.Faces.Count == 0) return globalMask;

                int imgW = image.Width;
                int imgH = image.Height;

                // Only images whose longer side exceeds 1536 are refined.
                if (Math.Max(imgW, imgH) <= 1536) return globalMask;

                // At most the three most confident faces are refined. A later crop blends over the
                // result of earlier ones where they overlap.
                var topFaces = faceResult.Faces
                    .OrderByDescending(f => f.Confidence)
                    .Take(3)
                    .ToList();

                // Past this point a new image is returned even if every face crop is skipped. The
                // caller then disposes the original.
                var mergedMask = globalMask.Clone();

                foreach (var face in topFaces)
                {
                    cancellationToken.ThrowIfCancellationRequested();

                    var pixelRect = face.ToPixelRect(imgW, imgH);
                    int faceCenterX = pixelRect.X + pixelRect.Width / 2;
                    int faceCenterY = pixelRect.Y + pixelRect.Height / 2;
                    int expandW = pixelRect.Width * 2;
                    int expandH = pixelRect.Height * 2;
                    int chinShift = pixelRect.Height / 4;

                    int cropX = Math.Max(0, faceCenterX - expandW / 2);
                    // The crop is twice the face size and is moved up by a quarter of the face
                    // height. Example: a 300×300 face at (1000,800) gives a 600×600 crop from
                    // (850,575).
                    int cropY = Math.Max(0, faceCenterY - expandH / 2 - chinShift);
                    int cropR = Math.Min(imgW, faceCenterX + expandW / 2);
                    int cropB = Math.Min(imgH, faceCenterY + expandH / 2 - chinShift);
                    int cropW = cropR - cropX;
                    int cropH = cropB - cropY;

                    // Crops are skipped when either side is under 512 after clamping to the image,
                    // which rules out faces smaller than about 256 pixels.
                    if (cropW < 512 || cropH < 512) continue;

                    var cropRect = new Rectangle(cropX, cropY, cropW, cropH);
                    using var croppedImage = image.Clone(ctx => ctx.Crop(cropRect));

                    SixLabors.ImageSharp.Image<SixLabors.ImageSharp.PixelFormats.L8>? localMask = null;
                    
                    // The local pass uses BiRefNet when it exists and the file is Quality or
                    // unspecified, otherwise BEN2 if present. It always runs with resolution 2048
                    // and comfort mode off.
                    if (_birefnet != null && (actualModelFile == null || actualModelFile.Equals(MODEL_QUALITY, StringComparison.OrdinalIgnoreCase)))
                    {
                        var cropResult = await _birefnet.GenerateMaskAsync(
                            croppedImage, useGpu, cancellationToken, 2048, comfortMode: false);
                        
                        if (cropResult.Success && cropResult.Mask != null)
                        {
                            localMask = cropResult.Mask;
                        }
                    }
                    else if (_ben2Processor != null)
                    {
                        var ben2Result = await _ben2Processor.GenerateMaskAsync(
                            croppedImage, useGpu, cancellationToken, 2048, comfortMode: false);
                        
                        if (ben2Result.Success && ben2Result.Mask != null)
                        {
                            localMask = ben2Result.Mask;
                        }
                    }

                    if (localMask != null)
                    {
                        try
                        {
                            // The local mask must match the crop exactly, because it is indexed
                            // with crop coordinates below.
                            if (localMask.Width != cropW || localMask.Height != cropH)
                            {
                                localMask.Mutate(ctx => ctx.Resize(cropW, cropH));
                            }

                            // Example: a 600-pixel crop feathers over 48 pixels, and the floor of
                            // 20 applies to small crops.
                            int featherSize = Math.Max(20, (int)(Math.Min(cropW, cropH) * 0.08));

                            mergedMask.ProcessPixelRows(accessor =>
                            {
                                for (int dy = 0; dy < cropH; dy++)
                                {
                                    int absY = cropY + dy;
                                    if (absY < 0 || absY >= imgH) continue;

                                    var row = accessor.GetRowSpan(absY);

                                    for (int dx = 0; dx < cropW; dx++)
                                    {
                                        int absX = cropX + dx;
                                        if (absX < 0 || absX >= imgW) continue;

                                        float distLeft = (float)dx / featherSize;
                                        float distRight = (float)(cropW - 1 - dx) / featherSize;
                                        float distTop = (float)dy / featherSize;
                                        float distBottom = (float)(cropH - 1 - dy) / featherSize;

                                        // The blend is 0 on the crop border and reaches 1 at
                                        // featherSize pixels inward, so the seam fades into the
                                        // global mask.
                                        float blendFactor = Math.Clamp(
                                            Math.Min(Math.Min(distLeft, distRight), Math.Min(distTop, distBottom)),
                                            0f, 1f);

                                        byte localVal = localMask[dx, dy].PackedValue;
                                        byte globalVal = row[absX].PackedValue;

                                        byte finalVal = (byte)(localVal * blendFactor + globalVal * (1f - blendFactor));
                                        row[absX] = new SixLabors.ImageSharp.PixelFormats.L8(finalVal);
                                    }
                                }
                            });
                        }
                        finally
                        {
                            localMask?.Dispose();
                        }
                    }
                }

                return mergedMask;
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception)
            {
                return globalMask;
            }
        }

        /// <summary>
        /// Get supported input file extensions.
        /// </summary>
        public static string[] GetSupportedInputExtensions()
        {
            return new[] { ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tiff", ".tif" };
        }

        /// <summary>
        /// Check if a file is a supported input format.
        /// </summary>
        public static bool IsSupportedInput(string filePath)
        {
            if (string.IsNullOrEmpty(filePath))
                return false;
                
            // Matching is case-insensitive. A path without an extension yields an empty string and
            // is rejected.
            var ext = Path.GetExtension(filePath).ToLowerInvariant();
            return Array.Exists(GetSupportedInputExtensions(), e => e == ext);
        }

        /// <summary>
        /// Generate output filename for processed image.
        /// </summary>
        public static string GenerateOutputPath(string inputPath, string? outputDirectory = null, string suffix = "_nobg")
        {
            var directory = outputDirectory ?? Path.GetDirectoryName(inputPath)!;
            var filename = Path.GetFileNameWithoutExtension(inputPath);
            // The extension is always .png. Example: "photo.jpg" becomes "photo_nobg.png" in the
            // same folder unless another folder is given.
            return Path.Combine(directory, $"{filename}{suffix}.png");
        }

        /// <summary>
        /// Repeated calls are no-ops. Injected instances are dropped without being disposed.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                if (_ownsBiRefNet)
                {
                    _birefnet?.Dispose();
                }
                _birefnet = null;

                if (_ownsFaceDetector)
                {
                    _faceDetector?.Dispose();
                }
                _faceDetector = null;

                if (_ownsModNet)
                {
                    _modnetProcessor?.Dispose();
                }
                _modnetProcessor = null;

                // BEN2 processors are only ever created here, so they are always disposed.
                _ben2Processor?.Dispose();
                _ben2Processor = null;
                _disposed = true;
            }
        }
    }
}
