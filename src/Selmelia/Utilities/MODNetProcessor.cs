using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Portrait matting processor based on MODNet.
    /// Produces a continuous 0–1 alpha matte optimized for human hair /
    /// fine-edge subject extraction. Input is the full-resolution RGB image
    /// resampled to 512×512, output is the alpha matte resampled back.
    /// </summary>
    public class MODNetProcessor : IDisposable
    {
        private const int INPUT_SIZE = 512;
        private const string MODEL_FILENAME = "hair.cfm";

        private static readonly string BundledModelsDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "resources", "base-models");

        public static string ModelPath => Path.Combine(BundledModelsDir, MODEL_FILENAME);

        private readonly object _sessionLock = new();
        private InferenceSession? _session;
        private bool _disposed;
        private bool _loadedWithComfortMode; // track which mode the session was loaded with

        public event EventHandler<string>? StatusChanged;

        /// <summary>
        /// Checks if the MODNet model is available
        /// </summary>
        public static bool IsModelAvailable() => File.Exists(ModelPath);

        /// <summary>
        /// Gets the model file size in bytes
        /// </summary>
        public static long GetModelSize()
        {
            // A missing model reports a size of 0 instead of throwing.
            if (!IsModelAvailable()) return 0;
            return new FileInfo(ModelPath).Length;
        }

        /// <summary>
        /// Loads the MODNet ONNX model
        /// </summary>
        /// <param name="useGpu">Ignored — all inference runs on CPU.</param>
        /// <param name="cancellationToken">Cancellation token</param>
        /// <param name="comfortMode">If true, limits CPU threads to reduce fan noise</param>
        public async Task<bool> LoadModelAsync(bool useGpu = true, CancellationToken cancellationToken = default, bool comfortMode = false)
        {
            if (!IsModelAvailable())
            {
                StatusChanged?.Invoke(this, "MODNet model not found at " + ModelPath);
                return false;
            }

            lock (_sessionLock)
            {
                // The existing session is reused only when it was built with the same comfort
                // setting. A change of setting falls through and rebuilds it.
                if (_session != null && _loadedWithComfortMode == comfortMode)
                    return true;
            }

            try
            {
                StatusChanged?.Invoke(this, "Loading MODNet model...");

                var sessionOptions = new SessionOptions();
                sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;

                // Comfort mode: limit threads to reduce fan noise on laptops
                if (comfortMode)
                {
                    // Comfort mode uses half the logical processors but never fewer than two. 16
                    // processors give 8 threads, while 2 or 3 give 2. Without comfort mode the
                    // runtime's default thread count applies.
                    int threads = Math.Max(2, Environment.ProcessorCount / 2);
                    sessionOptions.IntraOpNumThreads = threads;
                }

                // Cancellation before the task starts surfaces as an exception. The catch below
                // turns it into a false return.
                await Task.Run(() =>
                {
                    lock (_sessionLock)
                    {
                        // The old session is disposed under the same lock that inference holds, so
                        // no Run call can be using it while it is replaced.
                        _session?.Dispose();
                        var modelData = ProtectedModelLoader.LoadModel(ModelPath);
                        _session = new InferenceSession(modelData, sessionOptions);
                    }
                }, cancellationToken);

                // Recorded so the early check can tell whether a later call with a different
                // comfort setting needs a rebuild.
                _loadedWithComfortMode = comfortMode;

                // Log input/output metadata
                lock (_sessionLock)
                {
                    foreach (var input in _session.InputMetadata)
                    {
                        System.Diagnostics.Debug.WriteLine($"MODNet Input: {input.Key}");
                    }
                    foreach (var output in _session.OutputMetadata)
                    {
                        System.Diagnostics.Debug.WriteLine($"MODNet Output: {output.Key}");
                    }
                }

                StatusChanged?.Invoke(this, "MODNet model loaded");
                return true;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, "Failed to load MODNet: " + ex.Message);
                return false;
            }
        }

        public bool IsReady
        {
            get { lock (_sessionLock) { return _session != null; } }
        }

        /// <summary>
        /// Result of portrait matte generation
        /// </summary>
        public class MatteResult
        {
            public bool Success { get; set; }
            /// <summary>
            /// Alpha matte (0–255 grayscale). 255 = definitely subject, 0 = definitely background.
            /// Transitional regions (hair, semi-transparent edges) have intermediate values.
            /// </summary>
            public Image<L8>? AlphaMatte { get; set; }
            public string? ErrorMessage { get; set; }
            public TimeSpan ProcessingTime { get; set; }
        }

        /// <summary>
        /// Generates a portrait alpha matte from a full-resolution RGB image.
        /// The image is resampled to 512×512 for inference, then the output
        /// matte is resampled back to the original resolution.
        /// </summary>
        public async Task<MatteResult> GenerateMatteAsync(string imagePath, CancellationToken cancellationToken = default)
        {
            if (!File.Exists(imagePath))
                return new MatteResult { Success = false, ErrorMessage = "Image file not found" };

            // The loaded image is disposed when this overload returns. The returned matte is a
            // separate image and outlives it.
            using var image = await Image.LoadAsync<Rgba32>(imagePath, cancellationToken);
            return await GenerateMatteAsync(image, cancellationToken);
        }

        /// <summary>
        /// Generates a portrait alpha matte from an already-loaded full-resolution image.
        /// The image is resampled to 512×512 for inference, then the output
        /// matte is resampled back to the original resolution.
        /// </summary>
        public async Task<MatteResult> GenerateMatteAsync(Image<Rgba32> image, CancellationToken cancellationToken = default)
        {
            var stopwatch = Stopwatch.StartNew();

            // The model is loaded on first use, with comfort mode taken from the saved settings.
            if (!IsReady)
            {
                var settings = UserSettings.LoadSettings();
                if (!await LoadModelAsync(settings.EnableGPUAcceleration, cancellationToken, settings.ComfortMode))
                    return new MatteResult { Success = false, ErrorMessage = "Failed to load MODNet model" };
            }

            // The size is captured before inference so the matte can be stretched back to it. The
            // caller's image is only cloned, never changed.
            int originalWidth = image.Width;
            int originalHeight = image.Height;

            try
            {
                StatusChanged?.Invoke(this, "Generating portrait alpha matte...");

                // Resize stretches to 512×512 without keeping the aspect ratio, and the stretch
                // back to the original size at the end undoes it. For example, 4000×3000 becomes
                // 512×512 and the matte returns at 4000×3000.
                using var resized = image.Clone(ctx => ctx.Resize(INPUT_SIZE, INPUT_SIZE));
                // The tensor is planar NCHW: all R values, then all G, then all B. Each plane
                // holds 512×512 = 262144 floats, for 786432 in total.
                var inputData = new float[1 * 3 * INPUT_SIZE * INPUT_SIZE];

                resized.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < INPUT_SIZE; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < INPUT_SIZE; x++)
                        {
                            int idx = y * INPUT_SIZE + x;
                            // MODNet normalization: divide-by-127.5 then subtract 1
                            // This maps [0, 255] to [-1, 1]
                            inputData[idx] = row[x].R / 127.5f - 1.0f;
                            // The green plane starts at offset 262144 and blue at 524288.
                            // Normalization maps 0 to -1, 255 to 1 and 128 to about 0.0039.
                            inputData[INPUT_SIZE * INPUT_SIZE + idx] = row[x].G / 127.5f - 1.0f;
                            inputData[2 * INPUT_SIZE * INPUT_SIZE + idx] = row[x].B / 127.5f - 1.0f;
                        }
                    }
                });

                var inputTensor = new DenseTensor<float>(new Memory<float>(inputData), new[] { 1, 3, INPUT_SIZE, INPUT_SIZE });

                float[] outputData;
                try
                {
                    // Run inference
                    lock (_sessionLock)
                    {
                        if (_session == null)
                            return new MatteResult { Success = false, ErrorMessage = "Session not available" };

                        // Only the first declared input is fed. The model's image input must
                        // therefore come first.
                        string inputName = _session.InputMetadata.Keys.First();
                        var inputs = new List<NamedOnnxValue>
                        {
                            NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
                        };

                        using var results = _session.Run(inputs);
                        // Only the first output is read, and it is treated as a flat 512×512 matte
                        // in row-major order.
                        var outputTensor = results.First().AsTensor<float>();
                        outputData = outputTensor.ToArray();
                    }
                }
                catch (OnnxRuntimeException ex) when (ex.Message.Contains("Not enough memory") || ex.Message.Contains("8007000E") || ex.Message.Contains("out of memory", StringComparison.OrdinalIgnoreCase))
                {
                    // GPU OOM — fall back to CPU
                    StatusChanged?.Invoke(this, "MODNet: GPU memory full, switching to CPU...");
                    // Clearing the session makes LoadModelAsync build a new one instead of taking
                    // its early return with the same session.
                    lock (_sessionLock) { _session?.Dispose(); _session = null; }
                    var currentSettings = UserSettings.LoadSettings();
                    // The run is retried only once. A second failure escapes to the outer catch
                    // and becomes a failed result.
                    if (!await LoadModelAsync(false, cancellationToken, currentSettings.ComfortMode))
                        return new MatteResult { Success = false, ErrorMessage = "Failed to reload MODNet on CPU after GPU OOM" };
                    
                    lock (_sessionLock)
                    {
                        if (_session == null)
                            return new MatteResult { Success = false, ErrorMessage = "Session not available after CPU reload" };
                        
                        string inputName = _session.InputMetadata.Keys.First();
                        var inputs = new List<NamedOnnxValue>
                        {
                            NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
                        };

                        using var results = _session.Run(inputs);
                        var outputTensor = results.First().AsTensor<float>();
                        outputData = outputTensor.ToArray();
                    }
                }

                // MODNet output is a single channel [1, 1, 512, 512] with values in [0, 1]
                // where 1 = foreground, 0 = background
                var alphaMatteSmall = new Image<L8>(INPUT_SIZE, INPUT_SIZE);
                alphaMatteSmall.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < INPUT_SIZE; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < INPUT_SIZE; x++)
                        {
                            int idx = y * INPUT_SIZE + x;
                            // Clamp to [0, 1] then scale to [0, 255]
                            float alpha = Math.Clamp(outputData[idx], 0f, 1f);
                            // Clamping keeps out-of-range outputs from wrapping in the byte cast.
                            // The cast truncates, so 0.5 gives 127.
                            row[x] = new L8((byte)(alpha * 255));
                        }
                    }
                });

                // Resize matte back to the original image dimensions
                alphaMatteSmall.Mutate(ctx => ctx.Resize(new ResizeOptions
                {
                    Size = new Size(originalWidth, originalHeight),
                    Sampler = KnownResamplers.Lanczos3,
                    Mode = ResizeMode.Stretch,
                }));

                stopwatch.Stop();
                StatusChanged?.Invoke(this, $"Portrait matte generated in {stopwatch.ElapsedMilliseconds}ms");

                // AlphaMatte is a new image at the original size, and the caller must dispose it.
                return new MatteResult
                {
                    Success = true,
                    AlphaMatte = alphaMatteSmall,
                    ProcessingTime = stopwatch.Elapsed
                };
            }
            catch (Exception ex)
            {
                return new MatteResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Combines a binary mask (hard, from SAM) with an alpha matte so that
        /// only the boundary band, where both mask and matte are uncertain,
        /// is blended towards a softened version of the mask.
        /// </summary>
        public static Image<L8>? CombineMaskWithMatte(
            Image<L8>? binaryMask,
            Image<L8>? alphaMatte,
            Image<Rgba32>? guideImage = null,
            int edgeWidth = 15)
        {
            // With only one input, a clone of it is returned, so the caller always owns the
            // result. When both inputs are null the result is null.
            if (binaryMask == null) return alphaMatte?.Clone();
            if (alphaMatte == null) return binaryMask?.Clone();

            // Resize alpha matte to match mask dimensions if needed
            Image<L8> matteToUse = alphaMatte;
            bool disposeMatte = false;
            if (alphaMatte.Width != binaryMask.Width || alphaMatte.Height != binaryMask.Height)
            {
                // The matte is stretched to the mask size without keeping the aspect ratio. Only
                // this temporary copy is disposed in the finally block.
                matteToUse = alphaMatte.Clone(ctx => ctx.Resize(binaryMask.Width, binaryMask.Height));
                disposeMatte = true;
            }

            try
            {
                Image<L8> softened;

                if (guideImage != null)
                {
                    // Guided filtering using the original image as guide
                    softened = FastGuidedFilter.Apply(guideImage, binaryMask,
                        radius: 20, epsilon: 0.01f, subsample: 4);
                }
                else
                {
                    // Fallback: Gaussian blur (used when guideImage is not available)
                    double sigmaScale = Math.Sqrt(binaryMask.Width * binaryMask.Height / 1048576.0);
                    sigmaScale = Math.Clamp(sigmaScale, 0.3, 3.0);
                    float blurSigma = (float)(1.5 * sigmaScale);
                    softened = binaryMask.Clone();
                    softened.Mutate(ctx => ctx.GaussianBlur(blurSigma));
                }

                var result = binaryMask.Clone();
                // The result starts as a copy of the mask, so every pixel outside the band keeps
                // its mask value.
                result.ProcessPixelRows(matteToUse, (resultAcc, matteAcc) =>
                {
                    for (int y = 0; y < result.Height; y++)
                    {
                        var resultRow = resultAcc.GetRowSpan(y);
                        var matteRow = matteAcc.GetRowSpan(y);
                        for (int x = 0; x < result.Width; x++)
                        {
                            byte mskVal = resultRow[x].PackedValue;
                            byte matVal = matteRow[x].PackedValue;
                            // The softened image is indexed with mask coordinates, so it must have
                            // the mask's dimensions.
                            byte softVal = softened[x, y].PackedValue;

                            // Matte confidence in-between (not hard bg, not hard fg) = boundary zone
                            bool inBoundaryZone = matVal > 20 && matVal < 235;
                            // Only blend where the mask itself is not fully hard
                            bool insideMask = mskVal > 5 && mskVal < 250;

                            // Both conditions must hold. Mask pixels near 0 or 255 stay hard even
                            // inside the matte's band, so only mask pixels that are already partly
                            // soft change.
                            if (inBoundaryZone && insideMask)
                            {
                                // Map matVal [20, 235] to a weight that peaks at 128
                                // and falls off linearly towards both ends.
                                float t;
                                // The weight rises from 0 at matte value 20 to 1 at 128, then
                                // falls to 0 at 235. Matte 74 gives 0.5, and matte 181 gives
                                // 54/107 ≈ 0.505.
                                if (matVal <= 128)
                                    t = (matVal - 20f) / (128f - 20f);  // 0.0 → 1.0
                                else
                                    t = (235f - matVal) / (235f - 128f);  // 1.0 → 0.0

                                // For matte values strictly between 20 and 235 the weight already
                                // lies in (0, 1], so the clamp only guards float rounding.
                                t = Math.Clamp(t, 0f, 1f);

                                // Blend the mask value towards the softened value by that weight
                                byte softenedOut = (byte)(mskVal * (1.0f - t) + softVal * t);
                                resultRow[x] = new L8(softenedOut);
                            }
                            // else: keep hard SAM result as is
                        }
                    }
                });

                softened.Dispose();
                return result;
            }
            finally
            {
                if (disposeMatte)
                    matteToUse.Dispose();
            }
        }

        public void ClearCache()
        {
        }

        public void Dispose()
        {
            // Repeated Dispose calls do nothing.
            if (!_disposed)
            {
                lock (_sessionLock)
                {
                    _session?.Dispose();
                    _session = null;
                }
                _disposed = true;
            }
        }
    }
}
