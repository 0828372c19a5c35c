using System.Diagnostics;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using System.IO;
using System.Runtime.CompilerServices;

namespace Selmelia.Utilities;

/// <summary>
/// U2-Net-style background removal using ONNX models.
/// Shared inference engine for nobg_fast (BEN2), nobg_standard (FarmPy), and portrait_fast (RMBG-1.4).
/// </summary>
public class BEN2Processor : IDisposable
{
    /// <summary>
    /// Configuration for how to interpret model output.
    /// </summary>
    private class ModelOutputConfig
    {
        public bool NeedsSigmoid { get; init; }
        public bool NeedsNormalization { get; init; }
        public float[]? InputMean { get; init; }
        public float[]? InputStd { get; init; }
        public float MaskHardeningSteepness { get; init; }
        public float MaskHardeningMidpoint { get; init; }
    }

    private const int FALLBACK_INPUT_SIZE = 1024;
    private const int IDLE_UNLOAD_MINUTES = 5;

    // Normalization constants
    private static readonly float[] Mean = [0.485f, 0.456f, 0.406f];
    /// <summary>
    /// With these ImageNet constants a full-red channel maps to (1 - 0.485) / 0.229, about 2.25,
    /// and zero maps to about -2.12.
    /// </summary>
    private static readonly float[] Std = [0.229f, 0.224f, 0.225f];
    /// <summary>
    /// Mean 0.5 with std 1 maps channels into [-0.5, 0.5].
    /// </summary>
    private static readonly float[] ISNetMean = [0.5f, 0.5f, 0.5f];
    private static readonly float[] ISNetStd = [1.0f, 1.0f, 1.0f];

