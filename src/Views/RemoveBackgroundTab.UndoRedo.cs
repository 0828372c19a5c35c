/*
 * Takes and restores undo snapshots for the background-removal tab, and switches the preview
 * between the original and the result. CaptureCurrentState reads every sidebar control and colour
 * field into one ImageEditState. SaveCurrentState, SaveInitialState and SaveMaskState hand such
 * states to _undoManager, and the undo and redo buttons pass whatever state it returns to
 * RestoreState. Mask states also flatten the selection mask into a byte array and copy the point
 * prompts. RestoreMaskFromState rebuilds the mask and points from those, or clears them, fading
 * the overlay in or out over 300 ms.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.Formats.Png;
using SixLabors.ImageSharp.PixelFormats;
using WpfPoint = System.Windows.Point;
using WpfMatrix = System.Windows.Media.Matrix;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : UserControl
    {
        private void TogglePreviewMode()
        {
            // Toggling needs both images, so before any result exists the call does nothing and
            // the flag keeps its value.
            if (_resultImage == null || _originalImage == null) return;
            _showingOriginal = !_showingOriginal;
            // On the result side the checkerboard shows only while the transparent background is
            // chosen, since other backgrounds cover it.
            if (_showingOriginal) { imgOriginal.Visibility = Visibility.Visible; imgResult.Visibility = Visibility.Collapsed; checkerboardBackground.Visibility = Visibility.Collapsed; txtPreviewMode.Text = T("Original"); }
            else { imgOriginal.Visibility = Visibility.Collapsed; imgResult.Visibility = Visibility.Visible; checkerboardBackground.Visibility = rbTransparent?.IsChecked == true ? Visibility.Visible : Visibility.Collapsed; txtPreviewMode.Text = T("Result"); }
            previewModeIndicator.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// A null state from the manager means there is nothing left to undo or redo, and the view
        /// is left as it is.
        /// </summary>
        private void btnUndo_Click(object sender, RoutedEventArgs e) { var state = _undoManager.Undo(); if (state != null) RestoreState(state); }
        private void btnRedo_Click(object sender, RoutedEventArgs e) { var state = _undoManager.Redo(); if (state != null) RestoreState(state); }

        /// <summary>
        /// Radio buttons are checked in a fixed order and the first checked one wins; if none is
        /// checked or the controls are still null, the name falls back to "Transparent".
        /// </summary>
        private string GetCurrentBackgroundTypeName()
        {
            if (rbTransparent?.IsChecked == true) return "Transparent";
            if (rbSolidColor?.IsChecked == true) return "SolidColor";
            if (rbGradient?.IsChecked == true) return "Gradient";
            if (rbImage?.IsChecked == true) return "Image";
            if (rbGreenScreen?.IsChecked == true) return "GreenScreen";
            return "Transparent";
        }

        private void SaveCurrentState(string description = "Edit")
        {
            // Until an image is loaded or an input path is set there is nothing to snapshot, so no
            // state is pushed.
            if (_originalImage == null && string.IsNullOrEmpty(_currentInputPath)) return;
            _undoManager.SaveState(CaptureCurrentState(description));
        }

        /// <summary>The current result and every sidebar setting, as one undo state.</summary>
        private ImageEditState CaptureCurrentState(string description)
        {
            // Each slider read falls back to a fixed default when the control is null, such as 12
            // for shadow blur or 40 for reflection opacity. SharpenAmount is always stored as 0.
            // UseOriginalBackground is true only when no library background is chosen (index -1)
            // and no user-browsed path is set.
            return new ImageEditState { ResultImagePath = _currentOutputPath, EdgeSettings = new EdgeRefinementState { FeatherRadius = (int)(sliderEdgeFeather?.Value ?? 0), SmoothAmount = (int)(sliderEdgeSmooth?.Value ?? 0), SharpenAmount = 0 }, Timestamp = DateTime.Now, Description = description, BackgroundType = GetCurrentBackgroundTypeName(), BackgroundColor = _backgroundColor, IsEnhanceEnabled = chkAutoEnhance?.IsChecked == true, IsSmartCropEnabled = chkSmartCrop?.IsChecked == true, IsShadowEnabled = chkAddShadow?.IsChecked == true, ShadowBlur = (float)(sliderShadowBlur?.Value ?? 12), ShadowOpacity = (float)(sliderShadowOpacity?.Value ?? 40), IsReflectionEnabled = chkAddReflection?.IsChecked == true, ReflectionOpacity = (float)(sliderReflectionOpacity?.Value ?? 40), ReflectionOffset = (float)(sliderReflectionOffset?.Value ?? 0), IsOutlineEnabled = chkAddOutline?.IsChecked == true, OutlineThickness = (float)(sliderOutlineThickness?.Value ?? 3), OutlineOpacity = (float)(sliderOutlineOpacity?.Value ?? 100), OutlineColor = _outlineColor, IsEchoEnabled = chkAddEcho?.IsChecked == true, EchoCopies = (int)(sliderEchoCopies?.Value ?? 3), EchoDistance = (int)(sliderEchoDistance?.Value ?? 20), EchoOpacity = (float)(sliderEchoOpacity?.Value ?? 40), EchoDirection = cmbEchoDirection?.SelectedIndex ?? 0, Brightness = (float)(sliderBrightness?.Value ?? 0), Contrast = (float)(sliderContrast?.Value ?? 0), Saturation = (float)(sliderSaturation?.Value ?? 0), CropPadding = (float)(sliderCropPadding?.Value ?? 5), GradientStartColor = _gradientStartColor, GradientEndColor = _gradientEndColor, GradientAngle = _gradientAngle, BackgroundImagePath = _backgroundImagePath, BackgroundBlur = (float)(sliderBackgroundBlur?.Value ?? 0), ImageFitMode = GetCurrentImageFitMode(), UseOriginalBackground = _libraryBackgroundIndex == -1 && string.IsNullOrEmpty(_userBrowsedBackgroundPath), RawResultSnapshot = _rawResultImage != null ? CloneBitmapSource(_rawResultImage) : null };
        }

        private int GetCurrentImageFitMode()
        {
            // The fit choice is stored as an int: contain maps to Fit, stretch to Stretch, and
            // anything else to Fill.
            if (rbFitContain?.IsChecked == true) return (int)BackgroundCompositor.ImageFitMode.Fit;
            if (rbFitStretch?.IsChecked == true) return (int)BackgroundCompositor.ImageFitMode.Stretch;
            return (int)BackgroundCompositor.ImageFitMode.Fill;
        }

        private void SaveInitialState()
        {
            var state = CaptureCurrentState("Original");
            // The baseline state records no result path, even when _currentOutputPath is already
            // set.
            state.ResultImagePath = null;
            _undoManager.SetInitialState(state);
        }
        private void SaveMaskState(string description = "Selection")
        {
            var state = CaptureCurrentState(description);
            // HasMaskState is set even when the editor has no mask. Such a state then carries no
            // MaskData, and RestoreMaskFromState takes its clearing branch for it.
            state.HasMaskState = true;

            if (_maskEditor?.CurrentMask != null)
            {
                var maskCopy = _maskEditor.CurrentMask;
                state.MaskWidth = maskCopy.Width;
                state.MaskHeight = maskCopy.Height;
                // The mask is stored row-major, one byte per pixel, at index y * Width + x. In a 4
                // by 3 mask, pixel (1, 2) lands at 2 * 4 + 1 = 9.
                state.MaskData = new byte[maskCopy.Width * maskCopy.Height];
                maskCopy.ProcessPixelRows(acc =>
                {
                    for (int y = 0; y < maskCopy.Height; y++)
                    {
                        var row = acc.GetRowSpan(y);
                        for (int x = 0; x < maskCopy.Width; x++)
                        {
                            state.MaskData[y * maskCopy.Width + x] = row[x].PackedValue;
                        }
                    }
                });
            }

            if (_pointManager?.HasPoints == true)
            {
                // Each point is copied into a new SAMPointSnapshot, so the stored list is separate
                // from the manager's points.
                state.Points = _pointManager.ClonePoints().Select(p => new SAMPointSnapshot { X = p.X, Y = p.Y, IsPositive = p.IsPositive }).ToList();
            }

            _undoManager.SaveState(state);
        }

        private void RestoreMaskFromState(ImageEditState state)
        {
            // A mask is rebuilt only when the state holds mask bytes and an editor exists.
            // Otherwise points and overlay are cleared.
            if (state.HasMaskState && state.MaskData != null && _maskEditor != null)
            {
                var maskImage = new Image<L8>(state.MaskWidth, state.MaskHeight);
                maskImage.ProcessPixelRows(acc =>
                {
                    for (int y = 0; y < state.MaskHeight; y++)
                    {
                        var row = acc.GetRowSpan(y);
                        for (int x = 0; x < state.MaskWidth; x++)
                        {
                            // This reads the bytes with the same y * Width + x layout that
                            // SaveMaskState wrote.
                            row[x] = new L8(state.MaskData[y * state.MaskWidth + x]);
                        }
                    }
                });
                // SAMOnly is passed as the combine mode, so the rebuilt image is handed over as
                // the editor's SAM mask.
                _maskEditor.SetSAMMask(maskImage, MaskEditor.MaskCombineMode.SAMOnly);

                if (state.Points != null && _pointManager != null)
                {
                    var points = state.Points.Select(p => new SAMProcessor.PointPrompt(p.X, p.Y, p.IsPositive)).ToList();
                    _pointManager.RestorePoints(points);
                }

                // The overlay is drawn from the editor's current mask after SetSAMMask, not
                // directly from maskImage.
                UpdateMaskOverlay(_maskEditor.CurrentMask);

                if (imgMaskOverlay != null)
                {
                    imgMaskOverlay.Opacity = 0;
                    var fadeInOverlay = new System.Windows.Media.Animation.DoubleAnimation { From = 0, To = 1.0, Duration = TimeSpan.FromMilliseconds(300) };
                    fadeInOverlay.EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };
                    // When the fade ends, the animation is removed and Opacity is set to 1
                    // directly. This leaves the overlay at full opacity with no animation still
                    // attached.
                    fadeInOverlay.Completed += (s, ea) => { imgMaskOverlay.BeginAnimation(UIElement.OpacityProperty, null); imgMaskOverlay.Opacity = 1; };
                    imgMaskOverlay.BeginAnimation(UIElement.OpacityProperty, fadeInOverlay);
                }
            }
            else
            {
                _pointManager?.Clear();
                if (imgMaskOverlay != null && imgMaskOverlay.Source != null && imgMaskOverlay.Visibility == Visibility.Visible)
                {
                    // The local copy gives the Completed handler a fixed reference to the element
                    // that started fading.
                    var overlayToFade = imgMaskOverlay;
                    var fadeOut = new System.Windows.Media.Animation.DoubleAnimation { From = overlayToFade.Opacity, To = 0, Duration = TimeSpan.FromMilliseconds(300) };
                    fadeOut.EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn };
                    // Collapsing, clearing the source and resetting the mask wait until the
                    // fade-out ends, so the old mask stays visible while it fades. Opacity is put
                    // back to 1 so the next time the overlay is shown it is not transparent.
                    fadeOut.Completed += (s, ea) => { overlayToFade.Visibility = Visibility.Collapsed; overlayToFade.BeginAnimation(UIElement.OpacityProperty, null); overlayToFade.Opacity = 1; overlayToFade.Source = null; _maskEditor?.ResetMask(); };
                    overlayToFade.BeginAnimation(UIElement.OpacityProperty, fadeOut);
                }
                else if (imgMaskOverlay != null)
                {
                    // With no visible overlay there is nothing to fade, so it is cleared and the
                    // mask reset at once.
                    imgMaskOverlay.Source = null;
                    imgMaskOverlay.Visibility = Visibility.Collapsed;
                    _maskEditor?.ResetMask();
                }
                else
                {
                    _maskEditor?.ResetMask();
                }
            }
        }

        /// <summary>
        /// Stops each of the eight slider debounce timers that exists, skipping any that are null.
        /// </summary>
        private void StopAllDebouncTimers()
        {
            _shadowSliderDebounceTimer?.Stop();
            _adjustmentSliderDebounceTimer?.Stop();
            _reflectionSliderDebounceTimer?.Stop();
            _outlineSliderDebounceTimer?.Stop();
            _echoSliderDebounceTimer?.Stop();
            _edgeRefinementDebounceTimer?.Stop();
            _cropPaddingDebounceTimer?.Stop();
            _bgBlurDebounceTimer?.Stop();
        }
    }
}
