using System.Diagnostics;
using System.IO;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Ultra-Light-Fast-Generic-Face-Detector - A fast, lightweight face detection model.
    /// Used for detecting human faces in background images to protect them during
    /// object/background removal operations.
    /// </summary>
    public class FaceDetector : IDisposable
    {
        private static readonly string BundledModelsDir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "base-models");
        private const string MODEL_FILENAME = "face_detection.cfm";
        
        // Input dimension (smaller = faster, less accurate)
        private const int INPUT_WIDTH = 640;
        private const int INPUT_HEIGHT = 480;
        
        // Detection threshold - faces with scores below this are discarded during post-processing
        private const float DEFAULT_CONFIDENCE_THRESHOLD = 0.7f;
        
        // Non-max suppression IoU threshold
        private const float DEFAULT_NMS_IOU_THRESHOLD = 0.3f;
        
        // ONNX Runtime session - accessed under lock for thread safety
        private readonly object _sessionLock = new object();
        private InferenceSession? _session;
        private bool _disposed;
        private bool _loadedWithComfortMode; // Track if current session uses conservative mode
        
        // Event for status updates
        public event EventHandler<string>? StatusChanged;
        
        /// <summary>
        /// Gets the model path in the application resources
        /// </summary>
        public static string ModelPath => Path.Combine(
            BundledModelsDir,
            MODEL_FILENAME);
        
        /// <summary>
        /// Checks if the face detection model is available
        /// </summary>
        public static bool IsModelAvailable()
        {
            return File.Exists(ModelPath);
        }
        
        /// <summary>
        /// Gets the model file size in bytes
        /// </summary>
        public static long GetModelSize()
        {
            if (!IsModelAvailable()) return 0;
            return new FileInfo(ModelPath).Length;
        }
        
        /// <summary>
        /// Loads the ONNX model for inference.
        /// </summary>
        /// <param name="useGpu">Whether to use GPU acceleration if available</param>
        /// <param name="cancellationToken">Token to cancel loading</param>
        public async Task<bool> LoadModelAsync(
            bool useGpu = true,
            CancellationToken cancellationToken = default,
            bool comfortMode = false) // Conservative threading mode
        {
            if (!IsModelAvailable())
            {
                StatusChanged?.Invoke(this, $"Face detection model not found at {ModelPath}");
                return false;
            }
            
            // Check if session exists and mode matches under lock
            lock (_sessionLock)
            {
                // Reuse session when mode matches.
                if (_session != null && _loadedWithComfortMode == comfortMode)
                {
                    return true;
                }
                // Note: If comfort mode changed, we'll reload below
            }
            
            try
            {
                StatusChanged?.Invoke(this, "Loading face detection model...");
                
                var sessionOptions = new SessionOptions();
                sessionOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                // Conservative mode: limit CPU threads
                if (comfortMode)
                {
                    int cpuCount = Math.Max(2, Environment.ProcessorCount / 2);
                    sessionOptions.IntraOpNumThreads = cpuCount;
                }
                
                await Task.Run(() =>
                {
                    lock (_sessionLock)
                    {
                        _session?.Dispose();
                        var modelBytes = ProtectedModelLoader.LoadModel(ModelPath);
                        _session = new InferenceSession(modelBytes, sessionOptions);
                    }
                }, cancellationToken);
                
                _loadedWithComfortMode = comfortMode;
                
                StatusChanged?.Invoke(this, "Face detection model loaded");
                return true;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Failed to load face detector: {ex.Message}");
                return false;
            }
        }
        
        public bool IsReady
        {
            get { lock (_sessionLock) { return _session != null; } }
        }
        
        /// <summary>
        /// Detects faces in an image
        /// </summary>
        /// <param name="imagePath">Path to the image file</param>
        /// <param name="confidenceThreshold">Minimum confidence for detection (0-1)</param>
        /// <param name="cancellationToken">Token to cancel detection</param>
        /// <returns>List of detected face bounding boxes</returns>
        public async Task<DetectionResult> DetectFacesAsync(
            string imagePath,
            float confidenceThreshold = DEFAULT_CONFIDENCE_THRESHOLD,
            CancellationToken cancellationToken = default)
        {
            if (!File.Exists(imagePath))
            {
                return new DetectionResult { Success = false, ErrorMessage = "Image file not found" };
            }
            
            using var image = await Image.LoadAsync<Rgba32>(imagePath, cancellationToken);
            return await DetectFacesAsync(image, confidenceThreshold, cancellationToken);
        }

        /// <summary>
        /// Detects faces from an already loaded image (avoids double-decode when caller has a pipeline image).
        /// </summary>
        public async Task<DetectionResult> DetectFacesAsync(
            Image<Rgba32> image,
            float confidenceThreshold = DEFAULT_CONFIDENCE_THRESHOLD,
            CancellationToken cancellationToken = default)
        {
            
            var sw = Stopwatch.StartNew();

            if (!IsReady)
            {
                var settings = Utilities.UserSettings.LoadSettings();
                if (!await LoadModelAsync(settings.EnableGPUAcceleration, cancellationToken, settings.ComfortMode))
                {
                    return new DetectionResult { Success = false, ErrorMessage = "Failed to load face detection model" };
                }
            }
            
            try
            {
                StatusChanged?.Invoke(this, "Detecting faces...");
                
                // Preprocess - resize and normalize
                using var resized = image.Clone(ctx => ctx.Resize(INPUT_WIDTH, INPUT_HEIGHT));
                
                // Create tensor: [1, 3, 480, 640] in RGB order, normalized with mean=127, std=128
                var inputData = new float[1 * 3 * INPUT_HEIGHT * INPUT_WIDTH];
                resized.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < INPUT_HEIGHT; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < INPUT_WIDTH; x++)
                        {
                            int pixelIndex = y * INPUT_WIDTH + x;
                            inputData[pixelIndex] = (row[x].R - 127f) / 128f;
                            inputData[INPUT_HEIGHT * INPUT_WIDTH + pixelIndex] = (row[x].G - 127f) / 128f;
                            inputData[2 * INPUT_HEIGHT * INPUT_WIDTH + pixelIndex] = (row[x].B - 127f) / 128f;
                        }
                    }
                });
                
                var inputTensor = new DenseTensor<float>(inputData.AsMemory(), [1, 3, INPUT_HEIGHT, INPUT_WIDTH]);
                
                // Run inference under lock with OOM recovery.
                // If GPU inference fails with "Not enough memory",
                // dispose the session, force CPU-only, and retry once.
                float[] scoresData;
                float[] boxesData;
                int numCandidates;
                try
                {
                    (scoresData, boxesData, numCandidates) = RunInferenceLocked(inputTensor);
                }
                catch (Microsoft.ML.OnnxRuntime.OnnxRuntimeException ortOomEx)
                    when (ortOomEx.Message.Contains("Not enough memory") ||
                          ortOomEx.Message.Contains("8007000E") ||
                          ortOomEx.Message.Contains("out of memory", StringComparison.OrdinalIgnoreCase))
                {
                    StatusChanged?.Invoke(this, "FaceDetector: GPU memory full, switching to CPU...");

                    // Dispose the GPU session
                    lock (_sessionLock)
                    {
                        _session?.Dispose();
                        _session = null;
                    }
                    var settings = UserSettings.LoadSettings();
                    if (!await LoadModelAsync(false, cancellationToken, settings.ComfortMode))
                    {
                        return new DetectionResult { Success = false, ErrorMessage = "Failed to reload FaceDetector on CPU after GPU OOM" };
                    }

                    // Retry once
                    (scoresData, boxesData, numCandidates) = RunInferenceLocked(inputTensor);
                }
                
                var detections = new List<FaceDetection>();
                
                // Postprocess: filter by confidence and convert boxes
                for (int i = 0; i < numCandidates; i++)
                {
                    float faceScore = scoresData[i * 2 + 1]; // Second output is face score, first is background
                    
                    if (faceScore < confidenceThreshold) continue;
                    
                    // Boxes are normalized [x1, y1, x2, y2]
                    float x1 = Math.Clamp(boxesData[i * 4 + 0], 0f, 1f);
                    float y1 = Math.Clamp(boxesData[i * 4 + 1], 0f, 1f);
                    float x2 = Math.Clamp(boxesData[i * 4 + 2], 0f, 1f);
                    float y2 = Math.Clamp(boxesData[i * 4 + 3], 0f, 1f);
                    
                    // Skip degenerate boxes (negative width/height)
                    if (x2 <= x1 || y2 <= y1) continue;
                    
                    detections.Add(new FaceDetection
                    {
                        X1 = x1,
                        Y1 = y1,
                        X2 = x2,
                        Y2 = y2,
                        Confidence = faceScore
                    });
                }
                
                // Apply NMS to remove overlapping faces
                detections = NonMaxSuppression(detections, DEFAULT_NMS_IOU_THRESHOLD);
                
                sw.Stop();
                
                StatusChanged?.Invoke(this, $"Detected {detections.Count} face(s)");
                
                return new DetectionResult
                {
                    Success = true,
                    Faces = detections,
                    ProcessingTime = sw.Elapsed
                };
            }
            catch (Exception ex)
            {
                return new DetectionResult { Success = false, ErrorMessage = ex.Message };
            }
        }
        
        /// <summary>
        /// Runs inference on session under lock and returns copied output data.
        /// Throws InvalidOperationException if session is null.
        /// </summary>
        private (float[] scores, float[] boxes, int candidates) RunInferenceLocked(DenseTensor<float> inputTensor)
        {
            lock (_sessionLock)
            {
                if (_session == null)
                    throw new InvalidOperationException("Session not available");

                // Create input container for ONNX Runtime
                var inputName = _session.InputMetadata.Keys.First();
                var inputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor(inputName, inputTensor)
                };

                using var results = _session.Run(inputs);

                var outputsList = results.ToList();
                var out1Tensor = outputsList[0].AsTensor<float>();
                var out2Tensor = outputsList[1].AsTensor<float>();
                
                float[] scoresData;
                float[] boxesData;
                int candidates;
                
                if (out1Tensor.Dimensions[2] == 2)
                {
                    scoresData = out1Tensor.ToArray();
                    boxesData = out2Tensor.ToArray();
                    candidates = out1Tensor.Dimensions[1];
                }
                else
                {
                    scoresData = out2Tensor.ToArray();
                    boxesData = out1Tensor.ToArray();
                    candidates = out2Tensor.Dimensions[1];
                }
                
                return (scoresData, boxesData, candidates);
            }
        }
        
        /// <summary>
        /// Non-Maximum Suppression to remove overlapping face detections
        /// </summary>
        private List<FaceDetection> NonMaxSuppression(List<FaceDetection> detections, float iouThreshold)
        {
            if (detections.Count <= 1) return detections;
            
            // Sort by confidence descending
            detections.Sort((a, b) => b.Confidence.CompareTo(a.Confidence));
            
            var result = new List<FaceDetection>();
            var suppressed = new bool[detections.Count];
            
            for (int i = 0; i < detections.Count; i++)
            {
                if (suppressed[i]) continue;
                
                result.Add(detections[i]);
                
                // Suppress all overlapping lower-confidence detections
                for (int j = i + 1; j < detections.Count; j++)
                {
                    if (suppressed[j]) continue;
                    
                    float iou = ComputeIoU(detections[i], detections[j]);
                    if (iou > iouThreshold)
                    {
                        suppressed[j] = true;
                    }
                }
            }
            
            return result;
        }
        
        /// <summary>
        /// Computes Intersection over Union between two boxes
        /// </summary>
        private float ComputeIoU(FaceDetection a, FaceDetection b)
        {
            float interX1 = Math.Max(a.X1, b.X1);
            float interY1 = Math.Max(a.Y1, b.Y1);
            float interX2 = Math.Min(a.X2, b.X2);
            float interY2 = Math.Min(a.Y2, b.Y2);
            
            float interArea = Math.Max(0, interX2 - interX1) * Math.Max(0, interY2 - interY1);
            
            float areaA = (a.X2 - a.X1) * (a.Y2 - a.Y1);
            float areaB = (b.X2 - b.X1) * (b.Y2 - b.Y1);
            
            float unionArea = areaA + areaB - interArea;
            
            return unionArea > 0 ? interArea / unionArea : 0;
        }
        
        /// <summary>
        /// Releases the inference session
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            
            lock (_sessionLock)
            {
                _session?.Dispose();
                _session = null;
            }
            
            _disposed = true;
        }
        
        /// <summary>
        /// Represents a detected face bounding box
        /// </summary>
        public class FaceDetection
        {
            // Normalized coordinates [0, 1]
            public float X1 { get; set; }
            public float Y1 { get; set; }
            public float X2 { get; set; }
            public float Y2 { get; set; }
            public float Confidence { get; set; }
            
            /// <summary>
            /// Converts normalized box to pixel coordinates
            /// </summary>
            public Rectangle ToPixelRect(int imageWidth, int imageHeight)
            {
                int x = (int)(X1 * imageWidth);
                int y = (int)(Y1 * imageHeight);
                int width = (int)((X2 - X1) * imageWidth);
                int height = (int)((Y2 - Y1) * imageHeight);
                
                return new Rectangle(x, y, Math.Max(1, width), Math.Max(1, height));
            }
            
            /// <summary>
            /// Gets the center point in pixel coordinates
            /// </summary>
            public Point GetCenterPixel(int imageWidth, int imageHeight)
            {
                int x = (int)((X1 + X2) / 2 * imageWidth);
                int y = (int)((Y1 + Y2) / 2 * imageHeight);
                return new Point(x, y);
            }
        }
        
        /// <summary>
        /// Result of face detection operation
        /// </summary>
        public class DetectionResult
        {
            public bool Success { get; set; }
            public string? ErrorMessage { get; set; }
            public List<FaceDetection> Faces { get; set; } = new();
            public TimeSpan ProcessingTime { get; set; }
            
            public bool HasFaces => Faces.Count > 0;
        }
    }
}
