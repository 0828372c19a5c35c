/*
 * Runs a two-stage segmentation pipeline with ONNX Runtime: an encoder session turns one image
 * into three feature arrays, and a decoder session turns those arrays plus point prompts into a
 * mask. The usual call order is LoadModelsAsync (EncodeImageAsync calls it on demand), then
 * EncodeImageAsync once per image, then GenerateMask or one of its wrappers any number of times
 * against the cached features. The cached arrays and the original image width and height are plain
 * fields that encoding writes and mask generation reads. Every use of the two sessions happens
 * inside _sessionLock. Failures are reported through StatusChanged or MaskResult instead of being
 * thrown.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    public class SAMProcessor : IDisposable
    {
        /// <summary>
        /// Guards both session fields: load, encode, decode and dispose each take this lock, so a
        /// Run call and a Dispose of the same session cannot overlap.
        /// </summary>
        private readonly object _sessionLock = new object();
        // Models are bundled alongside the executable in resources/base-models/
        private static readonly string BundledModelsDir = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "base-models");
        /// <summary>
        /// AreModelsAvailable also requires a companion file named by appending "_data" to each of
        /// these file names.
        /// </summary>
        private const string EncoderFileName = "vision_encoder_fp16.onnx";
        private const string DecoderFileName = "prompt_encoder_mask_decoder_fp16.onnx";
        /// <summary>
        /// Side of the square encoder canvas; both the prompt coordinate scale and the mask crop
        /// are derived from it.
        /// </summary>
        private const int SAM_INPUT_SIZE = 1024;
        /// <summary>
        /// The mask is 256 = 1024 / 4 pixels per side, so encoder-space sizes are multiplied by
        /// 256/1024 to reach mask space. The same value also serves as the channel count of
        /// image_embeddings.2.
        /// </summary>
        private const int DECODER_OUTPUT_SIZE = 256; // Mask output size from decoder
        private InferenceSession _encoderSession;
        private InferenceSession _decoderSession;
        private bool _disposed;
        /// <summary>
        /// Records the comfort mode of the current sessions, so a later load request with a
        /// different mode rebuilds them.
        /// </summary>
        private bool _loadedWithComfortMode;

        // Cached embeddings from encoder (reused across multiple decoder queries)
        private float[] _cachedImageEmbedding;
        private float[] _cachedHighResFeats0; // 32x256x256
        private float[] _cachedHighResFeats1; // 64x128x128
        /// <summary>
        /// Size of the last encoded image in pixels; prompt coordinates are scaled from it and the
        /// output mask is resized back to it.
        /// </summary>
        private int _cachedImageWidth;
        private int _cachedImageHeight;

        /// <summary>
        /// A click in original-image pixel coordinates; IsPositive becomes decoder label 1 and a
        /// negative point becomes label 0.
        /// </summary>
        public class PointPrompt
        {
            public int X { get; set; }
            public int Y { get; set; }
            public bool IsPositive { get; set; }

            public PointPrompt(int x, int y, bool isPositive)
            {
                X = x;
                Y = y;
                IsPositive = isPositive;
            }
        }

        /// <summary>
        /// On failure Mask is null and ErrorMessage is set; on success Mask is a new image that the
        /// caller must dispose.
        /// </summary>
        public class MaskResult
        {
            public bool Success { get; set; }
            public Image<L8> Mask { get; set; } // Grayscale mask: 0=background, 255=foreground
            public float Score { get; set; }
            public string ErrorMessage { get; set; }
        }

        /// <summary>
        /// Carries human-readable progress and error text; load and encode failures surface only
        /// here and through the false return value.
        /// </summary>
        public event EventHandler<string> StatusChanged;

        /// <summary>
        /// Get the path to the ONNX encoder model.
        /// Models are bundled alongside the executable.
        /// </summary>
        public static string GetEncoderPath()
        {
            return System.IO.Path.Combine(BundledModelsDir, EncoderFileName);
        }

        /// <summary>
        /// Get the path to the ONNX decoder model.
        /// </summary>
        public static string GetDecoderPath()
        {
            return System.IO.Path.Combine(BundledModelsDir, DecoderFileName);
        }

        /// <summary>
        /// Check if both encoder and decoder models and their external data files exist.
        /// </summary>
        public static bool AreModelsAvailable()
        {
            var encoderPath = GetEncoderPath();
            var decoderPath = GetDecoderPath();
            // The external weight files sit next to each model, e.g.
            // "vision_encoder_fp16.onnx_data"; loading is refused unless all four files exist.
            var encoderDataPath = encoderPath + "_data";
            var decoderDataPath = decoderPath + "_data";
            
            return File.Exists(encoderPath) && File.Exists(decoderPath)
                && File.Exists(encoderDataPath) && File.Exists(decoderDataPath);
        }

        /// <summary>
        /// Get total size of all model files in bytes.
        /// </summary>
        public static long GetTotalModelSize()
        {
            // Returns a fixed byte count rather than measuring the files on disk.
            return 81788928L;
        }

        /// <summary>
        /// Load both encoder and decoder ONNX models.
        /// </summary>
        public async Task<bool> LoadModelsAsync(bool useGpu = true, IProgress<int> progress = null, CancellationToken cancellationToken = default, bool comfortMode = false)
        {
            // Check top-level GPU setting first
            if (useGpu && !GpuHelper.ShouldUseGpu(useGpu))
            {
                // GpuHelper can only turn a GPU request off; a false argument is never turned on.
                useGpu = false;
            }

            // Already loaded with the same comfort mode
            if (IsReady && _loadedWithComfortMode == comfortMode)
            {
                return true;
            }
            
            // Missing files produce a status message and false, not an exception.
            if (!AreModelsAvailable())
            {
                var encoderFile = GetEncoderPath();
                var decoderFile = GetDecoderPath();
                StatusChanged?.Invoke(this, $"SAM models not found at {BundledModelsDir}");
                return false;
            }
            
            try
            {
                StatusChanged?.Invoke(this, "Loading SAM encoder...");
                
                // Thread cap for comfort mode: 16 logical processors give 8 threads, and 2
                // processors give Math.Max(2, 1) = 2.
                int backgroundedThreadCount = Math.Max(2, Environment.ProcessorCount / 2);
                
                // Load encoder
                var encoderOptions = new SessionOptions();
                encoderOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                // With GPU, try DirectML; failures are ignored
                if (useGpu)
                {
                    // Memory pattern and CPU arena are switched off before DirectML is appended.
                    // If appending throws, the session falls back to the default CPU provider, but
                    // these two settings stay off.
                    try
                    {
                        encoderOptions.EnableMemoryPattern = false;
                        encoderOptions.EnableCpuMemArena = false;
                        encoderOptions.AppendExecutionProvider_DML(0);
                    }
                    catch (Exception)
                    {
                    }
                }
                // The encoder is capped only when it runs on CPU; the decoder below never gets a
                // GPU provider, so comfort mode always caps it.
                if (comfortMode && !useGpu)
                {
                    encoderOptions.IntraOpNumThreads = backgroundedThreadCount;
                }
                
                // The token only stops the task if it has not started yet; the resulting
                // cancellation exception is caught below and returns false.
                await Task.Run(() =>
                {
                    lock (_sessionLock)
                    {
                        // Both old sessions are disposed before the new encoder is built, so a
                        // reload never keeps sessions from two different loads.
                        _encoderSession?.Dispose();
                        _decoderSession?.Dispose();
                        _encoderSession = new InferenceSession(GetEncoderPath(), encoderOptions);
                    }
                }, cancellationToken);
                
                StatusChanged?.Invoke(this, "Loading SAM decoder...");
                
                // Load decoder
                var decoderOptions = new SessionOptions();
                decoderOptions.GraphOptimizationLevel = GraphOptimizationLevel.ORT_ENABLE_ALL;
                if (comfortMode)
                {
                    decoderOptions.IntraOpNumThreads = backgroundedThreadCount;
                }
                
                await Task.Run(() =>
                {
                    lock (_sessionLock)
                    {
                        _decoderSession = new InferenceSession(GetDecoderPath(), decoderOptions);
                    }
                }, cancellationToken);

                // Log model input/output metadata for debugging
                lock (_sessionLock)
                {
                    // Writes the input and output names and shapes to debug output; the names used
                    // in encode and decode must match these.
                    foreach (var input in _encoderSession.InputMetadata)
                    {
                        System.Diagnostics.Debug.WriteLine($"SAM Encoder input: {input.Key}, shape: [{string.Join(",", input.Value.Dimensions)}]");
                    }
                    foreach (var output in _encoderSession.OutputMetadata)
                    {
                        System.Diagnostics.Debug.WriteLine($"SAM Encoder output: {output.Key}, shape: [{string.Join(",", output.Value.Dimensions)}]");
                    }
                    foreach (var input in _decoderSession.InputMetadata)
                    {
                        System.Diagnostics.Debug.WriteLine($"SAM Decoder input: {input.Key}, shape: [{string.Join(",", input.Value.Dimensions)}]");
                    }
                    foreach (var output in _decoderSession.OutputMetadata)
                    {
                        System.Diagnostics.Debug.WriteLine($"SAM Decoder output: {output.Key}, shape: [{string.Join(",", output.Value.Dimensions)}]");
                    }
                }

                // The mode is recorded only after both sessions exist, so a failed load does not
                // mark the old sessions as matching.
                _loadedWithComfortMode = comfortMode;
                StatusChanged?.Invoke(this, "SAM models loaded");
                progress?.Report(100);
                return true;
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Failed to load SAM: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// True when both session fields are set; it does not show whether an image has been
        /// encoded.
        /// </summary>
        public bool IsReady
        {
            get
            {
                lock (_sessionLock)
                {
                    return _encoderSession != null && _decoderSession != null;
                }
            }
        }

        /// <summary>
        /// Read without the lock; true only when all three feature arrays from an encode are
        /// present.
        /// </summary>
        public bool IsImageEncoded => _cachedImageEmbedding != null
                       && _cachedHighResFeats0 != null
                       && _cachedHighResFeats1 != null;

        /// <summary>
        /// Encode an image using the vision encoder.
        /// The embeddings are cached for use with multiple decoder queries.
        /// </summary>
        public async Task<bool> EncodeImageAsync(string imagePath, IProgress<int> progress = null, CancellationToken cancellationToken = default)
        {
            if (!IsReady)
            {
                // An implicit load asks for GPU with comfort mode off. Sessions already loaded in
                // comfort mode are kept, because IsReady skips this call.
                if (!await LoadModelsAsync(true, null, cancellationToken))
                    return false;
            }
            
            try
            {
                StatusChanged?.Invoke(this, "Encoding image...");
                progress?.Report(10);
                
                // Loaded as RGBA, but the alpha channel is not used when the tensor is built.
                using (var image = await Image.LoadAsync<Rgba32>(imagePath, cancellationToken))
                {
                    // The dimensions are stored before the encoder runs; GenerateMask uses them
                    // for both coordinate scaling and output size.
                    _cachedImageWidth = image.Width;
                    _cachedImageHeight = image.Height;
                    
                    progress?.Report(20);
                    
                    // Resize to 1024x1024 (SAM's expected input size)
                    var (resized, scale) = ResizeForEncoder(image);
                    progress?.Report(40);
                    
                    // Prepare input tensor with ImageNet normalization
                    var inputTensor = ImageToEncoderTensor(resized);
                    progress?.Report(50);
                    
                    // Run encoder
                    lock (_sessionLock)
                    {
                        // Dispose may have cleared the session while the image was being prepared.
                        if (_encoderSession == null)
                            return false;
                        
                        // The input name must match the encoder's metadata, or Run throws and the
                        // catch returns false.
                        var inputs = new List<NamedOnnxValue>
                        {
                            NamedOnnxValue.CreateFromTensor("pixel_values", inputTensor)
                        };
                        
                        using (var results = _encoderSession.Run(inputs))
                        {
                            // Cache all embeddings
                            foreach (var result in results.ToList())
                            {
                                var data = result.AsTensor<float>().ToArray();
                                switch (result.Name)
                                {
                                    // Decoder shapes give the meaning here: .2 is 256x64x64, .0 is
                                    // 32x256x256 and .1 is 64x128x128.
                                    case "image_embeddings.2":
                                        _cachedImageEmbedding = data;
                                        break;
                                    case "image_embeddings.0":
                                        _cachedHighResFeats0 = data;
                                        break;
                                    case "image_embeddings.1":
                                        _cachedHighResFeats1 = data;
                                        break;
                                }
                            }
                        }
                    }
                    
                    progress?.Report(100);
                    StatusChanged?.Invoke(this, "Image encoded");
                    return true;
                }
            }
            catch (Exception ex)
            {
                StatusChanged?.Invoke(this, $"Encoding failed: {ex.Message}");
                return false;
            }
        }

        /// <summary>
        /// Generate mask based on point prompts.
        /// Requires EncodeImageAsync to have been called first.
        /// </summary>
        public MaskResult GenerateMask(IReadOnlyList<PointPrompt> points)
        {
            // Ensure all embeddings are available before using them
            if (!IsReady || _cachedImageEmbedding == null
                || _cachedHighResFeats0 == null || _cachedHighResFeats1 == null)
            {
                return new MaskResult
                {
                    Success = false,
                    ErrorMessage = "Image not encoded. Call EncodeImageAsync first."
                };
            }
            
            if (points == null || points.Count == 0)
            {
                return new MaskResult
                {
                    Success = false,
                    ErrorMessage = "No points provided."
                };
            }
            
            try
            {
                // Calculate scale factor for coordinates
                float scale = Math.Min(
                    (float)SAM_INPUT_SIZE / _cachedImageWidth,
                    (float)SAM_INPUT_SIZE / _cachedImageHeight
                );
                int scaledWidth = (int)(_cachedImageWidth * scale);
                int scaledHeight = (int)(_cachedImageHeight * scale);
                // The offsets stay zero because the scaled image is drawn at the top-left of the
                // canvas.
                float offsetX = 0, offsetY = 0;
                
                // Build point arrays
                var pointCoords = new float[points.Count * 2];
                var pointLabels = new long[points.Count];
                
                for (int i = 0; i < points.Count; i++)
                {
                    pointCoords[i * 2] = points[i].X * scale + offsetX;
                    pointCoords[i * 2 + 1] = points[i].Y * scale + offsetY;
                    pointLabels[i] = points[i].IsPositive ? 1 : 0;
                }
                
                // Point shape is [batch, prompt group, points, xy], and labels share the first
                // three dimensions.
                var pointsTensor = new DenseTensor<float>(pointCoords, new[] { 1, 1, points.Count, 2 });
                var labelsTensor = new DenseTensor<long>(pointLabels, new[] { 1, 1, points.Count });
                
                // Build decoder inputs with cached embeddings
                var decoderInputs = new List<NamedOnnxValue>
                {
                    NamedOnnxValue.CreateFromTensor("image_embeddings.0",
                        new DenseTensor<float>(_cachedHighResFeats0, new[] { 1, 32, DECODER_OUTPUT_SIZE, DECODER_OUTPUT_SIZE })),
                    NamedOnnxValue.CreateFromTensor("image_embeddings.1",
                        new DenseTensor<float>(_cachedHighResFeats1, new[] { 1, 64, 128, 128 })),
                    NamedOnnxValue.CreateFromTensor("image_embeddings.2",
                        new DenseTensor<float>(_cachedImageEmbedding, new[] { 1, DECODER_OUTPUT_SIZE, 64, 64 })),
                    NamedOnnxValue.CreateFromTensor("input_points", pointsTensor),
                    NamedOnnxValue.CreateFromTensor("input_labels", labelsTensor),
                    NamedOnnxValue.CreateFromTensor("input_boxes",
                        new DenseTensor<float>(new float[0], new[] { 1, 0, 4 }))
                };

                float[] maskData;
                float[] iouScoresData;

                // Run decoder
                lock (_sessionLock)
                {
                    if (_decoderSession == null)
                    {
                        return new MaskResult { Success = false, ErrorMessage = "Decoder session not available." };
                    }
                    using (var results = _decoderSession.Run(decoderInputs))
                    {
                        // A missing "pred_masks" or "iou_scores" output throws here and becomes a
                        // failed MaskResult through the catch.
                        var resultDict = results.ToDictionary(r => r.Name, r => r);
                        maskData = resultDict["pred_masks"].AsTensor<float>().ToArray();
                        iouScoresData = resultDict["iou_scores"].AsTensor<float>().ToArray();
                    }
                }

                // Select best mask based on IoU scores (pick the one with highest score)
                // Only the first 3 masks (indices 0, 1, 2) are considered
                int bestIndex = 0;
                float bestScore = iouScoresData[0];
                int numCandidates = Math.Min(3, iouScoresData.Length);
                for (int i = 1; i < numCandidates; i++)
                {
                    if (iouScoresData[i] > bestScore)
                    {
                        bestScore = iouScoresData[i];
                        bestIndex = i;
                    }
                }

                // Calculate mask offset based on best index
                int maskSize = DECODER_OUTPUT_SIZE; // 256
                int maskLength = maskSize * maskSize;
                int maskOffset = bestIndex * maskLength;

                // Create mask image from selected mask data (before upsampling)
                var maskImg = new Image<L8>(maskSize, maskSize);
                maskImg.ProcessPixelRows(accessor =>
                {
                    for (int y = 0; y < maskSize; y++)
                    {
                        var row = accessor.GetRowSpan(y);
                        for (int x = 0; x < maskSize; x++)
                        {
                            int idx = maskOffset + y * maskSize + x;
                            // Pixels with no matching data keep the new image's initial value.
                            if (idx < maskData.Length)
                            {
                                // SAM mask values are logits (can be negative); sigmoid maps them to 0..255
                                float prob = 1f / (1f + MathF.Exp(-maskData[idx]));
                                // Worked values after truncation: logit 0 gives 0.5 and 127, logit
                                // 2 gives about 0.881 and 224, and logit -2 gives about 0.119 and
                                // 30.
                                byte val = (byte)(prob * 255);
                                row[x] = new L8(val);
                            }
                        }
                    }
                });

                // Crop mask to actual image region (removing padding)
                // The cropped region is [0, y_scaled] x [0, x_scaled] - no offset
                int cropX = 0;
                int cropY = 0;
                int cropW = scaledWidth * DECODER_OUTPUT_SIZE / SAM_INPUT_SIZE;
                int cropH = scaledHeight * DECODER_OUTPUT_SIZE / SAM_INPUT_SIZE;

                // Ensure dimensions are valid
                cropW = Math.Max(1, Math.Min(cropW, DECODER_OUTPUT_SIZE - cropX));
                cropH = Math.Max(1, Math.Min(cropH, DECODER_OUTPUT_SIZE - cropY));

                // Clone and crop the processed 256x256 mask, then resize once
                Image<L8> resizedMask;
                if (cropW > 0 && cropH > 0 && cropX >= 0 && cropY >= 0)
                {
                    // The crop and resize happen in one Clone. Example: a 256x192 crop becomes
                    // 2048x1536. The result is a soft grayscale mask unless a caller thresholds
                    // it.
                    resizedMask = maskImg.Clone(ctx =>
                    {
                        // Crop to remove padding
                        ctx.Crop(new Rectangle(cropX, cropY, cropW, cropH));
                        // Resize directly to original dimensions to prevent double interpolation
                        ctx.Resize(new ResizeOptions
                        {
                            Size = new SixLabors.ImageSharp.Size(_cachedImageWidth, _cachedImageHeight),
                            Sampler = KnownResamplers.Lanczos3
                        });
                    });
                    // Only the working image is released; the resized mask goes to the caller.
                    maskImg.Dispose();
                }
                else
                {
                    // Fallback: just resize the full mask
                    resizedMask = maskImg.Clone(ctx =>
                    {
                        // Resize directly to original dimensions to prevent double interpolation
                        ctx.Resize(new ResizeOptions
                        {
                            Size = new SixLabors.ImageSharp.Size(_cachedImageWidth, _cachedImageHeight),
                            Sampler = KnownResamplers.Lanczos3
                        });
                    });
                    maskImg.Dispose();
                }

                // Score is the decoder's IoU estimate for the chosen candidate.
                return new MaskResult
                {
                    Success = true,
                    Mask = resizedMask,
                    Score = bestScore
                };
            }
            catch (Exception ex)
            {
                // Shape mismatches and other errors from the decoder or ImageSharp become a failed
                // result here instead of being thrown.
                return new MaskResult { Success = false, ErrorMessage = ex.Message };
            }
        }

        /// <summary>
        /// Clear cached embeddings.
        /// </summary>
        public void ClearCache()
        {
            // The sessions stay loaded; until the next encode, mask requests return the "Image not
            // encoded" error.
            _cachedImageEmbedding = null;
            _cachedHighResFeats0 = null;
            _cachedHighResFeats1 = null;
            _cachedImageWidth = 0;
            _cachedImageHeight = 0;
        }

        /// <summary>
        /// Generate mask from a rough mask, using either the given point or the rough mask's centroid as prompt.
        /// This allows refinement of existing masks/boxes.
        /// </summary>
        public MaskResult GenerateMaskFromMaskInput(Image<L8> roughMask, PointPrompt centroidPoint = null, bool applyThreshold = true)
        {
            // Applies the same precondition as GenerateMask, so the "Image not encoded" error
            // appears before any mask work starts.
            if (!IsReady || _cachedImageEmbedding == null || _cachedHighResFeats0 == null || _cachedHighResFeats1 == null)
            {
                return new MaskResult
                {
                    Success = false,
                    ErrorMessage = "Image not encoded. Call EncodeImageAsync first."
                };
            }

            if (roughMask == null)
            {
                return new MaskResult
                {
                    Success = false,
                    ErrorMessage = "No mask provided."
                };
            }

            try
            {
                // If no centroid point provided, calculate one from the mask centroid
                var points = new List<PointPrompt>();
                // A supplied point takes precedence, and the rough mask is then not read.
                if (centroidPoint != null)
                {
                    points.Add(centroidPoint);
                }
                else
                {
                    // Calculate centroid from the rough mask
                    long sumX = 0, sumY = 0, count = 0;
                    roughMask.ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < roughMask.Height; y++)
                        {
                            var span = accessor.GetRowSpan(y);
                            for (int x = 0; x < roughMask.Width; x++)
                            {
                                if (span[x].PackedValue > 128)
                                {
                                    sumX += x;
                                    sumY += y;
                                    count++;
                                }
                            }
                        }
                    });
                    if (count > 0)
                    {
                        points.Add(new PointPrompt((int)(sumX / count), (int)(sumY / count), true));
                    }
                    else
                    {
                        // Default to center if no mask pixels found
                        points.Add(new PointPrompt(_cachedImageWidth / 2, _cachedImageHeight / 2, true));
                    }
                }

                // The decoder receives only this single point, not the rough mask's pixels, and a
                // failure from GenerateMask is returned unchanged.
                var result = GenerateMask(points);
                if (result.Success && applyThreshold && result.Mask != null)
                {
                    // Thresholding happens in place on the returned mask before the caller
                    // receives it.
                    ApplyBinaryThreshold(result.Mask, 128);
                }
                return result;
            }
            catch (Exception ex)
            {
                return new MaskResult
                {
                    Success = false,
                    ErrorMessage = ex.Message
                };
            }
        }

        /// <summary>
        /// Generate mask from the point prompts, optionally applying a binary threshold.
        /// The previous mask is not passed to the decoder.
        /// </summary>
        public MaskResult GenerateMaskWithPreviousMask(IReadOnlyList<PointPrompt> points, Image<L8> previousMask, bool applyThreshold = true)
        {
            // The result matches GenerateMask followed by the same in-place threshold at 128.
            var result = GenerateMask(points);
            if (result.Success && applyThreshold && result.Mask != null)
            {
                ApplyBinaryThreshold(result.Mask, 128);
            }
            return result;
        }

        /// <summary>
        /// Apply binary threshold to a mask image on every row.
        /// </summary>
        private void ApplyBinaryThreshold(Image<L8> mask, byte threshold)
        {
            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < mask.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < mask.Width; x++)
                    {
                        row[x] = new L8(row[x].PackedValue > threshold ? (byte)255 : (byte)0);
                    }
                }
            });
        }

        /// <summary>
        /// Scales the image so its longer side becomes 1024, keeping the aspect ratio, and pads
        /// with black at the right or bottom. Example: 1000x333 gives scale 1.024, so the scaled
        /// size is 1024x340 (340.99 truncated) and rows 340 to 1023 are padding. Smaller images are
        /// scaled up. The returned canvas is a new image.
        /// </summary>
        private (Image<Rgba32> resized, float scale) ResizeForEncoder(Image<Rgba32> image)
        {
            float scale = Math.Min(
                (float)SAM_INPUT_SIZE / image.Width,
                (float)SAM_INPUT_SIZE / image.Height
            );
            int newWidth = (int)(image.Width * scale);
            int newHeight = (int)(image.Height * scale);

            // Create 1024x1024 canvas with black background
            var canvas = new Image<Rgba32>(SAM_INPUT_SIZE, SAM_INPUT_SIZE, Color.Black);
            
            using (var scaled = image.Clone(ctx => ctx.Resize(newWidth, newHeight, KnownResamplers.Lanczos3)))
            {
                // Place the image at the top-left corner of the square canvas
                float offsetX = 0;
                float offsetY = 0;
                // Draws the scaled image at full opacity at (0, 0), which is why prompt offsets
                // and crop origins are zero.
                canvas.Mutate(ctx => ctx.DrawImage(scaled, new Point((int)offsetX, (int)offsetY), 1f));
            }
            
            return (canvas, scale);
        }

        /// <summary>
        /// Builds a planar channel-first tensor: red fills indices 0 to 1048575, green starts at
        /// 1048576 and blue at 2097152, each indexed by y*1024 + x. The input must be exactly
        /// 1024x1024, which the canvas from ResizeForEncoder always is.
        /// </summary>
        private DenseTensor<float> ImageToEncoderTensor(Image<Rgba32> image)
        {
            // SAM uses RGB with ImageNet normalization: (pixel/255 - mean) / std
            var inputData = new float[1 * 3 * SAM_INPUT_SIZE * SAM_INPUT_SIZE];
            int planeSize = SAM_INPUT_SIZE * SAM_INPUT_SIZE;
            
            // ImageNet normalization constants
            float[] mean = { 0.485f, 0.456f, 0.406f };
            float[] std = { 0.229f, 0.224f, 0.225f };
            
            image.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < SAM_INPUT_SIZE; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < SAM_INPUT_SIZE; x++)
                    {
                        int idx = y * SAM_INPUT_SIZE + x;
                        var pixel = row[x];
                        
                        // Example: red 255 gives (1 - 0.485) / 0.229 ≈ 2.249, and black padding
                        // gives -0.485 / 0.229 ≈ -2.118.
                        inputData[idx] = (pixel.R / 255f - mean[0]) / std[0];
                        inputData[planeSize + idx] = (pixel.G / 255f - mean[1]) / std[1];
                        inputData[2 * planeSize + idx] = (pixel.B / 255f - mean[2]) / std[2];
                    }
                }
            });
            
            return new DenseTensor<float>(inputData, new[] { 1, 3, SAM_INPUT_SIZE, SAM_INPUT_SIZE });
        }

        /// <summary>
        /// Releases the sessions under the lock and drops the cached arrays; a second call does
        /// nothing because of the _disposed flag. The cached width and height are not reset.
        /// </summary>
        public void Dispose()
        {
            if (!_disposed)
            {
                lock (_sessionLock)
                {
                    _encoderSession?.Dispose();
                    _decoderSession?.Dispose();
                    _encoderSession = null;
                    _decoderSession = null;
                }
                _cachedImageEmbedding = null;
                _cachedHighResFeats0 = null;
                _cachedHighResFeats1 = null;
                _disposed = true;
            }
        }
    }
}
