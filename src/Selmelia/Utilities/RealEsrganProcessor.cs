/*
 * Upscales RGBA images four times on each axis through an ONNX Runtime session, handling the alpha
 * channel apart from the model. UpscaleAsync reads user settings and reloads the session through
 * LoadModelAsync whenever the GPU choice, comfort mode or chosen model differs from what is
 * loaded. It then runs either one padded inference or a grid of overlapping tiles blended by
 * accumulated per-pixel weights, and finally merges back an alpha plane resized with Lanczos3. The
 * session and its load flags are shared state guarded by _sessionLock. A one-shot timer, re-armed
 * after each successful upscale, disposes the session after five idle minutes unless an upscale is
 * counted as active.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using Selmelia;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities;

/// <summary>
/// AI upscaling processor using bundled Real-ESRGAN x4 ONNX model.
/// Runs inference on DirectML (GPU) with automatic CPU fallback.
/// </summary>
public class RealEsrganProcessor : IDisposable
{
    /// <summary>
    /// File names inside BundledModelsDir; the bytes are read through ProtectedModelLoader rather
    /// than handed to ONNX Runtime as a path.
    /// </summary>
    private const string QUALITY_MODEL_FILENAME = "quality.cfm";
    private const string FAST_MODEL_FILENAME = "fast.cfm";
    /// <summary>
    /// Fixed output ratio, used to size results, map tile positions into the output and guess
    /// output dimensions when the model's output shape is not four-dimensional.
    /// </summary>
    private const int SCALE_FACTOR = 4;
    /// <summary>
    /// Tile edge used when the model's input metadata gives no positive height or width, as with
    /// dynamic dimensions.
    /// </summary>
    private const int DEFAULT_TILE_SIZE = 128;
    /// <summary>
    /// Input pixels shared by neighbouring tiles. With a 128 tile the grid step is 120, and in the
    /// output the blend ramp is 8 * 4 = 32 pixels wide.
    /// </summary>
    private const int TILE_OVERLAP = 8;
    private const int IDLE_UNLOAD_MINUTES = 5;

    /// <summary>
    /// Null until the first load and again after an unload, an idle timeout or Dispose; every read
    /// and replacement happens under _sessionLock.
    /// </summary>
    private InferenceSession? _session;
    /// <summary>
    /// Filled from the loaded model's input shape; UpscaleAsync takes only the width as the square
    /// tile edge.
    /// </summary>
    private int _modelInputHeight = DEFAULT_TILE_SIZE;
    private int _modelInputWidth = DEFAULT_TILE_SIZE;
    private readonly object _sessionLock = new();
    /// <summary>
    /// These two flags, with _loadedModel, describe the live session so callers can tell whether a
    /// reload is needed.
    /// </summary>
    private bool _loadedWithGpu = false;
    private bool _loadedWithComfortMode = false;
    /// <summary>
    /// Set on the first ONNX Runtime error from a GPU session and never cleared, so every later
    /// load on this instance uses the CPU.
    /// </summary>
    private bool _gpuOomOccurred = false;
    private bool _disposed = false;
    /// <summary>
    /// Count of UpscaleAsync calls in progress, changed with Interlocked; the idle callback refuses
    /// to unload while it is above zero.
    /// </summary>
    private int _activeUpscales = 0;

    /// <summary>Gets the directory containing bundled models</summary>
    private static readonly string BundledModelsDir = Path.Combine(
        AppDomain.CurrentDomain.BaseDirectory,
        "resources",
        "base-models",
        "upscale");

    public enum UpscaleModel { Quality, Fast }
    private UpscaleModel _loadedModel = UpscaleModel.Quality;
    /// <summary>
    /// Created lazily by ResetIdleTimer as a one-shot timer.
    /// </summary>
    private Timer? _idleUnloadTimer;

    /// <summary>
    /// Carries human-readable status text; it can be raised on the caller's thread or on the
    /// timer's thread-pool thread.
    /// </summary>
    public event EventHandler<string>? StatusChanged;

    /// <summary>
    /// Gets the local path to the model file.
    /// </summary>
    public static string GetModelPath(UpscaleModel model)
    {
        // Any value outside the enum falls back to the Quality file.
        return model switch
        {
            UpscaleModel.Quality => Path.Combine(BundledModelsDir, QUALITY_MODEL_FILENAME),
            UpscaleModel.Fast => Path.Combine(BundledModelsDir, FAST_MODEL_FILENAME),
            _ => Path.Combine(BundledModelsDir, QUALITY_MODEL_FILENAME)
        };
    }

    /// <summary>
    /// Checks if a specific model is present locally.
    /// </summary>
    public static bool IsModelAvailable(UpscaleModel model = UpscaleModel.Quality)
    {
        return File.Exists(GetModelPath(model));
    }

    /// <summary>
    /// Checks if either model is present locally.
    /// </summary>
    public static bool IsAnyModelAvailable()
    {
        return IsModelAvailable(UpscaleModel.Quality) || IsModelAvailable(UpscaleModel.Fast);
    }

    /// <summary>
    /// Gets list of locally available models.
    /// </summary>
    public static List<(UpscaleModel Model, string Name)> GetAvailableModels()
    {
        // Order is Quality then Fast; the list is empty when neither file exists.
        var result = new List<(UpscaleModel, string)>();
        if (IsModelAvailable(UpscaleModel.Quality))
            result.Add((UpscaleModel.Quality, "Quality"));
        if (IsModelAvailable(UpscaleModel.Fast))
            result.Add((UpscaleModel.Fast, "Fast"));
        return result;
    }

    /// <summary>
    /// Loads the bundled ONNX model from the models directory.
    /// Uses the CPU when the GPU is disabled or a GPU error occurred earlier.
    /// </summary>
    public async Task<bool> LoadModelAsync(
        UpscaleModel model = UpscaleModel.Quality,
        bool useGpu = true,
        CancellationToken cancellationToken = default,
        bool comfortMode = false)
    {
        string modelPath = GetModelPath(model);
        // A missing file is reported through StatusChanged and returns false instead of throwing.
        if (!File.Exists(modelPath))
        {
            StatusChanged?.Invoke(this, "Upscaler model not found at " + modelPath);
            return false;
        }

        // GpuHelper can veto a requested GPU load.
        if (useGpu && !GpuHelper.ShouldUseGpu(useGpu))
            useGpu = false;

        if (_gpuOomOccurred)
            useGpu = false;

        // If the live session already matches the GPU choice, comfort mode and model, it is reused
        // without reading the file again.
        lock (_sessionLock)
        {
            if (_session != null && _loadedWithGpu == useGpu
                && _loadedWithComfortMode == comfortMode && _loadedModel == model)
            {
                return true;
            }
        }

        string modelLabel = model == UpscaleModel.Fast ? "Fast" : "Quality";
        try
        {
            StatusChanged?.Invoke(this, useGpu ? "Loading Upscaler " + modelLabel + " model (GPU)..." : "Loading Upscaler " + modelLabel + " model (CPU)...");

            var sessionOptions = new SessionOptions();
            sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;

            // DirectML on adapter 0. If appending the provider throws, the exception is swallowed
            // and the session is built without it, while _loadedWithGpu is still set from useGpu.
            if (useGpu)
            {
                try
                {
                    sessionOptions.AppendExecutionProvider_DML(0);
                }
                catch (Exception)
                {
                }
            }
            else
            {
                // Comfort mode uses half the cores with a floor of two, run sequentially. For
                // example, 8 cores give 4 threads; otherwise every core is used with parallel
                // execution.
                int threads = comfortMode
                    ? Math.Max(2, Environment.ProcessorCount / 2)
                    : Math.Max(1, Environment.ProcessorCount);
                sessionOptions.IntraOpNumThreads = threads;
                sessionOptions.ExecutionMode = comfortMode ? ExecutionMode.ORT_SEQUENTIAL : ExecutionMode.ORT_PARALLEL;
            }

            // Reading and session creation run on the thread pool. The old session is disposed
            // inside the same lock that RunInference holds, so an inference never sees it
            // half-replaced. The token only stops the task from starting.
            await Task.Run(() =>
            {
                lock (_sessionLock)
                {
                    _session?.Dispose();
                    var modelBytes = ProtectedModelLoader.LoadModel(modelPath);
                    _session = new InferenceSession(modelBytes, sessionOptions);
                }
            }, cancellationToken);

            // Height and width are the last two input dimensions. For [1, 3, 128, 128] both are
            // 128; a dynamic -1 falls back to DEFAULT_TILE_SIZE.
            lock (_sessionLock)
            {
                _loadedWithGpu = useGpu;
                _loadedWithComfortMode = comfortMode;
                _loadedModel = model;
                var inputMeta = _session!.InputMetadata.First().Value;
                int[] dims = inputMeta.Dimensions;
                int h = dims.Length >= 3 ? dims[dims.Length - 2] : -1;
                int w = dims.Length >= 2 ? dims[dims.Length - 1] : -1;
                _modelInputHeight = h > 0 ? h : DEFAULT_TILE_SIZE;
                _modelInputWidth = w > 0 ? w : DEFAULT_TILE_SIZE;
            }

            StatusChanged?.Invoke(this, useGpu ? "Upscaler " + modelLabel + " model loaded (GPU)" : "Upscaler " + modelLabel + " model loaded (CPU)");
            return true;
        }
        catch (Exception ex)
        {
            StatusChanged?.Invoke(this, "Failed to load Upscaler: " + ex.Message);
            return false;
        }
    }

    /// <summary>
    /// Gets whether the model is currently loaded.
    /// </summary>
    public bool IsReady
    {
        get { lock (_sessionLock) { return _session != null; } }
    }

    /// <summary>
    /// Gets the model that was last loaded.
    /// </summary>
    public UpscaleModel LoadedModel => _loadedModel;

    /// <summary>
    /// Upscales an image 4x using the Real-ESRGAN model.
    /// Images larger than tile size are processed in overlapping tiles.
    /// On a GPU runtime error, automatically falls back to CPU and retries.
    /// </summary>
    public async Task<Image<Rgba32>> UpscaleAsync(
        Image<Rgba32> input,
        UpscaleModel model = UpscaleModel.Quality,
        CancellationToken cancellationToken = default,
        IProgress<int>? progress = null)
    {
        // Settings are read on every call, so a changed GPU or comfort setting triggers a reload
        // on the next upscale.
        var settings = UserSettings.LoadSettings();
        bool wantGpu = settings.EnableGPUAcceleration;
        bool comfortMode = settings.ComfortMode;
        bool gpu = wantGpu && !_gpuOomOccurred;
        // Counted before the load so the idle timer cannot dispose the session between loading and
        // inference.
        Interlocked.Increment(ref _activeUpscales);
        if (!IsReady || _loadedWithGpu != gpu || _loadedWithComfortMode != comfortMode || _loadedModel != model)
        {
            if (!await LoadModelAsync(model, gpu, cancellationToken, comfortMode))
            {
                // Decremented here because the try/finally below has not been entered yet.
                Interlocked.Decrement(ref _activeUpscales);
                throw new InvalidOperationException("Failed to load Upscaler model");
            }
        }

        // The tile is treated as square with the model's input width as its edge.
        int tileSize = _modelInputWidth;
        try
        {
            int w = input.Width;
            int h = input.Height;
            // The model sees only RGB, so alpha is saved at input size and scaled separately.
            var alpha = ExtractAlpha(input);
            var rgb = input.Clone();

            Image<Rgba32> resultImage;
            // For a 128 tile, a 100x80 image takes the single-pass path, while 300x200 is tiled.
            bool useTiled = w > tileSize || h > tileSize;

            if (!useTiled)
            {
                // Progress runs 10 before inference and 90 after; the tiled path reports its own
                // 10 to 90 range.
                progress?.Report(10);
                resultImage = await Task.Run(() => InferSingleImage(rgb, tileSize, cancellationToken), cancellationToken);
                progress?.Report(90);
            }
            else
            {
                resultImage = await TiledUpscaleAsync(rgb, tileSize, cancellationToken, progress);
            }
            rgb.Dispose();

            int outW = w * SCALE_FACTOR;
            int outH = h * SCALE_FACTOR;
            // Alpha is resized to exactly four times the input size, and the RGB result is forced
            // to the same size if the model produced another ratio.
            alpha.Mutate(x => x.Resize(outW, outH, SixLabors.ImageSharp.Processing.KnownResamplers.Lanczos3));
            if (resultImage.Width != outW || resultImage.Height != outH)
                resultImage.Mutate(x => x.Resize(outW, outH, SixLabors.ImageSharp.Processing.KnownResamplers.Lanczos3));

            var merged = MergeAlpha(resultImage, alpha);
            resultImage.Dispose();
            alpha.Dispose();
            // The idle countdown restarts only after a successful upscale.
            ResetIdleTimer();
            progress?.Report(100);
            return merged;
        }
        catch (OnnxRuntimeException) when (_loadedWithGpu && !_gpuOomOccurred)
        {
            _gpuOomOccurred = true;
            lock (_sessionLock)
            {
                _session?.Dispose();
                _session = null;
            }
            await LoadModelAsync(model, false, cancellationToken, settings.ComfortMode);
            return await UpscaleAsync(input, model, cancellationToken, progress);
        }
        finally
        {
            Interlocked.Decrement(ref _activeUpscales);
        }
    }

    /// <summary>
    /// Runs inference on a single image (padded to tileSize).
    /// </summary>
    private Image<Rgba32> InferSingleImage(Image<Rgba32> image, int tileSize, CancellationToken ct)
    {
        // Callers pass images no larger than tileSize. A smaller image is drawn at the top-left of
        // a transparent canvas, and the output is cropped back. For example, 100x80 is padded to
        // 128x128, upscaled to 512x512 and cropped to 400x320.
        ct.ThrowIfCancellationRequested();
        int w = image.Width;
        int h = image.Height;

        Image<Rgba32> padded;
        if (w != tileSize || h != tileSize)
        {
            padded = new Image<Rgba32>(tileSize, tileSize);
            padded.Mutate(ctx => ctx.DrawImage(image, new Point(0, 0), 1f));
        }
        else
            padded = image.Clone();

        var result = RunInference(padded, tileSize, ct);
        padded.Dispose();

        int outW = w * SCALE_FACTOR;
        int outH = h * SCALE_FACTOR;
        if (result.Width != outW || result.Height != outH)
            result.Mutate(ctx => ctx.Crop(new Rectangle(0, 0, Math.Min(outW, result.Width), Math.Min(outH, result.Height))));

        return result;
    }

    /// <summary>
    /// Builds a [1, 3, tileSize, tileSize] float tensor with RGB scaled to 0..1 and alpha dropped,
    /// runs the session and converts the planar output back to an opaque image.
    /// </summary>
    private Image<Rgba32> RunInference(Image<Rgba32> tile, int tileSize, CancellationToken ct)
    {
        ct.ThrowIfCancellationRequested();
        int h = tileSize;
        int w = tileSize;

        var tensor = new DenseTensor<float>(new[] { 1, 3, h, w });
        tile.ProcessPixelRows(accessor =>
        {
            for (int r = 0; r < h; r++)
            {
                Span<Rgba32> row = accessor.GetRowSpan(r);
                for (int c = 0; c < w; c++)
                {
                    // Columns beyond the image width read as black; callers in this class always
                    // pass a square tileSize image.
                    var p = (c < tile.Width && r < tile.Height) ? row[c] : new Rgba32(0, 0, 0, 255);
                    tensor[0, 0, r, c] = p.R / 255f;
                    tensor[0, 1, r, c] = p.G / 255f;
                    tensor[0, 2, r, c] = p.B / 255f;
                }
            }
        });

        float[] outputData;
        int outH, outW;

        // Inference runs under the lock, so inferences are serialized and an idle unload or reload
        // cannot dispose the session mid-run.
        lock (_sessionLock)
        {
            if (_session == null) throw new InvalidOperationException("Model session is not loaded");

            string inputName = _session.InputMetadata.Keys.First();
            var inputs = new List<NamedOnnxValue>
            {
                NamedOnnxValue.CreateFromTensor(inputName, tensor)
            };

            using var results = _session.Run(inputs);
            var outputTensor = results.First().AsTensor<float>();
            // The output is copied to an array so the result collection can be disposed when the
            // lock is released.
            outputData = outputTensor.ToArray();

            int[] outDims = outputTensor.Dimensions.ToArray();
            // An NCHW output gives its height and width at indices 2 and 3; otherwise four times
            // the input is assumed.
            outH = outDims.Length >= 4 ? outDims[2] : h * SCALE_FACTOR;
            outW = outDims.Length >= 4 ? outDims[3] : w * SCALE_FACTOR;
        }

        var result = new Image<Rgba32>(outW, outH);
        result.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < outH; y++)
            {
                Span<Rgba32> row = accessor.GetRowSpan(y);
                for (int x = 0; x < outW; x++)
                {
                    // Channels are planar: channel c of pixel (x, y) sits at c * outH * outW + y *
                    // outW + x. Values are clamped, then rounded by adding 0.5, so 0.5 becomes
                    // 127.5 + 0.5 = 128.
                    float r = Math.Clamp(outputData[y * outW + x], 0f, 1f);
                    float g = Math.Clamp(outputData[outH * outW + y * outW + x], 0f, 1f);
                    float b = Math.Clamp(outputData[2 * outH * outW + y * outW + x], 0f, 1f);
                    row[x] = new Rgba32(
                        (byte)(r * 255 + 0.5f),
                        (byte)(g * 255 + 0.5f),
                        (byte)(b * 255 + 0.5f),
                        255);
                }
            }
        });

        return result;
    }

    /// <summary>
    /// Processes tiles one at a time in row-major order, each inference on the thread pool. Every
    /// output pixel keeps a running weighted average in the image and its total weight in weights.
    /// </summary>
    private async Task<Image<Rgba32>> TiledUpscaleAsync(
        Image<Rgba32> input,
        int tileSize,
        CancellationToken ct,
        IProgress<int>? progress)
    {
        int w = input.Width;
        int h = input.Height;
        int outW = w * SCALE_FACTOR;
        int outH = h * SCALE_FACTOR;

        // With w = 300 and a 128 tile, step is 120 and tilesX = ceil(300 / 120) = 3.
        int step = Math.Max(1, tileSize - TILE_OVERLAP);
        int tilesX = (int)Math.Ceiling((double)w / step);
        int tilesY = (int)Math.Ceiling((double)h / step);
        int totalTiles = tilesX * tilesY;

        // Output pixels and weights start at zero; a weight of zero marks a pixel no tile has
        // written yet.
        var output = new Image<Rgba32>(outW, outH);
        var weights = new float[outW * outH];
        int tilesDone = 0;

        int overlapScaled = TILE_OVERLAP * SCALE_FACTOR;

        for (int ty = 0; ty < tilesY; ty++)
        {
            for (int tx = 0; tx < tilesX; tx++)
            {
                ct.ThrowIfCancellationRequested();

                // The last tile is pulled back to end at the image edge. For w = 300 the starts
                // are 0, 120 and min(240, 172) = 172. For an image narrower than a tile, the start
                // stays 0.
                int srcX = Math.Min(tx * step, Math.Max(0, w - tileSize));
                int srcY = Math.Min(ty * step, Math.Max(0, h - tileSize));
                srcX = Math.Max(0, srcX);
                srcY = Math.Max(0, srcY);
                int tileW = Math.Min(tileSize, w - srcX);
                int tileH = Math.Min(tileSize, h - srcY);

                var tile = input.Clone(ctx => ctx.Crop(new Rectangle(srcX, srcY, tileW, tileH)));

                // Tiles cut from an image smaller than tileSize on some axis are padded at the
                // bottom-right with transparent black before inference.
                if (tileW < tileSize || tileH < tileSize)
                {
                    var padded = new Image<Rgba32>(tileSize, tileSize);
                    padded.Mutate(ctx => ctx.DrawImage(tile, new Point(0, 0), 1f));
                    tile.Dispose();
                    tile = padded;
                }

                Image<Rgba32> upscaled = await Task.Run(() => RunInference(tile, tileSize, ct), ct);
                tile.Dispose();

                // Only the upscaled area of real pixels is copied, tileW * 4 by tileH * 4; the
                // padded part of the output is ignored.
                int dstX = srcX * SCALE_FACTOR;
                int dstY = srcY * SCALE_FACTOR;
                int upW = tileW * SCALE_FACTOR;
                int upH = tileH * SCALE_FACTOR;

                output.ProcessPixelRows(upscaled, (outAccessor, tileAccessor) =>
                {
                    for (int row = 0; row < upH && dstY + row < outH; row++)
                    {
                        Span<Rgba32> outRow = outAccessor.GetRowSpan(dstY + row);
                        Span<Rgba32> tileRow = tileAccessor.GetRowSpan(row);
                        for (int col = 0; col < upW && dstX + col < outW; col++)
                        {
                            int dx = dstX + col;
                            int idx = (dstY + row) * outW + dx;
                            float wx = 1f, wy = 1f;
                            // For tiles after the first column or row, the first 32 output columns
                            // or rows ramp linearly from 0 to 1. For example, col 8 gives 8 / 32 =
                            // 0.25, and a corner takes the product of both ramps.
                            if (col < overlapScaled && tx > 0) wx = (float)col / overlapScaled;
                            if (row < overlapScaled && ty > 0) wy = (float)row / overlapScaled;
                            float wBlend = wx * wy;
                            var src = tileRow[col];
                            float prev = weights[idx];
                            float newW = prev + wBlend;
                            // A first write stores the tile pixel, since wBlend / newW is 1 there.
                            // Later writes average by weight. For example, a stored 200 with
                            // weight 1 and a new 100 with weight 0.25 gives (200 + 25) / 1.25 =
                            // 180.
                            if (prev == 0f)
                                outRow[dx] = new Rgba32(
                                    (byte)(src.R * wBlend / newW + 0.5f),
                                    (byte)(src.G * wBlend / newW + 0.5f),
                                    (byte)(src.B * wBlend / newW + 0.5f),
                                    255);
                            else
                            {
                                var prevPx = outRow[dx];
                                outRow[dx] = new Rgba32(
                                    (byte)((prevPx.R * prev + src.R * wBlend) / newW + 0.5f),
                                    (byte)((prevPx.G * prev + src.G * wBlend) / newW + 0.5f),
                                    (byte)((prevPx.B * prev + src.B * wBlend) / newW + 0.5f),
                                    255);
                            }
                            weights[idx] = newW;
                        }
                    }
                });
                upscaled.Dispose();

                tilesDone++;
                // Maps tiles to the 10..90 range. For example, 3 of 6 tiles report 10 + 40 = 50.
                progress?.Report(10 + (int)(80.0 * tilesDone / totalTiles));
            }
        }

        return output;
    }

    /// <summary>
    /// Copies each pixel's A byte into a same-size single-channel L8 image.
    /// </summary>
    private static Image<L8> ExtractAlpha(Image<Rgba32> image)
    {
        int w = image.Width;
        int h = image.Height;
        var alpha = new Image<L8>(w, h);
        image.ProcessPixelRows(alpha, (srcAccessor, dstAccessor) =>
        {
            for (int y = 0; y < h; y++)
            {
                Span<Rgba32> srcRow = srcAccessor.GetRowSpan(y);
                Span<L8> dstRow = dstAccessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                    dstRow[x] = new L8(srcRow[x].A);
            }
        });
        return alpha;
    }

    /// <summary>
    /// The result takes the smaller width and height of the two images. A first pass copies RGB as
    /// opaque, and a second pass writes each alpha byte into A.
    /// </summary>
    private static Image<Rgba32> MergeAlpha(Image<Rgba32> rgb, Image<L8> alpha)
    {
        int w = Math.Min(rgb.Width, alpha.Width);
        int h = Math.Min(rgb.Height, alpha.Height);
        var result = new Image<Rgba32>(w, h);
        result.ProcessPixelRows(rgb, (resAccessor, rgbAccessor) =>
        {
            for (int y = 0; y < h; y++)
            {
                Span<Rgba32> resRow = resAccessor.GetRowSpan(y);
                Span<Rgba32> rgbRow = rgbAccessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                    resRow[x] = new Rgba32(rgbRow[x].R, rgbRow[x].G, rgbRow[x].B, 255);
            }
        });
        result.ProcessPixelRows(accessor =>
        {
            for (int y = 0; y < h; y++)
            {
                Span<Rgba32> row = accessor.GetRowSpan(y);
                for (int x = 0; x < w; x++)
                    row[x] = new Rgba32(row[x].R, row[x].G, row[x].B, alpha[x, y].PackedValue);
            }
        });
        return result;
    }

    private static bool IsOutOfMemoryError(OnnxRuntimeException ex)
    {
        var msg = ex.Message;
        return msg.Contains("Not enough memory")
            || msg.Contains("8007000E")
            || msg.Contains("out of memory", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// The timer fires once (infinite period); each call pushes the deadline to five minutes from
    /// now.
    /// </summary>
    private void ResetIdleTimer()
    {
        var timeout = TimeSpan.FromMinutes(IDLE_UNLOAD_MINUTES);
        if (_idleUnloadTimer == null)
            _idleUnloadTimer = new Timer(OnIdleTimeout, null, timeout, Timeout.InfiniteTimeSpan);
        else
            _idleUnloadTimer.Change(timeout, Timeout.InfiniteTimeSpan);
    }

    /// <summary>
    /// Runs on a thread-pool thread. When an upscale is active it returns without re-arming, so the
    /// next successful upscale starts a new countdown.
    /// </summary>
    private void OnIdleTimeout(object? state)
    {
        lock (_sessionLock)
        {
            if (Volatile.Read(ref _activeUpscales) > 0)
                return;
            if (_session != null)
            {
                _session.Dispose();
                _session = null;
            }
        }
        StatusChanged?.Invoke(this, "Upscaler model unloaded (idle)");
    }

    /// <summary>
    /// Unloads the model to free memory.
    /// </summary>
    public void UnloadModel()
    {
        // The load flags are kept, so the next UpscaleAsync sees IsReady false and loads again.
        // The idle timer is disarmed rather than disposed.
        lock (_sessionLock)
        {
            if (_session != null)
            {
                _session.Dispose();
                _session = null;
            }
        }
        _idleUnloadTimer?.Change(Timeout.Infinite, Timeout.Infinite);
        StatusChanged?.Invoke(this, "Upscaler model unloaded");
    }

    /// <summary>
    /// Guarded by _disposed so repeated calls do nothing. The timer is disposed before the session
    /// under the lock.
    /// </summary>
    public void Dispose()
    {
        if (!_disposed)
        {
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
}
