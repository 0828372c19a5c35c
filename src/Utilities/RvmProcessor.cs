/*
 * Runs a video-matting ONNX model on single RGBA frames and returns a grayscale alpha matte per
 * frame, carrying four recurrent state tensors from one frame to the next. LoadModelAsync builds
 * the ONNX Runtime session, trying DirectML on the GPU first and falling back to the CPU. It then
 * caches the model's input and output names and chooses fp16 or fp32 from the input metadata.
 * ProcessFrameAsync loads the model on demand, feeds the frame and the current states under
 * _sessionLock, and stores the returned states for the next frame. A one-shot idle timer unloads
 * the session after five minutes without a load or frame, and the next frame reloads it.
 */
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
    /// Robust Video Matting (ONNX) for high-quality per-frame background removal.
    /// Supports recurrent state propagation + automatic GPU/CPU fallback.
    /// </summary>
    public class RvmProcessor : IDisposable
    {
        /// <summary>
        /// File name looked up inside BundledModelsDir; ModelPath joins the two.
        /// </summary>
        private const string MODEL_FILENAME = "nobg_standard_video.cfm";

        // Idle timeout (unload after N minutes)
        private const int IDLE_UNLOAD_MINUTES = 5;

        /// <summary>
        /// Created, replaced and disposed only while _sessionLock is held, so a running inference
        /// cannot lose its session to an idle unload.
        /// </summary>
        private InferenceSession? _session;
        /// <summary>
        /// GPU mode requested at the last successful load; LoadModelAsync compares it with the
        /// requested mode to decide whether a reload is needed.
        /// </summary>
        private bool _loadedWithGpu;
        /// <summary>
        /// Set once a GPU load or GPU inference has failed. After that, automatic loads stay on the
        /// CPU, and the flag is cleared only when LoadModelAsync is asked for the GPU again.
        /// </summary>
        private bool _gpuFallbackTriggered;
        /// <summary>
        /// Makes Dispose run its cleanup only once.
        /// </summary>
        private bool _disposed;

        // Idle timer to auto-unload model
        private System.Threading.Timer? _idleUnloadTimer;

        // Per-session recurrent state tensors (GRU hidden states)
        private object? _r1;
        private object? _r2;
        private object? _r3;
        private object? _r4;
        /// <summary>
        /// _r1 to _r4 are typed object because they hold DenseTensor&lt;Float16&gt; when this flag
        /// is true and DenseTensor&lt;float&gt; otherwise. ProcessFrameAsync casts them to the
        /// matching type, so the flag and the states must always agree.
        /// </summary>
        private bool _useFp16;

        // Cached input/output names (resolved once on model load)
        private string? _srcName, _r1iName, _r2iName, _r3iName, _r4iName, _dsrName;
        /// <summary>
        /// Each input name is cached from the model metadata at load time, so one frame needs no
        /// name searching.
        /// </summary>
        private string? _phaName, _fgrName, _r1oName, _r2oName, _r3oName, _r4oName;

        /// <summary>
        /// Resolved against the application base directory, not the current working directory.
        /// </summary>
        private static readonly string BundledModelsDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "resources", "base-models");

        /// <summary>
        /// Raised synchronously on the caller's thread. For the idle unload, that is the timer's
        /// thread-pool thread.
        /// </summary>
        public event EventHandler<string>? StatusChanged;

        // lock 対象（_session に触る所は必ずここを lock）
        private readonly object _sessionLock = new object();

        /// <summary>
        /// Serializes whole loads across awaits, which a lock statement cannot span. _sessionLock
        /// only guards the brief reads and writes of _session.
        /// </summary>
        private readonly SemaphoreSlim _loadSemaphore = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Holds the exception from the last failed load attempt and is reset to null after a
        /// successful load.
        /// </summary>
        public Exception? LastLoadError { get; private set; }

        /// <summary>Path to the bundled RVM model</summary>
        public static string ModelPath => Path.Combine(BundledModelsDir, MODEL_FILENAME);

        /// <summary>Check if the model is available on disk</summary>
        public static bool IsModelAvailable() => File.Exists(ModelPath);

        /// <summary>Compute the recommended downsample ratio based on resolution.</summary>
        public static float GetRecommendedDownsampleRatio(int width, int height)
        {
            // The longer side picks the ratio. For example, 512x512 gives 1.0, 1280x720 gives
            // 0.375, 1920x1080 gives 0.25 and 3840x2160 gives 0.125.
            int maxSide = Math.Max(width, height);
            if (maxSide <= 512) return 1.0f;
            if (maxSide <= 1080) return 0.375f;
            if (maxSide <= 1920) return 0.25f;
            return 0.125f;
        }

        /// <summary>Load the ONNX model with GPU acceleration (DirectML) and auto CPU fallback.</summary>
        public async Task<bool> LoadModelAsync(bool useGpu = true, CancellationToken cancellationToken = default)
        {
            // Returns false without throwing when the model file is missing, so callers see the
            // same result as for a failed load.
            if (!IsModelAvailable())
            {
                StatusChanged?.Invoke(this, $"RVM model not found at {ModelPath}");
                return false;
            }

            // Auto-detect GPU (DirectML)
            if (useGpu && !GpuHelper.ShouldUseGpu(useGpu))
                useGpu = false;

            // Reset fallback flag if user explicitly requests GPU
            if (_gpuFallbackTriggered && useGpu)
                _gpuFallbackTriggered = false; // allow retry after explicit user request
            else if (_gpuFallbackTriggered)
                useGpu = false; // previous fallback - don't retry GPU

            // 早期return（同じ構成で既に_sessionがあるなら何もしない）
            lock (_sessionLock)
            {
                // Fast path that skips the semaphore when a session in the requested mode already
                // exists. A session in the other mode falls through and is replaced.
                if (_session != null && _loadedWithGpu == useGpu)
                    return true;
            }

            // モデルロードは Semaphore で保護
            await _loadSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Double-check after acquiring semaphore
                lock (_sessionLock)
                {
                    // Another caller may have finished the same load while this one waited on the
                    // semaphore, so the check is repeated.
                    if (_session != null && _loadedWithGpu == useGpu)
                        return true;
                }

                return await LoadModelCoreAsync(useGpu, cancellationToken);
            }
            finally
            {
                // Released in finally so that a failed or cancelled load does not block every
                // later load.
                _loadSemaphore.Release();
            }
        }

        private async Task<bool> LoadModelCoreAsync(bool useGpu, CancellationToken cancellationToken)
        {
            try
            {
                StatusChanged?.Invoke(this, useGpu
                    ? "Loading RVM model (GPU)..."
                    : "Loading RVM model (CPU)...");

                // Options differ by device. DirectML needs the memory pattern and the CPU arena
                // turned off, while the CPU path uses every core and runs independent graph nodes
                // in parallel.
                SessionOptions sessionOptions = new();

                // Maximum graph optimization
                sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;

                if (useGpu)
                {
                    // DirectML requires memory pattern and CPU memory arena to be disabled
                    try
                    {
                        // If these settings or the provider registration throw, the exception is
                        // swallowed and the session is built with whatever options were already
                        // applied.
                        sessionOptions.EnableMemoryPattern = false;
                        sessionOptions.EnableCpuMemArena = false;
                        sessionOptions.AppendExecutionProvider_DML();
                    }
                    catch (Exception) { /* DirectML not available – will fall back to CPU */ }
                }
                else
                {
                    // Math.Max keeps the thread count at one or more.
                    int cores = Math.Max(1, Environment.ProcessorCount);
                    sessionOptions.IntraOpNumThreads = cores;
                    // Parallel mode interleaves RVM layers, beneficial for CPU
                    sessionOptions.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                }

                // Session construction runs on the thread pool to keep the caller's thread free.
                // The old session is disposed under the same lock, so no frame can be running on
                // it.
                await Task.Run(() =>
                {
                    lock (_sessionLock)
                    {
                        _session?.Dispose();

                        // Load the protected model
                        byte[] modelBytes = ProtectedModelLoader.LoadModel(ModelPath);
                        // The session is built from an in-memory byte array returned by
                        // ProtectedModelLoader, not from the file path.
                        _session = new InferenceSession(modelBytes, sessionOptions);
                    }
                }, cancellationToken);

                // Cache input/output names (resolved once, avoids LINQ Where().ToList().Single() per frame)
                lock (_sessionLock)
                {
                    // All names are resolved under the lock from the session that was just built.
                    var inputNames = _session!.InputMetadata.Keys.ToArray();
                    var outputNames = _session.OutputMetadata.Keys.ToArray();

                    // An input containing "src" is used if one exists; otherwise the first input
                    // is used.
                    _srcName = inputNames.FirstOrDefault(n => n.Contains("src")) ?? inputNames[0];
                    // An exact match such as "r1i" wins; otherwise the first name containing "r1"
                    // is used. The state name stays null if neither exists.
                    _r1iName = inputNames.FirstOrDefault(n => n == "r1i") ?? inputNames.FirstOrDefault(n => n.Contains("r1"));
                    _r2iName = inputNames.FirstOrDefault(n => n == "r2i") ?? inputNames.FirstOrDefault(n => n.Contains("r2"));
                    _r3iName = inputNames.FirstOrDefault(n => n == "r3i") ?? inputNames.FirstOrDefault(n => n.Contains("r3"));
                    _r4iName = inputNames.FirstOrDefault(n => n == "r4i") ?? inputNames.FirstOrDefault(n => n.Contains("r4"));
                    // If no input mentions "downsample", the last input is used.
                    _dsrName = inputNames.FirstOrDefault(n => n.Contains("downsample")) ?? inputNames.LastOrDefault();

                    // _fgrName is cached, but the frame path reads only the alpha output _phaName
                    // and the four state outputs.
                    _fgrName = outputNames.FirstOrDefault(n => n.Contains("fgr"));
                    _phaName = outputNames.FirstOrDefault(n => n.Contains("pha"));
                    _r1oName = outputNames.FirstOrDefault(n => n == "r1o") ?? outputNames.FirstOrDefault(n => n.Contains("r1"));
                    _r2oName = outputNames.FirstOrDefault(n => n == "r2o") ?? outputNames.FirstOrDefault(n => n.Contains("r2"));
                    _r3oName = outputNames.FirstOrDefault(n => n == "r3o") ?? outputNames.FirstOrDefault(n => n.Contains("r3"));
                    _r4oName = outputNames.FirstOrDefault(n => n == "r4o") ?? outputNames.FirstOrDefault(n => n.Contains("r4"));

                    // Set only after the session and all names are in place, so the fast path in
                    // LoadModelAsync cannot match a half-built load.
                    _loadedWithGpu = useGpu;

                    // 入力テンソル型の検査
                    if (_srcName != null && _session.InputMetadata.TryGetValue(_srcName, out var srcMeta))
                    {
                        // Precision comes from the frame input's element type, or from r1i when
                        // the frame input is not found. It decides the tensor types built in
                        // ProcessFrameAsync and in ResetStates.
                        _useFp16 = srcMeta.ElementDataType == TensorElementType.Float16;
                    }
                    else if (_r1iName != null && _session.InputMetadata.TryGetValue(_r1iName, out var r1iMeta))
                    {
                        _useFp16 = r1iMeta.ElementDataType == TensorElementType.Float16;
                    }
                    else
                    {
                        _useFp16 = false;
                    }

                    // 診断用（Debug.WriteLine は Debug ビルドのみ出力）
                    foreach (var kvp in _session.InputMetadata)
                    {
                        // Prints each input's name, shape and element type for diagnostics.
                        Debug.WriteLine($"  RVM Input: {kvp.Key} -> {string.Join("x", kvp.Value.Dimensions)} ({kvp.Value.ElementDataType})");
                    }
                    foreach (var kvp in _session.OutputMetadata)
                    {
                        Debug.WriteLine($"  RVM Output: {kvp.Key} -> {string.Join("x", kvp.Value.Dimensions)} ({kvp.Value.ElementDataType})");
                    }
                }

                // States are rebuilt after _useFp16 is settled, because states left over from a
                // load with the other precision would fail the casts in ProcessFrameAsync.
                ResetStates();

                // Idle timer reset on successful load
                ResetIdleTimer();

                // Cleared only after every step succeeded, so a stale error is never shown next to
                // a working session.
                LastLoadError = null;
                StatusChanged?.Invoke(this, "RVM model loaded");
                return true;
            }
            catch (Exception ex)
            {
                // Recorded before any fallback, so a CPU retry that succeeds clears it again.
                LastLoadError = ex;

                // Auto CPU fallback on GPU failure
                if (useGpu && !_gpuFallbackTriggered)
                {
                    // The flag is set before the retry so the recursive call cannot loop. The
                    // retry uses useGpu false and so can only reach the failure branch.
                    _gpuFallbackTriggered = true;
                    return await LoadModelCoreAsync(useGpu: false, cancellationToken);
                }

                // Reached when a CPU load fails, or when a GPU load fails after a fallback has
                // already happened.
                StatusChanged?.Invoke(this, $"RVM model load failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Process a single frame through RVM video matting.
        /// </summary>
        public async Task<RvmResult> ProcessFrameAsync(
            Image<Rgba32> frame,
            float downsampleRatio = 0.25f,
            CancellationToken cancellationToken = default)
        {
            // After a fallback this asks for the CPU. LoadModelAsync then keeps
            // _gpuFallbackTriggered set, so per-frame calls never switch back to the GPU on their
            // own.
            if (!await LoadModelAsync(useGpu: !_gpuFallbackTriggered, cancellationToken))
                return new RvmResult { Success = false, ErrorMessage = "Failed to load RVM model" };

            try
            {
                // RVM frame処理開始時にアイドルタイマーをリセット
                // （モデルロード直後→probe→full run の間にタイマーが経過しないように）
                ResetIdleTimer();

                // Checked after the load and before the heavy work, so a cancelled request returns
                // before inference starts.
                cancellationToken.ThrowIfCancellationRequested();

                int frameW = frame.Width, frameH = frame.Height;
                // Stays null when the session was unloaded before the lock was taken or when the
                // model has no alpha output, and the method then reports failure.
                Image<L8>? alphaMatte = null;

                await Task.Run(() =>
                {
                    // The lock covers input building, inference and the state update, so
                    // concurrent frames cannot interleave their recurrent states.
                    lock (_sessionLock)
                    {
                        // _session が null でないことを明示的に確認
                        if (_session is null)
                            return;

                        NamedOnnxValue[] inputs;

                        // 入力作成
                        if (_useFp16)
                        {
                            // The downsample ratio is always passed as a one-element float32
                            // tensor, even in fp16 mode.
                            var srcTensor = CreateInputTensorFp16(frame, frameH, frameW);
                            var dsrTensor = new DenseTensor<float>(new int[] { 1 });
                            dsrTensor[0] = downsampleRatio;

                            inputs = new NamedOnnxValue[]
                            {
                                NamedOnnxValue.CreateFromTensor(_srcName, srcTensor),
                                NamedOnnxValue.CreateFromTensor(_r1iName, (DenseTensor<Float16>)_r1!),
                                NamedOnnxValue.CreateFromTensor(_r2iName, (DenseTensor<Float16>)_r2!),
                                NamedOnnxValue.CreateFromTensor(_r3iName, (DenseTensor<Float16>)_r3!),
                                NamedOnnxValue.CreateFromTensor(_r4iName, (DenseTensor<Float16>)_r4!),
                                NamedOnnxValue.CreateFromTensor(_dsrName, dsrTensor)
                            };
                        }
                        else
                        {
                            var srcTensor = CreateInputTensorFp32(frame, frameH, frameW);
                            var dsrTensor = new DenseTensor<float>(new int[] { 1 });
                            dsrTensor[0] = downsampleRatio;

                            inputs = new NamedOnnxValue[]
                            {
                                NamedOnnxValue.CreateFromTensor(_srcName, srcTensor),
                                NamedOnnxValue.CreateFromTensor(_r1iName, (DenseTensor<float>)_r1!),
                                NamedOnnxValue.CreateFromTensor(_r2iName, (DenseTensor<float>)_r2!),
                                NamedOnnxValue.CreateFromTensor(_r3iName, (DenseTensor<float>)_r3!),
                                NamedOnnxValue.CreateFromTensor(_r4iName, (DenseTensor<float>)_r4!),
                                NamedOnnxValue.CreateFromTensor(_dsrName, dsrTensor)
                            };
                        }

                        // Disposing the results frees their buffers at the end of this block. This
                        // is why the matte and the states are copied into new arrays before then.
                        using var results = _session.Run(inputs);

                        // Outputs are looked up by the names cached at load time, not by their
                        // position.
                        var resultMap = results.ToDictionary(r => r.Name, r => r);

                        // pha（アルファ matte）の取得
                        if (_phaName != null && resultMap.TryGetValue(_phaName, out var phaResult))
                        {
                            alphaMatte = ExtractAlphaMatte(phaResult, frameW, frameH);
                        }

                        // 再帰状態の更新
                        UpdateRecurrentState(ref _r1, _r1oName, resultMap);
                        // Each state output becomes the input for the same slot on the next frame.
                        // A missing output leaves the previous state in place.
                        UpdateRecurrentState(ref _r2, _r2oName, resultMap);
                        UpdateRecurrentState(ref _r3, _r3oName, resultMap);
                        UpdateRecurrentState(ref _r4, _r4oName, resultMap);
                    }
                }, cancellationToken);

                // Checked outside the lock, after the task finished writing alphaMatte.
                if (alphaMatte is null)
                    return new RvmResult { Success = false, ErrorMessage = "RVM inference returned no alpha matte" };

                return new RvmResult { Success = true, AlphaMatte = alphaMatte };
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // GPU 推論失敗 → CPU フォールバック
                if (_loadedWithGpu && !_gpuFallbackTriggered)
                {
                    // Cancellation is excluded by the filter above. Any other failure during GPU
                    // inference unloads the session and restarts the recurrence from zero, then
                    // repeats the frame once, now on the CPU.
                    _gpuFallbackTriggered = true;
                    UnloadModel();
                    ResetStates();
                    return await ProcessFrameAsync(frame, downsampleRatio, cancellationToken);
                }

                // Errors are returned in the result rather than thrown; only cancellation
                // propagates to the caller.
                return new RvmResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// The output is read as float32 first and then as Float16; a null from AsTensor is treated
        /// as the other element type. The method returns null if neither type fits.
        /// </summary>
        private static Image<L8>? ExtractAlphaMatte(DisposableNamedOnnxValue phaResult, int targetW, int targetH)
        {
            // pha output shape: [1, 1, H, W]
            var phaTensor = phaResult.AsTensor<float>();
            float[] phaData;
            int phaH, phaW;

            if (phaTensor != null)
            {
                phaData = phaTensor.ToArray();
                int[] dims = phaTensor.Dimensions.ToArray();
                // The last two dimensions are taken as height and width. With fewer dimensions,
                // the target size is used for the missing one.
                phaH = dims.Length >= 3 ? dims[dims.Length - 2] : targetH;
                phaW = dims.Length >= 2 ? dims[dims.Length - 1] : targetW;
            }
            else
            {
                var phaH16 = phaResult.AsTensor<Float16>();
                if (phaH16 != null)
                {
                    phaData = new float[phaH16.Length];
                    int i = 0;
                    foreach (Float16 v in phaH16)
                        phaData[i++] = (float)v;

                    int[] dims = phaH16.Dimensions.ToArray();
                    phaH = dims.Length >= 3 ? dims[dims.Length - 2] : targetH;
                    phaW = dims.Length >= 2 ? dims[dims.Length - 1] : targetW;
                }
                else
                {
                    return null;
                }
            }

            // Convert to single-channel L8 image
            var alpha = new Image<L8>(phaW, phaH);
            alpha.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < phaH; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    // The data is read in row-major order from the start of the buffer, so only
                    // the first phaH*phaW values are used.
                    int rowOffset = y * phaW;
                    for (int x = 0; x < phaW; x++)
                    {
                        float val = phaData[rowOffset + x];
                        // Rounds and clamps. For example, 0.5 gives 128.0 and then 128, 1.02 gives
                        // 260.6 and then 255, and -0.1 gives -25.0 and then 0.
                        row[x] = new L8((byte)Math.Clamp((int)(val * 255f + 0.5f), 0, 255));
                    }
                }
            });

            // Resize if needed
            if (alpha.Width != targetW || alpha.Height != targetH)
            {
                // Brings a matte of another size back to the frame size, so callers always get a
                // matte that matches their frame.
                alpha.Mutate(ctx => ctx.Resize(targetW, targetH));
            }

            return alpha;
        }

        /// <summary>
        /// Update a recurrent state tensor from ONNX output.
        /// Robust against the returned output type being float32 even when the
        /// model input was fp16.
        /// </summary>
        private void UpdateRecurrentState(
            ref object? state,
            string? outputName,
            Dictionary<string, DisposableNamedOnnxValue> results)
        {
            // A missing name or output returns at once and keeps the current state.
            if (outputName is null || !results.TryGetValue(outputName, out var val))
                return;

            if (_useFp16)
            {
                // Prefer fp16 output tensor if available
                var asF16 = val.AsTensor<Float16>();
                // Copies the data and shape into a new tensor, so the state outlives the disposed
                // result collection.
                if (asF16 != null)
                {
                    int[] dims = asF16.Dimensions.ToArray();
                    var data = asF16.ToArray();
                    state = new DenseTensor<Float16>(data, dims);
                    return;
                }

                // Fallback: model may output float32 unexpectedly -> convert
                var asF32 = val.AsTensor<float>();
                if (asF32 != null)
                {
                    int[] dims = asF32.Dimensions.ToArray();
                    // Narrows float32 values to Float16 so the state keeps the type that the fp16
                    // cast in ProcessFrameAsync expects.
                    var hData = new Float16[asF32.Length];
                    int i = 0;
                    foreach (float v in asF32)
                        hData[i++] = (Float16)v;
                    state = new DenseTensor<Float16>(hData, dims);
                    return;
                }
            }
            else
            {
                // Main path: output is expected to be float32
                var asF32 = val.AsTensor<float>();
                if (asF32 != null)
                {
                    int[] dims = asF32.Dimensions.ToArray();
                    var data = asF32.ToArray();
                    state = new DenseTensor<float>(data, dims);
                    return;
                }

                // Fallback: if model somehow returned fp16, convert to float without crashing
                var asF16 = val.AsTensor<Float16>();
                if (asF16 != null)
                {
                    int[] dims = asF16.Dimensions.ToArray();
                    // Widens Float16 values to float32 so the next frame's float cast succeeds.
                    var fData = new float[asF16.Length];
                    int i = 0;
                    foreach (Float16 v in asF16)
                        fData[i++] = (float)v;
                    state = new DenseTensor<float>(fData, dims);
                    return;
                }
            }

            // If we got here, keep existing state unchanged (safe fallback)
        }

        /// <summary>Create fp32 input tensor from RGBA32 image (RGB, CHW format)</summary>
        private static DenseTensor<float> CreateInputTensorFp32(Image<Rgba32> image, int height, int width)
        {
            // The layout is 1x3xHxW (batch, channel, row, column). Alpha is dropped and each
            // channel is scaled to 0..1; for example, R=255 gives 1.0 and R=51 gives 0.2.
            var tensor = new DenseTensor<float>(new[] { 1, 3, height, width });

            image.ProcessPixelRows(accessor =>
            {
                // Height and width come from the frame itself, so every row and column index falls
                // inside the image.
                for (int y = 0; y < height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        var pixel = row[x];
                        tensor[0, 0, y, x] = pixel.R / 255f; // R -> channel 0
                        tensor[0, 1, y, x] = pixel.G / 255f; // G -> channel 1
                        tensor[0, 2, y, x] = pixel.B / 255f; // B -> channel 2
                    }
                }
            });

            return tensor;
        }

        /// <summary>Create fp16 input tensor from RGBA32 image (RGB, CHW format)</summary>
        private static DenseTensor<Float16> CreateInputTensorFp16(Image<Rgba32> image, int height, int width)
        {
            // Same layout and scaling as the fp32 version, with each value narrowed to Float16
            // after dividing by 255.
            var tensor = new DenseTensor<Float16>(new[] { 1, 3, height, width });

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        var pixel = row[x];
                        tensor[0, 0, y, x] = (Float16)(pixel.R / 255f);
                        tensor[0, 1, y, x] = (Float16)(pixel.G / 255f);
                        tensor[0, 2, y, x] = (Float16)(pixel.B / 255f);
                    }
                }
            });

            return tensor;
        }

        /// <summary>Reset all recurrent state tensors to zero, matching the model's precision</summary>
        public void ResetStates()
        {
            // Every state becomes a new 1x1x1x1 tensor holding zero, typed by the current
            // _useFp16. This starts the recurrence fresh, as after a load or a failed GPU frame.
            var zeroShape = new[] { 1, 1, 1, 1 };
            if (_useFp16)
            {
                _r1 = new DenseTensor<Float16>(zeroShape);
                _r2 = new DenseTensor<Float16>(zeroShape);
                _r3 = new DenseTensor<Float16>(zeroShape);
                _r4 = new DenseTensor<Float16>(zeroShape);
            }
            else
            {
                _r1 = new DenseTensor<float>(zeroShape);
                _r2 = new DenseTensor<float>(zeroShape);
                _r3 = new DenseTensor<float>(zeroShape);
                _r4 = new DenseTensor<float>(zeroShape);
            }
        }

        /// <summary>Unload the model to free RAM (e.g., when leaving the RVM tab)</summary>
        public void UnloadModel()
        {
            // Taken under the lock, so an inference in progress finishes before its session is
            // disposed.
            lock (_sessionLock)
            {
                if (_session != null)
                {
                    _session.Dispose();
                    _session = null;
                }
            }

            // Stop idle timer too
            _idleUnloadTimer?.Change(Timeout.Infinite, Timeout.Infinite);

            // Recurrent states are not touched here; the next successful load resets them.
            StatusChanged?.Invoke(this, "RVM model unloaded");
        }

        /// <summary>Reset or create idle timeout timer</summary>
        private void ResetIdleTimer()
        {
            // The timer fires once (its period is infinite). Each load or frame pushes the
            // deadline five minutes further out.
            TimeSpan timeout = TimeSpan.FromMinutes(IDLE_UNLOAD_MINUTES);

            if (_idleUnloadTimer == null)
            {
                // Created lazily on the first successful load and reused after that.
                _idleUnloadTimer = new System.Threading.Timer(
                    OnIdleTimeout,
                    null,
                    timeout,
                    Timeout.InfiniteTimeSpan);
            }
            else
            {
                _idleUnloadTimer.Change(
                    timeout,
                    Timeout.InfiniteTimeSpan);
            }
        }

        /// <summary>Timer callback: unload model on idle timeout</summary>
        private void OnIdleTimeout(object? state)
        {
            // Runs on a thread-pool thread. The lock makes it wait for any frame in progress, and
            // the next ProcessFrameAsync reloads the model because _session is null.
            lock (_sessionLock)
            {
                if (_session != null)
                {
                    _session.Dispose();
                    _session = null;
                }
            }

            StatusChanged?.Invoke(this, "RVM model unloaded (idle)");
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // The timer is disposed first so that no further idle callback is scheduled.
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

        /// <summary>Result from RVM processing</summary>
        public class RvmResult
        {
            /// <summary>
            /// When false, ErrorMessage describes the failure and AlphaMatte is null. When true,
            /// AlphaMatte holds a matte at the frame's size, and the processor keeps no reference
            /// to that image.
            /// </summary>
            public bool Success { get; set; }
            public string? ErrorMessage { get; set; }
            public Image<L8>? AlphaMatte { get; set; } // Grayscale alpha matte [0, 255]
        }
    }
}
