/*
 * Produces a grayscale foreground mask for an image by running an ONNX segmentation model and
 * mapping its output to 0–255 values at the image's original size. The session is loaded lazily,
 * on GPU through DirectML when allowed or on CPU with thread settings, with a lock serialising
 * session use and a semaphore serialising loads; an idle timer or an explicit call unloads it
 * again. Requests route by the longer side: up to 1536 px gets one stretched pass, while larger
 * images get a global pass plus an overlapping tiled pass at up to twice the model size, blended
 * near edges found in the global mask. GPU memory or device errors set a fallback flag and drop
 * the session. The single-pass route then returns a GPU_OOM or GPU_ERROR result for the caller to
 * act on, whereas the tiled route reloads on CPU and retries the failing tile itself.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Processes images using BiRefNet (Bilateral Reference Network) for highly accurate background removal.
    /// Uses semantic understanding for accurate edge detection of complex structures like hair and fur.
    /// </summary>
    public class BiRefNetProcessor : IDisposable
    {
        /// <summary>
        /// Outcome of one mask request. On success Mask is an L8 image at the source size that this
        /// class never disposes, so the receiver owns it. On failure ErrorMessage holds text such
        /// as "Cancelled", "GPU_OOM" or "GPU_ERROR: ..." that callers can match on.
        /// </summary>
        public class MaskResult
        {
            public bool Success { get; set; }
            public Image<L8>? Mask { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Set from the stopwatch in the in-memory GenerateMaskAsync overload, so it includes
            /// any model load done there; the file-not-found return in the path overload leaves it
            /// at zero.
            /// </summary>
            public TimeSpan ProcessingTime { get; set; }
        }

        /// <summary>
        /// Default model file for background removal (Foreground Segmentation).
        /// </summary>
        public const string DEFAULT_MODEL_FILENAME = "nobg_quality.cfm";

        /// <summary>
        /// Input size used when the model does not declare fixed input dimensions.
        /// </summary>
        private const int FIXED_INPUT_SIZE = 1024;

        /// <summary>
        /// Images larger than this trigger tiled mode for higher detail preservation.
        /// </summary>
        private const int HIGH_RES_THRESHOLD = 1536;

        /// <summary>
        /// Pixel overlap between adjacent tiles for seamless blending.
        /// </summary>
        private const int TILE_OVERLAP = 256;

        /// <summary>
        /// ImageNet normalization parameters used by BiRefNet.
        /// </summary>
        private static readonly float[] Mean = { 0.485f, 0.456f, 0.406f };
        /// <summary>
        /// Each channel becomes (value / 255 - Mean[c]) / Std[c]; for red, 255 maps to (1 - 0.485)
        /// / 0.229 ≈ 2.249 and 0 maps to about -2.118, and a normalised 0 means a pixel equal to
        /// the mean colour.
        /// </summary>
        private static readonly float[] Std = { 0.229f, 0.224f, 0.225f };

        /// <summary>
        /// Resolved against BundledModelsDir by ModelPath; the instance always loads this file,
        /// whatever the static helpers are asked about.
        /// </summary>
        private readonly string _modelFilename;
        /// <summary>
        /// When true, outputs are min-max stretched and clamped to [0,1] instead of being passed
        /// through Sigmoid.
        /// </summary>
        private readonly bool _outputPreSigmoid;
        /// <summary>
        /// Within this class it is only read by IsMatting.
        /// </summary>
        private readonly bool _isMatting;
        /// <summary>
        /// Guards _session and the fields written at load. Every model run happens while holding
        /// it, so inference on one instance runs one call at a time, while preprocessing happens
        /// outside it.
        /// </summary>
        private readonly object _sessionLock = new();
        /// <summary>
        /// Null until a load succeeds, and again after the idle timeout, UnloadModel, Dispose or a
        /// GPU failure in GenerateMaskAsync.
        /// </summary>
        private InferenceSession? _session;
        /// <summary>
        /// Lets only one load run at a time; LoadModelAsync checks for a matching session before
        /// waiting on it so that an already loaded model never queues.
        /// </summary>
        private SemaphoreSlim _loadSemaphore = new(1, 1);
        /// <summary>
        /// Minutes between the start of the latest mask request and the timer disposing the
        /// session.
        /// </summary>
        private const int IDLE_UNLOAD_MINUTES = 5;
        /// <summary>
        /// Height and width fed to the model, taken from its input metadata or 1024 when a
        /// dimension is dynamic; the tiled route uses only the width, for both tile sides.
        /// </summary>
        private int _modelInputHeight;
        private int _modelInputWidth;
        /// <summary>
        /// True when the model reports a non-positive height or width at load.
        /// </summary>
        private bool _dynamicDims;
        /// <summary>
        /// Settings of the current session, compared by LoadModelAsync to decide whether a reload
        /// is needed.
        /// </summary>
        private bool _loadedWithGpu;
        private bool _loadedWithComfortMode;
        /// <summary>
        /// While set, the GPU catch filters stop matching, so a second failure of that kind is
        /// handled as an ordinary error; LoadModelAsync clears it again when asked for GPU.
        /// </summary>
        private bool _gpuFallbackTriggered;
        /// <summary>
        /// Makes a second Dispose call do nothing.
        /// </summary>
        private bool _disposed;
        /// <summary>
        /// One-shot timer created on the first request and re-armed on later ones.
        /// </summary>
        private System.Threading.Timer? _idleUnloadTimer;
        private static readonly string BundledModelsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "base-models");

        /// <summary>
        /// Raised from whichever thread runs the step, including thread-pool workers and the timer
        /// callback, so handlers may run off the caller's thread.
        /// </summary>
        public event EventHandler<string>? StatusChanged;

        /// <summary>
        /// Initializes the BiRefNet processor.
        /// </summary>
        /// <param name="modelFilename">Model variant to load. Use <see cref="DEFAULT_MODEL_FILENAME"/> for background removal.</param>
        /// <param name="outputPreSigmoid">If true, model output is already in [0,1] range (no sigmoid needed).</param>
        /// <param name="isMatting">If true, produces alpha matting output (confidence-weighted edges).</param>
        public BiRefNetProcessor(string modelFilename = DEFAULT_MODEL_FILENAME, bool outputPreSigmoid = false, bool isMatting = false)
        {
            // Only stores settings; no file access or model load happens until LoadModelAsync or
            // the first GenerateMaskAsync call.
            _modelFilename = modelFilename;
            _outputPreSigmoid = outputPreSigmoid;
            _isMatting = isMatting;
        }

        /// <summary>
        /// Gets the model filename this processor is configured to use.
        /// </summary>
        public string ModelFilename => _modelFilename;

        /// <summary>
        /// Gets whether this processor uses a matting variant for alpha matting.
        /// </summary>
        public bool IsMatting => _isMatting;

        /// <summary>
        /// Gets the last model load exception, if any.
        /// </summary>
        public Exception? LastLoadError { get; private set; }

        /// <summary>
        /// Gets the path where the BiRefNet model should be located.
        /// </summary>
        public string ModelPath => Path.Combine(BundledModelsDir, _modelFilename);

        /// <summary>
        /// Checks if the BiRefNet model is available locally.
        /// </summary>
        public static bool IsModelAvailable()
        {
            // Checks the default filename only, not the file a particular instance was constructed
            // with.
            return IsModelAvailable(DEFAULT_MODEL_FILENAME);
        }

        /// <summary>
        /// Checks if a specific BiRefNet model variant is available locally.
        /// </summary>
        public static bool IsModelAvailable(string filename)
        {
            string modelPath = Path.Combine(BundledModelsDir, filename);
            // Only existence is checked; the file is not opened or validated.
            return File.Exists(modelPath);
        }
        /// <summary>
        /// Gets the size of the BiRefNet model file in bytes (default model).
        /// </summary>
        public static long GetModelSize()
        {
            // Returns 0 when the file is absent, so 0 covers both a missing file and an empty one.
            return GetModelSize(DEFAULT_MODEL_FILENAME);
        }

        /// <summary>
        /// Gets the size of a specific BiRefNet model file in bytes.
        /// </summary>
        public static long GetModelSize(string filename)
        {
            string modelPath = Path.Combine(BundledModelsDir, filename);
            if (!File.Exists(modelPath)) return 0;
            return new FileInfo(modelPath).Length;
        }

        /// <summary>
        /// Loads the BiRefNet ONNX model into memory with GPU acceleration.
        /// </summary>
        public async Task<bool> LoadModelAsync(bool useGpu = true, CancellationToken cancellationToken = default, bool comfortMode = false)
        {
            // Uses the instance's file; a missing file reports status and returns false without
            // setting LastLoadError.
            if (!File.Exists(ModelPath))
            {
                StatusChanged?.Invoke(this, $"BiRefNet model not found at {ModelPath}");
                return false;
            }

            // Let the GPU helper decide whether GPU use is allowed
            if (useGpu && !GpuHelper.ShouldUseGpu(useGpu))
            {
                // GpuHelper.ShouldUseGpu can only veto a GPU request here; it is never consulted
                // to turn GPU on.
                useGpu = false;
            }

            // A GPU request clears a previous fallback; otherwise a previous fallback forces CPU
            if (_gpuFallbackTriggered && useGpu)
            {
                // Because of this, a caller that got GPU_OOM and then calls again with useGpu true
                // gets another GPU attempt rather than a forced CPU load.
                _gpuFallbackTriggered = false;
            }
            else if (_gpuFallbackTriggered)
            {
                useGpu = false;
            }

            // Quick return if already loaded with same GPU/CPU setting
            lock (_sessionLock)
            {
                // Both settings must match; a change of comfortMode forces a reload even for a GPU
                // session, where comfortMode alters nothing in the options.
                if (_session != null && _loadedWithGpu == useGpu && _loadedWithComfortMode == comfortMode)
                {
                    return true; // Already loaded with same setting
                }
            }

            // Use semaphore to prevent multiple simultaneous loads
            await _loadSemaphore.WaitAsync(cancellationToken);
            // The try starts only after WaitAsync succeeds, so finally releases only a slot that
            // was taken; cancellation while waiting throws before this point.
            try
            {
                // Double-check after acquiring semaphore
                lock (_sessionLock)
                {
                    // Another caller may have finished loading while this one waited on the
                    // semaphore, in which case the session is reused rather than rebuilt.
                    if (_session != null && _loadedWithGpu == useGpu && _loadedWithComfortMode == comfortMode)
                    {
                        return true;
                    }
                }

                // Runs with the semaphore held, including any CPU retry inside LoadModelCoreAsync,
                // so no second load can start meanwhile.
                return await LoadModelCoreAsync(useGpu, cancellationToken, comfortMode);
            }
            finally
            {
                _loadSemaphore.Release();
            }
        }

        /// <summary>
        /// Builds session options for GPU or CPU, creates the session on a worker thread, reads the
        /// input shape and records the settings used. A failure on a GPU attempt, before any
        /// fallback, retries once on CPU by calling itself with useGpu false.
        /// </summary>
        private async Task<bool> LoadModelCoreAsync(bool useGpu, CancellationToken cancellationToken, bool comfortMode)
        {
            try
            {
                StatusChanged?.Invoke(this, useGpu ? "Loading BiRefNet model (GPU)..." : "Loading BiRefNet model (CPU)...");

                var sessionOptions = new SessionOptions();
                // ORT_ENABLE_ALL turns on every graph optimisation level, which adds work at load
                // in exchange for faster runs.
                sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;

                if (useGpu)
                {
                    // Configure DirectML
                    try
                    {
                        // DirectML doesn't use arena-based memory allocation like CPU execution provider.
                        // Arena pre-allocates large memory pools that DML can't grow into, causing
                        // out-of-memory errors. Disable both to let DML manage its own memory.
                        sessionOptions.EnableMemoryPattern = false;
                        sessionOptions.EnableCpuMemArena = false;
                        // Selects DirectML device index 0. If appending throws, the catch below
                        // swallows it and the session is built with default providers, yet
                        // _loadedWithGpu is still recorded as true.
                        sessionOptions.AppendExecutionProvider_DML(0);
                    }
                    catch (Exception)
                    {
                        // Continue without specific provider, fallback to CPU/Default will happen
                    }
                }
                else
                {
                    int cpuThreads;
                    // With comfort mode, 12 logical cores give 6 intra-op threads and 2 cores give
                    // 1, which Math.Max raises to 2; without it all cores are used.
                    if (comfortMode)
                    {
                        // Prevent system lag by using 50% of CPU cores and sequential execution
                        cpuThreads = Math.Max(2, Environment.ProcessorCount / 2);
                        sessionOptions.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
                    }
                    else
                    {
                        // Use all CPU cores for maximum performance
                        cpuThreads = Math.Max(1, Environment.ProcessorCount);
                        // ORT_PARALLEL also lets independent graph branches run concurrently, on
                        // top of the intra-op threads.
                        sessionOptions.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                    }
                    // Thread count and execution mode are set only for CPU; GPU sessions keep the
                    // runtime defaults for both.
                    sessionOptions.IntraOpNumThreads = cpuThreads;
                }

                // Reading the model and building the session run on the thread pool; the token can
                // stop the task from starting but does not abort it once running.
                await Task.Run(() =>
                {
                    lock (_sessionLock)
                    {
                        // The old session is disposed inside the same lock that inference takes,
                        // so no model run can still be using it.
                        _session?.Dispose();

                        // Load encrypted model into memory (no plaintext on disk)
                        byte[] modelData = ProtectedModelLoader.LoadModel(ModelPath);
                        // The bytes returned by ProtectedModelLoader.LoadModel are handed to
                        // InferenceSession directly, so the session is built from memory, not from
                        // a path.
                        _session = new InferenceSession(modelData, sessionOptions);
                    }
                }, cancellationToken);

                // Query model input shape, falling back to the fixed size for dynamic dimensions
                lock (_sessionLock)
                {
                    // Only the first input is examined. A shape of [1,3,1024,1024] gives height
                    // dims[^2] = 1024 and width dims[^1] = 1024, while [1,3,-1,-1] gives 1024 for
                    // both through the fallback and marks the dimensions dynamic.
                    var inputInfo = _session!.InputMetadata.First();
                    var dims = inputInfo.Value.Dimensions;

                    int modelHeight = dims.Length >= 3 ? dims[^2] : -1;
                    int modelWidth = dims.Length >= 2 ? dims[^1] : -1;

                    _dynamicDims = modelHeight <= 0 || modelWidth <= 0;
                    _modelInputHeight = modelHeight > 0 ? modelHeight : FIXED_INPUT_SIZE;
                    _modelInputWidth = modelWidth > 0 ? modelWidth : FIXED_INPUT_SIZE;

                    // Recorded under the lock together with the dimensions, so the quick checks in
                    // LoadModelAsync see consistent values.
                    _loadedWithGpu = useGpu;
                    _loadedWithComfortMode = comfortMode;
                }

                StatusChanged?.Invoke(this, useGpu ? "BiRefNet model loaded (GPU)" : "BiRefNet model loaded (CPU)");
                // Cleared only after a successful load; failures overwrite it, and a missing model
                // file leaves it as it was.
                LastLoadError = null;

                return true;
            }
            catch (Exception) when (useGpu && !_gpuFallbackTriggered)
            {
                // Reached only for a GPU attempt made while no fallback was recorded. The flag is
                // set before the retry, and the recursive call uses useGpu false, so it cannot
                // come back into this branch.
                StatusChanged?.Invoke(this, "GPU model loading failed, switching to CPU...");
                _gpuFallbackTriggered = true;
                try
                {
                    // On success the session is marked as CPU, so a later request asking for GPU
                    // no longer matches it and triggers a fresh load.
                    return await LoadModelCoreAsync(false, cancellationToken, comfortMode);
                }
                catch (Exception cpuEx)
                {
                    StatusChanged?.Invoke(this, $"Failed to load BiRefNet: {cpuEx.Message}");
                    LastLoadError = cpuEx;
                    return false;
                }
            }
            catch (Exception ex)
            {
                // Cancellation of the worker task also ends here, or in the GPU branch above, so a
                // cancelled load returns false instead of throwing.
                StatusChanged?.Invoke(this, $"Failed to load BiRefNet: {ex.Message}");
                LastLoadError = ex;
                return false;
            }
        }

        /// <summary>
        /// Checks if the model is loaded.
        /// </summary>
        public bool IsReady { get { lock (_sessionLock) { return _session != null; } } }

        /// <summary>
        /// Generates a mask from an image file. Uses single-pass for normal images,
        /// tiled multi-pass inference for high-resolution images (>1536px) to preserve fine detail.
        /// </summary>
        public async Task<MaskResult> GenerateMaskAsync(string imagePath, bool useGpu = true, CancellationToken cancellationToken = default, int maxResolution = 2048, bool comfortMode = false)
        {
            // A missing file fails before any model load.
            if (!File.Exists(imagePath))
                return new MaskResult { Success = false, ErrorMessage = "Image file not found" };

            // Decodes into Rgba32; the using frees the decoded image once the mask is built, and
            // decode errors are not caught and reach the caller.
            using var image = await Image.LoadAsync<Rgba32>(imagePath, cancellationToken);
            return await GenerateMaskAsync(image, useGpu, cancellationToken, maxResolution, comfortMode);
        }

        /// <summary>
        /// Generates a mask from an in-memory image. Uses single-pass for normal images,
        /// tiled multi-pass inference for high-resolution images (>1536px) to preserve fine detail.
        /// </summary>
        public async Task<MaskResult> GenerateMaskAsync(Image<Rgba32> image, bool useGpu = true, CancellationToken cancellationToken = default, int maxResolution = 2048, bool comfortMode = false)
        {
            // Started before the possible load, so ProcessingTime includes loading time when a
            // load happens.
            var stopwatch = System.Diagnostics.Stopwatch.StartNew();
            int originalWidth = image.Width;
            int originalHeight = image.Height;

            // Ensure session is loaded
            bool isReady;
            // Only presence is checked: an existing session loaded with different GPU or comfort
            // settings is used as it is, and LoadModelAsync runs only when no session exists.
            lock (_sessionLock) { isReady = _session != null; }

            if (!isReady)
            {
                // A failed load returns without ProcessingTime; an OperationCanceledException from
                // the semaphore wait inside LoadModelAsync is outside the try below and reaches
                // the caller.
                if (!await LoadModelAsync(useGpu, cancellationToken, comfortMode))
                    return new MaskResult { Success = false, ErrorMessage = "Failed to load BiRefNet model" };
            }

            // ResetIdleTimer runs at the start of each request, so the five-minute countdown is
            // measured from when a request starts, not when it ends.
            try
            {
                // Start idle timer after successful inference preparation
                ResetIdleTimer();

                // Route to appropriate strategy based on input image size
                MaskResult result;
                // 1600×900 has a longer side of 1600 > 1536 and goes tiled; 1536×1536 equals the
                // threshold and goes single-pass.
                if (Math.Max(originalWidth, originalHeight) > HIGH_RES_THRESHOLD)
                {
                    result = await RunTiledInference(image, originalWidth, originalHeight, cancellationToken);
                }
                else
                {
                    result = await RunSinglePassInference(image, originalWidth, originalHeight, cancellationToken);
                }

                stopwatch.Stop();
                result.ProcessingTime = stopwatch.Elapsed;
                return result;
            }
            catch (OperationCanceledException)
            {
                // Covers cancellation thrown inside the strategies, either by the Task.Run token
                // or by the explicit checks in the tiled route.
                return new MaskResult { Success = false, ErrorMessage = "Cancelled" };
            }
            catch (OnnxRuntimeException ex) when (IsOutOfMemoryError(ex))
            {
                // The first memory error sets the flag, drops the session and returns GPU_OOM so
                // that a retry makes a fresh load. Once the flag is set, the same error returns
                // the "image too large" message instead.
                if (!_gpuFallbackTriggered)
                {
                    _gpuFallbackTriggered = true;
                    StatusChanged?.Invoke(this, "GPU memory insufficient, switching to CPU...");
                    lock (_sessionLock) { _session?.Dispose(); _session = null; }
                    return new MaskResult { Success = false, ErrorMessage = "GPU_OOM", ProcessingTime = stopwatch.Elapsed };
                }
                StatusChanged?.Invoke(this, "Image too large for available memory");
                return new MaskResult { Success = false, ErrorMessage = "Out of memory - image too large", ProcessingTime = stopwatch.Elapsed };
            }
            catch (OnnxRuntimeException ex) when (!_gpuFallbackTriggered && _loadedWithGpu && IsGpuInferenceError(ex))
            {
                // Only matches non-memory device errors on a session loaded for GPU, before any
                // fallback; the session is dropped and the caller gets the message prefixed with
                // GPU_ERROR.
                _gpuFallbackTriggered = true;
                StatusChanged?.Invoke(this, "GPU inference failed, switching to CPU...");
                lock (_sessionLock) { _session?.Dispose(); _session = null; }
                return new MaskResult { Success = false, ErrorMessage = "GPU_ERROR: " + ex.Message, ProcessingTime = stopwatch.Elapsed };
            }
            catch (Exception ex)
            {
                // Everything else lands here, such as "Session not available" when the idle timer
                // disposed the session between the check above and the run, or a failed CPU reload
                // in the tiled route.
                stopwatch.Stop();
                return new MaskResult { Success = false, ErrorMessage = ex.Message, ProcessingTime = stopwatch.Elapsed };
            }
        }

        /// <summary>
        /// Standard single-pass inference for images at or below HIGH_RES_THRESHOLD.
        /// </summary>
        private async Task<MaskResult> RunSinglePassInference(Image<Rgba32> image, int originalWidth, int originalHeight, CancellationToken cancellationToken)
        {
            // The image is stretched to the model size regardless of aspect ratio, for example
            // 800×600 to 1024×1024; the mask is later stretched back to 800×600, which undoes the
            // distortion.
            int inputH = _modelInputHeight;
            int inputW = _modelInputWidth;

            StatusChanged?.Invoke(this, $"Generating foreground mask ({inputW}x{inputH})...");

            // All pixel work and the model run happen on the thread pool; the token only prevents
            // the task from starting.
            var maskImage = await Task.Run(async () =>
            {
                float[] inputData;
                int resizedW, resizedH;
                int planeSize;

                resizedW = inputW;
                resizedH = inputH;

                // Clone leaves the caller's image untouched; the resize uses ImageSharp's default
                // resampler.
                using (var resized = image.Clone(ctx => ctx.Resize(resizedW, resizedH)))
                {
                    // Planar CHW layout: the whole red plane, then green, then blue. At 1024×1024,
                    // planeSize is 1,048,576, so green for pixel (x, y) sits at 1,048,576 + y·1024
                    // + x.
                    inputData = new float[3 * inputW * inputH];
                    planeSize = inputW * inputH;

                    resized.ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < resizedH; y++)
                        {
                            Span<Rgba32> rowSpan = accessor.GetRowSpan(y);
                            for (int x = 0; x < resizedW; x++)
                            {
                                int idx = y * inputW + x;
                                Rgba32 pixel = rowSpan[x];
                                // Alpha is ignored; only R, G and B feed the model.
                                inputData[idx] = (pixel.R / 255f - Mean[0]) / Std[0];
                                inputData[planeSize + idx] = (pixel.G / 255f - Mean[1]) / Std[1];
                                inputData[2 * planeSize + idx] = (pixel.B / 255f - Mean[2]) / Std[2];
                            }
                        }
                    });
                }

                // NCHW shape with a batch of one, matching the planar layout above.
                var inputTensor = new DenseTensor<float>(inputData, new[] { 1, 3, inputH, inputW });

                float[] outputData;
                int outputHeight, outputWidth;
                // The lock covers only the model run, so other callers can preprocess while one
                // instance is running the model.
                lock (_sessionLock)
                {
                    if (_session == null)
                        throw new InvalidOperationException("Session not available");

                    (outputData, outputHeight, outputWidth) = ExecuteInference(inputTensor, inputH, inputW);
                }

                // If the model returns a smaller map than requested, only that region is used;
                // rows are still read with outputWidth as the stride.
                int cropW = Math.Min(inputW, outputWidth);
                int cropH = Math.Min(inputH, outputHeight);

                if (_outputPreSigmoid)
                {
                    // Min-max stretching is computed over the cropped region only.
                    NormalizeOutputRange(outputData, cropW, cropH, outputWidth);
                }

                var maskImg = new Image<L8>(cropW, cropH);
                maskImg.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < cropH; y++)
                    {
                        Span<L8> rowSpan = accessor.GetRowSpan(y);
                        for (int x = 0; x < cropW; x++)
                        {
                            float raw = outputData[y * outputWidth + x];
                            // A raw logit of 0 gives 0.5, stored as 127 because the byte cast
                            // truncates 127.5; a logit of 2 gives about 0.881, stored as 224.
                            float prob = _outputPreSigmoid ? Math.Clamp(raw, 0f, 1f) : Sigmoid(raw);
                            rowSpan[x] = new L8((byte)(prob * 255));
                        }
                    }
                });

                using (maskImg)
                {
                    // Lanczos3 maps the mask back to exactly the source size; the using disposes
                    // the model-sized mask, and the clone is returned.
                    var resizedMask = maskImg.Clone(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new Size(originalWidth, originalHeight),
                        Sampler = KnownResamplers.Lanczos3,
                        Mode = ResizeMode.Stretch
                    }));
                    return resizedMask;
                }
            }, cancellationToken);

            return new MaskResult { Success = true, Mask = maskImage };
        }

        /// <summary>
        /// Multi-pass inference for high-resolution images: global context pass + tiled detail pass.
        /// Preserves fine texture and edge detail that would otherwise be lost in a single downsample.
        /// </summary>
        private async Task<MaskResult> RunTiledInference(Image<Rgba32> image, int originalWidth, int originalHeight, CancellationToken cancellationToken)
        {
            // The model width is used as both tile width and tile height.
            int tileSize = _modelInputWidth;

            StatusChanged?.Invoke(this, $"Generating high-res foreground mask...");

            var maskImage = await Task.Run(async () =>
            {
                // Global context pass at model resolution
                cancellationToken.ThrowIfCancellationRequested();
                StatusChanged?.Invoke(this, "Analyzing scene (global pass)...");

                // Unlike single-pass, the global pass keeps the aspect ratio. For 3000×2000 and a
                // 1024 tile, the scale is min(0.3413, 0.512) = 0.3413, giving 1024×682, placed at
                // the top-left of the tile.
                float globalScale = Math.Min((float)tileSize / originalWidth, (float)tileSize / originalHeight);
                int globalW = Math.Max(1, (int)(originalWidth * globalScale));
                int globalH = Math.Max(1, (int)(originalHeight * globalScale));

                float[] globalMaskData;
                float[] tiledMaskData;

                using (var globalResized = image.Clone(ctx => ctx.Resize(globalW, globalH)))
                {
                    // The unfilled right or bottom part of the tensor stays 0, which after
                    // normalisation stands for a pixel equal to the mean colour.
                    float[] inputData = new float[3 * tileSize * tileSize];
                    int planeSize = tileSize * tileSize;

                    globalResized.ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < globalH; y++)
                        {
                            Span<Rgba32> rowSpan = accessor.GetRowSpan(y);
                            for (int x = 0; x < globalW; x++)
                            {
                                // The row stride is tileSize, not globalW, so the letterboxed
                                // image lands in the tile's top-left corner.
                                int idx = y * tileSize + x;
                                Rgba32 pixel = rowSpan[x];
                                inputData[idx] = (pixel.R / 255f - Mean[0]) / Std[0];
                                inputData[planeSize + idx] = (pixel.G / 255f - Mean[1]) / Std[1];
                                inputData[2 * planeSize + idx] = (pixel.B / 255f - Mean[2]) / Std[2];
                            }
                        }
                    });

                    var inputTensor = new DenseTensor<float>(inputData, new[] { 1, 3, tileSize, tileSize });

                    float[] outputData;
                    int outputHeight, outputWidth;
                    lock (_sessionLock)
                    {
                        if (_session == null)
                            throw new InvalidOperationException("Session not available");

                        (outputData, outputHeight, outputWidth) = ExecuteInference(inputTensor, tileSize, tileSize);
                    }

                    // Only the area covered by the resized image is kept; output over the zero
                    // padding is discarded.
                    int cropW = Math.Min(globalW, outputWidth);
                    int cropH = Math.Min(globalH, outputHeight);

                    if (_outputPreSigmoid)
                    {
                        NormalizeOutputRange(outputData, cropW, cropH, outputWidth);
                    }

                    // Probabilities for the letterboxed area, stored compactly with cropW as the
                    // stride; they are quantised to 8 bits when written into the image below.
                    globalMaskData = new float[cropW * cropH];
                    for (int y = 0; y < cropH; y++)
                    {
                        for (int x = 0; x < cropW; x++)
                        {
                            float raw = outputData[y * outputWidth + x];
                            globalMaskData[y * cropW + x] = _outputPreSigmoid ? Math.Clamp(raw, 0f, 1f) : Sigmoid(raw);
                        }
                    }

                    using (var globalMaskImg = new Image<L8>(cropW, cropH))
                    {
                        globalMaskImg.ProcessPixelRows(accessor =>
                        {
                            for (int y = 0; y < cropH; y++)
                            {
                                Span<L8> rowSpan = accessor.GetRowSpan(y);
                                for (int x = 0; x < cropW; x++)
                                {
                                    float prob = Math.Clamp(globalMaskData[y * cropW + x], 0f, 1f);
                                    rowSpan[x] = new L8((byte)(prob * 255));
                                }
                            }
                        });

                        // Upscale global mask to original dimensions
                        using (var globalUpscaled = globalMaskImg.Clone(ctx => ctx.Resize(new ResizeOptions
                        {
                            Size = new Size(originalWidth, originalHeight),
                            Sampler = KnownResamplers.Lanczos3,
                            Mode = ResizeMode.Stretch
                        })))
                        {
                            // Reassigned to a full-resolution array read back from the upscaled
                            // image, so from here on global values come in steps of 1/255.
                            globalMaskData = new float[originalWidth * originalHeight];
                            globalUpscaled.ProcessPixelRows(accessor =>
                            {
                                for (int y = 0; y < originalHeight; y++)
                                {
                                    Span<L8> rowSpan = accessor.GetRowSpan(y);
                                    for (int x = 0; x < originalWidth; x++)
                                    {
                                        globalMaskData[y * originalWidth + x] = rowSpan[x].PackedValue / 255f;
                                    }
                                }
                            });
                        }
                    }
                }

                // Tiled detail pass at higher scale factor (2x)
                cancellationToken.ThrowIfCancellationRequested();
                StatusChanged?.Invoke(this, "Refining edges (tiled pass)...");

                // Downscale to 2x model area (gives tiles more spatial coverage)
                float detailScale = (float)(tileSize * 2) / Math.Max(originalWidth, originalHeight);
                // For 3000×2000 and a 1024 tile, the scale is 2048 / 3000 ≈ 0.683, giving
                // 2048×1365; for 1800×1200, 2048 / 1800 exceeds 1 and is capped, so tiles read
                // native pixels and nothing is enlarged.
                if (detailScale > 1.0f) detailScale = 1.0f;

                // Math.Max keeps each side at least 1 pixel for extremely thin images.
                int scaledW = Math.Max(1, (int)(originalWidth * detailScale));
                int scaledH = Math.Max(1, (int)(originalHeight * detailScale));

                using (var scaled = image.Clone(ctx => ctx.Resize(scaledW, scaledH)))
                {
                    // With a 1024 tile the stride is 768. For 2048×1365, x steps 0, 768 and 1536,
                    // with 1536 clamped to 1024, and y steps 0 and 768, with 768 clamped to 341,
                    // giving 6 tiles.
                    int stride = tileSize - TILE_OVERLAP;
                    var tilePositions = new System.Collections.Generic.List<(int x, int y)>();
                    for (int y = 0; y < scaledH; y += stride)
                    {
                        for (int x = 0; x < scaledW; x += stride)
                        {
                            // Clamping pulls the last tile back so it ends at the image edge; when
                            // an axis is shorter than a tile, Math.Max gives 0 and that axis gets
                            // a single, partly filled tile.
                            int clampedX = Math.Min(x, Math.Max(0, scaledW - tileSize));
                            int clampedY = Math.Min(y, Math.Max(0, scaledH - tileSize));
                            // Clamping can produce the same position twice, and this check keeps
                            // each position once.
                            if (!tilePositions.Any(p => p.x == clampedX && p.y == clampedY))
                                tilePositions.Add((clampedX, clampedY));
                        }
                    }

                    // Per-pixel weighted sums in scaled-image coordinates, so overlapping tiles
                    // average instead of overwriting each other.
                    float[] maskSum = new float[scaledW * scaledH];
                    float[] weightSum = new float[scaledW * scaledH];

                    int tileIndex = 0;
                    foreach (var (tileX, tileY) in tilePositions)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        tileIndex++;
                        StatusChanged?.Invoke(this, $"Processing tile {tileIndex}/{tilePositions.Count}...");

                        // Smaller than tileSize only when the scaled image is smaller than a tile
                        // on that axis.
                        int tileCropW = Math.Min(tileSize, scaledW - tileX);
                        int tileCropH = Math.Min(tileSize, scaledH - tileY);

                        // A fresh zeroed buffer per tile keeps any padding at the normalised mean
                        // rather than leftovers from the previous tile.
                        float[] inputData = new float[3 * tileSize * tileSize];
                        int planeSize = tileSize * tileSize;

                        scaled.ProcessPixelRows(accessor =>
                        {
                            for (int y = 0; y < tileCropH; y++)
                            {
                                Span<Rgba32> rowSpan = accessor.GetRowSpan(tileY + y);
                                for (int x = 0; x < tileCropW; x++)
                                {
                                    int dstIdx = y * tileSize + x;
                                    Rgba32 pixel = rowSpan[tileX + x];
                                    inputData[dstIdx] = (pixel.R / 255f - Mean[0]) / Std[0];
                                    inputData[planeSize + dstIdx] = (pixel.G / 255f - Mean[1]) / Std[1];
                                    inputData[2 * planeSize + dstIdx] = (pixel.B / 255f - Mean[2]) / Std[2];
                                }
                            }
                        });

                        var inputTensor = new DenseTensor<float>(inputData, new[] { 1, 3, tileSize, tileSize });

                        float[] tileOutputData;
                        int outputHeight;
                        int outputWidth;

                        // On the first memory or device error for a tile, the session is reloaded
                        // on CPU and the same tile is run again; sums already added by earlier
                        // tiles are kept, and GenerateMaskAsync's own GPU catches never see that
                        // error.
                        try
                        {
                            lock (_sessionLock)
                            {
                                if (_session == null)
                                    throw new InvalidOperationException("Session not available");

                                (tileOutputData, outputHeight, outputWidth) = ExecuteInference(inputTensor, tileSize, tileSize);
                            }
                        }
                        catch (OnnxRuntimeException ex) when (!_gpuFallbackTriggered && IsOutOfMemoryError(ex))
                        {
                            // Unlike the device-error branch below, this one does not check
                            // _loadedWithGpu.
                            _gpuFallbackTriggered = true;
                            StatusChanged?.Invoke(this, "GPU memory insufficient, switching to CPU...");
                            lock (_sessionLock) { _session?.Dispose(); _session = null; }
                            // This reload passes no comfortMode, so it uses the default false
                            // whatever the request asked for; it loads because the session was
                            // just set to null.
                            if (!await LoadModelAsync(false, cancellationToken))
                            {
                                throw new InvalidOperationException("Failed to reload model for CPU inference");
                            }

                            // If this retry throws, the error reaches GenerateMaskAsync with the
                            // flag already set, so a memory error there produces the "image too
                            // large" message.
                            lock (_sessionLock)
                            {
                                (tileOutputData, outputHeight, outputWidth) = ExecuteInference(inputTensor, tileSize, tileSize);
                            }
                        }
                        catch (OnnxRuntimeException ex) when (!_gpuFallbackTriggered && _loadedWithGpu && IsGpuInferenceError(ex))
                        {
                            // Same recovery as above for device-level GPU errors that are not
                            // memory errors.
                            _gpuFallbackTriggered = true;
                            StatusChanged?.Invoke(this, "GPU inference failed, switching to CPU...");
                            lock (_sessionLock) { _session?.Dispose(); _session = null; }
                            if (!await LoadModelAsync(false, cancellationToken))
                            {
                                throw new InvalidOperationException("Failed to reload model for CPU inference after GPU error");
                            }

                            lock (_sessionLock)
                            {
                                (tileOutputData, outputHeight, outputWidth) = ExecuteInference(inputTensor, tileSize, tileSize);
                            }
                        }

                        if (_outputPreSigmoid)
                        {
                            // Each tile is stretched over its own minimum and maximum, so tiles
                            // are normalised independently of one another.
                            NormalizeOutputRange(tileOutputData, tileCropW, tileCropH, outputWidth);
                        }

                        // Bounded by both the image part of the tile and the produced output size,
                        // so a smaller output map never reads past its rows.
                        for (int y = 0; y < tileCropH && y < outputHeight; y++)
                        {
                            for (int x = 0; x < tileCropW && x < outputWidth; x++)
                            {
                                int outIdx = y * outputWidth + x;
                                float raw = tileOutputData[outIdx];
                                float prob = _outputPreSigmoid ? Math.Clamp(raw, 0f, 1f) : Sigmoid(raw);

                                // The value called uncertainty grows with confidence: prob 0.5
                                // gives weight 0.1, 0.95 gives 1.0 and 1.0 gives 1.1. With
                                // overlaps, prob 0.9 at weight 0.9 and prob 0.6 at weight 0.3
                                // average to (0.81 + 0.18) / 1.2 = 0.825.
                                float distFromHalf = Math.Abs(prob - 0.5f);
                                float uncertainty = distFromHalf * 2.0f;
                                float weight = 0.1f + uncertainty;

                                // Converts tile-local coordinates to scaled-image coordinates.
                                int accIdx = (tileY + y) * scaledW + (tileX + x);
                                maskSum[accIdx] += prob * weight;
                                weightSum[accIdx] += weight;
                            }
                        }
                    }

                    cancellationToken.ThrowIfCancellationRequested();

                    // Normalize and upscale to original dimensions
                    using (var tiledMaskImg = new Image<L8>(scaledW, scaledH))
                    {
                        tiledMaskImg.ProcessPixelRows(accessor =>
                        {
                            for (int y = 0; y < scaledH; y++)
                            {
                                Span<L8> rowSpan = accessor.GetRowSpan(y);
                                for (int x = 0; x < scaledW; x++)
                                {
                                    int idx = y * scaledW + x;
                                    float weight = weightSum[idx];
                                    // A pixel that received no weight would become 0 (background).
                                    float value = weight > 0 ? maskSum[idx] / weight : 0f;
                                    rowSpan[x] = new L8((byte)(Math.Clamp(value, 0f, 1f) * 255));
                                }
                            }
                        });

                        // A blur with sigma 0.6 softens step changes in the 8-bit mask, such as at
                        // tile borders, before upscaling.
                        tiledMaskImg.Mutate(ctx => ctx.GaussianBlur(0.6f));

                        using (var tiledUpscaled = tiledMaskImg.Clone(ctx => ctx.Resize(new ResizeOptions
                        {
                            Size = new Size(originalWidth, originalHeight),
                            Sampler = KnownResamplers.Lanczos3,
                            Mode = ResizeMode.Stretch
                        })))
                        {
                            // The tiled result at full resolution, again in steps of 1/255.
                            tiledMaskData = new float[originalWidth * originalHeight];
                            tiledUpscaled.ProcessPixelRows(accessor =>
                            {
                                for (int y = 0; y < originalHeight; y++)
                                {
                                    Span<L8> rowSpan = accessor.GetRowSpan(y);
                                    for (int x = 0; x < originalWidth; x++)
                                    {
                                        tiledMaskData[y * originalWidth + x] = rowSpan[x].PackedValue / 255f;
                                    }
                                }
                            });
                        }

                        cancellationToken.ThrowIfCancellationRequested();
                        // The blend band is the larger of 16 and the shorter side divided by 30:
                        // 3000×2000 gives 66 pixels and 1600×900 gives 30.
                        StatusChanged?.Invoke(this, "Merging masks...");

                        // Merge global + tiled masks using proper coordinate alignment
                        int edgeBand = Math.Max(16, Math.Min(originalWidth, originalHeight) / 30);

                        // Detect edges from the global mask (full-image coordinates)
                        bool[] isEdge = new bool[originalWidth * originalHeight];
                        // A pixel is an edge when its global value lies strictly between 0.02 and
                        // 0.98, or, in the loop below, when its side of 0.5 differs from its right
                        // or lower neighbour.
                        for (int i = 0; i < globalMaskData.Length; i++)
                        {
                            float m = globalMaskData[i];
                            if (m > 0.02f && m < 0.98f)
                                isEdge[i] = true;
                        }
                        for (int y = 0; y < originalHeight; y++)
                        {
                            for (int x = 0; x < originalWidth; x++)
                            {
                                int idx = y * originalWidth + x;
                                if (isEdge[idx]) continue;
                                // Only the right and lower neighbours are compared, so at a hard
                                // transition it is the left or upper pixel that gets marked.
                                bool current = globalMaskData[idx] > 0.5f;
                                if ((x + 1 < originalWidth && (globalMaskData[idx + 1] > 0.5f) != current) ||
                                    (y + 1 < originalHeight && (globalMaskData[idx + originalWidth] > 0.5f) != current))
                                    isEdge[idx] = true;
                            }
                        }

                        // Two-pass distance transform (chamfer distance)
                        float[] distFromEdge = new float[originalWidth * originalHeight];
                        // Distances start at edgeBand + 1; anything at or past edgeBand is clamped
                        // to the same blend value later, so the exact cap does not matter.
                        float INF = edgeBand + 1f;
                        for (int i = 0; i < distFromEdge.Length; i++)
                            distFromEdge[i] = isEdge[i] ? 0f : INF;

                        // Forward pass (top-left to bottom-right)
                        for (int y = 0; y < originalHeight; y++)
                        {
                            // Forward pass reading left, up, up-left and up-right; the backward
                            // pass mirrors it. Diagonal steps cost 1.414, so a pixel 3 right and 3
                            // down from an edge gets 4.242, close to the true 4.243.
                            for (int x = 0; x < originalWidth; x++)
                            {
                                int idx = y * originalWidth + x;
                                if (x > 0)
                                    distFromEdge[idx] = Math.Min(distFromEdge[idx], distFromEdge[idx - 1] + 1f);
                                if (y > 0)
                                    distFromEdge[idx] = Math.Min(distFromEdge[idx], distFromEdge[idx - originalWidth] + 1f);
                                if (x > 0 && y > 0)
                                    distFromEdge[idx] = Math.Min(distFromEdge[idx], distFromEdge[idx - originalWidth - 1] + 1.414f);
                                if (x + 1 < originalWidth && y > 0)
                                    distFromEdge[idx] = Math.Min(distFromEdge[idx], distFromEdge[idx - originalWidth + 1] + 1.414f);
                            }
                        }

                        // Backward pass (bottom-right to top-left)
                        for (int y = originalHeight - 1; y >= 0; y--)
                        {
                            for (int x = originalWidth - 1; x >= 0; x--)
                            {
                                int idx = y * originalWidth + x;
                                if (x + 1 < originalWidth)
                                    distFromEdge[idx] = Math.Min(distFromEdge[idx], distFromEdge[idx + 1] + 1f);
                                if (y + 1 < originalHeight)
                                    distFromEdge[idx] = Math.Min(distFromEdge[idx], distFromEdge[idx + originalWidth] + 1f);
                                if (x + 1 < originalWidth && y + 1 < originalHeight)
                                    distFromEdge[idx] = Math.Min(distFromEdge[idx], distFromEdge[idx + originalWidth + 1] + 1.414f);
                                if (x > 0 && y + 1 < originalHeight)
                                    distFromEdge[idx] = Math.Min(distFromEdge[idx], distFromEdge[idx + originalWidth - 1] + 1.414f);
                            }
                        }

                        // Merge using raised-cosine blend weight (smooth transitions)
                        var mergedImg = new Image<L8>(originalWidth, originalHeight);
                        mergedImg.ProcessPixelRows(accessor =>
                        {
                            for (int y = 0; y < originalHeight; y++)
                            {
                                Span<L8> rowSpan = accessor.GetRowSpan(y);
                                for (int x = 0; x < originalWidth; x++)
                                {
                                    int idx = y * originalWidth + x;
                                    float globalVal = globalMaskData[idx];
                                    float tiledVal = tiledMaskData[idx];

                                    // Raised cosine: distance 0 gives weight 1 (pure tiled), half
                                    // the band gives 0.5, and the full band or more gives 0 (pure
                                    // global), so tiled detail only replaces the global mask near
                                    // its edges.
                                    float distT = Math.Clamp(distFromEdge[idx] / edgeBand, 0f, 1f);
                                    float blendWeight = 0.5f - 0.5f * MathF.Cos((1f - distT) * MathF.PI);

                                    // Linear mix of the two full-resolution masks with the weight
                                    // above.
                                    float merged = globalVal * (1 - blendWeight) + tiledVal * blendWeight;
                                    rowSpan[x] = new L8((byte)(Math.Clamp(merged, 0f, 1f) * 255));
                                }
                            }
                        });

                        // Release raw arrays (data is now in mergedImg)
                        maskSum = null!;
                        // These locals are captured by the pixel lambdas, so clearing them drops
                        // those references before the merged image is returned.
                        weightSum = null!;
                        globalMaskData = null!;
                        tiledMaskData = null!;
                        distFromEdge = null!;
                        isEdge = null!;

                        // Not disposed here; ownership passes to the caller through
                        // MaskResult.Mask.
                        return mergedImg;
                    }
                }
            }, cancellationToken);

            return new MaskResult { Success = true, Mask = maskImage };
        }

        /// <summary>
        /// Sigmoid activation: 1 / (1 + exp(-x))
        /// </summary>
        private static float Sigmoid(float x)
        {
            // Each branch calls Exp only with a non-positive argument, so it cannot overflow: x =
            // -100 gives exp(-100) / (1 + exp(-100)) ≈ 3.7e-44.
            if (x >= 0)
            {
                float expNeg = MathF.Exp(-x);
                return 1f / (1f + expNeg);
            }
            else
            {
                float expPos = MathF.Exp(x);
                return expPos / (1f + expPos);
            }
        }

        /// <summary>
        /// Normalizes output tensor to [0,1] using min-max scaling.
        /// Only applied to PRE_SIGMOID model output which may not be in [0,1].
        /// </summary>
        private static void NormalizeOutputRange(float[] data, int width, int height, int outputStride)
        {
            // Scans only the width×height region using outputStride. Values from -3 to 5 give a
            // range of 8, mapping -3 to 0, 1 to 0.5 and 5 to 1.
            float minVal = float.MaxValue;
            float maxVal = float.MinValue;

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    float val = data[y * outputStride + x];
                    if (val < minVal) minVal = val;
                    if (val > maxVal) maxVal = val;
                }
            }

            float range = maxVal - minVal;
            // A uniform region stays unchanged and is clamped later by the callers; an empty
            // region leaves min and max at their start values, the range is negative infinity, and
            // the method also returns here.
            if (range < 1e-6f) return; // Already uniform, nothing to normalize

            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int idx = y * outputStride + x;
                    data[idx] = (data[idx] - minVal) / range;
                }
            }
        }

        /// <summary>
        /// Hardens a mask using Otsu's threshold + sigmoid steepness for crisp edges.
        /// Maps probabilities through a steep sigmoid centered on the optimal threshold,
        /// producing near-binary output while preserving fine edge detail.
        /// </summary>
        private static void HardenMask(float[] data, int width, int height, int outputStride, float steepness = 5.0f)
        {
            // Compute Otsu's threshold from mask histogram
            float thresh = ComputeOtsuThreshold(data, width, height, outputStride);

            // Apply sigmoid around Otsu's threshold for edge hardening
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int idx = y * outputStride + x;
                    float p = data[idx];
                    // Logistic curve centred on the Otsu threshold: with threshold 0.5 and
                    // steepness 5, p = 1 maps to about 0.924, p = 0 to about 0.076 and p = 0.5 to
                    // 0.5.
                    data[idx] = 1.0f / (1.0f + MathF.Exp(-steepness * (p - thresh)));
                }
            }
        }

        /// <summary>
        /// Computes Otsu's optimal threshold for bimodal distribution separation.
        /// Builds a 256-bin histogram of mask probabilities and finds the threshold
        /// that maximizes inter-class variance between foreground and background.
        /// </summary>
        private static float ComputeOtsuThreshold(float[] data, int width, int height, int outputStride)
        {
            // Values are binned by truncating p·255 and clamped to 0..255, so out-of-range values
            // fall into the end bins.
            int[] histogram = new int[256];
            int total = 0;
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                {
                    int bin = Math.Clamp((int)(data[y * outputStride + x] * 255), 0, 255);
                    histogram[bin]++;
                    total++;
                }

            float sumAll = 0;
            // Total of bin index times count, used to get the foreground mean by subtraction from
            // the running background sum.
            for (int i = 0; i < 256; i++) sumAll += i * histogram[i];

            float sumBg = 0;
            int weightBg = 0;
            float maxVariance = 0;
            int bestThreshold = 128;

            // The background weight is cumulative. Thresholds are skipped until some pixel falls
            // at or below t, and the loop stops once every pixel is background. Uniform or empty
            // input never scores and returns 128/255 ≈ 0.502.
            for (int t = 0; t < 256; t++)
            {
                weightBg += histogram[t];
                if (weightBg == 0) continue;
                int weightFg = total - weightBg;
                if (weightFg == 0) break;

                sumBg += t * histogram[t];
                float meanBg = sumBg / weightBg;
                float meanFg = (sumAll - sumBg) / weightFg;
                // Unnormalised between-class variance, wB·wF·(mB−mF)²; the float cast on weightBg
                // keeps the product out of integer overflow.
                float betweenVariance = (float)weightBg * weightFg * (meanBg - meanFg) * (meanBg - meanFg);

                // Strict comparison keeps the first best t: half the pixels at 0 and half at 255
                // score equally for t = 0 through 254, so 0 is returned.
                if (betweenVariance > maxVariance)
                {
                    maxVariance = betweenVariance;
                    bestThreshold = t;
                }
            }

            return bestThreshold / 255f;
        }

        /// <summary>
        /// Identifies enclosed background holes using flood-fill and fills them
        /// with the maximum probability. Edge-connected background is preserved
        /// because it can reach the image boundary.
        /// </summary>
        private static void FillSmallHoles(float[] data, int width, int height, int stride,
            float foregroundThreshold = 0.5f, int passes = 2)
        {
            // isBackground is indexed with width while data is indexed with stride, so the two may
            // differ when stride exceeds width.
            var isBackground = new bool[width * height];
            var queue = new Queue<int>();

            // Flood-fill from all edge pixels to identify connected background
            for (int x = 0; x < width; x++)
            {
                // Seeds every below-threshold pixel on the top and bottom rows; the side loop
                // below skips those rows so corners are not seeded twice.
                if (data[x] < foregroundThreshold) { isBackground[x] = true; queue.Enqueue(x); }
                if (data[(height - 1) * stride + x] < foregroundThreshold)
                { isBackground[(height - 1) * width + x] = true; queue.Enqueue((height - 1) * width + x); }
            }
            for (int y = 1; y < height - 1; y++)
            {
                if (data[y * stride] < foregroundThreshold)
                { isBackground[y * width] = true; queue.Enqueue(y * width); }
                if (data[y * stride + (width - 1)] < foregroundThreshold)
                { isBackground[y * width + (width - 1)] = true; queue.Enqueue(y * width + (width - 1)); }
            }

            while (queue.Count > 0)
            {
                int idx = queue.Dequeue();
                // Queue entries are compact width-based indices, decoded here back to x and y.
                int y = idx / width, x = idx % width;
                int[] nx = { 0, 0, -1, 1 };
                int[] ny = { -1, 1, 0, 0 };
                for (int d = 0; d < 4; d++)
                {
                    int px = x + nx[d], py = y + ny[d];
                    if (px < 0 || px >= width || py < 0 || py >= height) continue;
                    int pi = py * width + px;
                    if (isBackground[pi]) continue;
                    // The fill spreads only through 4-connected neighbours below the threshold, so
                    // diagonal gaps do not connect regions.
                    if (data[py * stride + px] >= foregroundThreshold) continue;
                    isBackground[pi] = true;
                    queue.Enqueue(pi);
                }
            }

            // Any below-threshold pixel the fill did not reach is enclosed by foreground and set
            // to 1, regardless of the region's size.
            for (int y = 0; y < height; y++)
                for (int x = 0; x < width; x++)
                    if (data[y * stride + x] < foregroundThreshold && !isBackground[y * width + x])
                    { data[y * stride + x] = 1f; }
        }

        /// <summary>
        /// Executes ONNX inference with the given input tensor.
        /// </summary>
        private (float[] outputData, int outputHeight, int outputWidth) ExecuteInference(
            DenseTensor<float> inputTensor, int fallbackHeight, int fallbackWidth)
        {
            // Callers must hold _sessionLock and have checked that _session is not null; only the
            // first input name and the first output are used.
            string inputName = _session!.InputMetadata.Keys.First();
            var inputValues = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
            };

            using var results = _session.Run(inputValues);
            var outputTensor = results.First().AsTensor<float>();
            var outputData = outputTensor.ToArray();

            var outputDims = outputTensor.Dimensions.ToArray();
            int outputH, outputW;
            // [N,C,H,W] takes dimensions 2 and 3 and [N,H,W] takes 1 and 2. Any other rank falls
            // back to the requested input size, and the first H·W values are read with W as the
            // row stride.
            if (outputDims.Length == 4)
            {
                outputH = outputDims[2];
                outputW = outputDims[3];
            }
            else if (outputDims.Length == 3)
            {
                outputH = outputDims[1];
                outputW = outputDims[2];
            }
            else
            {
                outputH = fallbackHeight;
                outputW = fallbackWidth;
            }

            return (outputData, outputH, outputW);
        }

        /// <summary>
        /// Determines if an OnnxRuntimeException indicates GPU memory exhaustion.
        /// </summary>
        private static bool IsOutOfMemoryError(OnnxRuntimeException ex)
        {
            // Plain substring tests on the message; the first two are case-sensitive and only the
            // third ignores case.
            return ex.Message.Contains("Not enough memory") ||
                   ex.Message.Contains("8007000E") ||
                   ex.Message.Contains("out of memory", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Determines if a generic Exception is likely an OOM condition.
        /// </summary>
        private static bool IsOutOfMemoryError(Exception ex)
        {
            // Walks the InnerException chain recursively, treating a managed OutOfMemoryException
            // or a matching runtime message anywhere in it as a memory error.
            if (ex is OutOfMemoryException)
                return true;
            if (ex is OnnxRuntimeException onnxEx)
                return IsOutOfMemoryError(onnxEx);
            return ex.InnerException != null && IsOutOfMemoryError(ex.InnerException);
        }

        /// <summary>
        /// Determines if an OnnxRuntimeException indicates a GPU (DirectML) runtime error.
        /// </summary>
        private static bool IsGpuInferenceError(OnnxRuntimeException ex)
        {
            // Memory errors are excluded first so they are always routed to the memory-specific
            // handling.
            if (IsOutOfMemoryError(ex)) return false;
            string msg = ex.Message;
            // Case-insensitive match on device-related terms; the broad "execution provider" term
            // means any message containing it counts as a GPU error.
            return msg.Contains("DirectML", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("DmlCommandRecorder", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("DmlExecutionProvider", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("DXGI", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("887A", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("device removed", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("device lost", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("D3D", StringComparison.OrdinalIgnoreCase) ||
                   msg.Contains("execution provider", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Resets the idle timer. Called before each inference.
        /// </summary>
        private void ResetIdleTimer()
        {
            // The period is infinite, so the timer fires once; Change re-arms that single firing
            // on each call.
            var timeout = TimeSpan.FromMinutes(IDLE_UNLOAD_MINUTES);

            if (_idleUnloadTimer == null)
            {
                // The callback runs on the thread pool, not the caller's thread.
                _idleUnloadTimer = new System.Threading.Timer(OnIdleTimeout, null, timeout, Timeout.InfiniteTimeSpan);
            }
            else
            {
                _idleUnloadTimer.Change(timeout, Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>
        /// Called after idle timeout. Unloads the model to reduce memory footprint.
        /// </summary>
        private void OnIdleTimeout(object? state)
        {
            // Taking the lock makes the unload wait for any inference in progress; the next
            // GenerateMaskAsync finds no session and loads with that request's settings.
            lock (_sessionLock)
            {
                if (_session != null) { _session.Dispose(); _session = null; }
            }
            // Raised even when no session was loaded.
            StatusChanged?.Invoke(this, "BiRefNet model unloaded (idle)");
        }

        /// <summary>
        /// Unloads the inference session to free memory.
        /// </summary>
        public void UnloadModel()
        {
            lock (_sessionLock)
            {
                if (_session != null) { _session.Dispose(); _session = null; }
            }

            // Change(-1, -1) stops the timer without disposing it; the next request re-arms it.
            _idleUnloadTimer?.Change(-1, -1);
            StatusChanged?.Invoke(this, "BiRefNet model unloaded");
        }

        /// <summary>
        /// Clears the model cache. This processor keeps no separate cache, so nothing is done.
        /// </summary>
        public void ClearCache()
        {
        }

        /// <summary>
        /// The timer is disposed first so no new idle callbacks are scheduled; the session is then
        /// disposed under the lock, which waits for any running inference.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                _idleUnloadTimer?.Dispose();
                _idleUnloadTimer = null;

                lock (_sessionLock) { _session?.Dispose(); _session = null; }

                _disposed = true;
            }
        }
    }
}
