/*
 * Handles the editing controls of the background-removal tab: aspect-ratio crops, resetting
 * options, background blur and image fit, the reveal animation, the model dropdown, output paths,
 * status toasts and output presets. Most handlers follow one pattern. They return early while
 * _isLoadingOverrides or _isRestoringState is set, then rerun RunPostProcessingPipeline or replace
 * the shown image, then record an undo step with SaveCurrentState unless a saved state is being
 * replayed. Image work reads _postProcessedImage and falls back to _rawResultImage, and the pixel
 * helpers return frozen bitmaps so they can be built on a worker thread and shown on the UI
 * thread. Choosing a preset snapshots the user's settings once, so that choosing None can put them
 * back.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

using Selmelia.Utilities;

namespace Selmelia.Views;

public partial class RemoveBackgroundTab : UserControl
{
    /// <summary>
    /// Maps the echo-direction combo index to a direction: 0 Right, 1 Left, 2 Up, 3 Down. Any other
    /// index, including -1 when nothing is selected, falls back to Right, which is the same
    /// direction as index 0, the one the reset handler selects.
    /// </summary>
    private static EchoEffectProcessor.Direction GetEchoDirection(int selectedIndex)
    {
        return selectedIndex switch
        {
            0 => EchoEffectProcessor.Direction.Right,
            1 => EchoEffectProcessor.Direction.Left,
            2 => EchoEffectProcessor.Direction.Up,
            3 => EchoEffectProcessor.Direction.Down,
            _ => EchoEffectProcessor.Direction.Right,
        };
    }
    /// <summary>
    /// Round-trips a WPF bitmap through ImageSharp: convert it, apply the echo copies, then convert
    /// back. Both ImageSharp images are disposed when the method returns, so the converted bitmap
    /// must not depend on them afterwards. Freezing the output lets it be handed between threads.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource ApplyEchoBitmap(
        System.Windows.Media.Imaging.BitmapSource source, int copies, int direction, int distance, float opacity)
    {
        using var image = BitmapSourceToImageSharp(source);
        var dir = GetEchoDirection(direction);
        using var result = EchoEffectProcessor.Apply(image, copies, dir, distance, opacity);
        var bitmap = ImageSharpToBitmapSource(result);
        bitmap.Freeze();
        return bitmap;
    }
    private void AspectRatio_Click(object sender, RoutedEventArgs e)
    {
        // Nothing can be cropped until a removal has produced at least one result.
        if (_postProcessedImage == null && _rawResultImage == null) return;

        // Buttons carry their ratio in Tag as "width:height". For example "16:9" splits into 16
        // and 9. A missing tag, a tag without exactly one colon or a non-integer part makes the
        // click do nothing.
        string? tag = (sender as Button)?.Tag?.ToString();
        if (string.IsNullOrEmpty(tag)) return;

        var parts = tag.Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], out int tw) || !int.TryParse(parts[1], out int th)) return;

        // The double cast avoids integer division: "16:9" gives about 1.778 instead of 1, and
        // "4:3" gives 1.333.
        double targetRatio = (double)tw / th;
        ApplyAspectRatioCrop(targetRatio);
    }

    private void AspectRatioReset_Click(object sender, RoutedEventArgs e)
    {
        // The reset takes effect by rebuilding through RunPostProcessingPipeline. That needs the
        // raw removal output, so the handler returns when there is none.
        if (_rawResultImage == null) return;
        RunPostProcessingPipeline(false, false, true);
        // Undo entries are recorded only for user actions, not while a saved state is being
        // replayed.
        if (!_isRestoringState) SaveCurrentState("Reset Aspect Ratio");
    }

    private void btnResetAllOptions_Click(object sender, RoutedEventArgs e)
    {
        // While _isLoadingOverrides is set, handlers such as ImageFitMode_Changed and
        // BackgroundBlur_ValueChanged return early. This keeps the many control changes below from
        // each triggering a pipeline run or an undo entry. The finally block clears the flag even
        // if a step throws.
        _isLoadingOverrides = true;
        try
        {
            if (rbTransparent != null) rbTransparent.IsChecked = true;
            _backgroundColor = System.Windows.Media.Colors.White;
            if (colorPreview != null) colorPreview.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            _gradientStartColor = System.Windows.Media.Colors.White;
            _gradientEndColor = System.Windows.Media.Colors.Black;
            if (gradientStartPreview != null) gradientStartPreview.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            if (gradientEndPreview != null) gradientEndPreview.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Black);
            _gradientAngle = 45;
            _backgroundImagePath = null;
            _userBrowsedBackgroundPath = null;
            // Index -1 clears the library choice before UpdateImageLibraryPreview redraws the
            // preview.
            _libraryBackgroundIndex = -1;
            UpdateImageLibraryPreview();
            if (sliderBackgroundBlur != null) sliderBackgroundBlur.Value = 20;
            AnimateImageFitOptions(false);
            if (sliderEdgeFeather != null) sliderEdgeFeather.Value = 0;
            if (sliderEdgeSmooth != null) sliderEdgeSmooth.Value = 0;
            if (chkAddShadow != null) chkAddShadow.IsChecked = false;
            if (sliderShadowBlur != null) sliderShadowBlur.Value = 12;
            if (sliderShadowOpacity != null) sliderShadowOpacity.Value = 40;
            if (chkAddOutline != null) chkAddOutline.IsChecked = false;
            if (sliderOutlineThickness != null) sliderOutlineThickness.Value = 2;
            if (sliderOutlineOpacity != null) sliderOutlineOpacity.Value = 100;
            _outlineColor = System.Windows.Media.Colors.White;
            if (outlineColorPreview != null) outlineColorPreview.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            if (chkAddReflection != null) chkAddReflection.IsChecked = false;
            if (sliderReflectionOpacity != null) sliderReflectionOpacity.Value = 50;
            if (sliderReflectionOffset != null) sliderReflectionOffset.Value = 0;
            if (chkAddEcho != null) chkAddEcho.IsChecked = false;
            if (sliderEchoCopies != null) sliderEchoCopies.Value = 3;
            if (sliderEchoDistance != null) sliderEchoDistance.Value = 20;
            if (sliderEchoOpacity != null) sliderEchoOpacity.Value = 40;
            if (cmbEchoDirection != null) cmbEchoDirection.SelectedIndex = 0;
            if (chkAutoEnhance != null) chkAutoEnhance.IsChecked = false;
            if (chkSmartCrop != null) chkSmartCrop.IsChecked = false;
            if (sliderCropPadding != null) sliderCropPadding.Value = 10;
            if (sliderBrightness != null) sliderBrightness.Value = 0;
            if (sliderContrast != null) sliderContrast.Value = 0;
            if (sliderSaturation != null) sliderSaturation.Value = 0;
        }
        finally
        {
            _isLoadingOverrides = false;
        }

        // Once every control holds its default, one pipeline run and one "Reset All Options" entry
        // cover the whole reset. With no result yet, the defaults simply wait for the next image.
        if (_rawResultImage != null)
        {
            RunPostProcessingPipeline(false, false,
                true);
            if (!_isRestoringState) SaveCurrentState("Reset All Options");
        }
    }

    /// <summary>
    /// Crops the edited result when there is one, else the raw output. Because the crop is stored
    /// back into _postProcessedImage, repeated clicks crop further. Example: 1000×500 at 1:1
    /// becomes 500×500, and a following 16:9 click makes it 500×281.
    /// </summary>
    private async void ApplyAspectRatioCrop(double targetRatio)
    {
        var source = _postProcessedImage ?? _rawResultImage;
        if (source == null) return;

        // The pixel work runs on a thread-pool thread, and WPF lets a bitmap be read there only if
        // it is frozen. The await resumes on the UI thread, which the field and control updates
        // below need.
        var cropped = await Task.Run(() => CropToAspectRatio(source, targetRatio));
        if (cropped != null)
        {
            _postProcessedImage = cropped;
            ApplyBackgroundToResult(cropped);
            AnimateCrossfade(imgResult.Source, false);
            if (!_isRestoringState) SaveCurrentState("Aspect Ratio Crop");
        }
    }

    private static System.Windows.Media.Imaging.BitmapSource? CropToAspectRatio(
        System.Windows.Media.Imaging.BitmapSource source, double targetRatio)
    {
        // Keeps the full length of one axis and trims the other. An image wider than the target
        // keeps its height; a taller one keeps its width. Example: 1000×500 at ratio 1 gives a
        // 500×500 crop at x 250, y 0.
        int w = source.PixelWidth, h = source.PixelHeight;
        int cropW, cropH;

        // Crop to target ratio, centered
        if ((double)w / h > targetRatio)
        {
            cropH = h;
            // The int casts truncate, so the crop can fall a pixel short of the exact ratio. A
            // width of 500 at 16:9 gives a height of 281 rather than 281.25.
            cropW = (int)(h * targetRatio);
        }
        else
        {
            cropW = w;
            cropH = (int)(w / targetRatio);
        }

        int cropX = (w - cropW) / 2;
        int cropY = (h - cropH) / 2;
        // These clamps keep the rectangle inside the bitmap, as CroppedBitmap requires. Each
        // branch above already keeps the crop within the image, so the offsets start out
        // non-negative.
        cropX = Math.Max(0, cropX);
        cropY = Math.Max(0, cropY);
        cropW = Math.Min(cropW, w - cropX);
        cropH = Math.Min(cropH, h - cropY);

        // A very thin image can truncate one side to zero. For example, 1 pixel wide at ratio 2
        // gives a height of (int)0.5 = 0, and the original is then returned uncropped.
        if (cropW <= 0 || cropH <= 0) return source;

        var cropped = new System.Windows.Media.Imaging.CroppedBitmap(source,
            new System.Windows.Int32Rect(cropX, cropY, cropW, cropH));

        // Wrapping the crop in a BitmapFrame and freezing it lets the result pass from the worker
        // thread to the UI thread.
        var frame = System.Windows.Media.Imaging.BitmapFrame.Create(cropped);
        frame.Freeze();
        return frame;
    }

    /// <summary>
    /// Calculates what percentage of the total image area the cutout's bounding box occupies.
    /// Returns 0-100. High fill = cutout nearly fills the image, low fill = lots of empty space around it.
    /// </summary>
    private static double CalculateFrameFill(System.Windows.Media.Imaging.BitmapSource source)
    {
        if (source == null) return 0;
        int w = source.PixelWidth, h = source.PixelHeight;
        if (w <= 0 || h <= 0) return 0;

        // Converting to Bgra32 fixes the layout at four bytes per pixel with alpha in the fourth
        // byte, whatever the source format. That is why y * stride + x * 4 + 3 addresses alpha;
        // stride w * 4 has no padding.
        var formatConverted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int stride = w * 4;
        var pixels = new byte[stride * h];
        formatConverted.CopyPixels(pixels, stride, 0);

        // The minimums start past the far edges and the maximums at 0. A bitmap with no pixel
        // above the threshold therefore leaves each maximum below its minimum, which the check
        // below reports as 0.
        int minX = w, maxX = 0, minY = h, maxY = 0;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                byte alpha = pixels[y * stride + x * 4 + 3];
                // The threshold is alpha above 10 out of 255; fainter pixels do not widen the box.
                if (alpha > 10) // semi-transparent counts too
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }

        if (maxX < minX || maxY < minY) return 0; // nothing visible

        // The bounds are inclusive, hence the +1. Example: in a 100×100 image whose opaque pixels
        // span 10 to 59 on both axes, the box is 50×50, so fill = 2500 / 10000 × 100 = 25.
        double bbW = maxX - minX + 1;
        double bbH = maxY - minY + 1;
        double bbArea = bbW * bbH;
        double frameArea = (double)w * h;

        // Fill = how much of the total image space the cutout's bounding box occupies
        return (bbArea / frameArea) * 100.0;
    }

    /// <summary>
    /// Adjusts the frame size so the cutout occupies approximately targetFillPercent% of the total image.
    /// Crops the image around the cutout's bounding box to achieve the target fill ratio.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapSource AdjustToTargetFill(
        System.Windows.Media.Imaging.BitmapSource source, double targetFillPercent)
    {
        // Finds the inclusive bounding box of pixels with alpha above 10, the same scan
        // CalculateFrameFill uses. It then crops a smaller frame, keeping the source's
        // proportions, around that box.
        int w = source.PixelWidth, h = source.PixelHeight;

        var formatConverted = new System.Windows.Media.Imaging.FormatConvertedBitmap(
            source, System.Windows.Media.PixelFormats.Bgra32, null, 0);
        int stride = w * 4;
        var pixels = new byte[stride * h];
        formatConverted.CopyPixels(pixels, stride, 0);

        // Find bounding box
        int minX = w, maxX = 0, minY = h, maxY = 0;
        for (int y = 0; y < h; y++)
        {
            for (int x = 0; x < w; x++)
            {
                byte alpha = pixels[y * stride + x * 4 + 3];
                if (alpha > 10)
                {
                    if (x < minX) minX = x;
                    if (x > maxX) maxX = x;
                    if (y < minY) minY = y;
                    if (y > maxY) maxY = y;
                }
            }
        }

        if (maxX < minX || maxY < minY) return source; // no object

        double bbW = maxX - minX + 1;
        double bbH = maxY - minY + 1;
        double bbArea = bbW * bbH;
        double frameArea = (double)w * h;
        // The method returns the source unchanged when the fill is at least the target minus one
        // percentage point, and that includes any fill above the target. So it only ever shrinks
        // the frame and never adds space around the cutout.
        double currentFill = (bbArea / frameArea) * 100.0;

        // If already within 1% of target, don't adjust
        if (currentFill >= targetFillPercent - 1.0) return source;

        // We need to shrink the frame so cutout fills more.
        // New frame area = bbArea / (targetFill/100)
        // Scale factor: sqrt(currentFill / targetFill)
        double scale = Math.Sqrt(currentFill / targetFillPercent);

        // Scaling both sides by sqrt(current/target) scales the area by current/target, which
        // brings the fill to the target. Example: a 1000×1000 image with a 200×200 box has a fill
        // of 4. A target of 16 gives scale 0.5, a 500×500 frame and a fill of 40000 / 250000 = 16.
        int newW = (int)(w * scale);
        int newH = (int)(h * scale);

        // Ensure minimum padding around bounding box (at least 2px)
        newW = Math.Max(newW, (int)bbW + 4);
        newH = Math.Max(newH, (int)bbH + 4);
        // The frame is never smaller than the box plus 4 pixels per axis, nor larger than the
        // image. With a long, thin box the minimum can change the frame's proportions.
        newW = Math.Min(newW, w);
        newH = Math.Min(newH, h);

        // Center on the bounding box center
        int bbCenterX = (minX + maxX) / 2;
        int bbCenterY = (minY + maxY) / 2;

        // Continuing the example, a box spanning 400 to 599 has its center at 499, so cropX = 499
        // - 250 = 249. The clamp below slides the frame inward when the box sits near an edge,
        // which keeps the frame inside the bitmap but no longer centered on the box.
        int cropX = bbCenterX - newW / 2;
        int cropY = bbCenterY - newH / 2;

        // Clamp to image bounds
        cropX = Math.Clamp(cropX, 0, w - newW);
        cropY = Math.Clamp(cropY, 0, h - newH);
        newW = Math.Min(newW, w - cropX);
        newH = Math.Min(newH, h - cropY);

        if (newW <= 0 || newH <= 0) return source;

        var cropped = new System.Windows.Media.Imaging.CroppedBitmap(source,
            new System.Windows.Int32Rect(cropX, cropY, newW, newH));

        var frame = System.Windows.Media.Imaging.BitmapFrame.Create(cropped);
        frame.Freeze();
        return frame;
    }

    // ===== Image Fit / Background Blur Events =====

    private void ImageFitMode_Changed(object sender, RoutedEventArgs e)
    {
        // Control changes made during a bulk reset are ignored; the reset redraws once at its end.
        if (_isLoadingOverrides) return;
        if (_rawResultImage != null)
        {
            AnimateBackgroundChange();
            if (!_isRestoringState) SaveCurrentState("Change Image Fit");
        }
    }

    private void BackgroundBlur_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
        // The label is updated before the early returns, so it tracks the slider even during a
        // reset or when no image is loaded.
        if (txtBackgroundBlur != null && sliderBackgroundBlur != null)
            txtBackgroundBlur.Text = $"{(int)sliderBackgroundBlur.Value}%";
        if (_isLoadingOverrides) return;
        // The pipeline reruns only when there is a result and the image-background option is
        // checked.
        if (_rawResultImage == null || rbImage?.IsChecked != true) return;

        // The timer is created once and reused. Its Tick handler stops the timer first, so each
        // burst of slider movement yields exactly one pipeline run and one undo entry.
        if (_bgBlurDebounceTimer == null)
        {
            _bgBlurDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100)
            };

            _bgBlurDebounceTimer.Tick += (_, _) =>
            {
                _bgBlurDebounceTimer.Stop();
                RunPostProcessingPipeline(false, false,
                    true);
                if (!_isRestoringState) SaveCurrentState("Adjust Background Blur");
            };
        }

        // Stop followed by Start restarts the 100 ms wait on every value change. Continuous
        // dragging keeps postponing the run until the slider rests for 100 ms.
        _bgBlurDebounceTimer.Stop();
        _bgBlurDebounceTimer.Start();
    }

    private void AnimateRevealTransition()
    {
        // Settings are read on every call, so a change to ReduceMotion applies to the next reveal.
        var cfg = UserSettings.LoadSettings();
        imgResult.Visibility = Visibility.Visible;
        previewModeIndicator.Visibility = Visibility.Visible;
        txtPreviewMode.Text = T("Result");
        _showingOriginal = false;

        // With ReduceMotion, the result appears at once and the original is hidden without
        // animation.
        if (cfg.ReduceMotion)
        {
            imgOriginal.Visibility = Visibility.Collapsed;
            imgResult.Opacity = 1;
            return;
        }

        // Both images overlap for 400 ms while the result fades in and the original fades out.
        imgResult.Opacity = 0;
        imgOriginal.Visibility = Visibility.Visible;

        var revealAnim = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 0, To = 1, Duration = TimeSpan.FromMilliseconds(400),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        var hideAnim = new System.Windows.Media.Animation.DoubleAnimation
        {
            From = 1, To = 0, Duration = TimeSpan.FromMilliseconds(400),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
        };
        // A finished animation keeps holding its final value, so without clearing it imgOriginal
        // would stay at opacity 0. Removing the animation and setting Opacity to 1 makes the
        // original fully visible the next time it is shown.
        hideAnim.Completed += (_, _) =>
        {
            imgOriginal.Visibility = Visibility.Collapsed;
            imgOriginal.BeginAnimation(OpacityProperty, null);
            imgOriginal.Opacity = 1;
        };

        imgResult.BeginAnimation(OpacityProperty, revealAnim);
        imgOriginal.BeginAnimation(OpacityProperty, hideAnim);
    }
    private Selmelia.Utilities.OnnxBackgroundRemover.Model GetSelectedModel()
    {
        // Falls back to Quality when nothing is selected, when the item has no string Tag, or when
        // the Tag is not a Model enum name.
        var tag = (cbModel?.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Tag as string;
        return tag != null && Enum.TryParse<Selmelia.Utilities.OnnxBackgroundRemover.Model>(tag, out var t)
            ? t : Selmelia.Utilities.OnnxBackgroundRemover.Model.Quality;
    }

    private void SetModelComboBox(Selmelia.Utilities.OnnxBackgroundRemover.Model tier)
    {
        if (cbModel == null) return;
        string tag = tier.ToString();
        // Setting _isRestoringState makes cbModel_SelectionChanged return without writing
        // settings, so a selection made in code does not overwrite the stored preference. If no
        // item's Tag matches the tier's name, the selection stays as it was.
        _isRestoringState = true;
        try
        {
            foreach (System.Windows.Controls.ComboBoxItem item in cbModel.Items)
            {
                if (item.Tag is string t && t == tag)
                {
                    cbModel.SelectedItem = item;
                    break;
                }
            }
        }
        finally
        {
            _isRestoringState = false;
        }
    }

    private void cbModel_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // Selections made in code under _isRestoringState are not persisted.
        if (_isRestoringState) return;
        // Don't save RemBgModel == "PortraitVideo" as a sticky preference; it will
        // revert to the previously-selected image model next time.
        if (cbModel?.SelectedItem == _portraitVideoItem) return;
        // Each user choice is written to settings right away, as the enum name that
        // GetSelectedModel returns.
        var settings = UserSettings.LoadSettings();
        settings.RemBgModel = GetSelectedModel().ToString();
        UserSettings.SaveSettings(settings);
    }

    /// <summary>True when the user has chosen the PortraitVideo pseudo-model.</summary>
    private bool IsPortraitVideoModelSelected()
    {
        // The null check matters: if no Portrait item was ever created and nothing is selected,
        // both sides would be null and compare equal.
        return cbModel?.SelectedItem == _portraitVideoItem && _portraitVideoItem != null;
    }

    private void UpdateModelDropdownForAnimatedMedia(bool isAnimated)
    {
        if (cbModel == null) return;

        // The Portrait entry is offered only for animated media when RvmProcessor reports its
        // model available. In every other case it is taken out.
        if (isAnimated && Selmelia.Utilities.RvmProcessor.IsModelAvailable())
        {
            var current = cbModel.SelectedItem as System.Windows.Controls.ComboBoxItem;
            // The current tag is remembered so the earlier model can be reselected once the
            // Portrait entry is removed.
            _modelBeforeAnimatedMedia = current?.Tag as string;

            // The item is created once and reused, so Contains and the equality checks elsewhere
            // all see the same instance.
            _portraitVideoItem ??= new System.Windows.Controls.ComboBoxItem { Content = "Portrait", Tag = "PortraitVideo" };
            if (!cbModel.Items.Contains(_portraitVideoItem))
            {
                // Insert before the "Quality" entry
                int insertAt = -1;
                // The Portrait entry goes just before the Quality item when that exists, else at
                // the end of the list.
                for (int i = 0; i < cbModel.Items.Count; i++)
                {
                    if (cbModel.Items[i] is System.Windows.Controls.ComboBoxItem ci && ci.Tag as string == "Quality")
                    { insertAt = i; break; }
                }
                if (insertAt >= 0) cbModel.Items.Insert(insertAt, _portraitVideoItem);
                else cbModel.Items.Add(_portraitVideoItem);
            }
        }
        else
        {
            if (_portraitVideoItem != null && cbModel.Items.Contains(_portraitVideoItem))
            {
                // Removing the selected item clears the combo's selection. So when Portrait was
                // selected, the earlier model is reselected under _isRestoringState, and that
                // restore is not saved as a preference.
                bool wasSelected = cbModel.SelectedItem == _portraitVideoItem;
                cbModel.Items.Remove(_portraitVideoItem);
                if (wasSelected && _modelBeforeAnimatedMedia != null)
                {
                    _isRestoringState = true;
                    foreach (System.Windows.Controls.ComboBoxItem item in cbModel.Items)
                    {
                        if (item.Tag as string == _modelBeforeAnimatedMedia)
                        { cbModel.SelectedItem = item; break; }
                    }
                    _isRestoringState = false;
                }
            }
            // The remembered tag is dropped in every non-animated case, so an old choice is not
            // reused later.
            _modelBeforeAnimatedMedia = null;
        }
    }


    /// <summary>Returns the temp output path for the given input file.</summary>
    private string GetTempOutputPath(string inputPath)
    {
        // Example: an input named cat.jpg maps to cat_nobg.png in a QuickRemove folder under the
        // temp path. Inputs with the same base name get the same path. CreateDirectory does
        // nothing when the folder already exists.
        string tempDir = Path.Combine(Path.GetTempPath(), "QuickRemove");
        Directory.CreateDirectory(tempDir);
        return Path.Combine(tempDir, Path.GetFileNameWithoutExtension(inputPath) + "_nobg.png");
    }

    /// <summary>Creates a timestamped output directory near the source files' location.</summary>
    private string GetBatchOutputDirectory()
    {
        // Expects _imageFiles to hold at least one item, since the else branch reads
        // _imageFiles[0]. Files extracted to the temp zip folder send output next to their
        // archive, or to the desktop if that archive is gone. Other files send it to the first
        // file's folder.
        string baseDir;

        // If the first file is in the temp zip folder, find the original archive's directory
        if (_imageFiles.Count > 0 && IsInTempZipDir(_imageFiles[0].FilePath))
        {
            // Check if the archive source path exists; use its directory
            if (!string.IsNullOrEmpty(_archiveSourcePath) && File.Exists(_archiveSourcePath))
            {
                baseDir = Path.GetDirectoryName(_archiveSourcePath)!;
            }
            else
            {
                // Archive no longer on disk; fall back to the desktop
                baseDir = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            }
        }
        else
        {
            baseDir = Path.GetDirectoryName(_imageFiles[0].FilePath)!;
        }

        // Folder names carry the time to the second, so batches started in different seconds get
        // separate folders. A batch started in the same second reuses the existing folder, because
        // CreateDirectory accepts one that already exists.
        string timestamp = DateTime.Now.ToString("yyyy-MM-dd_HH-mm-ss");
        string outputDir = Path.Combine(baseDir, $"QuickRemove_Output_{timestamp}");
        Directory.CreateDirectory(outputDir);
        return outputDir;
    }

    /// <summary>
    /// Extracts the relative subdirectory from a ZIP-sourced file's RelativePath.
    /// Returns null for non-ZIP files or files at the ZIP root level.
    /// </summary>
    private static string? GetRelativeSubdirectory(ImageFileItem item)
    {
        // Example: a RelativePath of shoes/red/a.png gives the shoes and red subfolders joined
        // with the platform separator. A bare a.png yields an empty directory name, which is
        // returned as null, as is an item without a RelativePath.
        if (string.IsNullOrEmpty(item.RelativePath))
            return null;

        string? dir = Path.GetDirectoryName(item.RelativePath);
        return string.IsNullOrEmpty(dir) ? null : dir;
    }

    /// <summary>Checks if a file path is inside the app's temp zip extraction directory.</summary>
    private static bool IsInTempZipDir(string filePath)
    {
        // This is a plain, case-insensitive prefix test on the path string.
        string tempZipDir = Path.Combine(Path.GetTempPath(), "QuickRemove_Zip");
        return filePath.StartsWith(tempZipDir, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Minimum time between two progress updates from a frame-processing callback.</summary>
    private const int ProgressThrottleMs = 100;

    /// <summary>Loads an item's processed result: the raw transparent output when still on disk, else the saved output.</summary>
    private static System.Windows.Media.Imaging.BitmapSource GetOrRestitchResult(ImageFileItem item)
    {
        // Prefers the raw transparent output when its path is set and the file exists, else
        // OutputPath. OutputPath must then point to an existing file, or ReadAllBytes throws.
        string path = !string.IsNullOrEmpty(item.RawTransparentPath) && File.Exists(item.RawTransparentPath)
            ? item.RawTransparentPath : item.OutputPath;
        var bitmap = new System.Windows.Media.Imaging.BitmapImage();
        bitmap.BeginInit();
        // OnLoad decodes the in-memory copy during EndInit, so no file handle stays open and the
        // file can later be replaced or deleted. Freezing allows the bitmap to be used from any
        // thread.
        bitmap.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        bitmap.StreamSource = new MemoryStream(File.ReadAllBytes(path));
        bitmap.EndInit();
        bitmap.Freeze();
        return bitmap;
    }

    /// <summary>Shows a message in the status line under the options, then fades it out.</summary>
    private void ShowBottomBarToast(string message, int durationMs)
    {
        // Removing any running fade first lets a new message appear at full opacity, even if an
        // earlier fade is midway.
        txtClipboardStatus.BeginAnimation(OpacityProperty, null);
        txtClipboardStatus.Opacity = 1;
        txtClipboardStatus.Text = message;

        // The fade starts after durationMs and lasts 300 ms, or 0 ms with ReduceMotion. With 4000,
        // the message stays for 4 s and is gone by 4.3 s.
        var fadeOut = new System.Windows.Media.Animation.DoubleAnimation(1, 0,
            TimeSpan.FromMilliseconds(UserSettings.LoadSettings().ReduceMotion ? 0 : 300))
        {
            BeginTime = TimeSpan.FromMilliseconds(durationMs),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
        };
        fadeOut.Completed += (_, _) =>
        {
            // If a newer toast has replaced the text, this completion leaves it alone. Otherwise
            // it removes the animation, empties the text and restores Opacity 1 for the next
            // message.
            if (txtClipboardStatus.Text != message) return; // a newer message took over
            txtClipboardStatus.BeginAnimation(OpacityProperty, null);
            txtClipboardStatus.Text = string.Empty;
            txtClipboardStatus.Opacity = 1;
        };
        txtClipboardStatus.BeginAnimation(OpacityProperty, fadeOut);
    }

    /// <summary>Reminds the user that a fresh result is only a preview until it is saved.</summary>
    private void ShowSaveFirstMessage()
    {
        ShowBottomBarToast(T("Not saved yet. Click Save Image to keep the result."), 4000);
    }

    /// <summary>
    /// Re-applies the licence tier to the tab's gated controls: locked features stay clickable
    /// (their handlers show the upgrade prompt) but are dimmed.
    /// </summary>
    public void UpdateGatedControlStates()
    {
        // Locked controls are dimmed to 0.5 and unlocked ones shown at 1. The values are computed
        // per call, so calling again after a licence change updates them.
        double basicOpacity = LicenseGateHelper.IsBasicOrHigher() ? 1.0 : 0.5;
        double proOpacity = LicenseGateHelper.IsProOrHigher() ? 1.0 : 0.5;
        if (chkAutoEnhance != null) chkAutoEnhance.Opacity = basicOpacity;
        if (chkAddOutline != null) chkAddOutline.Opacity = basicOpacity;
        if (rbGradient != null) rbGradient.Opacity = basicOpacity;
        if (rbImage != null) rbImage.Opacity = basicOpacity;
        if (btnEraserBorder != null) btnEraserBorder.Opacity = basicOpacity;
        if (btnRestoreBorder != null) btnRestoreBorder.Opacity = basicOpacity;
        if (chkAddReflection != null) chkAddReflection.Opacity = proOpacity;
        if (chkAddEcho != null) chkAddEcho.Opacity = proOpacity;
        if (chkWatermark != null) chkWatermark.Opacity = proOpacity;
    }


    // ===== Output Presets =====

    private void InitializeOutputPresets()
    {
        // The list order is fixed: index 0 is "None", then the marketplace presets, then four
        // built-in entries. The first two marketplace presets are free; without Basic, the rest
        // get the Basic suffix.
        var presets = MarketplacePresets.GetAll();
        cmbOutputPreset.Items.Clear();

        bool isBasic = LicenseGateHelper.IsBasicOrHigher();
        bool isPro = LicenseGateHelper.IsProOrHigher();
        // Each suffix is empty when the licence covers that tier, so a usable item's label equals
        // its clean name. The selection handler relies on this to recognise locked items.
        string basicSuffix = isBasic ? "" : LicenseTierLocalization.GetRequirementSuffix(LicenseType.Basic);
        string proSuffix = isPro ? "" : LicenseTierLocalization.GetRequirementSuffix(LicenseType.Pro);

        cmbOutputPreset.Items.Add("None");

        int index = 0;
        foreach (var p in presets)
        {
            string label = p.Name;
            if (index >= 2 && !isBasic) label += basicSuffix;
            cmbOutputPreset.Items.Add(label);
            index++;
        }

        cmbOutputPreset.Items.Add("E-Commerce White" + basicSuffix);
        cmbOutputPreset.Items.Add("Product Showcase" + basicSuffix);
        cmbOutputPreset.Items.Add("ID/Passport Photo" + proSuffix);
        cmbOutputPreset.Items.Add("Product Photo Wizard" + basicSuffix);

        // Selecting index 0 raises SelectionChanged, and for None the handler acts only if a
        // settings snapshot exists.
        cmbOutputPreset.SelectedIndex = 0;
    }

    private void cmbOutputPreset_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        // The items are plain strings, so ToString returns the shown label, including any
        // requirement suffix.
        var selectedItem = cmbOutputPreset.SelectedItem?.ToString();
        if (string.IsNullOrEmpty(selectedItem)) return;

        string cleanName = LicenseTierLocalization.RemoveRequirementSuffix(selectedItem);

        if (cleanName == "None")
        {
            // None puts back the settings captured before the first preset and drops the snapshot.
            // _isRestoringState is held through the restore and the pipeline run, after which one
            // "Reset Preset" entry is recorded. Without a snapshot there is nothing to undo.
            if (_userSettingsBeforePreset != null)
            {
                _isRestoringState = true;
                try
                {
                    RestoreUserSettings(_userSettingsBeforePreset);
                    _userSettingsBeforePreset = null;
                    RunPostProcessingPipeline(false, false,
                        true);
                }
                finally
                {
                    _isRestoringState = false;
                }
                SaveCurrentState("Reset Preset");
            }
            return;
        }

        // LICENSE GATE: Check if this effect preset requires Basic+
        if (selectedItem != cleanName)
        {
            // Preset is gated and user doesn't have the required license
            cmbOutputPreset.SelectedIndex = 0; // Reset to "None"
            // Resetting to index 0 above has already re-entered this handler with None. The Pro
            // requirement is recognised by the trimmed Pro suffix in the label; any other suffix
            // means Basic.
            bool requiresPro = selectedItem.Contains(LicenseTierLocalization.GetRequirementSuffix(LicenseType.Pro).Trim());
            LicenseGateHelper.ShowUpgradePrompt(cleanName, requiresPro ? "Pro" : "Basic", Window.GetWindow(this));
            return;
        }

        // Passport Photo Wizard opens its own dialog
        if (cleanName == "ID/Passport Photo")
        {
            // The combo returns to None before a wizard opens, so wizards act as one-off commands
            // rather than staying selected. The licence is checked again here.
            cmbOutputPreset.SelectedIndex = 0;
            if (!LicenseGateHelper.IsProOrHigher())
            {
                LicenseGateHelper.ShowUpgradePrompt("Passport Photo Wizard", "Pro", Window.GetWindow(this));
            }
            else
            {
                OpenPassportPhotoDialog();
            }
            return;
        }

        // Product Photo Wizard
        if (cleanName == "Product Photo Wizard")
        {
            cmbOutputPreset.SelectedIndex = 0;
            if (!LicenseGateHelper.IsBasicOrHigher())
            {
                LicenseGateHelper.ShowUpgradePrompt("Product Photo Wizard", "Basic", Window.GetWindow(this));
            }
            else
            {
                OpenProductPhotoWizard();
            }
            return;
        }

        // Capture current settings for restoration when switching back to "None"
        if (_userSettingsBeforePreset == null)
        {
            // The snapshot is taken only when none exists. Switching from one preset to another
            // therefore still restores the settings from before the first preset.
            _userSettingsBeforePreset = CaptureCurrentSettings();
        }

        ApplyEffectPreset(cleanName);
    }
}
