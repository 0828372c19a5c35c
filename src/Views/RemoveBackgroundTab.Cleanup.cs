/*
 * Clears the tab's loaded files and previews, and switches between the comparison slider and the
 * static preview images. The three clear handlers all go through ClearWithFadeOut. It fades
 * whichever preview element is visible over 200 ms and then calls ClearAllFiles, or calls it at
 * once when Reduce Motion is set or nothing is visible. ClearAllFiles deletes temp files, nulls
 * the cached images and paths, rebuilds the mask editor, clears undo history and resets the
 * panels. Turning compare off restores the static preview through RestorePreviewAfterCompare
 * before the slider is hidden.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Win32;
using Selmelia.Utilities;
using Selmelia.Views.Controls;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab
    {
        private void ClearFiles_Click(object sender, RoutedEventArgs e)
        {
            ClearWithFadeOut();
        }

        private void RemoveSelectedFiles_Click(object sender, RoutedEventArgs e)
        {
            // ToList takes a snapshot of the selection, so the loop below is not affected as items
            // leave _imageFiles.
            var selected = lvImageFiles.SelectedItems.Cast<ImageFileItem>().ToList();
            if (selected.Count == 0) return;

            // If all files selected, use ClearAllFiles for clean reset
            if (selected.Count >= _imageFiles.Count)
            {
                // For example, selecting 3 of 3 files lands here, so the full reset with temp
                // cleanup and fade runs instead of removing items one by one.
                ClearWithFadeOut();
                return;
            }

            // Remove only selected files
            foreach (var file in selected)
            {
                // Clean up raw transparent files
                try
                {
                    // Delete errors are swallowed so that one locked file does not stop the
                    // remaining selected items from being removed.
                    if (!string.IsNullOrEmpty(file.RawTransparentPath) && File.Exists(file.RawTransparentPath))
                        File.Delete(file.RawTransparentPath);
                }
                catch { }

                // The item leaves the list even when its temp file could not be deleted.
                _imageFiles.Remove(file);
            }

            UpdateUIForFileCount();
        }

        private void btnClearImage_Click(object sender, RoutedEventArgs e)
        {
            ClearWithFadeOut();
        }

        private void ClearWithFadeOut()
        {
            var animSettings = UserSettings.LoadSettings();

            // Determine which image is currently visible
            UIElement visibleImage = null;
            // Checks run in order: result, then original, then slider, and only the first visible
            // element fades. In compare mode after the fade-in, both images are collapsed, so the
            // slider is chosen.
            if (imgResult.Visibility == Visibility.Visible)
                visibleImage = imgResult;
            else if (imgOriginal.Visibility == Visibility.Visible)
                visibleImage = imgOriginal;
            else if (comparisonSlider.Visibility == Visibility.Visible)
                visibleImage = comparisonSlider;

            // With no visible element there is nothing to animate, so the clear happens
            // synchronously.
            if (visibleImage == null || animSettings.ReduceMotion)
            {
                ClearAllFiles();
                return;
            }

            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            // Clearing the animation releases its hold on Opacity; otherwise the final value 0
            // would keep overriding the local 1 and the element would stay invisible when the next
            // image is shown. All state stays in place until this runs after 200 ms.
            fadeOut.Completed += (s, ea) =>
            {
                visibleImage.BeginAnimation(OpacityProperty, null);
                visibleImage.Opacity = 1;
                ClearAllFiles();
            };
            visibleImage.BeginAnimation(OpacityProperty, fadeOut);
        }

        private void btnToggleCompare_Click(object sender, RoutedEventArgs e)
        {
            // IsChecked is a nullable bool, so an indeterminate state counts as off.
            _isCompareMode = btnToggleCompare.IsChecked == true;
            var animSettingsCompare = UserSettings.LoadSettings();

            // Both images are required; if either is missing, the else branch runs and forces the
            // toggle back off, for example when compare is pressed before any result exists.
            if (_isCompareMode && _originalImage != null && _resultImage != null)
            {
                // Show comparison slider instantly
                comparisonSlider.BeforeImage = _originalImage;
                comparisonSlider.AfterImage = _resultImage;
                // The slider becomes visible while the static images are still shown, so it fades
                // in over them.
                comparisonSlider.Visibility = Visibility.Visible;

                // Hide static preview images and mask overlay
                imgMaskOverlay.Visibility = Visibility.Collapsed;
                selectionCanvas.Visibility = Visibility.Collapsed;
                previewModeIndicator.Visibility = Visibility.Collapsed;

                // Fade in comparison slider (respect Reduce Motion)
                if (!animSettingsCompare.ReduceMotion)
                {
                    // Opacity is zeroed before the animation starts so the first frame does not
                    // show the slider fully opaque.
                    comparisonSlider.Opacity = 0;
                    var fadeInCompare = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    // The static images are collapsed only once the slider is fully opaque, so no
                    // blank frame appears under it.
                    fadeInCompare.Completed += (s, ea) =>
                    {
                        comparisonSlider.BeginAnimation(OpacityProperty, null);
                        comparisonSlider.Opacity = 1;
                        imgResult.Visibility = Visibility.Collapsed;
                        imgOriginal.Visibility = Visibility.Collapsed;
                    };
                    comparisonSlider.BeginAnimation(OpacityProperty, fadeInCompare);
                }
                else
                {
                    // With Reduce Motion the slider is already at full opacity, so the images can
                    // be hidden at once.
                    imgResult.Visibility = Visibility.Collapsed;
                    imgOriginal.Visibility = Visibility.Collapsed;
                }
            }
            else
            {
                // Compare OFF - restore properly using restore method
                RestorePreviewAfterCompare();

                // Fade out comparison slider
                if (!animSettingsCompare.ReduceMotion && comparisonSlider.Visibility == Visibility.Visible)
                {
                    // Fades only if the slider is showing; otherwise it is simply collapsed.
                    var fadeOutCompare = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(250))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                    };
                    // Releases the animation's hold and collapses the slider only after it has
                    // faded over the already restored preview.
                    fadeOutCompare.Completed += (s, ea) =>
                    {
                        comparisonSlider.BeginAnimation(OpacityProperty, null);
                        comparisonSlider.Opacity = 1; // Reset for next use
                        comparisonSlider.Visibility = Visibility.Collapsed;
                    };
                    comparisonSlider.BeginAnimation(OpacityProperty, fadeOutCompare);
                }
                else
                {
                    comparisonSlider.Visibility = Visibility.Collapsed;
                }
                // Resets both the flag and the button, since this branch also runs when the toggle
                // was checked but an image was missing.
                _isCompareMode = false;
                btnToggleCompare.IsChecked = false;
            }
        }

        /// <summary>
        /// Shows the result image if one exists and never the original. The mask overlay is
        /// re-shown only before removal (no raw result) and only when the mask editor holds a mask.
        /// </summary>
        private void RestorePreviewAfterCompare()
        {
            // Use the restoration method to properly restore state
            imgResult.Visibility = _resultImage != null ? Visibility.Visible : Visibility.Collapsed;
            imgOriginal.Visibility = Visibility.Collapsed;

            if (_resultImage != null)
            {
                // The mode indicator is shown only when there is a result to label.
                previewModeIndicator.Visibility = Visibility.Visible;
                txtPreviewMode.Text = T("Result");
            }

            // Restore editing overlays based on current state
            if (_rawResultImage == null)
            {
                // Pre-removal: restore mask overlay if mask exists
                if (_maskEditor?.CurrentMask != null)
                {
                    imgMaskOverlay.Visibility = Visibility.Visible;
                }
            }
        }

        // ==================== TEMP FILE CLEANUP ====================

        private void ClearAllFiles()
        {
            // Stop any playing animated media
            CleanupAnimatedMedia();
            // Animated media is stopped before any temp files are deleted.
            UpdateAnimatedMediaUI(false);
            _isFreeAnimatedMedia = false;

            // Cleanup temp HEIC files
            foreach (var tempFile in _tempHeicFiles)
            {
                // Each deletion is guarded on its own; the list is cleared afterwards whether or
                // not every delete succeeded.
                try { if (File.Exists(tempFile)) File.Delete(tempFile); }
                catch { }
            }
            _tempHeicFiles.Clear();

            // Cleanup temp image files
            CleanupImageTempFiles();

            // Cleanup raw transparent files
            CleanupRawTransparentFiles();
            // The temp cleanup helpers run before _imageFiles is cleared and the path fields are
            // nulled.
            CleanupZipTempDirs();
            _imageFiles.Clear();
            _currentInputPath = null;
            _currentOutputPath = null;
            _autoSavedOutputPath = null;
            _resultImage = null;
            _originalImage = null;
            _rawResultImage = null;
            _preEraserRawResult = null;
            _cleanAiResult = null;
            _displayResultImage = null;
            _displayOriginalImage = null;
            _batchOutputDirectory = null;
            _archiveSourcePath = null;
            _isFreeResolutionLimited = false;
            ShowResolutionLimitedNotice(false);

            // Hide Save All button when files are cleared
            btnSaveAllImages.Visibility = Visibility.Collapsed;
            // The Save All button is both hidden and disabled.
            btnSaveAllImages.IsEnabled = false;

            // Reset UI
            imgResult.Source = null;
            imgOriginal.Source = null;

            // Clear any in-flight opacity animations
            imgOriginal.BeginAnimation(OpacityProperty, null);
            // Animation holds are released before Opacity is set to 1; otherwise a running fade,
            // such as a preview fade-in, would override the local value.
            imgResult.BeginAnimation(OpacityProperty, null);
            imgOriginal.Opacity = 1;
            imgResult.Opacity = 1;

            imgResult.Visibility = Visibility.Collapsed;
            imgOriginal.Visibility = Visibility.Collapsed;

            // Hide checkerboard background
            checkerboardBackground.Visibility = Visibility.Collapsed;

            previewModeIndicator.Visibility = Visibility.Collapsed;
            imgMaskOverlay.Visibility = Visibility.Collapsed;
            imgMaskOverlay.Source = null;
            selectionCanvas.Visibility = Visibility.Collapsed;
            // Removes the shapes drawn on the selection canvas as well as hiding it.
            selectionCanvas.Children.Clear();
            brushCursorCanvas.Visibility = Visibility.Collapsed;

            // Reset comparison slider
            _isCompareMode = false;
            btnToggleCompare.IsChecked = false;
            // The compare toggle is hidden, not just unchecked, until another result exists.
            btnToggleCompare.Visibility = Visibility.Collapsed;
            comparisonSlider.Visibility = Visibility.Collapsed;

            // Clear editing state
            _pointManager?.Clear();
            _samProcessor?.ClearCache();
            _autoMaskGenerator?.ClearCache();
            // The old editor is disposed and replaced, so _maskEditor is non-null after a clear
            // but holds no mask until one is created.
            _maskEditor?.Dispose();
            _maskEditor = new MaskEditor();
            // Without this subscription, edits on the new editor would never reach
            // MaskEditor_MaskChanged.
            _maskEditor.MaskChanged += MaskEditor_MaskChanged;

            // Reset control panel to default state for next workflow
            ShowPreRemovalTools();
            ResetZoom();

            // Clear undo stack
            _undoManager.Clear();

            // Restore auto mask settings to defaults
            chkEnableAutoMask.IsEnabled = true;
            chkEnableAutoMask.Opacity = 1.0;
            var settings = UserSettings.LoadSettings();
            // The checkbox goes back to the saved AutoMaskEnabled preference, not to its last
            // state.
            chkEnableAutoMask.IsChecked = settings.AutoMaskEnabled;

            // Reset animation state
            _showingOriginal = false;

            // Update UI for empty state
            UpdateUIForFileCount();
        }

    }
}
