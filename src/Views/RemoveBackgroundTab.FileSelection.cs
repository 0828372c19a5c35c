/*
 * Keeps the image list, the preview area and the settings sidebar in step when the user picks
 * files in the background-removal tab. On a selection change, the sidebar values are first written
 * into the outgoing items' per-image overrides and the incoming item's overrides are loaded (batch
 * mode only). Then one of four previews is chosen: a finished result, a full animated-media
 * player, a cached first frame, or the original image. The async loads share `_currentInputPath`
 * as their guard: each checks that it still names the file it was started for before touching the
 * UI. `_isLoadingOverrides` is raised around every programmatic sidebar update, and the override
 * dialog writes settings to either one item or the whole multi-selection.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Selmelia.Utilities;
using Selmelia.Views.PopUpDialogs;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Acts only when `SelectedItem` is an `ImageFileItem` with a non-empty path; with a
        /// multi-selection, WPF reports the first selected item here. The order matters: overrides
        /// are saved for the deselected items before the new item's overrides overwrite the
        /// sidebar, or the outgoing values would be lost.
        /// </summary>
        private void lvImageFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            var item = lvImageFiles.SelectedItem as ImageFileItem;
            if (item != null && !string.IsNullOrEmpty(item.FilePath))
            {
                // Save sidebar values to deselected items' overrides
                foreach (var removed in e.RemovedItems)
                {
                    // `RemovedItems` can hold several entries after a range or Ctrl deselection,
                    // and each one receives the same sidebar snapshot.
                    if (removed is ImageFileItem removedItem)
                        SaveSidebarToOverrides(removedItem);
                }

                // Load overrides for newly selected item
                LoadOverridesIntoSidebar(item);

                // Raised only for the synchronous part of the switch. Async loads started below
                // keep running after the flag is cleared at the end of this method.
                _isSwitchingFiles = true;

                bool isVideo = Selmelia.Utilities.AnimatedMediaInfo.IsVideoExtension(item.FilePath);
                // A .gif counts as animated only when `IsAnimatedGif` also confirms it, so a
                // static GIF follows the still-image path and keeps its mask, sticker and
                // clipboard buttons.
                bool isAnimGif = Selmelia.Utilities.AnimatedMediaInfo.IsGifExtension(item.FilePath) &&
                                 Selmelia.Utilities.GifFrameProcessor.IsAnimatedGif(item.FilePath);
                bool isAnimatedMedia = isVideo || isAnimGif;
                // Batch means more than one file is loaded in the list, not more than one
                // selected. Batch mode never uses the full frame player.
                bool isBatch = _imageFiles.Count > 1;

                // Switch Save As button content based on file type
                UpdateSaveButtonForFileType(item.FilePath);

                // Show/hide background options based on file type
                UpdateBackgroundOptionsForFileType(isVideo, isAnimGif);

                // Clean up animated media from previous selection
                if (isBatch && _isAnimatedMedia)
                {
                    // Any player left over from an earlier animated selection is torn down first,
                    // because in batch mode a new item only ever gets a first-frame preview.
                    CleanupAnimatedMedia();
                    UpdateAnimatedMediaUI(false);
                }

                // Hide animated media controls in batch mode
                if (isBatch)
                {
                    frameScrubberPanel.Visibility = Visibility.Collapsed;
                    animatedMediaBanner.Visibility = Visibility.Collapsed;
                }

                // A result is shown only when the item is marked "Done" and its output file still
                // exists on disk. If the file was deleted, control falls through to the
                // plain-preview branch.
                if (item.Status == "Done" && !string.IsNullOrEmpty(item.OutputPath) && File.Exists(item.OutputPath))
                {
                    if (isAnimatedMedia && !isBatch)
                    {
                        // Animated media with output — load frame player
                        _currentInputPath = item.FilePath;
                        _currentOutputPath = item.OutputPath;
                        // Fire-and-forget call: the returned task is discarded, so this handler
                        // never sees its completion or failures.
                        _ = LoadAnimatedMediaAsync(item.FilePath);
                    }
                    else if (isAnimatedMedia && isBatch)
                    {
                        // Animated media in batch — show first-frame preview only
                        _currentInputPath = item.FilePath;
                        _currentOutputPath = item.OutputPath;
                        // Only the first frame is loaded; its pixels go into the original preview
                        // and the result image is cleared.
                        _ = LoadVideoPreviewFrame(item.FilePath);
                    }
                    else
                    {
                        // Show output preview
                        _currentInputPath = item.FilePath;
                        _currentOutputPath = item.OutputPath;
                        // Bumping the generation marks a new preview pass for this file before the
                        // original and the result are loaded.
                        _pipelineGeneration++;
                        // Always load the original first to avoid stale preview resolution
                        LoadOriginalQuiet(item.FilePath);
                        // Prefer the raw transparent output when it is still available
                        string resultPath = !string.IsNullOrEmpty(item.RawTransparentPath)
                            && File.Exists(item.RawTransparentPath)
                            ? item.RawTransparentPath : item.OutputPath;
                        // The raw transparent file is preferred when it still exists; otherwise
                        // the saved output is shown. `animate: false` keeps the switch instant
                        // instead of playing a reveal.
                        LoadResultPreview(resultPath, animate: false);
                    }
                    btnSaveAs.Visibility = Visibility.Visible;
                    btnSaveAs.IsEnabled = true;
                    // Mask export, sticker export, clipboard copy and the output preset apply to
                    // stills only, so they are hidden for videos and animated GIFs.
                    btnExportMask.Visibility = isAnimatedMedia ? Visibility.Collapsed : Visibility.Visible;
                    btnExportMask.IsEnabled = true;
                    btnExportSticker.Visibility = isAnimatedMedia ? Visibility.Collapsed : Visibility.Visible;
                    btnExportSticker.IsEnabled = true;
                    btnCopyClipboard.Visibility = isAnimatedMedia ? Visibility.Collapsed : Visibility.Visible;
                    btnCopyClipboard.IsEnabled = true;
                    cmbOutputPreset.Visibility = isAnimatedMedia ? Visibility.Collapsed : Visibility.Visible;
                    // Enable Save All if any completed
                    if (_imageFiles.Count > 1 && _imageFiles.Any(f => f.Status == "Done"))
                    {
                        // Save All is only ever made visible here; this branch never hides it
                        // again.
                        btnSaveAllImages.Visibility = Visibility.Visible;
                        btnSaveAllImages.IsEnabled = true;
                    }
                }
                else if (item.FilePath != _currentInputPath)
                {
                    // Reached only when the item has no usable result and differs from the file
                    // already shown. Reselecting the same unfinished file keeps the current
                    // preview. Both output paths are cleared so a later save cannot write the
                    // previous file's result.
                    _currentInputPath = item.FilePath;
                    _currentOutputPath = null;
                    _autoSavedOutputPath = null;
                    if (isAnimatedMedia && !isBatch)
                        // Full animated media player with frame scrubber
                        _ = LoadAnimatedMediaAsync(item.FilePath);
                    else if (isAnimatedMedia && isBatch)
                        // Batch mode — just show first frame preview
                        _ = LoadVideoPreviewFrame(item.FilePath);
                    else
                        LoadOriginalPreview(_currentInputPath);
                    // Without a finished result, none of the output actions apply, so every save
                    // and export control is hidden.
                    btnSaveAs.Visibility = Visibility.Collapsed;
                    btnSaveFrame.Visibility = Visibility.Collapsed;
                    btnExportMask.Visibility = Visibility.Collapsed;
                    btnCopyClipboard.Visibility = Visibility.Collapsed;
                    btnExportSticker.Visibility = Visibility.Collapsed;
                    cmbOutputPreset.Visibility = Visibility.Collapsed;
                }

                _isSwitchingFiles = false;
            }
        }

        /// <summary>
        /// The first frame is cached in the temp folder under "QuickRemove/previews". Its name
        /// combines the file name with a hash of the full path, so two "clip.mp4" files in
        /// different folders get separate previews. Frame extraction only runs when no cached PNG
        /// exists. Any exception is swallowed, which leaves the preview unchanged.
        /// </summary>
        private async Task LoadVideoPreviewFrame(string filePath)
        {
            try
            {
                // Reuse a cached preview frame if one was already extracted
                string tempDir = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "QuickRemove", "previews");
                Directory.CreateDirectory(tempDir);
                string previewPath = System.IO.Path.Combine(tempDir,
                    $"preview_{System.IO.Path.GetFileNameWithoutExtension(filePath)}_{GetPreviewPathKey(filePath)}.png");

                if (!File.Exists(previewPath))
                {
                    // Extract first frame
                    if (Selmelia.Utilities.AnimatedMediaInfo.IsVideoExtension(filePath))
                    {
                        var ffmpeg = new Selmelia.Utilities.FFmpegProcessor();
                        await ffmpeg.ExtractSingleFrameAsync(filePath, 0, 30.0, previewPath);
                    }
                    else if (Selmelia.Utilities.AnimatedMediaInfo.IsGifExtension(filePath))
                    {
                        var gif = new Selmelia.Utilities.GifFrameProcessor();
                        await gif.ExtractSingleFrameAsync(filePath, 0, previewPath);
                    }
                }

                // `_currentInputPath` is checked both before and after decoding, because the user
                // can switch files while the bitmap loads on a worker thread.
                if (File.Exists(previewPath) && _currentInputPath == filePath)
                {
                    // The bytes are read into memory and decoded with `OnLoad`, so the cached PNG
                    // is not held open. `Freeze` lets the bitmap built on the pool thread be used
                    // by the UI thread.
                    var bmp = await Task.Run(() =>
                    {
                        var b = new BitmapImage();
                        b.BeginInit();
                        b.CacheOption = BitmapCacheOption.OnLoad;
                        b.StreamSource = new MemoryStream(File.ReadAllBytes(previewPath));
                        b.EndInit();
                        b.Freeze();
                        return b;
                    });

                    // Guard: only apply if user hasn't switched away
                    if (_currentInputPath != filePath) return;
                    _originalImage = bmp;
                    _displayOriginalImage = CreateDisplayProxy(bmp);
                    // The display proxy is used when `CreateDisplayProxy` returns one; otherwise
                    // the full bitmap is shown.
                    imgOriginal.Source = _displayOriginalImage ?? _originalImage;
                    imgOriginal.Visibility = Visibility.Visible;
                    imgResult.Visibility = Visibility.Collapsed;
                    _showingOriginal = true;
                    imgResult.Source = null;
                    // Result state is cleared so toggling or saving cannot show an output that
                    // belongs to another file.
                    _resultImage = null; _rawResultImage = null;
                    checkerboardBackground.Visibility = Visibility.Collapsed;
                    txtPreviewMode.Text = T("Original");
                    previewModeIndicator.Visibility = Visibility.Visible;
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Turns the absolute path into a file-name-safe key. The path is resolved with
        /// `GetFullPath`, encoded as UTF-8 and hashed with SHA-256. `BitConverter` gives pairs like
        /// "3F-A0-…", and removing the dashes leaves 64 uppercase hex characters. A relative path
        /// is resolved against the current directory first.
        /// </summary>
        private static string GetPreviewPathKey(string filePath)
        {
            using (var sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(System.IO.Path.GetFullPath(filePath)));
                return BitConverter.ToString(hash).Replace("-", "");
            }
        }

        /// <summary>
        /// Returns when the button has not been created yet. Otherwise the label follows the same
        /// video / animated-GIF tests as the selection handler, so a static .gif gets "Save Image".
        /// </summary>
        private void UpdateSaveButtonForFileType(string filePath)
        {
            if (btnSaveAs == null) return;
            if (Selmelia.Utilities.AnimatedMediaInfo.IsVideoExtension(filePath))
                btnSaveAs.Content = T("Save Video");
            else if (Selmelia.Utilities.AnimatedMediaInfo.IsGifExtension(filePath) &&
                     Selmelia.Utilities.GifFrameProcessor.IsAnimatedGif(filePath))
                btnSaveAs.Content = T("Save GIF");
            else
                btnSaveAs.Content = T("Save Image");
        }

        /// <summary>
        /// Transparent stays visible in every case; green screen is offered only for video or
        /// animated GIF. When a static image is picked while green screen is checked, the choice
        /// moves back to transparent so a hidden option is never left selected.
        /// </summary>
        private void UpdateBackgroundOptionsForFileType(bool isVideo, bool isAnimGif)
        {
            if (rbTransparent == null || rbGreenScreen == null) return;
            if (isVideo || isAnimGif)
            {
                // Video/animated GIF: transparent and green screen
                rbTransparent.Visibility = Visibility.Visible;
                rbGreenScreen.Visibility = Visibility.Visible;
            }
            else
            {
                // Static image: transparent only
                rbTransparent.Visibility = Visibility.Visible;
                rbGreenScreen.Visibility = Visibility.Collapsed;
                // If green screen was selected, revert to transparent
                if (rbGreenScreen.IsChecked == true)
                    rbTransparent.IsChecked = true;
            }
        }

        // ==== Per-Image Asset Edit ====

        /// <summary>
        /// Snapshot current sidebar slider/toggle values to an item's OverrideSettings.
        /// Only meaningful in batch mode (≥2 files). Called when user deselects an item.
        /// </summary>
        private void SaveSidebarToOverrides(ImageFileItem item)
        {
            // With one file loaded, the sidebar itself is the only setting, so nothing is stored.
            // An existing overrides object is updated in place; otherwise a new one is created and
            // attached at the end.
            if (item == null || _imageFiles.Count <= 1) return;

            var ov = item.OverrideSettings ?? new ImageOverrideSettings();

            // Edge detection
            ov.FeatherRadius = (int)(sliderEdgeFeather?.Value ?? 0);
            ov.SmoothAmount = (int)(sliderEdgeSmooth?.Value ?? 0);

            // Image enhancements
            ov.AutoEnhance = chkAutoEnhance?.IsChecked ?? false;
            ov.SmartCrop = chkSmartCrop?.IsChecked ?? false;
            ov.CropPadding = (int)(sliderCropPadding?.Value ?? 10);
            ov.Brightness = (float)(sliderBrightness?.Value ?? 0);
            ov.Contrast = (float)(sliderContrast?.Value ?? 0);
            ov.Saturation = (float)(sliderSaturation?.Value ?? 0);

            // Shadow
            ov.AddShadow = chkAddShadow?.IsChecked ?? false;
            ov.ShadowBlur = (float)(sliderShadowBlur?.Value ?? 30);
            ov.ShadowOpacity = (float)(sliderShadowOpacity?.Value ?? 50);
            // Contact shadow has no sidebar control here and is written as false on every
            // snapshot.
            ov.AddContactShadow = false;

            // Outline
            ov.AddOutline = chkAddOutline?.IsChecked ?? false;
            ov.OutlineThickness = (int)(sliderOutlineThickness?.Value ?? 3);
            ov.OutlineOpacity = (float)(sliderOutlineOpacity?.Value ?? 100);

            // Reflection
            ov.AddReflection = chkAddReflection?.IsChecked ?? false;
            ov.ReflectionOpacity = (float)(sliderReflectionOpacity?.Value ?? 50);

            // Echo
            ov.AddEcho = chkAddEcho?.IsChecked ?? false;
            ov.EchoCopies = (int)(sliderEchoCopies?.Value ?? 3);
            ov.EchoDistance = (int)(sliderEchoDistance?.Value ?? 20);
            ov.EchoOpacity = (float)(sliderEchoOpacity?.Value ?? 40);
            // The echo direction is stored as the combo box index, not as text, and
            // `LoadOverridesIntoSidebar` restores it by index.
            ov.EchoDirection = cmbEchoDirection?.SelectedIndex ?? 0;

            // Background
            if (rbSolidColor?.IsChecked == true)
            {
                ov.BackgroundType = "SolidColor";
                ov.BackgroundColor = _backgroundColor;
            }
            else if (rbGradient?.IsChecked == true)
            {
                ov.BackgroundType = "Gradient";
                ov.GradientStartColor = _gradientStartColor;
                ov.GradientEndColor = _gradientEndColor;
                ov.GradientAngle = _gradientAngle;
            }
            else if (rbImage?.IsChecked == true)
            {
                ov.BackgroundType = "Image";
                ov.BackgroundImagePath = _backgroundImagePath;
                // The fit mode is stored as the enum name, and `LoadOverridesIntoSidebar` matches
                // it against "Fit" and "Stretch".
                ov.ImageFitMode = GetSelectedImageFitMode().ToString();
                ov.BackgroundBlurPercent = (int)(sliderBackgroundBlur?.Value ?? 0);
                // True only when no library background is chosen (index -1) and no browsed file is
                // set, meaning the photo keeps its own background.
                ov.UseOriginalBackground = _libraryBackgroundIndex == -1
                                           && string.IsNullOrEmpty(_userBrowsedBackgroundPath);
            }
            else if (rbGreenScreen?.IsChecked == true)
            {
                ov.BackgroundType = "GreenScreen";
            }
            else
            {
                ov.BackgroundType = "Transparent";
            }

            // Needed when `ov` was just created; for an existing object it reassigns the same
            // instance.
            item.OverrideSettings = ov;
        }

        /// <summary>
        /// Applies current sidebar values to ALL selected items (Ctrl/bulk mode).
        /// </summary>
        private void SaveSidebarToAllSelected()
        {
            // Runs only for a multi-selection. Each selected item gets the current sidebar values,
            // subject to the same more-than-one-file rule inside `SaveSidebarToOverrides`.
            if (lvImageFiles?.SelectedItems == null || lvImageFiles.SelectedItems.Count <= 1) return;
            foreach (var obj in lvImageFiles.SelectedItems)
            {
                if (obj is ImageFileItem fileItem)
                    SaveSidebarToOverrides(fileItem);
            }
        }

        /// <summary>
        /// Loads an item's OverrideSettings into sidebar controls.
        /// If the item has no overrides, resets sidebar to defaults.
        /// </summary>
        private void LoadOverridesIntoSidebar(ImageFileItem item)
        {
            // With one file loaded, the sidebar is left exactly as it is. An item with no
            // overrides, or none set, resets the sidebar to defaults, so it never inherits the
            // previous item's tweaks.
            if (item == null || _imageFiles.Count <= 1) return;

            var ov = item.OverrideSettings;
            if (ov == null || !ov.HasAnyOverride)
            {
                ResetSidebarToDefaults();
                return;
            }

            // Marks the control changes below as programmatic. The `finally` block clears the flag
            // even if setting a control throws.
            _isLoadingOverrides = true;
            try
            {
                // Edge detection
                if (ov.FeatherRadius.HasValue && sliderEdgeFeather != null)
                    sliderEdgeFeather.Value = ov.FeatherRadius.Value;
                if (ov.SmoothAmount.HasValue && sliderEdgeSmooth != null)
                    sliderEdgeSmooth.Value = ov.SmoothAmount.Value;

                // Image enhancements
                if (ov.AutoEnhance.HasValue && chkAutoEnhance != null)
                    chkAutoEnhance.IsChecked = ov.AutoEnhance.Value;
                if (ov.SmartCrop.HasValue && chkSmartCrop != null)
                    chkSmartCrop.IsChecked = ov.SmartCrop.Value;
                if (ov.CropPadding.HasValue && sliderCropPadding != null)
                    sliderCropPadding.Value = ov.CropPadding.Value;
                if (ov.Brightness.HasValue && sliderBrightness != null)
                    sliderBrightness.Value = ov.Brightness.Value;
                if (ov.Contrast.HasValue && sliderContrast != null)
                    sliderContrast.Value = ov.Contrast.Value;
                if (ov.Saturation.HasValue && sliderSaturation != null)
                    sliderSaturation.Value = ov.Saturation.Value;

                // Shadow
                if (ov.AddShadow.HasValue && chkAddShadow != null)
                    chkAddShadow.IsChecked = ov.AddShadow.Value;
                if (ov.ShadowBlur.HasValue && sliderShadowBlur != null)
                    sliderShadowBlur.Value = ov.ShadowBlur.Value;
                if (ov.ShadowOpacity.HasValue && sliderShadowOpacity != null)
                    sliderShadowOpacity.Value = ov.ShadowOpacity.Value;

                // Outline
                if (ov.AddOutline.HasValue && chkAddOutline != null)
                    chkAddOutline.IsChecked = ov.AddOutline.Value;
                if (ov.OutlineThickness.HasValue && sliderOutlineThickness != null)
                    sliderOutlineThickness.Value = ov.OutlineThickness.Value;
                if (ov.OutlineOpacity.HasValue && sliderOutlineOpacity != null)
                    sliderOutlineOpacity.Value = ov.OutlineOpacity.Value;

                // Reflection
                if (ov.AddReflection.HasValue && chkAddReflection != null)
                    chkAddReflection.IsChecked = ov.AddReflection.Value;
                if (ov.ReflectionOpacity.HasValue && sliderReflectionOpacity != null)
                    sliderReflectionOpacity.Value = ov.ReflectionOpacity.Value;

                // Echo
                if (ov.AddEcho.HasValue && chkAddEcho != null)
                    chkAddEcho.IsChecked = ov.AddEcho.Value;
                if (ov.EchoCopies.HasValue && sliderEchoCopies != null)
                    sliderEchoCopies.Value = ov.EchoCopies.Value;
                if (ov.EchoDistance.HasValue && sliderEchoDistance != null)
                    sliderEchoDistance.Value = ov.EchoDistance.Value;
                if (ov.EchoOpacity.HasValue && sliderEchoOpacity != null)
                    sliderEchoOpacity.Value = ov.EchoOpacity.Value;
                if (ov.EchoDirection.HasValue && cmbEchoDirection != null)
                    cmbEchoDirection.SelectedIndex = ov.EchoDirection.Value;

                // Background — only override if the item had explicit background settings
                if (ov.BackgroundType != null)
                {
                    switch (ov.BackgroundType)
                    {
                        case "SolidColor":
                            if (ov.BackgroundColor.HasValue)
                            {
                                // The colour field and its swatch are updated together, so the
                                // preview matches the value a later save will read.
                                _backgroundColor = ov.BackgroundColor.Value;
                                if (colorPreview != null)
                                    colorPreview.Background = new SolidColorBrush(_backgroundColor);
                            }
                            if (rbSolidColor != null) rbSolidColor.IsChecked = true;
                            break;
                        case "Gradient":
                            if (ov.GradientStartColor.HasValue)
                            {
                                _gradientStartColor = ov.GradientStartColor.Value;
                                if (gradientStartPreview != null)
                                    gradientStartPreview.Background = new SolidColorBrush(_gradientStartColor);
                            }
                            if (ov.GradientEndColor.HasValue)
                            {
                                _gradientEndColor = ov.GradientEndColor.Value;
                                if (gradientEndPreview != null)
                                    gradientEndPreview.Background = new SolidColorBrush(_gradientEndColor);
                            }
                            // An angle with no value keeps the current `_gradientAngle`.
                            if (ov.GradientAngle.HasValue)
                                _gradientAngle = ov.GradientAngle.Value;
                            if (rbGradient != null) rbGradient.IsChecked = true;
                            break;
                        case "Image":
                            if (!string.IsNullOrEmpty(ov.BackgroundImagePath))
                                _backgroundImagePath = ov.BackgroundImagePath;
                            // Only true clears the library choice and the browsed path. False or
                            // null leaves the current selection in place.
                            if (ov.UseOriginalBackground == true)
                            {
                                _libraryBackgroundIndex = -1;
                                _userBrowsedBackgroundPath = null;
                            }
                            if (ov.BackgroundBlurPercent.HasValue && sliderBackgroundBlur != null)
                                sliderBackgroundBlur.Value = ov.BackgroundBlurPercent.Value;
                            if (ov.ImageFitMode != null)
                            {
                                // "Fit" maps to contain and "Stretch" to stretch; any other
                                // string, including unexpected ones, selects fill.
                                switch (ov.ImageFitMode)
                                {
                                    case "Fit": if (rbFitContain != null) rbFitContain.IsChecked = true; break;
                                    case "Stretch": if (rbFitStretch != null) rbFitStretch.IsChecked = true; break;
                                    default: if (rbFitFill != null) rbFitFill.IsChecked = true; break;
                                }
                            }
                            if (rbImage != null) rbImage.IsChecked = true;
                            // Reveals the fit-mode options that belong to the image background,
                            // matching the reset, which hides them.
                            AnimateImageFitOptions(true);
                            break;
                        case "GreenScreen":
                            if (rbGreenScreen != null) rbGreenScreen.IsChecked = true;
                            break;
                        // Covers "Transparent" as well as any unrecognised type string.
                        default:
                            if (rbTransparent != null) rbTransparent.IsChecked = true;
                            break;
                    }
                }
            }
            finally
            {
                _isLoadingOverrides = false;
            }
        }

        /// <summary>
        /// Puts every sidebar control and background field back to its starting value under the
        /// same `_isLoadingOverrides` guard. For example, shadow blur becomes 12 and opacity 40,
        /// the gradient runs white to black at 45 degrees, and background blur becomes 20.
        /// </summary>
        private void ResetSidebarToDefaults()
        {
            _isLoadingOverrides = true;
            try
            {
                if (sliderEdgeFeather != null) sliderEdgeFeather.Value = 0;
                if (sliderEdgeSmooth != null) sliderEdgeSmooth.Value = 0;
                if (chkAutoEnhance != null) chkAutoEnhance.IsChecked = false;
                if (chkSmartCrop != null) chkSmartCrop.IsChecked = false;
                if (sliderCropPadding != null) sliderCropPadding.Value = 10;
                if (sliderBrightness != null) sliderBrightness.Value = 0;
                if (sliderContrast != null) sliderContrast.Value = 0;
                if (sliderSaturation != null) sliderSaturation.Value = 0;
                if (chkAddShadow != null) chkAddShadow.IsChecked = false;
                if (sliderShadowBlur != null) sliderShadowBlur.Value = 12;
                if (sliderShadowOpacity != null) sliderShadowOpacity.Value = 40;
                if (chkAddOutline != null) chkAddOutline.IsChecked = false;
                if (sliderOutlineThickness != null) sliderOutlineThickness.Value = 2;
                if (sliderOutlineOpacity != null) sliderOutlineOpacity.Value = 100;
                if (chkAddReflection != null) chkAddReflection.IsChecked = false;
                if (sliderReflectionOpacity != null) sliderReflectionOpacity.Value = 50;
                if (sliderReflectionOffset != null) sliderReflectionOffset.Value = 0;
                if (chkAddEcho != null) chkAddEcho.IsChecked = false;
                if (sliderEchoCopies != null) sliderEchoCopies.Value = 3;
                if (sliderEchoDistance != null) sliderEchoDistance.Value = 20;
                if (sliderEchoOpacity != null) sliderEchoOpacity.Value = 40;
                if (cmbEchoDirection != null) cmbEchoDirection.SelectedIndex = 0;
                if (rbTransparent != null) rbTransparent.IsChecked = true;

                _backgroundColor = Colors.White;
                if (colorPreview != null) colorPreview.Background = new SolidColorBrush(Colors.White);
                _gradientStartColor = Colors.White;
                _gradientEndColor = Colors.Black;
                if (gradientStartPreview != null) gradientStartPreview.Background = new SolidColorBrush(Colors.White);
                if (gradientEndPreview != null) gradientEndPreview.Background = new SolidColorBrush(Colors.Black);
                _gradientAngle = 45;
                _backgroundImagePath = null;
                _userBrowsedBackgroundPath = null;
                _libraryBackgroundIndex = -1;
                // Called after the image path, browsed path and library index are cleared, so the
                // library preview reflects the cleared state.
                UpdateImageLibraryPreview();
                if (sliderBackgroundBlur != null) sliderBackgroundBlur.Value = 20;
                AnimateImageFitOptions(false);
            }
            finally
            {
                _isLoadingOverrides = false;
            }
        }

        /// <summary>
        /// The clicked element's `DataContext` is the list row's item. Setting `Handled` stops the
        /// event from bubbling further, so the row does not also react to the click.
        /// </summary>
        private void OverrideIcon_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement fe)
            {
                var item = fe.DataContext as ImageFileItem;
                if (item != null)
                {
                    OpenOverrideDialog(item);
                    e.Handled = true;
                }
            }
        }

        /// <summary>
        /// Setting the owner keeps the modal dialog tied to the main window. When the clicked item
        /// belongs to a multi-selection, the dialog opens in bulk mode; otherwise only the clicked
        /// item is edited.
        /// </summary>
        private void OpenOverrideDialog(ImageFileItem item)
        {
            var dialog = new BatchImageOverrideDialog();
            var window = System.Windows.Window.GetWindow(this);
            if (window != null) dialog.Owner = window;

            var selected = lvImageFiles.SelectedItems;

            // If multiple items are selected and this item is among them, use bulk mode
            if (selected.Count > 1 && selected.Contains(item))
            {
                // In bulk mode, the dialog is seeded with the clicked item's settings, gets no
                // file name, and is told how many items it will affect.
                dialog.LoadSettings(item.OverrideSettings, null, selected.Count);
                if (dialog.ShowDialog() == true)
                {
                    foreach (var obj in selected)
                    {
                        // Each item receives its own `Clone` so that later per-item edits do not
                        // leak into the others. A result with no overrides clears every selected
                        // item to null.
                        if (obj is ImageFileItem fileItem)
                            fileItem.OverrideSettings = (dialog.Result?.HasAnyOverride ?? false)
                                ? dialog.Result.Clone()
                                : null;
                    }
                }
            }
            else
            {
                dialog.LoadSettings(item.OverrideSettings, item.FileName, 1);
                if (dialog.ShowDialog() == true)
                {
                    // A single item takes the result object directly, without cloning. An empty
                    // result is stored as null, so `HasAnyOverride` checks elsewhere treat the
                    // item as having defaults.
                    item.OverrideSettings = (dialog.Result?.HasAnyOverride ?? false) ? dialog.Result : null;
                }
            }
        }
    }
}
