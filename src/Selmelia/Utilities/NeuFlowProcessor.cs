/*
 * Runs a two-frame optical-flow model on ONNX Runtime, loading it from the bundled resources
 * folder using the bytes returned by ProtectedModelLoader.LoadModel. ComputeFlowAsync first calls
 * LoadModelAsync, then resizes both frames to the model's input size, turns them into NCHW float
 * tensors and runs the session, returning the flattened output with its shape. The session and the
 * metadata read from it are shared state guarded by _sessionLock, while _loadSemaphore lets only
 * one load run at a time. A one-shot timer unloads the session after five idle minutes, and a GPU
 * failure during loading or inference is retried once on CPU.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    public class NeuFlowProcessor : IDisposable
    {
        private const string MODEL_FILENAME = "neuflow.cfm";
        /// <summary>
        /// Each load or compute call pushes the unload deadline this many minutes ahead.
        /// </summary>
        private const int IDLE_UNLOAD_MINUTES = 5;

        private InferenceSession? _session;
        /// <summary>
        /// Guards _session and the input/output names and sizes read from it; inference holds it
        /// for the whole Run call.
        /// </summary>
        private readonly object _sessionLock = new();
        /// <summary>
        /// Lets only one caller build a session at a time; it is awaited so waiting callers don't
        /// block threads.
        /// </summary>
        private readonly SemaphoreSlim _loadSemaphore = new(1, 1);
        private string _inputName0 = "";
        /// <summary>
        /// Stays null for single-input models, which then get both frames concatenated into one
        /// six-channel tensor.
        /// </summary>
        private string? _inputName1;
        private string _outputName = "";
        /// <summary>
        /// Taken from the first input's last two dimensions, falling back to 480x640 when they are
        /// dynamic.
        /// </summary>
        private int _modelHeight;
        private int _modelWidth;
        private bool _loadedWithGpu;
        /// <summary>
        /// Set when a GPU load or GPU inference fails, so the CPU retry happens only once; a later
        /// call that asks for GPU again clears it.
        /// </summary>
        private bool _gpuFallbackTriggered;
        private bool _disposed;
        private Timer? _idleUnloadTimer;

        public event EventHandler<string>? StatusChanged;
        public Exception? LastLoadError { get; private set; }

        private static readonly string BundledModelsDir = Path.Combine(
            AppDomain.CurrentDomain.BaseDirectory, "resources", "base-models");

        /// <summary>
        /// FlowHeight/FlowWidth come from the output shape, while InferenceHeight/InferenceWidth
        /// are the size both frames were resized to, so callers can scale flow back to their frame
        /// size.
        /// </summary>
        public class FlowResult
        {
            public bool Success { get; set; }
            public string? ErrorMessage { get; set; }
            public float[]? FlowData { get; set; }
            public int FlowHeight { get; set; }
            public int FlowWidth { get; set; }
            public int InferenceHeight { get; set; }
            public int InferenceWidth { get; set; }
        }

        public static string ModelPath => Path.Combine(BundledModelsDir, MODEL_FILENAME);

        public static bool IsModelAvailable() => File.Exists(ModelPath);

        public async Task<bool> LoadModelAsync(bool useGpu = true, CancellationToken cancellationToken = default)
        {
            // A missing model file is reported through StatusChanged and a false return, not an
            // exception.
            if (!IsModelAvailable())
            {
                StatusChanged?.Invoke(this, $"NeuFlow model not found at {ModelPath}");
                return false;
            }

            // GpuHelper may turn a GPU request down, in which case the CPU path is used.
            if (useGpu && !GpuHelper.ShouldUseGpu(useGpu))
                useGpu = false;

            // Reset fallback flag if GPU is explicitly requested again
            if (_gpuFallbackTriggered && useGpu)
            {
                _gpuFallbackTriggered = false;
            }
            else if (_gpuFallbackTriggered)
            {
                useGpu = false;
            }

            // Fast path without the semaphore: the session is reused only when it was built for
            // the same device; otherwise it is rebuilt.
            lock (_sessionLock)
            {
                if (_session != null && _loadedWithGpu == useGpu)
                    return true;
            }

            await _loadSemaphore.WaitAsync(cancellationToken);
            try
            {
                // Checked again after getting the semaphore, because another caller may have
                // finished loading while this one waited.
                lock (_sessionLock)
                {
                    if (_session != null && _loadedWithGpu == useGpu)
                        return true;
                }

                return await LoadModelCoreAsync(useGpu, cancellationToken);
            }
            finally
            {
                _loadSemaphore.Release();
            }
        }

        private async Task<bool> LoadModelCoreAsync(bool useGpu, CancellationToken cancellationToken)
        {
            try
            {
                StatusChanged?.Invoke(this, useGpu ? "Loading NeuFlow model (GPU)..." : "Loading NeuFlow model (CPU)...");

                var sessionOptions = new SessionOptions();
                sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;

                if (useGpu)
                {
                    try
                    {
                        // Memory pattern and the CPU memory arena are turned off before the
                        // DirectML provider is added on adapter 0; if adding it throws, loading
                        // goes on with the options as set.
                        sessionOptions.EnableMemoryPattern = false;
                        sessionOptions.EnableCpuMemArena = false;
                        sessionOptions.AppendExecutionProvider_DML(0);
                    }
                    catch (Exception)
                    {
                    }
                }

                if (!useGpu)
                {
                    // CPU sessions get one intra-op thread per logical processor, never fewer than
                    // one, and run graph nodes in parallel mode.
                    var coreCount = Math.Max(1, Environment.ProcessorCount);
                    sessionOptions.IntraOpNumThreads = coreCount;
                    sessionOptions.ExecutionMode = ExecutionMode.ORT_PARALLEL;
                }

            await Task.Run(() =>
            {
                lock (_sessionLock)
                {
                    // The old session is disposed and replaced inside the lock, so an inference
                    // holding the lock never has its session swapped out mid-run.
                    _session?.Dispose();
                    var modelBytes = ProtectedModelLoader.LoadModel(ModelPath);
                    _session = new InferenceSession(modelBytes, sessionOptions);
                }
            }, cancellationToken);

                lock (_sessionLock)
                {
                    var inputNames = _session!.InputMetadata.Keys.ToArray();
                    // With two or more inputs, the first two take the previous and current frame;
                    // with one, the frames are concatenated.
                    if (inputNames.Length >= 2)
                    {
                        _inputName0 = inputNames[0];
                        _inputName1 = inputNames[1];
                    }
                    else
                    {
                        _inputName0 = inputNames[0];
                        _inputName1 = null;
                    }
                    _outputName = _session!.OutputMetadata.Keys.First();

                    // Detect input dimensions from model metadata (-1 means dynamic, use default)
                    int[] dims = _session!.InputMetadata[_inputName0].Dimensions; // [N, 3, H, W]
                    // For dims [1, 3, 480, 640] this gives 480 and 640; for [1, 3, -1, -1] both
                    // are -1 and the defaults below apply.
                    int metaH = dims.Length >= 3 ? dims[dims.Length - 2] : -1;
                    int metaW = dims.Length >= 2 ? dims[dims.Length - 1] : -1;
                    _modelHeight = metaH > 0 ? metaH : 480;
                    _modelWidth = metaW > 0 ? metaW : 640;
                    _loadedWithGpu = useGpu;
                }

                // Starts or restarts the idle-unload countdown once a session exists.
                ResetIdleTimer();
                LastLoadError = null;
                StatusChanged?.Invoke(this, "NeuFlow model loaded");
                return true;
            }
            catch (Exception ex)
            {
                LastLoadError = ex;
                // The first GPU failure retries once on CPU; setting the flag first keeps the
                // recursive call from retrying again, and a CPU failure is reported and returns
                // false.
                if (useGpu && !_gpuFallbackTriggered)
                {
                    _gpuFallbackTriggered = true;
                    return await LoadModelCoreAsync(false, cancellationToken);
                }
                StatusChanged?.Invoke(this, $"NeuFlow model load failed: {ex.Message}");
                return false;
            }
        }

        public async Task<FlowResult> ComputeFlowAsync(
            Image<SixLabors.ImageSharp.PixelFormats.Rgba32> prevFrame,
            Image<SixLabors.ImageSharp.PixelFormats.Rgba32> currFrame,
            bool useGpu = true,
            CancellationToken cancellationToken = default)
        {
            // Loads or reuses a session for the requested device; false here means both GPU and
            // CPU loading failed.
            if (!await LoadModelAsync(useGpu, cancellationToken))
            {
                return new FlowResult { Success = false, ErrorMessage = "Failed to load NeuFlow model" };
            }

            try
            {
                ResetIdleTimer();

                // Use actual model dimensions (detected from ONNX metadata at load time)
                int inferH = _modelHeight;
                int inferW = _modelWidth;

                // Frames are cloned at exactly the model size, ignoring aspect ratio, so the
                // caller's images stay unchanged.
                using var resizedPrev = prevFrame.Clone(ctx => ctx.Resize(inferW, inferH));
                using var resizedCurr = currFrame.Clone(ctx => ctx.Resize(inferW, inferH));

                var t0 = CreateInputTensor(resizedPrev, inferH, inferW);
                var t1 = CreateInputTensor(resizedCurr, inferH, inferW);

                float[]? flowData = null;
                int flowH = inferH;
                int flowW = inferW;

                await Task.Run(() =>
                {
                    lock (_sessionLock)
                    {
                        // If the idle timer unloaded the session after loading, flowData stays
                        // null and a failure result is returned.
                        if (_session == null) return;

                        var inputs = _inputName1 != null
                            ? new[] {
                                NamedOnnxValue.CreateFromTensor(_inputName0, t0),
                                NamedOnnxValue.CreateFromTensor(_inputName1, t1)
                            }
                            : new[] {
                                NamedOnnxValue.CreateFromTensor(_inputName0, ConcatenateTensors(t0, t1, inferH, inferW))
                            };

                using var results = _session.Run(inputs);
                // Reads the first output in result order, not the one named in _outputName.
                var flowTensor = results.First().AsTensor<float>();
                var flowDims = flowTensor.Dimensions.ToArray();

                // NeuFlow output is typically [1, 2, 480, 640] (NCHW) or [1, 480, 640, 2] (NHWC)
                if (flowDims.Length == 4 && flowDims[1] == 2)
                {
                    // NCHW, e.g. [1, 2, 480, 640] gives flowH 480 and flowW 640; any other shape
                    // keeps the inference size.
                    flowH = flowDims[2];
                    flowW = flowDims[3];
                }
                else if (flowDims.Length == 4 && flowDims[3] == 2)
                {
                    // NHWC, e.g. [1, 480, 640, 2] gives the same 480 by 640.
                    flowH = flowDims[1];
                    flowW = flowDims[2];
                }

                // Flattened in the tensor's own element order, so the x/y layout follows whichever
                // shape branch matched.
                flowData = flowTensor.ToArray();
            }
        }, cancellationToken);

                if (flowData == null)
                {
                    return new FlowResult { Success = false, ErrorMessage = "NeuFlow inference returned null" };
                }

                return new FlowResult
                {
                    Success = true,
                    FlowData = flowData,
                    FlowHeight = flowH,
                    FlowWidth = flowW,
                    InferenceHeight = inferH,
                    InferenceWidth = inferW
                };
            }
            catch (Exception ex) when (!(ex is OperationCanceledException))
            {
                // A first failure on a GPU session unloads it and reruns the whole call on CPU;
                // cancellation is excluded by the filter and propagates to the caller.
                if (_loadedWithGpu && !_gpuFallbackTriggered)
                {
                    _gpuFallbackTriggered = true;
                    UnloadModel();
                    return await ComputeFlowAsync(prevFrame, currFrame, false, cancellationToken);
                }

                return new FlowResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        private static DenseTensor<float> CreateInputTensor(Image<SixLabors.ImageSharp.PixelFormats.Rgba32> image, int height, int width)
        {
            // Builds an NCHW tensor with R, G and B scaled to 0..1 and alpha dropped; the image
            // must already be height by width.
            var tensor = new DenseTensor<float>(new[] { 1, 3, height, width });

            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < width; x++)
                    {
                        var pixel = row[x];
                        tensor[0, 0, y, x] = pixel.R / 255f;
                        tensor[0, 1, y, x] = pixel.G / 255f;
                        tensor[0, 2, y, x] = pixel.B / 255f;
                    }
                }
            });

            return tensor;
        }

        private static DenseTensor<float> ConcatenateTensors(DenseTensor<float> t0, DenseTensor<float> t1, int height, int width)
        {
            // The result holds t0's three channels followed by t1's, since both buffers are flat
            // row-major copies: at 480x640 each holds 921600 floats and t1 starts at index 921600.
            var combined = new DenseTensor<float>(new[] { 1, 6, height, width });

            var span0 = t0.Buffer.Span;
            var span1 = t1.Buffer.Span;
            var dest = combined.Buffer.Span;

            span0.CopyTo(dest);
            span1.CopyTo(dest.Slice(span0.Length));

            return combined;
        }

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
            // Stops the pending idle unload; the next ComputeFlowAsync call loads a session again.
            _idleUnloadTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            StatusChanged?.Invoke(this, "NeuFlow model unloaded");
        }

        private void ResetIdleTimer()
        {
            var idleTimeout = TimeSpan.FromMinutes(IDLE_UNLOAD_MINUTES);
            if (_idleUnloadTimer == null)
            {
                // One-shot timer with no period, so each reset moves the single deadline rather
                // than adding a repeat.
                _idleUnloadTimer = new Timer(OnIdleTimeout, null, idleTimeout, Timeout.InfiniteTimeSpan);
            }
            else
            {
                _idleUnloadTimer.Change(idleTimeout, Timeout.InfiniteTimeSpan);
            }
        }

        private void OnIdleTimeout(object? state)
        {
            // Runs on a thread-pool thread and waits on the lock, so an inference in progress
            // finishes before the session is disposed.
            lock (_sessionLock)
            {
                if (_session != null)
                {
                    _session.Dispose();
                    _session = null;
                }
            }
            StatusChanged?.Invoke(this, "NeuFlow model unloaded (idle)");
        }

        public void Dispose()
        {
            if (!_disposed)
            {
                // The first call disposes the timer and session; later calls do nothing, and no
                // StatusChanged event is raised.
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
}
