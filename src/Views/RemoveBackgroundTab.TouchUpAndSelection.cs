/*
 * Implements brush-based touch-up (erase or restore) on the background-removal result, and SAM
 * point selection with its mask overlay. StartTouchUpPainting copies _rawResultImage into a BGRA
 * byte buffer, plus an optional display-size buffer, an original-pixel buffer for Restore and a
 * background buffer for compositing. ContinueTouchUpPainting sends each mouse position to
 * ApplyTouchUpPointLive, which edits the buffer and rebuilds the preview. FinishTouchUpPainting
 * writes the buffer back to _rawResultImage, frees the buffers, reruns post-processing and saves
 * an undo state, so Start must come before Continue and Finish. On the selection side, point
 * changes draw markers, run SAM and set the mask while _repairingMaskOverlay suppresses
 * MaskChanged, then a repaired copy fades in as the overlay.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Media.Animation;
using System.Windows.Input;
using Microsoft.Win32;
using Selmelia.Utilities;
using System.Text.Json;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Linq;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Views;

public partial class RemoveBackgroundTab : UserControl
{
    /// <summary>
    /// Prepares every per-stroke buffer and paints the first dab. Nothing happens without a target
    /// image or a raw result to edit.
    /// </summary>
    private void StartTouchUpPainting(Image? targetImage, System.Windows.Input.MouseButtonEventArgs e)
    {
        if (targetImage == null || _rawResultImage == null) return;

        _isTouchUpPainting = true;
        _touchUpPoints.Clear();

        // 1. Convert current raw result to writable buffer (1024x1024 max)
        var convertedRaw = new FormatConvertedBitmap(_rawResultImage, PixelFormats.Bgra32, null, 0);
        // Bgra32 has 4 bytes per pixel and rows are packed with no padding, so a 1024-pixel-wide
        // buffer has a 4096-byte stride.
        _touchUpBufferW = convertedRaw.PixelWidth;
        _touchUpBufferH = convertedRaw.PixelHeight;
        _touchUpBufferStride = _touchUpBufferW * 4;
        _touchUpDpiX = _rawResultImage.DpiX;
        _touchUpDpiY = _rawResultImage.DpiY;

        _touchUpPixelBuffer = new byte[_touchUpBufferStride * _touchUpBufferH];
        convertedRaw.CopyPixels(_touchUpPixelBuffer, _touchUpBufferStride, 0);

        // 1.5 Create display-resolution buffer for instant live preview
        // Downsample if buffer is large (e.g., 1024px) to match canvas display
        long totalPixels = (long)_touchUpBufferW * _touchUpBufferH;
        const long PREVIEW_MAX_PIXELS = 1920 * 1080; // ~2M pixels, good enough for live preview
        // A separate display buffer is built when the image exceeds the pixel budget or a
        // display-size result exists. Otherwise strokes go straight to the full buffer and
        // _touchUpScale is 1.
        if (totalPixels > PREVIEW_MAX_PIXELS || _displayResultImage != null)
        {
            if (_displayResultImage != null && _displayResultImage.PixelWidth < _touchUpBufferW)
            {
                // The display result is narrower than the buffer, so its size is reused. For
                // example, 800 wide over a 1024 buffer gives scale 0.78125.
                _touchUpDisplayW = _displayResultImage.PixelWidth;
                _touchUpDisplayH = _displayResultImage.PixelHeight;
                _touchUpScale = (double)_touchUpDisplayW / _touchUpBufferW;
            }
            else
            {
                // Scales both sides so the area fits the budget. A 4000x3000 buffer (12M pixels)
                // gives sqrt(2073600/12000000) ≈ 0.4157 and a 1662x1247 display buffer. A small
                // image reaching this branch through a wide display result gets a scale above 1,
                // so its display buffer is larger than the source.
                _touchUpScale = Math.Sqrt((double)PREVIEW_MAX_PIXELS / totalPixels);
                _touchUpDisplayW = Math.Max(1, (int)(_touchUpBufferW * _touchUpScale));
                _touchUpDisplayH = Math.Max(1, (int)(_touchUpBufferH * _touchUpScale));
            }
            _touchUpDisplayStride = _touchUpDisplayW * 4;
            _touchUpDisplayBuffer = new byte[_touchUpDisplayStride * _touchUpDisplayH];
            DownsampleFullToDisplay();
        }
        else
        {
            _touchUpScale = 1.0;
            _touchUpDisplayBuffer = null;
        }

        // 2. Create original pixel buffer if in Restore mode, using the original source image
        // If _originalImage (raw input) is unavailable, fall back to pre-erased AI result or clean AI result
        _touchUpOrigPixelBuffer = null;
        if (_touchUpMode == TouchUpMode.Restore)
        {
            // Uses the first available source in this order. The copy is taken only when its size
            // matches the edit buffer exactly. Otherwise _touchUpOrigPixelBuffer stays null and
            // Restore strokes leave pixels unchanged.
            var fallbackSource = _originalImage ?? _preEraserRawResult ?? _cleanAiResult;
            if (fallbackSource != null)
            {
                var convertedOrig = new FormatConvertedBitmap(fallbackSource, PixelFormats.Bgra32, null, 0);
                if (convertedOrig.PixelWidth == _touchUpBufferW && convertedOrig.PixelHeight == _touchUpBufferH)
                {
                    _touchUpOrigPixelBuffer = new byte[_touchUpBufferStride * _touchUpBufferH];
                    convertedOrig.CopyPixels(_touchUpOrigPixelBuffer, _touchUpBufferStride, 0);
                }
            }
        }

        // 3. Create background buffer for live compositing preview
        _touchUpBgBuffer = null;
        // With a transparent background no background buffer is made, and the preview shows the
        // buffer's own alpha.
        if (rbTransparent?.IsChecked != true)
        {
            try
            {
                BitmapSource? bgBitmap = null;
                int w = _touchUpBufferW; int h = _touchUpBufferH;

                if (rbGreenScreen?.IsChecked == true)
                    bgBitmap = BackgroundCompositor.CreateSolidColorBitmap(w, h, Color.FromRgb(0, 255, 0));
                else if (rbSolidColor?.IsChecked == true)
                    bgBitmap = BackgroundCompositor.CreateSolidColorBitmap(w, h, _backgroundColor);
                else if (rbGradient?.IsChecked == true)
                    bgBitmap = BackgroundCompositor.CreateGradientBitmap(w, h, _gradientStartColor, _gradientEndColor, _gradientAngle);
                else if (rbImage?.IsChecked == true && !string.IsNullOrEmpty(_backgroundImagePath))
                    bgBitmap = BackgroundCompositor.CreateImageBitmap(w, h, _backgroundImagePath, GetSelectedImageFitMode(), (int)(sliderBackgroundBlur?.Value ?? 0));

                // The background is copied with the edit buffer's stride into an array sized like
                // the edit buffer. Any failure while building it only disables background
                // compositing for this stroke.
                if (bgBitmap != null)
                {
                    var convertedBg = new FormatConvertedBitmap(bgBitmap, PixelFormats.Bgra32, null, 0);
                    _touchUpBgBuffer = new byte[_touchUpBufferStride * _touchUpBufferH];
                    _touchUpBgW = convertedBg.PixelWidth;
                    _touchUpBgH = convertedBg.PixelHeight;
                    convertedBg.CopyPixels(_touchUpBgBuffer, _touchUpBufferStride, 0);
                }
            }
            catch { _touchUpBgBuffer = null; }
        }

        // 4. Immediately paint at starting point with a fast live update
        var clickPos = e.GetPosition(targetImage);
        // Painting on the press itself lets a single click without movement still change pixels.
        ApplyTouchUpPointLive(targetImage, clickPos);

        // 5. Capture mouse to this image element
        System.Windows.Input.Mouse.Capture(targetImage);
    }

    private void ContinueTouchUpPainting(Image? targetImage, System.Windows.Input.MouseEventArgs e)
    {
        // Moves that arrive after FinishTouchUpPainting or before a press are ignored.
        if (targetImage == null || !_isTouchUpPainting)
            return;

        var pos = e.GetPosition(targetImage);
        ApplyTouchUpPointLive(targetImage, pos);
    }

    private void ApplyTouchUpPointLive(Image targetImage, System.Windows.Point uiPoint)
    {
        // All buffers are set up by StartTouchUpPainting. Without them there is nothing to edit.
        if (_touchUpPixelBuffer == null || targetImage == null || targetImage.ActualWidth <= 0)
            return;

        // Map UI coordinates to buffer coordinates (1024 max)
        double imgScaleX = (double)_touchUpBufferW / targetImage.ActualWidth;
        double imgScaleY = (double)_touchUpBufferH / targetImage.ActualHeight;
        // Maps the control's layout coordinates to buffer pixels. An image shown 512 wide over a
        // 1024 buffer gives scale 2, so a UI x of 100 becomes pixel 200.
        int brushX = (int)(uiPoint.X * imgScaleX);
        int brushY = (int)(uiPoint.Y * imgScaleY);

        // Scale brush radius for TouchUp buffer (1024) so it covers the same screen area as other buffers
        int scaledRadius = GetScaledBrushSize(_touchUpBufferW, _touchUpBufferH);
        // The slider value is a percentage, falling back to 30 (0.3) when the slider is absent. It
        // sets how much of the radius fades out.
        float softness = (float)(sliderEraserSoftness?.Value ?? 30) / 100f;
        bool isEraser = _touchUpMode == TouchUpMode.Eraser;

        // 1. Apply stroke to the 1024-res pixel buffer (alpha-level operation, brush 
        //    radius scaled to match the higher-res buffer so the brush covers the same
        //    screen area as it would on the original image buffer)
        float radius = scaledRadius / 2.0f;
        float radiusSq = radius * radius;

        int bW = _touchUpBufferW, bH = _touchUpBufferH, stride = _touchUpBufferStride;
        // Bounding box of the circular brush, widened by one pixel and clamped to the buffer. The
        // same box later drives the partial display update.
        int minX = Math.Max(0, brushX - (int)radius - 1);
        int maxX = Math.Min(bW - 1, brushX + (int)radius + 1);
        int minY = Math.Max(0, brushY - (int)radius - 1);
        int maxY = Math.Min(bH - 1, brushY + (int)radius + 1);

        for (int y = minY; y <= maxY; y++)
        {
            for (int x = minX; x <= maxX; x++)
            {
                float cx = x - brushX; float cy = y - brushY;
                float distSq = cx * cx + cy * cy;
                if (distSq > radiusSq) continue;

                int pi = y * stride + x * 4;

                // Compute strength: 1.0 at center, linear falloff to 0 at edge
                float dist = (float)Math.Sqrt(distSq);
                // Pixels within innerR get full strength, and strength falls linearly to 0 at the
                // edge. With radius 20 and softness 0.3, innerR is 14, so a pixel at distance 17
                // gets 1 - 3/6 = 0.5. Softness 0 makes innerR equal the radius, giving a hard edge
                // at strength 1.
                float innerR = radius * (1.0f - softness);
                float strength;
                if (dist <= innerR) strength = 1.0f;
                else if (radius > innerR) strength = 1.0f - (dist - innerR) / (radius - innerR);
                else strength = 1.0f;
                strength = Math.Clamp(strength, 0f, 1f);

                // Eraser changes only the alpha byte, scaling it down. At strength 0.5 an alpha of
                // 200 becomes 100, and at full strength it becomes 0.
                if (isEraser)
                {
                    // Eraser: reduce alpha by strength amount
                    _touchUpPixelBuffer[pi + 3] = (byte)(_touchUpPixelBuffer[pi + 3] * (1 - strength));
                }
                else if (_touchUpOrigPixelBuffer != null)
                {
                    // Restore: interpolate between current and original with strength as blend factor
                    for (int c = 0; c < 4; c++)
                    {
                        byte origVal = _touchUpOrigPixelBuffer[pi + c];
                        byte currVal = _touchUpPixelBuffer[pi + c];
                        // Linear blend toward the original for all four channels, alpha included.
                        // With current 40, original 240 and strength 0.5 the result is 140.
                        // Because strength is clamped to 0..1, the result always stays within the
                        // byte range.
                        _touchUpPixelBuffer[pi + c] = (byte)(currVal + (origVal - currVal) * strength);
                    }
                }
            }
        }

        // 2. Live preview: only the brushed region is copied into the display buffer
        if (_touchUpDisplayBuffer != null)
        {
            // Fast path: patch the display-res buffer from the brushed region of the 1024 buffer
            DownsampleRegionToDisplay(minX, minY, maxX, maxY);
            // Only the brushed box is resampled. The composite that follows still covers the whole
            // display buffer on every move.
            var dispPixels = _touchUpDisplayBuffer;
            if (_touchUpBgBuffer != null)
            {
                // The background buffer has the edit buffer's size and stride. The compositor
                // samples it at display resolution.
                dispPixels = CompositeBufferOverBackground(
                    _touchUpDisplayBuffer, _touchUpBgBuffer,
                    _touchUpDisplayW, _touchUpDisplayH, _touchUpDisplayStride,
                    _touchUpBgW, _touchUpBgH, _touchUpBufferStride);
            }
            var dispBmp = BitmapSource.Create(
                _touchUpDisplayW, _touchUpDisplayH,
                _touchUpDpiX, _touchUpDpiY,
                PixelFormats.Bgra32, null,
                dispPixels, _touchUpDisplayStride);
            // Freezing lets WPF treat the bitmap as immutable for rendering. A new frozen bitmap
            // is built on every move.
            dispBmp.Freeze();
            imgResult.Source = dispBmp;
        }
        else
        {
            // Slow path: no display buffer — build the preview from the whole 1024 buffer,
            // composited over the background when one of matching size is set
            var rawPixels = _touchUpPixelBuffer;
            // Compositing here is per pixel at the same index, so it only happens when the
            // background matches the buffer size. Otherwise the preview shows the uncomposited
            // buffer.
            if (_touchUpBgBuffer != null && _touchUpBgW == bW && _touchUpBgH == bH)
            {
                rawPixels = new byte[stride * bH];
                for (int pi = 0; pi < stride * bH; pi += 4)
                {
                    float af = _touchUpPixelBuffer[pi + 3] / 255f;
                    rawPixels[pi] = (byte)(_touchUpPixelBuffer[pi] * af + _touchUpBgBuffer[pi] * (1f - af));
                    rawPixels[pi + 1] = (byte)(_touchUpPixelBuffer[pi + 1] * af + _touchUpBgBuffer[pi + 1] * (1f - af));
                    rawPixels[pi + 2] = (byte)(_touchUpPixelBuffer[pi + 2] * af + _touchUpBgBuffer[pi + 2] * (1f - af));
                    rawPixels[pi + 3] = 255;
                }
            }
            var previewBmp = BitmapSource.Create(
                bW, bH, _touchUpDpiX, _touchUpDpiY,
                PixelFormats.Bgra32, null,
                rawPixels, stride);
            previewBmp.Freeze();
            // Only cache the raw 1024-res result when NO background compositing is applied,
            // so the cached result never already contains a background.
            if (_touchUpBgBuffer == null)
            {
                _rawResultImage = previewBmp;
            }
            imgResult.Source = previewBmp;
        }
    }

    // Composite a foreground buffer (with alpha) over a background buffer at display res
    private byte[] CompositeBufferOverBackground(byte[] fgBuffer, byte[] bgBuffer,
        int fgW, int fgH, int fgStride, int bgW, int bgH, int bgStride)
    {
        // Produces a new opaque image. Background pixels are picked by nearest-neighbour scaling,
        // and colour is blended by foreground alpha. An alpha of 128 (≈0.502) over foreground 200
        // and background 0 gives about 100.
        byte[] composited = new byte[fgStride * fgH];
        double bgScaleX = (double)bgW / fgW;
        double bgScaleY = (double)bgH / fgH;

        for (int y = 0; y < fgH; y++)
        {
            // The row is clamped so rounding at the bottom edge cannot read past the last
            // background row.
            int bgY = Math.Min((int)(y * bgScaleY), bgH - 1);
            for (int x = 0; x < fgW; x++)
            {
                int fgIdx = y * fgStride + x * 4;
                int bgX = Math.Min((int)(x * bgScaleX), bgW - 1);
                int bgIdx = bgY * bgStride + bgX * 4;

                float alpha = fgBuffer[fgIdx + 3] / 255f;
                composited[fgIdx] = (byte)(fgBuffer[fgIdx] * alpha + bgBuffer[bgIdx] * (1f - alpha));
                composited[fgIdx + 1] = (byte)(fgBuffer[fgIdx + 1] * alpha + bgBuffer[bgIdx + 1] * (1f - alpha));
                composited[fgIdx + 2] = (byte)(fgBuffer[fgIdx + 2] * alpha + bgBuffer[bgIdx + 2] * (1f - alpha));
                composited[fgIdx + 3] = 255;
            }
        }

        return composited;
    }

    // Convert full-resolution 1024 buffer to display resolution
    private void DownsampleFullToDisplay()
    {
        // Bounds are inclusive, so the whole buffer is the region from 0 to width-1 and from 0 to
        // height-1.
        DownsampleRegionToDisplay(0, 0, _touchUpBufferW - 1, _touchUpBufferH - 1);
    }

    // Downsample only a region of the 1024 buffer into the display buffer
    private void DownsampleRegionToDisplay(int srcMinX, int srcMinY, int srcMaxX, int srcMaxY)
    {
        if (_touchUpDisplayBuffer == null) return;

        double invScale = 1.0 / _touchUpScale;
        // Maps the source box into display coordinates and adds one pixel on the max side to cover
        // truncation. At scale 0.5, source 10..50 becomes display 5..26, clamped to the display
        // size.
        int dispMinX = Math.Max(0, (int)(srcMinX * _touchUpScale));
        int dispMaxX = Math.Min(_touchUpDisplayW - 1, (int)(srcMaxX * _touchUpScale) + 1);
        int dispMinY = Math.Max(0, (int)(srcMinY * _touchUpScale));
        int dispMaxY = Math.Min(_touchUpDisplayH - 1, (int)(srcMaxY * _touchUpScale) + 1);

        int bStride = _touchUpBufferStride;
        int dStride = _touchUpDisplayStride;

        for (int y = dispMinY; y <= dispMaxY; y++)
        {
            // Nearest-neighbour sampling: each display pixel copies the source pixel at its
            // inverse-scaled position, clamped to the buffer edge.
            int srcY = Math.Min((int)(y * invScale), _touchUpBufferH - 1);
            int rowOff = srcY * bStride;
            int dRowOff = y * dStride;
            for (int x = dispMinX; x <= dispMaxX; x++)
            {
                int srcX = Math.Min((int)(x * invScale), _touchUpBufferW - 1);
                int srcIdx = rowOff + srcX * 4;
                int dstIdx = dRowOff + x * 4;
                _touchUpDisplayBuffer[dstIdx] = _touchUpPixelBuffer[srcIdx];
                _touchUpDisplayBuffer[dstIdx + 1] = _touchUpPixelBuffer[srcIdx + 1];
                _touchUpDisplayBuffer[dstIdx + 2] = _touchUpPixelBuffer[srcIdx + 2];
                _touchUpDisplayBuffer[dstIdx + 3] = _touchUpPixelBuffer[srcIdx + 3];
            }
        }
    }

    private void FinishTouchUpPainting()
    {
        // The flag is read before it is cleared, so a release without an active stroke only drops
        // mouse capture and frees the buffers. It does not touch the result or the undo history.
        bool wasPainting = _isTouchUpPainting;
        _isTouchUpPainting = false;
        System.Windows.Input.Mouse.Capture(null);

        // Bake the edited pixel buffer (1024 max) back into persistent raw cache
        if (wasPainting && _touchUpPixelBuffer != null)
        {
            var editedRawBmp = BitmapSource.Create(
                _touchUpBufferW, _touchUpBufferH,
                _touchUpDpiX, _touchUpDpiY,
                PixelFormats.Bgra32, null,
                _touchUpPixelBuffer, _touchUpBufferStride);
            editedRawBmp.Freeze();
            // The edited buffer becomes the persistent result, so later strokes and
            // post-processing start from it.
            _rawResultImage = editedRawBmp;
        }

        // Free the writable buffers
        _touchUpPixelBuffer = null;
        _touchUpOrigPixelBuffer = null;
        _touchUpDisplayBuffer = null;
        _touchUpBgBuffer = null;

        // Post-processing and the undo entry run once per finished stroke, not per mouse move. The
        // undo label follows the active tool.
        if (wasPainting && _rawResultImage != null)
        {
            // Re-run post-processing on the edited result
            RunPostProcessingPipeline(false, false, false);

            // Save undo state
            bool isEraser = _touchUpMode == TouchUpMode.Eraser;
            SaveCurrentState(isEraser ? "Eraser" : "Restore");

            _touchUpPoints.Clear();
        }
    }

    private void DeactivateTouchUpTool()
    {
        // Resets the mode and stops any stroke without baking it, so an unfinished stroke's buffer
        // is dropped and _rawResultImage keeps its last committed value.
        _touchUpMode = TouchUpMode.None;
        _isTouchUpPainting = false;
        _touchUpPoints.Clear();

        // Clear paintable pixel buffers to avoid memory bloat when tool is deactivated
        _touchUpPixelBuffer = null;
        _touchUpOrigPixelBuffer = null;
        _touchUpDisplayBuffer = null;

        // Both tool icons return to the dimmed opacity and their buttons lose the highlight, since
        // neither tool is active.
        if (txtEraserIcon != null) txtEraserIcon.Opacity = 0.6;
        if (txtRestoreIcon != null) txtRestoreIcon.Opacity = 0.6;

        if (btnEraserBorder != null)
        {
            btnEraserBorder.Background = System.Windows.Media.Brushes.Transparent;
        }

        if (btnRestoreBorder != null)
        {
            btnRestoreBorder.Background = System.Windows.Media.Brushes.Transparent;
        }

        AnimateTouchUpOptions(false);

        if (brushCursorCanvas != null)
        {
            brushCursorCanvas.Visibility = Visibility.Collapsed;
        }

        // Restore normal cursor when deactivating
        if (imgResult != null)
        {
            imgResult.Cursor = System.Windows.Input.Cursors.Arrow;
        }
    }

    private void InitializeCoreComponents()
    {
        // Each component is created only while its field is null, so repeated calls are cheap and
        // event handlers are subscribed just once.
        if (_pointManager == null)
        {
            _pointManager = new InteractionPointManager(maxPoints: 20);
            _pointManager.PointsChanged += PointManager_PointsChanged;
        }

        if (_overlayRenderer == null)
        {
            _overlayRenderer = new MaskOverlayRenderer();
        }

        if (_maskEditor == null)
        {
            _maskEditor = new MaskEditor();
            _maskEditor.MaskChanged += MaskEditor_MaskChanged;
        }

        // Ensure BiRefNet is initialized first as the other processors use it
        if (_birefnet == null)
        {
            _birefnet = new BiRefNetProcessor("nobg_quality.cfm", isMatting: false, outputPreSigmoid: false);
        }

        if (_processor == null)
        {
            _processor = new OnnxBackgroundRemover(_birefnet, null, null);
        }

        if (_autoMaskGenerator == null)
        {
            _autoMaskGenerator = new AutoMaskGenerator(_birefnet);
        }
    }

    private void InitializeSAMComponents()
    {
        // The core components, including the point manager that drives SAM predictions, are
        // ensured before the SAM processor is created.
        InitializeCoreComponents();

        if (_samProcessor == null)
        {
            _samProcessor = new SAMProcessor();
            _samProcessor.StatusChanged += SAMProcessor_StatusChanged;
        }
    }

    private void SAMProcessor_StatusChanged(object? sender, string status)
    {
    }

    /// <summary>
    /// Refines a mask with MODNet, but only when both models are available and a face is detected
    /// at confidence 0.7 or above. Every other outcome returns the input mask unchanged. On success
    /// the input mask and the matte are disposed, so callers must keep only the returned image.
    /// </summary>
    private async Task<SixLabors.ImageSharp.Image<L8>> TryApplyMODNetEnhancement(
        string imagePath,
        SixLabors.ImageSharp.Image<L8> mask,
        bool useGpu,
        CancellationToken cancellationToken = default)
    {
        try
        {
            if (!FaceDetector.IsModelAvailable())
            {
                return mask; // Silent skip if YuNet not available
            }

            // Load settings for Comfort Mode
            var settings = UserSettings.LoadSettings();
            bool comfortMode = settings.ComfortMode;

            // Initialize face detector if needed
            if (_faceDetector == null)
            {
                // The detector and the MODNet processor are cached in fields and loaded once.
                // Later calls skip loading while IsReady is true.
                _faceDetector = new FaceDetector();
            }

            // Load face detector
            if (!_faceDetector.IsReady)
            {
                await _faceDetector.LoadModelAsync(useGpu, cancellationToken, comfortMode);
            }

            // Detect faces
            var faceResult = await _faceDetector.DetectFacesAsync(imagePath, confidenceThreshold: 0.7f, cancellationToken);

            if (!faceResult.Success || faceResult.Faces.Count == 0)
            {
                return mask; // No faces found, skip MODNet
            }

            // Initialize MODNet processor if needed
            if (!MODNetProcessor.IsModelAvailable())
            {
                return mask; // Silent skip if MODNet not available
            }

            if (_modnetProcessor == null)
            {
                _modnetProcessor = new MODNetProcessor();
            }

            // Load MODNet
            if (!_modnetProcessor.IsReady)
            {
                await _modnetProcessor.LoadModelAsync(useGpu, cancellationToken, comfortMode);
            }

            // Generate alpha matte
            var modnetResult = await _modnetProcessor.GenerateMatteAsync(imagePath, cancellationToken);

            if (!modnetResult.Success || modnetResult.AlphaMatte == null)
            {
                return mask; // MODNet failed, use original mask
            }

            // Combine the AI mask with the MODNet matte
            var finalMask = MODNetProcessor.CombineMaskWithMatte(mask, modnetResult.AlphaMatte, null, 15);
            modnetResult.AlphaMatte.Dispose();
            mask.Dispose();
            return finalMask;
        }
        catch (Exception)
        {
            return mask; // All failures handled silently, use original mask
        }
    }

    /// <summary>
    /// Runs on every change to the selection points. It first redraws the markers and then, unless
    /// a mask state is being restored, runs SAM and merges the new mask.
    /// </summary>
    private async void PointManager_PointsChanged(object? sender, EventArgs e)
    {
        // Draw the selected points over the original
        selectionCanvas.Children.Clear();
        // Markers are drawn into a drawing whose viewbox equals the image's render size, so point
        // coordinates map one to one onto the rectangle covering the image.
        if (_pointManager!.HasPoints && _overlayRenderer != null && _originalImage != null)
        {
            var pointsDrawing = new DrawingGroup();
            using (var dc = pointsDrawing.Open())
                _overlayRenderer.RenderPoints(dc, _pointManager.Points, new Rect(imgOriginal.RenderSize), _originalImage.PixelWidth, _originalImage.PixelHeight);
            var pointsMarks = new System.Windows.Shapes.Rectangle { Width = imgOriginal.ActualWidth, Height = imgOriginal.ActualHeight,
                Fill = new DrawingBrush(pointsDrawing) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(imgOriginal.RenderSize) } };
            // Offsets the marker layer by the image's position inside the canvas, so markers line
            // up when the image is centred or inset.
            var imageOffset = imgOriginal.TranslatePoint(new Point(), selectionCanvas);
            Canvas.SetLeft(pointsMarks, imageOffset.X);
            Canvas.SetTop(pointsMarks, imageOffset.Y);
            selectionCanvas.Children.Add(pointsMarks);
            selectionCanvas.Visibility = Visibility.Visible;
        }

        // While a saved mask state is restored, only the markers are redrawn. No prediction runs
        // and no undo entry is added.
        if (_restoringMaskState)
        {
            return;
        }

        // Run SAM prediction with accumulated points
        if (_pointManager!.HasPoints)
        {
            if (_samProcessor?.IsReady == true)
            {
                var result = _samProcessor.GenerateMask(_pointManager.Points);

                if (result.Success && result.Mask != null)
                {
                    // Combine with existing mask in MaskEditor
                    var currentMode = GetSelectedCombineMode();
                    
                    // Suppress overlay updates while the repaired mask is prepared
                    _repairingMaskOverlay = true;
                    
                    // The flag makes MaskEditor_MaskChanged ignore the change this call triggers.
                    // The overlay is instead shown by the repaired fade-in below.
                    _maskEditor?.SetSAMMask(result.Mask, currentMode);

                    // SetSAMMask triggers MaskChanged, but we suppress it with flag to prevent
                    // instant second paint (which would duplicate the UI update logic).
                    // Instead, we wait for it to be repaired and then show the smooth reveal.
                    
                    await ShowRepairedMaskOverlayAsync(result.Mask);
                    
                    // The undo entry is saved only after the overlay step completes, including
                    // when it was cancelled or failed.
                    SaveMaskState("Selection");
                    UpdateAutoMaskAvailability();
                }
            }
        }
    }

    private void MaskEditor_MaskChanged(object? sender, EventArgs e)
    {
        // Either flag means the overlay is being handled elsewhere, so no overlay update is made
        // for this change.
        if (_repairingMaskOverlay)
        {
            return;
        }

        if (_clearingMaskData)
        {
            return;
        }

        // Refresh overlay to show changes
        if (_maskEditor?.CurrentMask != null)
        {
            UpdateMaskOverlay(_maskEditor.CurrentMask);
        }
    }

    private async Task ShowRepairedMaskOverlayAsync(SixLabors.ImageSharp.Image<L8> rawSamMask)
    {
        // A newer selection cancels any repair still running, so only the latest mask reaches the
        // overlay.
        _maskRepairCts?.Cancel();
        _maskRepairCts = new CancellationTokenSource();
        var repairToken = _maskRepairCts.Token;

        _repairingMaskOverlay = true;
        if (imgMaskOverlay != null)
        {
            // Passing null removes any running fade so the local opacity of 0 takes effect. The
            // overlay stays hidden until the repaired mask is ready.
            imgMaskOverlay.BeginAnimation(OpacityProperty, null);
            imgMaskOverlay.Opacity = 0;
        }

        try
        {
            // The repair works on a copy, so rawSamMask, which was already handed to the mask
            // editor, is not changed. The repair runs off the UI thread.
            var maskToRepair = rawSamMask.Clone();
            await Task.Run(() =>
            {
                repairToken.ThrowIfCancellationRequested();
                RepairSAMMask(maskToRepair);
            }, repairToken);

            // Checked again after the await, because a newer call may have cancelled this one
            // while the repair was running.
            repairToken.ThrowIfCancellationRequested();

            UpdateMaskOverlay(maskToRepair);
            
            if (imgMaskOverlay != null)
            {
                var fadeAnimation = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(350),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                imgMaskOverlay.BeginAnimation(OpacityProperty, fadeAnimation);
            }
            
            maskToRepair.Dispose();
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception)
        {
        }
        finally
        {
            // The suppression flag is cleared on success, cancellation or error, so later mask
            // changes update the overlay again.
            _repairingMaskOverlay = false;
        }
    }

    private void UpdateMaskOverlay()
    {
        if (_maskEditor?.CurrentMask != null)
        {
            UpdateMaskOverlay(_maskEditor.CurrentMask);
        }
    }

    /// <summary>
    /// The overlay is drawn at the size of whichever image control is showing, either the original
    /// or the result. It does nothing until that control has a source.
    /// </summary>
    private void UpdateMaskOverlay(SixLabors.ImageSharp.Image<L8> mask)
    {
        if (imgMaskOverlay == null || _overlayRenderer == null)
            return;

        // Get the currently displayed image control
        Image? currentImageControl = _showingOriginal ? imgOriginal : imgResult;
        if (currentImageControl?.Source == null)
            return;

        // Each side is at least 1 pixel, so a control that has not been laid out yet still yields
        // a valid bitmap size.
        int width = Math.Max(1, (int)(currentImageControl.ActualWidth));
        int height = Math.Max(1, (int)(currentImageControl.ActualHeight));

        // Create overlay bitmap
        var overlayBitmap = _overlayRenderer.CreateOverlayBitmap(mask, width, height);
        imgMaskOverlay.Source = overlayBitmap;

        // Match the size of the displayed image
        imgMaskOverlay.Width = currentImageControl.ActualWidth;
        imgMaskOverlay.Height = currentImageControl.ActualHeight;
        imgMaskOverlay.Visibility = Visibility.Visible;
    }

    private MaskEditor.MaskCombineMode GetSelectedCombineMode()
    {
        // Always return SAMGuidedKeep
        return MaskEditor.MaskCombineMode.SAMGuidedKeep;
    }

    /// <summary>
    /// Maps editor combine modes to the processor's modes of the same name. Any other value falls
    /// back to AIOnly.
    /// </summary>
    private OnnxBackgroundRemover.MaskCombineMode ConvertToProcessorCombineMode(MaskEditor.MaskCombineMode mode)
    {
        return mode switch
        {
            MaskEditor.MaskCombineMode.SAMOnly => OnnxBackgroundRemover.MaskCombineMode.SAMOnly,
            MaskEditor.MaskCombineMode.AIOnly => OnnxBackgroundRemover.MaskCombineMode.AIOnly,
            MaskEditor.MaskCombineMode.Union => OnnxBackgroundRemover.MaskCombineMode.Union,
            MaskEditor.MaskCombineMode.Intersection => OnnxBackgroundRemover.MaskCombineMode.Intersection,
            MaskEditor.MaskCombineMode.SAMRefinement => OnnxBackgroundRemover.MaskCombineMode.SAMRefinement,
            MaskEditor.MaskCombineMode.SAMGuidedKeep => OnnxBackgroundRemover.MaskCombineMode.SAMGuidedKeep,
            MaskEditor.MaskCombineMode.SAMGuidedRemove => OnnxBackgroundRemover.MaskCombineMode.SAMGuidedRemove,
            _ => OnnxBackgroundRemover.MaskCombineMode.AIOnly
        };
    }
}
