using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Post-processing of alpha mask using optical flow.
    /// Warps the previous mask into the current frame's coordinate space
    /// using per-pixel flow fields, then adaptively blends with the fresh mask
    /// based on local flow magnitude — stable regions get heavy temporal smoothing,
    /// moving regions let the fresh mask dominate.
    /// Falls back to simple EMA when NeuFlow model is unavailable.
    /// </summary>
    public class TemporalSmoother : IDisposable
    {
        private NeuFlowProcessor? _neuflow;
        private Image<L8>? _prevMask;
        private Image<Rgba32>? _prevFrame;
        private bool _useFlow;
        private float _alpha;
        private bool _disposed;

        // Rolling window for temporal median filtering
        private readonly Queue<byte[]> _maskRingBuffer = new Queue<byte[]>();
        private const int MEDIAN_BUFFER_SIZE = 5;
        private const int MEDIAN_MIN_FRAMES = 3;

        // Size cache for ring buffer invalidation
        private int _maskBufferWidth;
        private int _maskBufferHeight;

        /// <summary>True when NeuFlow optical flow is active.</summary>
        public bool UsingOpticalFlow => _useFlow;

        /// <summary>
        /// Initialize the smoother. Loads NeuFlow if available.
        /// </summary>
        public async Task InitializeAsync(bool useGpu, float smoothingStrength = 0.5f, CancellationToken cancellationToken = default)
        {
            // Clamping keeps both masks contributing at least 10%. Strength 0.5 gives alpha 0.5.
            // Strength 0 gives 1, clamped to 0.9. Strength 1 gives 0, clamped to 0.1.
            _alpha = Math.Clamp(1f - smoothingStrength, 0.1f, 0.9f);

            if (NeuFlowProcessor.IsModelAvailable())
            {
                _neuflow = new NeuFlowProcessor();
                bool success = await _neuflow.LoadModelAsync(useGpu, cancellationToken);
                // Flow is enabled only when loading succeeds. A processor that failed to load is
                // released rather than kept.
                _useFlow = success;
                if (!success)
                {
                    _neuflow.Dispose();
                    _neuflow = null;
                }
            }
            else
            {
                _useFlow = false;
            }
        }

        /// <summary>
        /// Smooth the alpha mask using temporal warping (optical flow) or fallback EMA.
        /// NeuFlow is preferred when loaded. Falls back to simple EMA blend otherwise.
        /// </summary>
        public async Task<Image<L8>> SmoothMaskAsync(
            Image<L8> freshMask, Image<Rgba32> currentFrame,
            CancellationToken cancellationToken = default)
        {
            // First frame: store raw, no smoothing possible
            if (_prevMask == null || _prevFrame == null)
            {
                // The first call never enters ApplyMedianFilter, so the median only takes effect
                // from the third call after the first frame.
                StorePreviousState(freshMask, currentFrame);
                // A clone is returned so the caller owns it independently of the stored copy.
                return freshMask.Clone();
            }

            // Apply temporal median filter first to suppress transient flicker
            var filteredMask = ApplyMedianFilter(freshMask);

            Image<L8> result;
            // Both checks guard the flow path, so a null processor always falls back to EMA.
            if (_useFlow && _neuflow != null)
            {
                result = await FlowGuidedBlendAsync(filteredMask, currentFrame, cancellationToken);
            }
            else
            {
                result = SimpleEmaBlend(filteredMask);
            }

            // Dispose intermediate median-filtered mask if it's different from input
            if (filteredMask != freshMask)
                filteredMask.Dispose();

            // This stores the raw fresh mask, not the blended result or the median output. Each
            // blend therefore mixes with the previous raw mask only, and smoothing does not build
            // up recursively over many frames.
            StorePreviousState(freshMask, currentFrame);
            return result;
        }

        /// <summary>
        /// Full optical flow pipeline: compute flow → warp mask → adaptive blend.
        /// </summary>
        private async Task<Image<L8>> FlowGuidedBlendAsync(
            Image<L8> freshMask, Image<Rgba32> currentFrame,
            CancellationToken cancellationToken)
        {
            // Any failure other than cancellation falls back to the EMA blend. Cancellation still
            // propagates to the caller.
            try
            {
                // Step 1: Compute optical flow between prev and current frames.
                NeuFlowProcessor.FlowResult flow = await _neuflow!.ComputeFlowAsync(_prevFrame!, currentFrame, true, cancellationToken);

                if (!flow.Success || flow.FlowData == null)
                {
                    // A flow result with no data is handled like a failure.
                    return SimpleEmaBlend(freshMask);
                }

                // Step 2: Warp previous mask using flow field
                var warpedMask = WarpMask(_prevMask!, flow, freshMask.Width, freshMask.Height);

                // Step 3: Compute per-pixel flow magnitude at flow resolution
                var flowMagnitudes = ComputeFlowMagnitudes(flow);

                // Step 4: Adaptive blend — static regions get heavy smoothing, moving regions trust fresh mask
                var result = AdaptiveBlendMasks(freshMask, warpedMask, _alpha, flowMagnitudes,
                    flow.FlowWidth, flow.FlowHeight, motionThreshold: 10.0f);

                // AdaptiveBlendMasks returns a new image, so the warped intermediate is no longer
                // needed.
                warpedMask.Dispose();
                return result;
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                // Flow processing failed — fall back to simple blend
                return SimpleEmaBlend(freshMask);
            }
        }

        /// <summary>
        /// Simple EMA blend without optical flow — used as fallback.
        /// </summary>
        private Image<L8> SimpleEmaBlend(Image<L8> freshMask)
        {
            // This aliases the field until a resize is needed, so only the resized copy may be
            // disposed here.
            Image<L8> prevClone = _prevMask!;
            bool needsDispose = false;

            // Resize previous mask if dimensions differ
            if (_prevMask!.Width != freshMask.Width || _prevMask.Height != freshMask.Height)
            {
                prevClone = _prevMask.Clone(ctx => ctx.Resize(freshMask.Width, freshMask.Height));
                needsDispose = true;
            }

            var result = BlendMasks(freshMask, prevClone, _alpha);

            if (needsDispose)
                prevClone.Dispose();

            return result;
        }

        /// <summary>
        /// Warp a mask using a dense optical flow field.
        /// Uses output→source mapping: for each output pixel, look up where it came from.
        /// Handles flow fields that are at a different resolution than the mask.
        /// </summary>
        private static Image<L8> WarpMask(
            Image<L8> prevMask,
            NeuFlowProcessor.FlowResult flow,
            int targetWidth, int targetHeight)
        {
            int maskW = prevMask.Width;
            int maskH = prevMask.Height;
            int flowW = flow.FlowWidth;
            int flowH = flow.FlowHeight;

            // Scale factor: convert flow-space coordinates to mask-space
            // Flow is at FlowWidth × FlowHeight, mask is at maskW × maskH
            float scaleX = (float)maskW / flowW;
            float scaleY = (float)maskH / flowH;

            // Also scale flow vectors (at inference resolution) to mask space
            float flowScaleX = (float)maskW / flow.InferenceWidth;
            // Flow vectors are in inference-resolution pixels and need rescaling to mask pixels.
            // For example, with a 1920-wide mask and 640-wide inference, flowScaleX is 3, so dx =
            // 2 moves the sample 6 mask pixels.
            float flowScaleY = (float)maskH / flow.InferenceHeight;

            var result = new Image<L8>(maskW, maskH);

            // Detect flow layout: NCHW [1,2,H,W] or interleaved
            bool isNCHW = flow.FlowData.Length == 2 * flowH * flowW;
            int planeSize = flowH * flowW;

            // Read previous mask to array (1 byte per pixel — 4x smaller than Rgba32)
            byte[] prevPixels = new byte[maskH * maskW];
            prevMask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < maskH; y++)
                {
                    Span<L8> row = accessor.GetRowSpan(y);
                    for (int x = 0; x < maskW; x++)
                    {
                        prevPixels[y * maskW + x] = row[x].PackedValue;
                    }
                }
            });

            // For each output pixel, find where it came from in the previous frame (inverse warping)
            result.ProcessPixelRows(accessor =>
            {
                for (int outY = 0; outY < maskH; outY++)
                {
                    Span<L8> outRow = accessor.GetRowSpan(outY);

                    for (int outX = 0; outX < maskW; outX++)
                    {
                        // Convert this output pixel → flow space
                        float flowX = outX / scaleX;
                        float flowY = outY / scaleY;

                        // The flow is looked up nearest-neighbour by truncation; only the mask
                        // itself is bilinearly sampled.
                        int fx = Math.Clamp((int)flowX, 0, flowW - 1);
                        int fy = Math.Clamp((int)flowY, 0, flowH - 1);

                        float flowDx, flowDy;
                        if (isNCHW)
                        {
                            flowDx = flow.FlowData[fy * flowW + fx];
                            flowDy = flow.FlowData[planeSize + fy * flowW + fx];
                        }
                        else
                        {
                            int flowIdx = (fy * flowW + fx) * 2;
                            flowDx = flow.FlowData[flowIdx];
                            flowDy = flow.FlowData[flowIdx + 1];
                        }

                        // Scale flow vectors from inference space to mask space
                        float srcX = outX + flowDx * flowScaleX;
                        float srcY = outY + flowDy * flowScaleY;

                        // Bilinear sample from previous mask
                        byte sampled = BilinearSample(prevPixels, maskW, maskH, srcX, srcY);
                        outRow[outX] = new L8(sampled);
                    }
                }
            });

            // Resize if needed
            if (result.Width != targetWidth || result.Height != targetHeight)
            {
                // Warping runs at the previous mask's size. The resize makes the result match the
                // fresh mask, which the per-row blend requires.
                result.Mutate(ctx => ctx.Resize(targetWidth, targetHeight));
            }

            return result;
        }

        /// <summary>
        /// Bilinear interpolation on a mask array.
        /// Returns clamped value 0-255.
        /// </summary>
        private static byte BilinearSample(byte[] data, int width, int height, float x, float y)
        {
            // Clamp to valid range
            x = Math.Clamp(x, 0, width - 1.001f);
            y = Math.Clamp(y, 0, height - 1.001f);

            int x0 = (int)x;
            int y0 = (int)y;
            int x1 = Math.Min(x0 + 1, width - 1);
            int y1 = Math.Min(y0 + 1, height - 1);

            float fx = x - x0;
            float fy = y - y0;

            float v00 = data[y0 * width + x0];
            float v10 = data[y0 * width + x1];
            float v01 = data[y1 * width + x0];
            float v11 = data[y1 * width + x1];

            float top = v00 * (1 - fx) + v10 * fx;
            float bottom = v01 * (1 - fx) + v11 * fx;
            float result = top * (1 - fy) + bottom * fy;

            // Adding 0.5 before truncation rounds to nearest. The weights sum to 1, so the result
            // already lies within 0–255.
            return (byte)Math.Clamp((int)(result + 0.5f), 0, 255);
        }

        /// <summary>
        /// EMA blend two L8 masks pixel-by-pixel.
        /// result = alpha * fresh + (1-alpha) * previous
        /// </summary>
        private static Image<L8> BlendMasks(Image<L8> fresh, Image<L8> previous, float alpha)
        {
            int w = fresh.Width, h = fresh.Height;
            float oneMinusAlpha = 1.0f - alpha;
            var result = new Image<L8>(w, h);

            result.ProcessPixelRows(fresh, previous, (resAcc, freshAcc, prevAcc) =>
            {
                for (int y = 0; y < h; y++)
                {
                    Span<L8> resRow = resAcc.GetRowSpan(y);
                    Span<L8> freshRow = freshAcc.GetRowSpan(y);
                    Span<L8> prevRow = prevAcc.GetRowSpan(y);

                    for (int x = 0; x < w; x++)
                    {
                        // Both images must share fresh's dimensions because rows are indexed by
                        // fresh's width. For example, with alpha 0.5, fresh 200 and previous 100
                        // give 150.
                        float blended = alpha * freshRow[x].PackedValue + oneMinusAlpha * prevRow[x].PackedValue;
                        resRow[x] = new L8((byte)Math.Clamp((int)(blended + 0.5f), 0, 255));
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Scene change detection using average pixel difference on downsampled frames.
        /// Returns true if the frame appears to be a scene cut (high motion).
        /// </summary>
        public static bool DetectSceneChange(Image<Rgba32>? prevFrame, Image<Rgba32> currentFrame, float threshold = 0.3f)
        {
            // A missing frame or a size mismatch is treated as a scene cut.
            if (prevFrame == null || currentFrame == null) return true;
            if (prevFrame.Width != currentFrame.Width || prevFrame.Height != currentFrame.Height) return true;

            int w = prevFrame.Width, h = prevFrame.Height;
            long totalDiff = 0;
            int sampleCount = 0;

            // Sample every 8th pixel for speed
            prevFrame.ProcessPixelRows(currentFrame, (prevAcc, currAcc) =>
            {
                // Sampling every 8th row and column reads about 1/64 of the pixels.
                for (int y = 0; y < h; y += 8)
                {
                    Span<Rgba32> prevRow = prevAcc.GetRowSpan(y);
                    Span<Rgba32> currRow = currAcc.GetRowSpan(y);

                    for (int x = 0; x < w; x += 8)
                    {
                        int dr = Math.Abs(prevRow[x].R - currRow[x].R);
                        int dg = Math.Abs(prevRow[x].G - currRow[x].G);
                        int db = Math.Abs(prevRow[x].B - currRow[x].B);
                        totalDiff += dr + dg + db;
                        sampleCount++;
                    }
                }
            });

            // This is reached only for zero-width or zero-height frames.
            if (sampleCount == 0) return true;

            // Normalize to 0.0–1.0 range (max possible diff per pixel = 3 * 255 = 765)
            float normalizedDiff = (float)totalDiff / sampleCount / 765f;
            return normalizedDiff > threshold;
        }

        /// <summary>
        /// Temporal median filter — takes a fresh mask and the rolling buffer of previous masks,
        /// outputs a per-pixel median across them. Effectively removes transient flicker.
        /// Returns the fresh mask unchanged if buffer has fewer than 3 frames.
        /// </summary>
        private Image<L8> ApplyMedianFilter(Image<L8> freshMask)
        {
            int w = freshMask.Width;
            int h = freshMask.Height;

            // Invalidate buffer on dimension change
            if (w != _maskBufferWidth || h != _maskBufferHeight)
            {
                // Masks of a different size cannot be compared per pixel, so older entries are
                // discarded and the median restarts its warm-up.
                _maskRingBuffer.Clear();
                _maskBufferWidth = w;
                _maskBufferHeight = h;
            }

            // Read fresh mask to byte array
            byte[] freshPixels = new byte[w * h];
            freshMask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < h; y++)
                {
                    Span<L8> row = accessor.GetRowSpan(y);
                    for (int x = 0; x < w; x++)
                    {
                        freshPixels[y * w + x] = row[x].PackedValue;
                    }
                }
            });

            // Add to ring buffer
            _maskRingBuffer.Enqueue(freshPixels);

            // Trim to max size
            while (_maskRingBuffer.Count > MEDIAN_BUFFER_SIZE)
            {
                _maskRingBuffer.Dequeue();
            }

            // Need minimum frames for meaningful median
            if (_maskRingBuffer.Count < MEDIAN_MIN_FRAMES)
            {
                // This returns the same instance, not a copy. The caller relies on that reference
                // equality to decide whether to dispose the result.
                return freshMask;
            }

            // Snapshot buffer into array for indexed access
            var bufferArrays = new List<byte[]>(_maskRingBuffer);
            int count = bufferArrays.Count;
            byte[] medianValues = new byte[count];

            var result = new Image<L8>(w, h);
            result.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < h; y++)
                {
                    Span<L8> row = accessor.GetRowSpan(y);
                    int rowBase = y * w;
                    for (int x = 0; x < w; x++)
                    {
                        int idx = rowBase + x;
                        for (int f = 0; f < count; f++)
                            medianValues[f] = bufferArrays[f][idx];

                        // Sorting is in place on a scratch array that is refilled for every pixel.
                        // With an even count of 4, index 2 picks the upper of the two middle
                        // values.
                        Array.Sort(medianValues, 0, count);
                        row[x] = new L8(medianValues[count / 2]);
                    }
                }
            });

            return result;
        }

        /// <summary>
        /// Compute per-pixel flow magnitude at flow resolution.
        /// Handles both NCHW [1,2,H,W] and interleaved [1,H,W,2] layouts.
        /// </summary>
        private static float[] ComputeFlowMagnitudes(NeuFlowProcessor.FlowResult flow)
        {
            int fw = flow.FlowWidth;
            int planeSize = flow.FlowHeight * fw;
            bool isNCHW = flow.FlowData.Length == 2 * planeSize;
            var magnitudes = new float[planeSize];

            for (int i = 0; i < planeSize; i++)
            {
                float dx, dy;
                if (isNCHW)
                {
                    dx = flow.FlowData[i];
                    dy = flow.FlowData[planeSize + i];
                }
                else
                {
                    dx = flow.FlowData[i * 2];
                    dy = flow.FlowData[i * 2 + 1];
                }
                // This gives the Euclidean length of each flow vector in flow-grid order, matching
                // the index used by AdaptiveBlendMasks.
                magnitudes[i] = MathF.Sqrt(dx * dx + dy * dy);
            }

            return magnitudes;
        }

        /// <summary>
        /// Adaptive blend of fresh mask with warped previous mask.
        /// Motion-driven α: static regions (low flow) get heavy temporal smoothing,
        /// moving regions (high flow) let the fresh mask dominate for responsiveness.
        /// </summary>
        private static Image<L8> AdaptiveBlendMasks(
            Image<L8> fresh, Image<L8> previous,
            float baseAlpha, float[] flowMagnitudes,
            int flowW, int flowH, float motionThreshold = 10.0f)
        {
            int w = fresh.Width, h = fresh.Height;
            float scaleX = (float)flowW / w;
            float scaleY = (float)flowH / h;
            var result = new Image<L8>(w, h);

            result.ProcessPixelRows(fresh, previous, (resAcc, freshAcc, prevAcc) =>
            {
                for (int y = 0; y < h; y++)
                {
                    Span<L8> resRow = resAcc.GetRowSpan(y);
                    Span<L8> freshRow = freshAcc.GetRowSpan(y);
                    Span<L8> prevRow = prevAcc.GetRowSpan(y);

                    // Map output pixel to flow space for magnitude lookup
                    int flowY = Math.Clamp((int)(y * scaleY), 0, flowH - 1);

                    for (int x = 0; x < w; x++)
                    {
                        int flowX = Math.Clamp((int)(x * scaleX), 0, flowW - 1);
                        // Magnitudes are in inference-resolution pixels, not mask pixels. With a
                        // threshold of 10, a magnitude of 5 gives 0.5, and anything at or above 10
                        // gives 1.
                        float motionNorm = Math.Clamp(flowMagnitudes[flowY * flowW + flowX] / motionThreshold, 0f, 1f);

                        // Low motion → α approaches baseAlpha (heavy smoothing, static content preserved)
                        // High motion → α approaches 1.0 (fresh mask dominates, responsive to movement)
                        float adaptedAlpha = baseAlpha + (1f - baseAlpha) * motionNorm;
                        float oneMinusAlpha = 1f - adaptedAlpha;

                        float blended = adaptedAlpha * freshRow[x].PackedValue + oneMinusAlpha * prevRow[x].PackedValue;
                        resRow[x] = new L8((byte)Math.Clamp((int)(blended + 0.5f), 0, 255));
                    }
                }
            });

            return result;
        }

        private void StorePreviousState(Image<L8> mask, Image<Rgba32> frame)
        {
            _prevMask?.Dispose();
            _prevFrame?.Dispose();
            // Clones are stored so the caller may dispose its inputs. The old copies are disposed
            // first so they are not leaked.
            _prevMask = mask.Clone();
            _prevFrame = frame.Clone();
        }

        /// <summary>
        /// Reset smoother state for a new video or interactive session.
        /// </summary>
        public void Reset()
        {
            // The processor and alpha survive a reset, and the next call is treated as a first
            // frame.
            _prevMask?.Dispose();
            _prevMask = null;
            _prevFrame?.Dispose();
            _prevFrame = null;
            _maskRingBuffer.Clear();
        }

        public void Dispose()
        {
            // The flag makes repeated Dispose calls harmless.
            if (!_disposed)
            {
                Reset();
                _neuflow?.Dispose();
                _neuflow = null;
                _disposed = true;
            }
        }
    }
}
