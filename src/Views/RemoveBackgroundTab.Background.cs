/*
 * Restores a saved ImageEditState into this tab's background, effect and edge controls and into
 * its preview. It also handles the user's background choices and animates how the preview changes.
 * The _isRestoringState flag is shared across these methods: while it is set,
 * BackgroundOption_Changed skips the license gate and does not record undo state, so programmatic
 * radio-button changes stay silent. Every user-facing change follows the same order: update the
 * field and its swatch, force the matching radio button, call AnimateBackgroundChange only when
 * _rawResultImage exists, then call SaveCurrentState with a label. AnimateBackgroundChange relies
 * on ApplyBackgroundToResult to leave the new picture in imgResult.Source and to set the
 * checkerboard visibility.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : UserControl
    {
        /// <summary>
        /// Copies every stored setting back onto its control, then either returns the preview to
        /// the original image (no result path) or reloads the result and re-runs background and
        /// post-processing. A null state returns at once and changes nothing.
        /// </summary>
        private void RestoreState(ImageEditState? state)
        {
            if (state == null) return;

            // Both flags are raised before any control is touched. _isRestoringState must be
            // cleared on each exit, which is why it is reset before the early return further down
            // as well as at the end. _restoringMaskState only covers the mask restore, and the
            // finally clears it even if RestoreMaskFromState throws.
            _isRestoringState = true;
            _restoringMaskState = true;
            try
            {
                // Restore Mask State FIRST so it's ready if user sees original
                RestoreMaskFromState(state);
            }
            finally
            {
                _restoringMaskState = false;
            }

            // One try wraps all control assignments. A throw from any setter skips the remaining
            // settings but still lets the preview-restore part below run.
            try
            {
                // Restore Background
                if (state.BackgroundType != null)
                {
                    // Only these five strings select a radio button. Any other value leaves the
                    // current selection as it is.
                    switch (state.BackgroundType)
                    {
                        case "Transparent":
                            if (rbTransparent != null) rbTransparent.IsChecked = true;
                            break;
                        case "SolidColor":
                            if (rbSolidColor != null) rbSolidColor.IsChecked = true;
                            break;
                        case "Gradient":
                            if (rbGradient != null) rbGradient.IsChecked = true;
                            break;
                        case "Image":
                            if (rbImage != null) rbImage.IsChecked = true;
                            break;
                        case "GreenScreen":
                            if (rbGreenScreen != null) rbGreenScreen.IsChecked = true;
                            break;
                    }
                }

                // Each colour is nullable in the state. Null keeps both the current field and its
                // swatch unchanged.
                if (state.BackgroundColor.HasValue)
                {
                    _backgroundColor = state.BackgroundColor.Value;
                    if (colorPreview != null)
                        colorPreview.Background = new SolidColorBrush(_backgroundColor);
                }

                if (state.GradientStartColor.HasValue)
                {
                    _gradientStartColor = state.GradientStartColor.Value;
                    if (gradientStartPreview != null)
                        gradientStartPreview.Background = new SolidColorBrush(_gradientStartColor);
                }

                if (state.GradientEndColor.HasValue)
                {
                    _gradientEndColor = state.GradientEndColor.Value;
                    if (gradientEndPreview != null)
                        gradientEndPreview.Background = new SolidColorBrush(_gradientEndColor);
                }

                // Angle and image path are copied unconditionally, so a null path in the state
                // replaces the current one.
                _gradientAngle = state.GradientAngle;
                _backgroundImagePath = state.BackgroundImagePath;
                if (sliderBackgroundBlur != null)
                    sliderBackgroundBlur.Value = state.BackgroundBlur;

                // Clearing the library index to -1 and the browsed path happens before
                // UpdateImageLibraryPreview, so the preview is drawn from the cleared values.
                if (state.UseOriginalBackground)
                {
                    _libraryBackgroundIndex = -1;
                    _userBrowsedBackgroundPath = null;
                }

                this.UpdateImageLibraryPreview();

                // Mode 0 selects Fill, 1 Contain and 2 Stretch. Any other number leaves the
                // current fit option checked.
                switch (state.ImageFitMode)
                {
                    case 0:
                        if (rbFitFill != null) rbFitFill.IsChecked = true;
                        break;
                    case 1:
                        if (rbFitContain != null) rbFitContain.IsChecked = true;
                        break;
                    case 2:
                        if (rbFitStretch != null) rbFitStretch.IsChecked = true;
                        break;
                }

                // Slider assignments are coerced by WPF into each slider's Minimum–Maximum range,
                // so an out-of-range stored value lands on the nearest bound.
                if (chkAutoEnhance != null) chkAutoEnhance.IsChecked = state.IsEnhanceEnabled;
                if (chkSmartCrop != null) chkSmartCrop.IsChecked = state.IsSmartCropEnabled;
                if (sliderCropPadding != null) sliderCropPadding.Value = state.CropPadding;

                if (chkAddShadow != null) chkAddShadow.IsChecked = state.IsShadowEnabled;
                if (sliderShadowBlur != null) sliderShadowBlur.Value = state.ShadowBlur;
                if (sliderShadowOpacity != null) sliderShadowOpacity.Value = state.ShadowOpacity;

                if (chkAddReflection != null) chkAddReflection.IsChecked = state.IsReflectionEnabled;
                if (sliderReflectionOpacity != null) sliderReflectionOpacity.Value = state.ReflectionOpacity;
                if (sliderReflectionOffset != null) sliderReflectionOffset.Value = state.ReflectionOffset;

                if (chkAddOutline != null) chkAddOutline.IsChecked = state.IsOutlineEnabled;
                if (sliderOutlineThickness != null) sliderOutlineThickness.Value = state.OutlineThickness;
                if (sliderOutlineOpacity != null) sliderOutlineOpacity.Value = state.OutlineOpacity;
                if (state.OutlineColor.HasValue)
                {
                    _outlineColor = state.OutlineColor.Value;
                    if (outlineColorPreview != null)
                        outlineColorPreview.Background = new SolidColorBrush(_outlineColor);
                }

                if (chkAddEcho != null) chkAddEcho.IsChecked = state.IsEchoEnabled;
                if (sliderEchoCopies != null) sliderEchoCopies.Value = state.EchoCopies;
                if (sliderEchoDistance != null) sliderEchoDistance.Value = state.EchoDistance;
                if (sliderEchoOpacity != null) sliderEchoOpacity.Value = state.EchoOpacity;
                if (cmbEchoDirection != null) cmbEchoDirection.SelectedIndex = state.EchoDirection;

                if (sliderBrightness != null) sliderBrightness.Value = state.Brightness;

                if (sliderContrast != null) sliderContrast.Value = state.Contrast;

                if (sliderSaturation != null) sliderSaturation.Value = state.Saturation;

                // Without EdgeSettings the feather and smooth sliders keep their current values.
                if (state.EdgeSettings != null)
                {
                    if (sliderEdgeFeather != null) sliderEdgeFeather.Value = state.EdgeSettings.FeatherRadius;
                    if (sliderEdgeSmooth != null) sliderEdgeSmooth.Value = state.EdgeSettings.SmoothAmount;
                }
            }
            catch (Exception)
            {
                // Ignore UI binding errors during restore
            }

            // ReduceMotion is read from settings on every restore, so a change in settings applies
            // to the next undo/redo without reloading the tab.
            bool animate = !UserSettings.LoadSettings().ReduceMotion;
            // An empty result path means the state predates background removal. The output fields
            // are cleared and the tab returns to its pre-removal layout.
            if (string.IsNullOrEmpty(state.ResultImagePath))
            {
                _currentOutputPath = null;
                _rawResultImage = null;
                _resultImage = null;
                _showingOriginal = true;
                txtPreviewMode.Text = T("Original");
                previewModeIndicator.Visibility = Visibility.Visible;
                // Animated crossfade from result to original: fade the original in over the result
                if (animate && imgResult.Source != null)
                {
                    imgOriginal.Visibility = Visibility.Visible;
                    imgOriginal.Opacity = 0;
                    var fadeIn = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 0, To = 1,
                        Duration = TimeSpan.FromMilliseconds(300),
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
                    };
                    fadeIn.Completed += (s, e) =>
                    {
                        imgResult.Visibility = Visibility.Collapsed;
                        imgResult.Source = null;
                        checkerboardBackground.Visibility = Visibility.Collapsed;
                        imgOriginal.BeginAnimation(UIElement.OpacityProperty, null);
                        imgOriginal.Opacity = 1.0;
                    };
                    imgOriginal.BeginAnimation(UIElement.OpacityProperty, fadeIn);
                }
                else
                {
                    imgResult.Source = null;
                    imgOriginal.Visibility = Visibility.Visible;
                    imgResult.Visibility = Visibility.Collapsed;
                    checkerboardBackground.Visibility = Visibility.Collapsed;
                }

                // All export controls are hidden and disabled. The compare toggle is unchecked as
                // well, so its slider is not left showing over the original.
                ShowPreRemovalTools();
                btnSaveAs.Visibility = Visibility.Collapsed;
                btnSaveAs.IsEnabled = false;
                btnSaveFrame.Visibility = Visibility.Collapsed;
                btnSaveFrame.IsEnabled = false;
                btnExportMask.Visibility = Visibility.Collapsed;
                btnExportMask.IsEnabled = false;
                btnCopyClipboard.Visibility = Visibility.Collapsed;
                btnCopyClipboard.IsEnabled = false;
                btnExportSticker.Visibility = Visibility.Collapsed;
                btnExportSticker.IsEnabled = false;
                cmbOutputPreset.Visibility = Visibility.Collapsed;
                btnToggleCompare.Visibility = Visibility.Collapsed;
                if (btnToggleCompare.IsChecked == true)
                {
                    btnToggleCompare.IsChecked = false;
                    if (comparisonSlider != null) comparisonSlider.Visibility = Visibility.Collapsed;
                }

                // Reset state flags
                this.StopAllDebouncTimers();
                // The flag is cleared here because the return below skips the reset at the end of
                // the method.
                _isRestoringState = false;

                return;
            }

            // Post-removal tools are shown for any non-empty path, before checking that the file
            // still exists.
            ShowPostRemovalTools();
            btnSaveAs.Visibility = Visibility.Visible;
            btnSaveAs.IsEnabled = true;
            // Animated media only offers saving a frame. Mask export, sticker, clipboard and the
            // output preset are offered for still images only.
            if (_isAnimatedMedia)
            {
                btnSaveFrame.Visibility = Visibility.Visible;
                btnSaveFrame.IsEnabled = true;
            }
            else
            {
                btnExportMask.Visibility = Visibility.Visible;
                btnExportMask.IsEnabled = true;
                btnExportSticker.Visibility = Visibility.Visible;
                btnExportSticker.IsEnabled = true;
                btnCopyClipboard.Visibility = Visibility.Visible;
                btnCopyClipboard.IsEnabled = true;
                cmbOutputPreset.Visibility = Visibility.Visible;
            }
            // The compare toggle needs the original image to compare against.
            if (_originalImage != null)
            {
                btnToggleCompare.Visibility = Visibility.Visible;
            }

            // If the result file is gone, _currentOutputPath and _rawResultImage keep whatever
            // values they had before this restore.
            if (File.Exists(state.ResultImagePath))
            {
                _currentOutputPath = state.ResultImagePath;
                try
                {
                // Use snapshot for BG/Stroke re-application
                BitmapSource rawSource;
                // The in-memory snapshot is preferred because it holds the raw cut-out needed to
                // re-apply background and stroke. The file on disk is the fallback.
                if (state.RawResultSnapshot != null)
                {
                    rawSource = state.RawResultSnapshot;
                }
                else
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(state.ResultImagePath);
                    // OnLoad decodes the whole file during EndInit, so no stream stays open on it.
                    // IgnoreImageCache forces a fresh read when the same path was loaded before
                    // with different contents. Freeze makes the bitmap immutable.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    rawSource = bitmap;
                }
                _rawResultImage = rawSource;
                // Derived images are cleared so that the pipeline below rebuilds them from the
                // restored raw result instead of reusing stale ones.
                _preEraserRawResult = null;
                _postProcessedImage = null;

                // Capture current result for smooth background transition animation
                var oldSource = imgResult.Source;
                // The current source must be captured before ApplyBackgroundToResult replaces it.
                // It is only worth animating from when a result was actually on screen.
                bool resultWasVisible = !_showingOriginal && oldSource != null;

                // Apply Background and Effects
                ApplyBackgroundToResult();

                // Re-run the post-processing pipeline
                RunPostProcessingPipeline(false, false, false);

                imgResult.Visibility = Visibility.Visible;
                previewModeIndicator.Visibility = Visibility.Visible;
                txtPreviewMode.Text = T("Result");

                // Animate crossfade from original to result
                if (animate && _showingOriginal)
                {
                    imgOriginal.Visibility = Visibility.Visible;
                    imgOriginal.Opacity = 1.0;
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                    {
                        From = 1, To = 0,
                        Duration = TimeSpan.FromMilliseconds(300),
                        EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                    };
                    fadeOut.Completed += (s, e) =>
                    {
                        imgOriginal.Visibility = Visibility.Collapsed;
                        imgOriginal.BeginAnimation(UIElement.OpacityProperty, null);
                        imgOriginal.Opacity = 1.0;
                    };
                    imgOriginal.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                }
                else if (animate && resultWasVisible)
                {
                    // If the result was already visible, animate the background transition via old snapshot
                    AnimateBackgroundChange_WithOldSource(oldSource);
                }
                else
                {
                    imgOriginal.Visibility = Visibility.Collapsed;
                }

                // This is set after the branch choice, because the branches above test the
                // previous value of _showingOriginal.
                _showingOriginal = false;
                }
                catch (Exception)
                {
                    // Ignore result loading errors during restore
                }
            }

            // This is the end of the result path. It is reached whether or not the file existed or
            // loading threw.
            this.StopAllDebouncTimers();
            _isRestoringState = false;
        }

        /// <summary>
        /// Shared handler for the background radio buttons. It is ignored entirely while overrides
        /// load. User changes to Gradient or Image are gated by license: on refusal the selection
        /// goes back to Transparent and an upgrade prompt is shown, and the return stops this call
        /// before it animates or saves.
        /// </summary>
        private void BackgroundOption_Changed(object sender, RoutedEventArgs e)
        {
            if (_isLoadingOverrides) return;
            if (!_isRestoringState)
            {
                if (rbGradient?.IsChecked == true && !LicenseGateHelper.IsBasicOrHigher())
                {
                    rbTransparent.IsChecked = true;
                    LicenseGateHelper.ShowUpgradePrompt("Gradient Background", "Basic", Window.GetWindow(this));
                    return;
                }
                if (rbImage?.IsChecked == true && !LicenseGateHelper.IsBasicOrHigher())
                {
                    rbTransparent.IsChecked = true;
                    LicenseGateHelper.ShowUpgradePrompt("Custom Image Background", "Basic", Window.GetWindow(this));
                    return;
                }
            }

            // Fade the image fit options panel in or out
            if (imageFitOptionsPanel != null)
            {
                // The fit options are only relevant to an image background, so the panel follows
                // rbImage.
                AnimateImageFitOptions(rbImage?.IsChecked == true);
            }

            // With no raw result there is nothing to redraw. A user change is still saved so undo
            // can step back through it.
            if (_rawResultImage != null)
            {
                AnimateBackgroundChange();
            }
            if (!_isRestoringState) SaveCurrentState("Change Background");
        }

        /// <summary>
        /// Shows or hides the image fit options panel with a fade.
        /// </summary>
        private void AnimateImageFitOptions(bool show)
        {
            // A null panel does nothing. Otherwise both the MaxHeight and Opacity animations are
            // removed first, so the new fade starts from the values set here rather than from a
            // half-finished earlier one.
            if (imageFitOptionsPanel == null) return;

            // Cancel any in-flight animation
            imageFitOptionsPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            imageFitOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (show)
            {
                // A hide sets MaxHeight to 0 to collapse the panel's space, so a show must lift
                // that limit before fading in.
                imageFitOptionsPanel.MaxHeight = double.PositiveInfinity;
                imageFitOptionsPanel.Opacity = 0;

                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                fadeIn.Completed += (s, e) =>
                {
                    imageFitOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    imageFitOptionsPanel.Opacity = 1;
                };
                imageFitOptionsPanel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                // MaxHeight 0 means the panel is already hidden. Fading from 1 would briefly flash
                // it, so the method returns instead. The panel's initial MaxHeight is not 0, so
                // the first hide does fade.
                if (imageFitOptionsPanel.MaxHeight == 0)
                {
                    return;
                }

                var fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                // Layout space is only collapsed after the fade ends, so the panel stays in place
                // while it becomes transparent.
                fadeOut.Completed += (s, e) =>
                {
                    imageFitOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    imageFitOptionsPanel.Opacity = 0;
                    imageFitOptionsPanel.MaxHeight = 0;
                };
                imageFitOptionsPanel.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// Animates background change with a crossfade transition between old and new imgResult.
        /// </summary>
        private void AnimateBackgroundChange()
        {
            // With reduced motion, or with nothing currently shown, the new background is applied
            // directly with no transition.
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                ApplyBackgroundToResult();
                return;
            }

            var oldSource = imgResult.Source;
            if (oldSource == null)
            {
                ApplyBackgroundToResult();
                return;
            }

            // When the checkerboard is visible: apply the new background, put the
            // old result and checkerboard back, show the new result on
            // imgResultTransition and fade it in, then swap it into imgResult.
            if (checkerboardBackground.Visibility == Visibility.Visible)
            {
                // This value is always Visible here. It is kept so the old checkerboard can be put
                // back after ApplyBackgroundToResult possibly hides it. The new source and
                // checkerboard state are captured, imgResult is reverted to the old picture, and
                // the new one fades in on the layer above. Completion swaps the new picture into
                // imgResult and clears the layer.
                var savedCheckerboardVisibility = checkerboardBackground.Visibility;
                ApplyBackgroundToResult();
                var newSource = imgResult.Source;
                var newCheckerState = checkerboardBackground.Visibility;

                // Restore the old result and checkerboard during the transition
                imgResult.Source = oldSource;
                checkerboardBackground.Visibility = savedCheckerboardVisibility;
                // New result fades in on the transition layer
                imgResultTransition.Source = newSource;
                imgResultTransition.Opacity = 0;
                imgResultTransition.Visibility = Visibility.Visible;

                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                fadeIn.Completed += (s, e) =>
                {
                    imgResult.Source = newSource;
                    checkerboardBackground.Visibility = newCheckerState;
                    imgResultTransition.Visibility = Visibility.Collapsed;
                    imgResultTransition.BeginAnimation(UIElement.OpacityProperty, null);
                    imgResultTransition.Source = null;
                };
                imgResultTransition.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                // No checkerboard: place old source on top, apply new background underneath, fade old out.
                imgResultTransition.Source = oldSource;
                // The old picture goes on the transition layer fully opaque and visible before
                // ApplyBackgroundToResult changes imgResult. It covers the new result until it
                // fades out. Completion hides the layer, detaches its animation and drops its
                // source.
                imgResultTransition.Opacity = 1;
                imgResultTransition.Visibility = Visibility.Visible;

                ApplyBackgroundToResult();

                var fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(300),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };
                fadeOut.Completed += (s, e) =>
                {
                    imgResultTransition.Visibility = Visibility.Collapsed;
                    imgResultTransition.BeginAnimation(UIElement.OpacityProperty, null);
                    imgResultTransition.Source = null;
                };
                imgResultTransition.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        /// <summary>
        /// Each click cycles the solid colour through six presets. IndexOf uses exact Color
        /// equality, so a custom colour from the picker gives -1 and (−1+1)%6 = 0 selects White.
        /// From Gray (index 5), (5+1)%6 = 0 also wraps to White.
        /// </summary>
        private void colorPreview_Click(object sender, MouseButtonEventArgs e)
        {
            var colors = new[] { Colors.White, Colors.Black, Colors.Red, Colors.Green, Colors.Blue, Colors.Gray };
            int currentIndex = Array.IndexOf(colors, _backgroundColor);
            int nextIndex = (currentIndex + 1) % colors.Length;
            _backgroundColor = colors[nextIndex];
            colorPreview.Background = new SolidColorBrush(_backgroundColor);

            // Solid colour is forced as the active background. The flag makes
            // BackgroundOption_Changed skip its gate and its own save for this programmatic check,
            // so only the "Change Color" entry below is recorded.
            _isRestoringState = true;
            rbSolidColor.IsChecked = true;
            _isRestoringState = false;

            if (_rawResultImage != null)
            {
                AnimateBackgroundChange();
            }
            SaveCurrentState("Change Color");
        }

        private void btnOpenColorPicker_Click(object sender, RoutedEventArgs e)
        {
            // The picker opens on the current colour. Setting Owner keeps it over this tab's
            // window when one exists. Cancelling leaves the colour, the selection and the undo
            // history unchanged.
            var dialog = new ColorPickerDialog(_backgroundColor);
            var mainWindow = Window.GetWindow(this);
            if (mainWindow != null)
                dialog.Owner = mainWindow;
            if (dialog.ShowDialog() == true)
            {
                _backgroundColor = dialog.SelectedColor;
                colorPreview.Background = new SolidColorBrush(_backgroundColor);

                _isRestoringState = true;
                rbSolidColor.IsChecked = true;
                _isRestoringState = false;

                if (_rawResultImage != null)
                {
                    AnimateBackgroundChange();
                }
                SaveCurrentState("Pick Color");
            }
        }

        private void gradientStartPreview_Click(object sender, MouseButtonEventArgs e)
        {
            // A failed license gate returns before anything changes. Otherwise the start colour
            // cycles through the same six presets, with a non-preset colour wrapping to White, and
            // Gradient is forced on with the flag so only "Change Gradient Start" is saved.
            if (!LicenseGateHelper.GateFeature("Gradient Background", "Basic", Window.GetWindow(this))) return;
            var colors = new[] { Colors.White, Colors.Black, Colors.Red, Colors.Green, Colors.Blue, Colors.Gray };
            int currentIndex = Array.IndexOf(colors, _gradientStartColor);
            int nextIndex = (currentIndex + 1) % colors.Length;
            _gradientStartColor = colors[nextIndex];
            gradientStartPreview.Background = new SolidColorBrush(_gradientStartColor);

            _isRestoringState = true;
            rbGradient.IsChecked = true;
            _isRestoringState = false;

            if (_rawResultImage != null)
            {
                AnimateBackgroundChange();
            }
            SaveCurrentState("Change Gradient Start");
        }

        private void gradientEndPreview_Click(object sender, MouseButtonEventArgs e)
        {
            // Same gating, cycling and save order as the start colour, applied to the gradient's
            // end colour.
            if (!LicenseGateHelper.GateFeature("Gradient Background", "Basic", Window.GetWindow(this))) return;
            var colors = new[] { Colors.White, Colors.Black, Colors.Red, Colors.Green, Colors.Blue, Colors.Gray };
            int currentIndex = Array.IndexOf(colors, _gradientEndColor);
            int nextIndex = (currentIndex + 1) % colors.Length;
            _gradientEndColor = colors[nextIndex];
            gradientEndPreview.Background = new SolidColorBrush(_gradientEndColor);

            _isRestoringState = true;
            rbGradient.IsChecked = true;
            _isRestoringState = false;

            if (_rawResultImage != null)
            {
                AnimateBackgroundChange();
            }
            SaveCurrentState("Change Gradient End");
        }
    }
}