    // Directory containing bundled model files
    private static readonly string BundledModelsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "base-models");

    // Known model output configurations — avoids brittle heuristic detection at runtime.
    // Keyed by filename for O(1) lookup. Add new models here.
    private static readonly Dictionary<string, ModelOutputConfig> KnownModelConfig = new(StringComparer.OrdinalIgnoreCase)
    {
        // nobg_fast (BEN2)
        { "nobg_fast.cfm", new ModelOutputConfig {
            NeedsSigmoid = false, NeedsNormalization = false, InputMean = null, InputStd = null } },
        // nobg_standard (FarmPy) - ISNet-style input normalization.
        { "nobg_standard.cfm", new ModelOutputConfig {
            NeedsSigmoid = false, NeedsNormalization = true, InputMean = ISNetMean, InputStd = ISNetStd } },
        // portrait_fast (RMBG-1.4)
        { "portrait_fast.cfm", new ModelOutputConfig {
            NeedsSigmoid = false, NeedsNormalization = true, InputMean = null, InputStd = null } },
    };

    /// <summary>
    /// Sessions are keyed by model file, GPU flag and comfort mode; changing any of them forces a
    /// full reload.
    /// </summary>
    private readonly string _modelFilename;
    private string? _loadedModelFilename;
    private InferenceSession? _session;
    private readonly object _sessionLock = new();
    /// <summary>
    /// Serializes loads so that concurrent callers build only one session. _sessionLock guards the
    /// session reference itself.
    /// </summary>
    private SemaphoreSlim _loadSemaphore = new(1, 1);
    private int _modelInputHeight;
    private int _modelInputWidth;
    private bool _dynamicDims;
    private bool _loadedWithGpu;
    private bool _loadedWithComfortMode;
    /// <summary>
    /// Set after a failed GPU load. While set, loads stay on CPU unless a caller asks for GPU again
    /// through LoadModelAsync.
    /// </summary>
    private bool _gpuFallbackTriggered;
    private bool _disposed;
    /// <summary>
    /// One-shot timer restarted after each generated mask; when it fires, the session is dropped.
    /// </summary>
    private Timer? _idleUnloadTimer;

    /// <summary>
    /// Raised when processing status changes.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>Exception from the last failed LoadModelAsync attempt (null if last attempt succeeded).</summary>
    public Exception? LastLoadError { get; private set; }

    public BEN2Processor(string modelFilename = "nobg_fast.cfm")
    {
        _modelFilename = modelFilename;
    }

    /// <summary>
    /// Gets a display-friendly model name (e.g., "nobg fast" instead of "nobg_fast.cfm").
    /// </summary>
    public string ModelDisplayName => Path.GetFileNameWithoutExtension(_modelFilename).Replace("_", " ");

    /// <summary>
    /// Gets the current model filename being used.
    /// </summary>
    public string CurrentModelFilename => _modelFilename;

    /// <summary>
    /// Gets the path to the bundled model file in the app's install directory.
    /// </summary>
    public string ModelPath => Path.Combine(BundledModelsDir, _modelFilename);

    /// <summary>
    /// Checks if the model file exists in the expected location.
    /// </summary>
    public bool IsModelFileAvailable() => File.Exists(ModelPath);

    /// <summary>
    /// Gets the path to a specific model file by filename.
    /// </summary>
    public static string GetModelPath(string filename) => Path.Combine(BundledModelsDir, filename);

    /// <summary>
    /// Checks if a specific model file is available.
    /// </summary>
    public static bool IsModelAvailable(string filename = "nobg_fast.cfm") => File.Exists(Path.Combine(BundledModelsDir, filename));

    /// <summary>
    /// Loads the U2-Net-style ONNX model.
    /// </summary>
    public async Task<bool> LoadModelAsync(bool useGpu = true, CancellationToken cancellationToken = default, bool comfortMode = false)
    {
        if (!IsModelFileAvailable())
        {
            StatusChanged?.Invoke(this, $"Model not found: {_modelFilename}");
            return false;
        }

        // Respect the caller's GPU preference — force CPU when the GPU helper declines it.
        if (useGpu && !GpuHelper.ShouldUseGpu(useGpu))
            useGpu = false;
        // A previous GPU failure is cleared when the caller requests GPU again;
        // otherwise the load stays on CPU.
        if (_gpuFallbackTriggered && useGpu)
        {
            // Caller explicitly requested GPU. Clear the flag to allow a fresh GPU attempt.
            _gpuFallbackTriggered = false;
        }
        else if (_gpuFallbackTriggered)
        {
            // A caller that did not request GPU keeps the CPU session chosen by the earlier
            // fallback.
            useGpu = false;
        }

        // Check if already loaded
        lock (_sessionLock)
        {
            // The lock-free fast path; the same test is repeated below once the semaphore is held,
            // because another caller may have loaded the session meanwhile.
            if (_session != null && _loadedModelFilename == _modelFilename && _loadedWithGpu == useGpu && _loadedWithComfortMode == comfortMode)
                return true;
        }

        await _loadSemaphore.WaitAsync(cancellationToken);
        try
        {
            // Double-check after acquiring lock
            lock (_sessionLock)
            {
                if (_session != null && _loadedModelFilename == _modelFilename && _loadedWithGpu == useGpu && _loadedWithComfortMode == comfortMode)
                    return true;
            }

            return await LoadModelCoreAsync(useGpu, cancellationToken, comfortMode);
        }
        finally
        {
            _loadSemaphore.Release();
        }
    }

    private async Task<bool> LoadModelCoreAsync(bool useGpu, CancellationToken cancellationToken, bool comfortMode)
    {
        try
        {
            var labelForStatus = ModelDisplayName;
            StatusChanged?.Invoke(this, useGpu ? $"Loading {labelForStatus} (GPU)..." : $"Loading {labelForStatus} (CPU)...");

            var sessionOptions = new SessionOptions();
            sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;

            if (useGpu)
            {
                // DirectML — Windows DirectX 12 GPU acceleration (AMD/NVIDIA/Intel).
                // If DirectML cannot be added, the session runs on the default CPU provider.
                // No CUDA fallback — if DML unavailable, just use CPU.
                try
                {
                    // The DirectML provider needs memory patterns off and sequential execution.
                    // Both options must be set before the provider is appended.
                    sessionOptions.EnableMemoryPattern = false;
                    sessionOptions.EnableCpuMemArena = false;
                    sessionOptions.AppendExecutionProvider_DML();
                }
                catch (Exception)
                {
                    // DirectML unavailable — continue with the default provider
                }
            }
            else
            {
                // CPU mode: limit threads based on comfort mode.
                // Comfort:     sequential + half threads → fans stay in comfortable range.
                // Performance: parallel + all threads → fastest, may spin fans.
                int threadCount;
                if (comfortMode)
                {
                    // Half the cores with a floor of 2, so 8 cores give 4 threads and 1 core gives
                    // 2.
                    threadCount = Math.Max(2, Environment.ProcessorCount / 2);
                    sessionOptions.ExecutionMode = ExecutionMode.ORT_SEQUENTIAL;
                }
                else
                {
                    threadCount = Math.Max(1, Environment.ProcessorCount);
                    sessionOptions.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                }
                sessionOptions.IntraOpNumThreads = threadCount;
            }

            // Creating the session can take a long time on a cold cache,
            // so it runs on a background thread to keep the UI responsive.
            await Task.Run(() =>
            {
                // The old session is released before the new model bytes are read, so two models
                // are never resident together.
                lock (_sessionLock)
                {
                    _session?.Dispose();
                    var modelBytes = ProtectedModelLoader.LoadModel(ModelPath);
                    _session = new InferenceSession(modelBytes, sessionOptions);
                }
            }, cancellationToken);

            lock (_sessionLock)
            {
                // Get input dimensions from model metadata - don't assume NCHW vs NHWC
                var inputShape = _session!.InputMetadata.First().Value.Dimensions;

                // Use actual model dimensions, not assumed fixed size
                int modelHeight = inputShape.Length >= 3 ? inputShape[^2] : -1;
                // Reads the last two dimensions as height and width, matching the [1, 3, H, W]
                // tensor built for inference.
                int modelWidth = inputShape.Length >= 2 ? inputShape[^1] : -1;
                // Dynamic axes report -1 or 0. Those fall back to 1024, so such models always
                // receive a 1024x1024 input.
                _dynamicDims = modelHeight <= 0 || modelWidth <= 0;
                _modelInputHeight = modelHeight > 0 ? modelHeight : FALLBACK_INPUT_SIZE;
                _modelInputWidth = modelWidth > 0 ? modelWidth : FALLBACK_INPUT_SIZE;

                // Track what we successfully loaded with, for future comparison
                _loadedWithGpu = useGpu;
                _loadedWithComfortMode = comfortMode;
                _loadedModelFilename = _modelFilename;
            }

            StatusChanged?.Invoke(this, useGpu ? $"{labelForStatus} loaded (GPU)" : $"{labelForStatus} loaded (CPU)");
            LastLoadError = null;
            return true;
        }
        catch (Exception) when (useGpu && !_gpuFallbackTriggered)
        {
            StatusChanged?.Invoke(this, "GPU model loading failed, switching to CPU...");
            // Set before the retry, so the retry runs on CPU and later loads stay on CPU. The
            // catch filter means this fallback happens at most once per failure chain.
            _gpuFallbackTriggered = true;
            try
            {
                return await LoadModelCoreAsync(false, cancellationToken, comfortMode);
            }
            catch (Exception fallbackEx)
            {
                StatusChanged?.Invoke(this, $"Failed to load model: {fallbackEx.Message}");
                LastLoadError = fallbackEx;
                return false;
            }
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, $"Failed to load model: {ex.Message}");
            LastLoadError = ex;
            return false;
        }
    }

    /// <summary>
    /// Checks if the model is loaded.
    /// </summary>
    public bool IsReady
    {
        // Ignores GPU and comfort mode; GenerateMaskAsync compares those separately before
        // deciding to reload.
        get { lock (_sessionLock) { return _session != null && _loadedModelFilename == _modelFilename; } }
    }

    /// <summary>
    /// Result of image processing — contains the mask at a specific resolution.
    /// </summary>
    public class MaskResult
    {
        public bool Success { get; set; }
        /// <summary>
        /// The caller owns this image and must dispose it.
        /// </summary>
        public Image<L8>? Mask { get; set; }
        public string? ErrorMessage { get; set; }
        public TimeSpan ProcessingTime { get; set; }
    }

    /// <summary>
    /// Generates segmentation mask using U2-Net-style processing.
    /// Returns grayscale image where white = foreground, black = background.
    /// The mask is resized back to the original image dimensions.
    /// </summary>
    public async Task<MaskResult> GenerateMaskAsync(string imagePath, bool useGpu = true,
        CancellationToken cancellationToken = default, int maxResolution = 2048, bool comfortMode = false)
    {
        if (!File.Exists(imagePath))
            return new MaskResult { Success = false, ErrorMessage = "Image file not found" };

        var image = await Image.LoadAsync<Rgba32>(imagePath, cancellationToken);
        try
        {
            return await GenerateMaskAsync(image, useGpu, cancellationToken, maxResolution, comfortMode);
        }
        finally
        {
            // Only the decoded source is disposed here; the returned mask has its own pixel
            // buffer.
            image.Dispose();
        }
    }

    /// <summary>
    /// Generates mask from an already-loaded image.
    /// </summary>
    public async Task<MaskResult> GenerateMaskAsync(Image<Rgba32> image, bool useGpu = true,
        CancellationToken cancellationToken = default, int maxResolution = 2048, bool comfortMode = false)
    {
        var sw = Stopwatch.StartNew();

        // Stay on CPU once a GPU load has failed.
        var effectiveUseGpu = useGpu && !_gpuFallbackTriggered;

        // Reloads whenever the wanted GPU or comfort setting differs from the loaded session,
        // including after an idle unload.
        if (!IsReady || _loadedWithGpu != effectiveUseGpu || _loadedWithComfortMode != comfortMode)
        {
            if (!await LoadModelAsync(effectiveUseGpu, cancellationToken, comfortMode))
            {
                var reason = LastLoadError != null
                    ? $"Failed to load model: {LastLoadError.GetType().Name}: {LastLoadError.Message}"
                    : $"Failed to load model: {_modelFilename}";
                return new MaskResult { Success = false, ErrorMessage = reason };
            }
        }

        int originalWidth = image.Width;
        int originalHeight = image.Height;

        try
        {
            var result = await RunSinglePassInference(image, originalWidth, originalHeight, cancellationToken);

            sw.Stop();
            // Only successful passes push back the idle unload.
            ResetIdleTimer();

            var label = ModelDisplayName;
            StatusChanged?.Invoke(this, $"{label} mask generated in {sw.ElapsedMilliseconds}ms");

            result.ProcessingTime = sw.Elapsed;
            return result;
        }
        catch (InvalidOperationException ex)
        {
            return new MaskResult { Success = false, ErrorMessage = ex.Message };
        }
        catch (Exception ex)
        {
            return new MaskResult { Success = false, ErrorMessage = ex.Message };
        }
    }

    /// <summary>
    /// Executes a single model inference pass: resize input, run inference, produce output mask.
    /// Input is resized to the model's input size and written in planar layout
    /// ([R_plane][G_plane][B_plane]); the output mask is resized back to
    /// (originalWidth × originalHeight) with Lanczos3.
    /// </summary>
    private async Task<MaskResult> RunSinglePassInference(Image<Rgba32> image, int originalWidth, int originalHeight, CancellationToken cancellationToken)
    {
        int inputH = _modelInputHeight;
        int inputW = _modelInputWidth;

        StatusChanged?.Invoke(this, $"Generating mask ({inputW}x{inputH})...");

        var mask = await Task.Run(async () =>
        {
            // Resize to the model's input dimensions.
            int resizedW = inputW;
            int resizedH = inputH;
            // Stretches to the exact model size without keeping the aspect ratio; the mask is
            // stretched back the same way at the end.
            using var resized = image.Clone(ctx => ctx.Resize(resizedW, resizedH));

            // Convert to tensor format - match model layout using stored shape
            float[] inputData = new float[1 * 3 * inputH * inputW];
            // Per-model normalization constants from config
            var cfg = KnownModelConfig.TryGetValue(_modelFilename,
                out var moduleConfig) ? moduleConfig : null;
            // Models marked as not needing normalization get plain 0–1 channels. A known model
            // with null constants, or any model missing from the table, falls back to the ImageNet
            // values.
            float[] mean = cfg is { NeedsNormalization: false } ? new float[] { 0f, 0f, 0f } : cfg?.InputMean ?? Mean;
            float[] std = cfg is { NeedsNormalization: false } ? new float[] { 1f, 1f, 1f } : cfg?.InputStd ?? Std;

            // Planar layout: for a 1024x1024 input the G plane starts at 1,048,576 and B at
            // 2,097,152.
            int planeSize = inputH * inputW;
            resized.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < resizedH; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < resizedW; x++)
                    {
                        int idx = y * inputW + x;
                        inputData[idx] = (row[x].R / 255f - mean[0]) / std[0]; // R
                        inputData[planeSize + idx] = (row[x].G / 255f - mean[1]) / std[1]; // G
                        inputData[2 * planeSize + idx] = (row[x].B / 255f - mean[2]) / std[2]; // B
                    }
                }
            });

            var inputTensor = new DenseTensor<float>(inputData, [1, 3, inputH, inputW]);
            // Runs under the session lock, so inference cannot overlap an unload or a reload.
            var (outputData, outputHeight, outputWidth) = ExecuteInference(inputTensor, inputH, inputW);

            // Convert output to a mask covering the resized image area.
            int cropW = Math.Min(resizedW, outputWidth);
            // Output may differ in size from the input. Taking the smaller side keeps every read
            // inside both buffers, while rows are still indexed with outputWidth.
            int cropH = Math.Min(resizedH, outputHeight);
            // Every model in the table sets NeedsSigmoid, so output-based detection runs only for
            // filenames missing from the table.
            bool useSigmoid = cfg?.NeedsSigmoid
                ?? DetectNeedsSigmoid(outputData, outputWidth, outputHeight);

            Image<L8> maskImage;
            if (!useSigmoid)
            {
                // Output is already a probability map: clamp to [0, 1].
                maskImage = new Image<L8>(cropW, cropH);
                maskImage.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < cropH; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < cropW; x++)
                        {
                            int idx = y * outputWidth + x;
                            float val = outputData[idx];
                            // The byte cast truncates, so 0.5 becomes 127 and only exactly 1.0
                            // reaches 255.
                            row[x] = new L8((byte)(Math.Clamp(val, 0f, 1f) * 255f));
                        }
                    }
                });
            }
            else
            {
                // Raw logits: apply sigmoid per pixel.
                maskImage = new Image<L8>(cropW, cropH);
                maskImage.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < cropH; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < cropW; x++)
                        {
                            int idx = y * outputWidth + x;
                            float prob = Sigmoid(outputData[idx]);
                            row[x] = new L8((byte)(Math.Clamp(prob, 0f, 1f) * 255f));
                        }
                    }
                });
            }

            // Resize the mask back to the original image dimensions.
            maskImage.Mutate(ctx => ctx.Resize(new ResizeOptions
            {
                Size = new Size(originalWidth, originalHeight),
                Sampler = KnownResamplers.Lanczos3,
                Mode = ResizeMode.Stretch
            }));

            // Returned at the original size; the caller takes ownership through MaskResult.Mask.
            return maskImage;
        }, cancellationToken);

        return new MaskResult
        {
            Success = true,
            Mask = mask,
        };
    }

    /// <summary>
    /// Applies sigmoid activation: 1 / (1 + exp(-x))
    /// </summary>
    private static float Sigmoid(float x)
    {
        // Keeps the exponent argument non-positive so MathF.Exp cannot overflow. For x = -100, e
        // is about 3.7e-44 instead of exp(100), which is infinity.
        if (x >= 0)
            return 1.0f / (1.0f + MathF.Exp(-x));
        else
        {
            float e = MathF.Exp(x);
            return e / (1.0f + e);
        }
    }

    /// <summary>
    /// Computes Otsu's threshold from a float probability map (0–1 range).
    /// Uses a 256-bin histogram and maximizes between-class variance.
    /// Returns a threshold in [0, 1].
    /// </summary>
    private static float ComputeOtsuThreshold(float[] data, int width, int height, int outputStride)
    {
        var histogram = new int[256];
        int total = 0;

        for (int row = 0; row < height; row++)
        {
            for (int col = 0; col < width; col++)
            {
                int idx = row * outputStride + col;
                int bin = Math.Clamp((int)(data[idx] * 255), 0, 255);
                histogram[bin]++;
                total++;
            }
        }

        float sumTotal = 0;
        for (int i = 0; i < 256; i++)
            sumTotal += i * histogram[i];

        float sumBackground = 0;
        int weightBackground = 0;
        float maxVariance = 0;
        int bestThreshold = 128;

        for (int t = 0; t < 256; t++)
        {
            weightBackground += histogram[t];
            if (weightBackground == 0) continue;

            int weightForeground = total - weightBackground;
            if (weightForeground == 0) break;

            sumBackground += t * histogram[t];
            float meanBackground = sumBackground / weightBackground;
            float meanForeground = (sumTotal - sumBackground) / weightForeground;

            // Between-class variance: w_b * w_f * (mean_b - mean_f)^2
            float variance = (float)weightBackground * weightForeground * (meanBackground - meanForeground) * (meanBackground - meanForeground);
            if (variance > maxVariance)
            {
                maxVariance = variance;
                bestThreshold = t;
            }
        }

        return bestThreshold / 255f;
    }

    /// <summary>
    /// Fills small interior holes in a background map by flood-filling from edges.
    /// After this pass, any background pixel (value &lt; threshold) that isn't
    /// reachable from the image border is promoted to foreground.
    /// </summary>
    private static void FillSmallHoles(float[] data, int width, int height, int stride,
        float foregroundThreshold = 0.5f, int passes = 2)
    {
        var visited = new bool[width * height];
        var queue = new Queue<int>();

        // Seed: all edge background pixels
        for (int x = 0; x < width; x++)
        {
            if (data[x] < foregroundThreshold) { visited[x] = true; queue.Enqueue(x); }
            if (data[(height - 1) * stride + x] < foregroundThreshold) { visited[(height - 1) * width + x] = true; queue.Enqueue((height - 1) * width + x); }
        }
        for (int y = 1; y < height - 1; y++)
        {
            if (data[y * stride] < foregroundThreshold) { visited[y * width] = true; queue.Enqueue(y * width); }
            if (data[y * stride + width - 1] < foregroundThreshold) { visited[y * width + width - 1] = true; queue.Enqueue(y * width + width - 1); }
        }

        // BFS through connected background
        while (queue.Count > 0)
        {
            int idx = queue.Dequeue();
            int row = idx / width;
            int col = idx % width;
            int[] dx = [0, 0, -1, 1];
            int[] dy = [-1, 1, 0, 0];
            for (int d = 0; d < 4; d++)
            {
                int nc = col + dx[d];
                int nr = row + dy[d];
                if (nc < 0 || nc >= width || nr < 0 || nr >= height) continue;
                int ni = nr * width + nc;
                if (!visited[ni] && data[nr * stride + nc] < foregroundThreshold)
                {
                    visited[ni] = true;
                    queue.Enqueue(ni);
                }
            }
        }

        // Flood fill enclosed holes
        int filled = 0;
        for (int y = 0; y < height; y++)
        {
            for (int x = 0; x < width; x++)
            {
                int idx = y * stride + x;
                if (data[idx] < foregroundThreshold && !visited[y * width + x])
                {
                    data[idx] = 1.0f;
                    filled++;
                }
            }
        }
    }

    /// <summary>
    /// Detects whether model output is raw logits or already normalized probabilities.
    /// Samples outputs across multiple regions of the image for robust detection.
    /// </summary>
    private static bool DetectNeedsSigmoid(float[] outputData, int outputWidth, int outputHeight)
    {
        // Only the first plane matters for the fixed samples; the strided pass below covers the
        // whole buffer, including any extra channels.
        if (outputData.Length == 0) return false;

        // Sample multiple points across the image for better detection
        var sampleIndices = new[]
        {
            (outputHeight / 2) * outputWidth + outputWidth / 2,                        // center
            (outputHeight / 4) * outputWidth + outputWidth / 4,                        // upper-left
            (outputHeight / 4) * outputWidth + 3 * outputWidth / 4,                   // upper-right
            (3 * outputHeight / 4) * outputWidth + outputWidth / 4,                   // lower-left
            (3 * outputHeight / 4) * outputWidth + 3 * outputWidth / 4,               // lower-right
            (outputHeight / 2) * outputWidth,                                           // left edge
            (outputHeight / 2) * outputWidth + outputWidth - 1,                        // right edge
            (outputWidth / 2),                                                          // top edge
            (outputHeight - 1) * outputWidth + outputWidth / 2                         // bottom edge
        };

        // Fixed points and strided samples share these bounds. A 1024x1024 output gives a stride
        // of 1048, about 1000 extra samples.
        float min = float.MaxValue, max = float.MinValue;
        int outsideRange = 0; // count of values outside [0,1]
        int samples = 0;
        int totalElements = outputData.Length;

        foreach (int idx in sampleIndices)
        {
            if (idx >= 0 && idx < totalElements)
            {
                float v = outputData[idx];
                if (v < min) min = v;
                if (v > max) max = v;

                // Count values outside [0,1] - key indicator for raw logits
                if (v < -0.01f || v > 1.01f) outsideRange++;

                samples++;
            }
        }

        // Also sample at a regular stride across the whole output
        int stride = Math.Max(1, totalElements / 1000);
        // A single sampled value outside [-0.01, 1.01] is enough to choose sigmoid. A flat map
        // that spans less than 0.1 and stays below 0.5 is also treated as logits.
        for (int i = 0; i < totalElements; i += stride)
        {
            float v = outputData[i];
            if (v < min) min = v;
            if (v > max) max = v;
            if (v < -0.01f || v > 1.01f) outsideRange++;
            samples++;
        }

        // Strong indicator: range extends beyond [0,1] significantly (raw logits)
        if (min < -0.5f || max > 1.5f)
        {
            return true;
        }

        // Secondary indicator: narrow range entirely below 0.5 (low-contrast logits)
        if (max - min < 0.1f && max < 0.5f)
        {
            return true;
        }

        // Tertiary: any value outside [0,1] indicates raw logits
        if (outsideRange > 0)
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Executes model inference.
    /// Handles tensor type conversion (float32 and float16 → float32).
    /// </summary>
    private (float[] data, int height, int width) ExecuteInference(
        DenseTensor<float> inputTensor, int fallbackHeight, int fallbackWidth)
    {
        // Holds the session lock through Run and through copying the output, so the idle timer
        // cannot dispose the session mid-inference.
        lock (_sessionLock)
        {
            if (_session == null)
                throw new InvalidOperationException($"{_modelFilename}: Model not loaded");
            string inputName = _session.InputMetadata.Keys.First();
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor<float>(inputName, inputTensor)
            };

            using var results = _session.Run(inputs);
            if (results == null)
                throw new InvalidOperationException($"{_modelFilename}: Model produced null results");

            // Only the first output is used; any extra outputs are ignored.
            var firstOutput = results.FirstOrDefault();
            if (firstOutput == null)
                throw new InvalidOperationException($"{_modelFilename}: Model produced no output tensors");

            // Handle multiple output tensor formats:
            // Primary: float32
            var tensor32 = firstOutput.AsTensor<float>();
            if (tensor32 != null)
            {
                var data = tensor32.ToArray();
                var dims = tensor32.Dimensions.ToArray();
                int h, w;
                // A rank-4 output is read as [N, C, H, W] and rank 3 as [N, H, W]. Other ranks
                // assume the output matches the input size.
                if (dims.Length == 4) { h = dims[2]; w = dims[3]; }
                else if (dims.Length == 3) { h = dims[1]; w = dims[2]; }
                else { h = fallbackHeight; w = fallbackWidth; }
                return (data, h, w);
            }

            // Fallback: float16 (some GPU models output FP16 tensors)
            var tensor16 = firstOutput.AsTensor<Float16>();
            // FP16 output is copied into a new float array, one element at a time.
            if (tensor16 != null)
            {
                var dims = tensor16.Dimensions.ToArray();
                int h, w;
                if (dims.Length == 4) { h = dims[2]; w = dims[3]; }
                else if (dims.Length == 3) { h = dims[1]; w = dims[2]; }
                else { h = fallbackHeight; w = fallbackWidth; }

                // Convert FP16 → FP32 element-by-element
                var data = new float[tensor16.Length];
                int idx = 0;
                foreach (var v in tensor16)
                    data[idx++] = (float)v;

                return (data, h, w);
            }

            var modelMeta = _session.OutputMetadata.Values.FirstOrDefault();
            var elemTypeInfo = modelMeta != null
                ? $" (element type: {modelMeta.ElementType})"
                : "";
            string actualType = firstOutput.Value != null
                ? $" (value type: {firstOutput.Value.GetType().Name})"
                : " (value is null)";
            throw new InvalidOperationException(
                $"{_modelFilename}: Unsupported output tensor type{elemTypeInfo}{actualType}. Expected float32 or float16.");
        }
    }

    /// <summary>
    /// Determines whether an OnnxRuntimeException represents an OOM/memory error.
    /// </summary>
    private static bool IsOutOfMemoryError(OnnxRuntimeException ex)
    {
        return ex.Message.Contains("Not enough memory")
            || ex.Message.Contains("8007000E")
            || ex.Message.Contains("out of memory", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Determines whether an OnnxRuntimeException represents a GPU/execution-provider error
    /// (crash, driver failure, DirectML error).
    /// Distinct from OOM errors.
    /// </summary>
    private static bool IsGpuInferenceError(OnnxRuntimeException ex)
    {
        if (IsOutOfMemoryError(ex))
            return false;

        string msg = ex.Message;
        return msg.Contains("DirectML", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("DmlCommandRecorder", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("DmlExecutionProvider", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("DXGI", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("887A", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("device removed", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("device lost", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("D3D", StringComparison.OrdinalIgnoreCase)
            || msg.Contains("execution provider", StringComparison.OrdinalIgnoreCase);
    }

    private void ResetIdleTimer()
    {
        // Each call pushes the unload back to five minutes after the latest mask.
        var period = TimeSpan.FromMinutes(IDLE_UNLOAD_MINUTES);
        if (_idleUnloadTimer == null)
            _idleUnloadTimer = new Timer(OnIdleTimeout, null, period, Timeout.InfiniteTimeSpan);
        else
            _idleUnloadTimer.Change(period, Timeout.InfiniteTimeSpan);
    }

    private void OnIdleTimeout(object? state)
    {
        // Runs on a thread-pool thread. Taking the lock makes it wait for any inference in
        // progress before disposing the session.
        lock (_sessionLock)
        {
            if (_session != null)
            {
                _session.Dispose();
                _session = null;
            }
        }
        // Raised from the timer thread, so handlers that touch UI must marshal back themselves.
        StatusChanged?.Invoke(this, $"{ModelDisplayName} unloaded (idle)");
    }

    /// <summary>
    /// Unloads the model and frees its memory.
    /// </summary>
    public void UnloadModel()
    {
        lock (_sessionLock)
        {
            if (_session != null)
            {
                _session.Dispose();
                _session = null;
            }
        }
        // The timer is stopped rather than disposed, so a later mask can restart it.
        _idleUnloadTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        StatusChanged?.Invoke(this, $"{ModelDisplayName} unloaded");
    }

    /// <summary>
    /// Clears the model cache. No-op method retained for API compatibility.
    /// </summary>
    public void ClearCache() { }

    public void Dispose()
    {
        if (_disposed) return;
        // The timer is disposed first so it cannot fire against a session that is being released.
        _idleUnloadTimer?.Dispose();
        _idleUnloadTimer = null;
        lock (_sessionLock)
        {
            _session?.Dispose();
            _session = null;
        }
        _disposed = true;
    }
}
