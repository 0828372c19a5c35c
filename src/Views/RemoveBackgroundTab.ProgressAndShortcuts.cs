using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Linq;
using System.Text.Json;
using System.Media;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;
using Microsoft.Win32;
using Application = System.Windows.Application;
using Size = System.Windows.Size;
using MessageBoxIcon = System.Windows.MessageBoxImage;
using DataFormats = System.Windows.DataFormats;
using DragDropEffects = System.Windows.DragDropEffects;
using DataObject = System.Windows.DataObject;
using Panel = System.Windows.Controls.Panel;
using ButtonBase = System.Windows.Controls.Primitives.ButtonBase;
using Image = System.Windows.Controls.Image;
using Line = System.Windows.Shapes.Line;
using Keyboard = System.Windows.Input.Keyboard;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseWheelEventArgs = System.Windows.Input.MouseWheelEventArgs;
using UserControl = System.Windows.Controls.UserControl;
using Color = System.Windows.Media.Color;
using BackgroundDispatcher = System.Windows.Threading.Dispatcher;
using ColorConverter = System.Windows.Media.ColorConverter;
using Style = System.Windows.Style;
using Brush = System.Windows.Media.Brush;
using CheckBox = System.Windows.Controls.CheckBox;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab
    {
        /// <summary>
        /// Cleans up a SAM mask in place through a fixed chain of blurs and thresholds; each stage
        /// reads the output of the one before, so reordering changes the result. resScale ties all
        /// blur sigmas to mask size: a 1024x768 mask gives 1024 / 256 = 4.0, and a 256-pixel mask
        /// gives 1.0.
        /// </summary>
        private static void RepairSAMMask(SixLabors.ImageSharp.Image<L8> mask)
        {
            float resScale = Math.Max(mask.Width, mask.Height) / 256f;

            // Fill holes: if a pixel is surrounded by foreground and is inside it, make it foreground.
            // Only fills interior holes - boundary pixels naturally have background neighbors and are unaffected.
            using (var fillClone = mask.Clone())
            {
                // At resScale 4.0 this gives sigma 10. The clamp keeps it in 3..25 for any size.
                float fillSigma = Math.Clamp(resScale * 2.5f, 3f, 25f);
                fillClone.Mutate(ctx => ctx.GaussianBlur(fillSigma));
                // The blurred clone acts as a neighbourhood average read beside the untouched
                // value. A pixel's own write never feeds another pixel's test, because neighbours
                // come only from the clone. Pixels between the thresholds keep their value.
                mask.ProcessPixelRows(fillClone, (maskAcc, nbAcc) =>
                {
                    for (int y = 0; y < mask.Height; y++)
                    {
                        var maskRow = maskAcc.GetRowSpan(y);
                        var nbRow = nbAcc.GetRowSpan(y);
                        for (int x = 0; x < mask.Width; x++)
                        {
                            byte o = maskRow[x].PackedValue;
                            byte b = nbRow[x].PackedValue;
                            // Fill: strong fg neighbors + self not fully bg → foreground
                            if (b > 200 && o < 190)
                                maskRow[x] = new L8(255);
                            // Remove: strong bg neighbors + self not fully fg → background
                            else if (b < 40 && o > 45)
                                maskRow[x] = new L8(0);
                        }
                    }
                });
            }

            // Tight fill: fill small internal holes that didn't merge with the large background hole
            using (var tightClone = mask.Clone())
            {
                float tightSigma = Math.Clamp(resScale * 0.8f, 1.5f, 10f);
                tightClone.Mutate(ctx => ctx.GaussianBlur(tightSigma));
                mask.ProcessPixelRows(tightClone, (maskAcc, nbAcc) =>
                {
                    for (int y = 0; y < mask.Height; y++)
                    {
                        var maskRow = maskAcc.GetRowSpan(y);
                        var nbRow = nbAcc.GetRowSpan(y);
                        for (int x = 0; x < mask.Width; x++)
                        {
                            byte o = maskRow[x].PackedValue;
                            byte b = nbRow[x].PackedValue;
                            // Stricter thresholds than the first pass, so only pixels almost fully
                            // surrounded by one class flip.
                            if (b > 230 && o < 220)
                                maskRow[x] = new L8(255);
                            else if (b < 20 && o > 30)
                                maskRow[x] = new L8(0);
                        }
                    }
                });
            }

            // Blur the mask to merge SAM's sharp segmentation boundary with the actual image
            // edge. Kept small (relative to model resolution) to preserve the 1-bit bg/fg split.
            float closeSigma = Math.Clamp(resScale * 0.4f, 0.5f, 5f);
            mask.Mutate(ctx => ctx.GaussianBlur(closeSigma));

            // Boost foreground values above 80 a third of the way toward full opacity.
            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < mask.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < mask.Width; x++)
                    {
                        byte m = row[x].PackedValue;
                        if (m > 80)
                            row[x] = new L8((byte)Math.Min(255, m + (255 - m) / 3));
                    }
                }
            });

            // Second blur for a slightly wider boundary ramp before sigmoid.
            mask.Mutate(ctx => ctx.GaussianBlur(closeSigma));

            // Reduce weaker values (below 180) by a third so the edge stays a little sharper.
            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < mask.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < mask.Width; x++)
                    {
                        byte m = row[x].PackedValue;
                        // Example: 150 becomes 100 and 179 becomes 120, while 180 and above are
                        // left as they are.
                        if (m < 180) row[x] = new L8((byte)(m - m / 3));
                    }
                }
            });

            // Aggressive blur spreads boundary transitions over more pixels,
            // then a tight sigmoid converts only that narrow transition zone to soft ramp.
            // This prevents the wandering ramp that makes hair/fur boundaries stair-step.
            float smoothSigma = Math.Clamp(resScale * 0.7f, 0.8f, 10f);
            mask.Mutate(ctx => ctx.GaussianBlur(smoothSigma));

            // Sigmoid with thresholds 185/45.
            // Solid regions (far from boundary) hit 0/255 quickly — no hair loss.
            // Boundary regions get a narrow soft ramp for smooth alpha compositing.
            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < mask.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < mask.Width; x++)
                    {
                        byte m = row[x].PackedValue;
                        if (m >= 185) row[x] = new L8(255);
                        else if (m <= 45) row[x] = new L8(0);
                        else
                        {
                            // Smoothstep over 46..184, so t stays strictly between 0 and 1.
                            // Example: 115 gives t = 0.5, s = 0.5, and the byte cast truncates to
                            // 127.
                            float t = (m - 45) / 140f;
                            float s = t * t * (3f - 2f * t);
                            row[x] = new L8((byte)(s * 255f));
                        }
                    }
                }
            });

            // Edge-aware feather: blend boundary pixels with their blurred neighbors,
            // leaving fully hard regions untouched.
            using (var smoothClone = mask.Clone())
            {
                float edgeSigma = Math.Clamp(resScale * 0.8f, 0.8f, 10f);
                smoothClone.Mutate(ctx => ctx.GaussianBlur(edgeSigma));
                mask.ProcessPixelRows(smoothClone, (maskAcc, smoothAcc) =>
                {
                    for (int y = 0; y < mask.Height; y++)
                    {
                        var maskRow = maskAcc.GetRowSpan(y);
                        var smoothRow = smoothAcc.GetRowSpan(y);
                        for (int x = 0; x < mask.Width; x++)
                        {
                            byte og = maskRow[x].PackedValue;
                            byte sm = smoothRow[x].PackedValue;
                            // Only blend in the boundary ramp (0 < v < 255),
                            // leave fully hard solid regions untouched
                            if (og > 0 && og < 255)
                                maskRow[x] = new L8((byte)(sm * 0.6f + og * 0.4f));
                        }
                    }
                });
            }

            // Final snap: immediately lock near-certain pixels back to hard 0/255.
            // Keeps the boundary tight so it doesn't wander into the image.
            mask.ProcessPixelRows(accessor =>
            {
                for (int y = 0; y < mask.Height; y++)
                {
                    var row = accessor.GetRowSpan(y);
                    for (int x = 0; x < mask.Width; x++)
                    {
                        byte m = row[x].PackedValue;
                        if (m >= 240) row[x] = new L8(255);
                        else if (m <= 15) row[x] = new L8(0);
                    }
                }
            });

            // Light blur to smooth remaining aliasing.
            float aaSigma = Math.Clamp(resScale * 0.15f, 0.3f, 1.5f);
            // At resScale 4.0 this is sigma 0.6. It slightly softens the hard 0/255 edges left by
            // the snap above.
            mask.Mutate(ctx => ctx.GaussianBlur(aaSigma));
        }

        private void KeepRemoveMode_Changed(object sender, RoutedEventArgs e)
        {
        }

        // Regenerate SAM mask from current points and apply to editor canvas
        private async void RegenerateSAMMask()
        {
            // The method is async void, so nothing outside it can observe failures. Every
            // exception from mask generation or the overlay await ends up in the catch below.
            try
            {
                var result = _samProcessor.GenerateMask(_pointManager.Points);

                if (result.Success && result.Mask != null)
                {
                    var combineMode = GetSelectedCombineMode();
                    // Set before the editor receives the mask; this method does not clear it.
                    _repairingMaskOverlay = true;
                    _maskEditor?.SetSAMMask(result.Mask, combineMode);
                    await ShowRepairedMaskOverlayAsync(result.Mask);
                }
            }
            catch (Exception)
            {
                // Silently ignore mask regeneration errors
            }
        }

        // Get edge settings from UI
        private OnnxBackgroundRemover.EdgeSettings GetEdgeSettingsFromUI()
        {
            var settings = UserSettings.LoadSettings();

            // Settings are reloaded from storage on every call. If the checkbox is null, hair mode
            // is off.
            return new OnnxBackgroundRemover.EdgeSettings
            {
                FeatherRadius = 0,
                SmoothAmount = 0,
                SharpenAmount = settings.RemBgEdgeSharpening, // 0-100 - boost sharpening for crisp foreground edges
                HairFurMode = chkHairRefinement?.IsChecked ?? false, // Preserve fine hair/fur strands

                TransparentObjectMode = false,

                // Color cleanup
                ColorDecontamination = false,
                ColorDecontaminationIntensity = 0.5f,

                // Enhancement settings
                AutoEnhance = false,
                SmartCrop = false,
                SmartCropPadding = 10
            };
        }

        private void UpdateClearButtonText()
        {
            if (btnClearPoints != null)
            {
                btnClearPoints.Content = T("Clear Selection");
            }
        }

        // Called when Mask Overlay checkbox is toggled
        private void chkShowMaskOverlay_Changed(object sender, RoutedEventArgs e)
        {
        }

        // Clear button - clears mask completely (fresh start next time)
        private void btnClearPoints_Click(object sender, RoutedEventArgs e)
        {
            // Determine if this clear has a mask to undo: active points or an
            // editor mask that has been modified from whatever state we last saved.
            bool hasMaskToClear = _pointManager?.HasPoints == true || _maskEditor?.IsMaskDirty == true;
            // hasMaskToClear must be read before this call, which empties the points and resets
            // the editor mask. The undo state is saved afterwards, so it records the cleared mask.
            // An empty selection pushes no undo entry.
            ClearAllMaskData();
            UpdateAutoMaskAvailability();
            if (hasMaskToClear)
                SaveMaskState("Clear Selection");
        }

        // Shared logic: clears points, SAM cache, overlay, canvas, cursor
        private void ClearAllMaskData()
        {
            // Suppress undo-push from CanvasChanged handler while we perform a silent clear.
            _clearingMaskData = true;
            // _clearingMaskData stays true across these calls so the CanvasChanged handler does
            // not push undo states for the reset.
            _pointManager?.Clear();
            _samProcessor?.ClearCache();

            // Clear auto-mask cache
            _autoMaskGenerator?.ClearCache();

            // Clear mask editor
            _maskEditor?.ResetMask();
            _clearingMaskData = false;

            // Clear mask overlay with a fade-out
            if (imgMaskOverlay != null && imgMaskOverlay.Visibility == Visibility.Visible && imgMaskOverlay.Source != null)
            {
                var overlayToFade = imgMaskOverlay;
                var overlayFadeOut = new DoubleAnimation
                {
                    From = overlayToFade.Opacity,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(350),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                // Captures the element locally so the handler acts on the same overlay. The Source
                // is cleared only after the fade so the image stays visible while it fades.
                overlayFadeOut.Completed += (s, e) =>
                {
                    overlayToFade.Visibility = Visibility.Collapsed;
                    // Removing the animation drops its held value of 0; without this, setting
                    // Opacity = 1.0 would have no visible effect.
                    overlayToFade.BeginAnimation(OpacityProperty, null);
                    overlayToFade.Opacity = 1.0;
                    overlayToFade.Source = null;
                };
                overlayToFade.BeginAnimation(OpacityProperty, overlayFadeOut);
            }
            else if (imgMaskOverlay != null)
            {
                imgMaskOverlay.Source = null;
                imgMaskOverlay.Visibility = Visibility.Collapsed;
            }

            // Clear visual selection canvas
            if (selectionCanvas != null)
            {
                selectionCanvas.Children.Clear();
                selectionCanvas.Visibility = Visibility.Collapsed;
            }

            // Cancel any in-progress lasso drawing
            _isDrawingLasso = false;
            // Drops any half-drawn lasso so a later mouse move cannot continue it.
            _lassoPoints.Clear();
            _lassoVisual = null;

            // Restore cursor to default for this interaction mode
            UpdateCursorForMode();
        }

        // UI helper methods for progress
        private void ShowProgressSection(bool show)
        {
            if (show)
            {
                // Any HideProgressAfterDelay still waiting compares against this counter and gives
                // up once it has changed.
                _progressShowVersion++; // Invalidate any pending hide animation
                progressSection.BeginAnimation(OpacityProperty, null); // Stop any running hide animation
                txtFileInfo.Visibility = Visibility.Collapsed;
                progressSection.Visibility = Visibility.Visible;
                progressSection.Opacity = 1.0;
            }
            else
            {
                progressSection.Visibility = Visibility.Collapsed;
                txtFileInfo.Visibility = Visibility.Visible;
            }
        }

        // Hide progress section after a delay with subtle fade
        private async void HideProgressAfterDelay()
        {
            // Captured before the delay. If a new operation starts meanwhile, the version moves on
            // and this hide does nothing.
            int capturedVersion = _progressShowVersion;
            await Task.Delay(3000); // Show completion for 3 seconds

            // If ShowProgressSection(true) was called during the delay, abort - 
            // a new operation has started and this cleanup is stale
            if (capturedVersion != _progressShowVersion) return;

            // With reduced motion the section is hidden at once, with no fade.
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                ShowProgressSection(false);
                ResetProgressBar();
                return;
            }

            // Fade out progress section
            var fadeOut = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(400),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };

            fadeOut.Completed += (s, e) =>
            {
                // Double-check version again - animation can complete after new show started
                if (capturedVersion != _progressShowVersion) return;

                ShowProgressSection(false);
                ResetProgressBar();

                // Reset opacity for next time
                progressSection.BeginAnimation(OpacityProperty, null);
                // The animation is removed first so this local value takes effect for the next
                // show.
                progressSection.Opacity = 1.0;
            };

            progressSection.BeginAnimation(OpacityProperty, fadeOut);
        }

        // Start spinner rotation animation
        private void StartSpinnerAnimation()
        {
            if (spinnerRotation == null) return;

            var rotationAnimation = new DoubleAnimation
            {
                From = 0,
                To = 360,
                Duration = TimeSpan.FromSeconds(1),
                RepeatBehavior = RepeatBehavior.Forever
            };

            _spinnerStoryboard = new Storyboard();
            _spinnerStoryboard.Children.Add(rotationAnimation);
            Storyboard.SetTarget(rotationAnimation, spinnerRotation);
            Storyboard.SetTargetProperty(rotationAnimation, new PropertyPath(RotateTransform.AngleProperty));
            _spinnerStoryboard.Begin();
        }

        // Stop spinner rotation animation
        private void StopSpinnerAnimation()
        {
            if (_spinnerStoryboard != null)
            {
                _spinnerStoryboard.Stop();
                _spinnerStoryboard = null;
            }

            if (spinnerRotation != null)
            {
                spinnerRotation.Angle = 0;
            }
        }

        // Update progress bar and percentage text with optional time estimate
        private void UpdateProcessingProgress(int percent, string? message = null)
        {
            if (message != null)
            {
                _progressStatusText = message;
            }

            // Negative percent signals slow-fill mode
            if (percent < 0)
            {
                // Precondition: percent must not be int.MinValue, because Math.Abs throws
                // OverflowException for it. Example: -90 sets the target to 90 in slow-fill mode.
                _progressTarget = Math.Abs(percent);
                _progressSlowFill = true;
            }
            else
            {
                _progressTarget = percent;
                _progressSlowFill = false;
            }

            // Start the tick timer if not already running
            if (!_cachedReduceMotion)
            {
                // The timer and its handler are created once and reused, so the Tick handler is
                // never attached twice.
                if (_progressTickTimer == null)
                {
                    _progressTickTimer = new DispatcherTimer();
                    _progressTickTimer.Interval = TimeSpan.FromMilliseconds(50);
                    _progressTickTimer.Tick += ProgressTick_Handler;
                }
                if (!_progressTickTimer.IsEnabled)
                    _progressTickTimer.Start();
            }
            else
            {
                // Reduce motion — update immediately for accessibility
                if (percent > 0) // Skip negatives in instant mode
                {
                    _progressCurrent = percent;
                    progressBar.Value = percent;
                    if (overlayProgressBar != null) overlayProgressBar.Value = percent;

                    string progressText = BuildProgressMessage(percent);
                    txtProgress.Text = progressText;
                    if (txtProcessingStatus != null)
                        txtProcessingStatus.Text = progressText;
                }
            }
        }

        // Periodic tick handler for smooth progress bar filling
        private void ProgressTick_Handler(object? sender, EventArgs e)
        {
            if (_progressCurrent < _progressTarget)
            {
                int gap = _progressTarget - _progressCurrent;

                if (_progressSlowFill)
                {
                    // Slow fill: advance 1% every 2 ticks
                    _progressTickCounter++;
                    // At a 50ms interval, one step every 2 ticks is 10% per second. Progress only
                    // moves while it is below the target, so it never overshoots.
                    if (_progressTickCounter < 2) return;
                    _progressTickCounter = 0;
                    _progressCurrent += 1;
                }
                else if (gap > 10)
                {
                    // Example: a gap of 80 gives a step of 10, and a gap of 12 gives 12 / 8 = 1,
                    // raised to 2. Math.Min keeps the bar from passing the target.
                    int step = Math.Max(2, gap / 8);
                    _progressCurrent = Math.Min(_progressCurrent + step, _progressTarget);
                }
                else
                {
                    _progressCurrent += 1;
                }

                // Animate the progress bar value to the new position
                if (_progressBarAnim == null)
                {
                    // One animation instance is shared by both bars and retargeted each tick.
                    // BeginAnimation's default SnapshotAndReplace continues from the current
                    // animated value.
                    _progressBarAnim = new DoubleAnimation
                    {
                        Duration = _progressAnimDuration,
                        EasingFunction = _progressAnimEasing
                    };
                }
                _progressBarAnim.To = _progressCurrent;
                progressBar.BeginAnimation(RangeBase.ValueProperty, _progressBarAnim);
                overlayProgressBar?.BeginAnimation(RangeBase.ValueProperty, _progressBarAnim);

                // Update display text and static status
                string progressText = BuildProgressMessage(_progressCurrent);
                txtProgress.Text = progressText;
                if (txtProcessingStatus != null)
                    txtProcessingStatus.Text = progressText;
            }
            else if (_progressCurrent >= 100)
            {
                // The timer stops only at 100. Below the target it keeps ticking so the countdown
                // branch can refresh the text.
                _progressTickTimer?.Stop();
            }
            else if (_showTimeRemaining && _processingStopwatch != null)
            {
                // At target but still processing — live countdown updates
                string progressText = BuildProgressMessage(_progressCurrent);
                txtProgress.Text = progressText;
                if (txtProcessingStatus != null)
                    txtProcessingStatus.Text = progressText;
            }
        }

        // Reset progress bar and percentage
        private void ResetProgressBar()
        {
            _progressTickTimer?.Stop();
            _progressTarget = 0;
            _progressCurrent = 0;
            _progressSlowFill = false;
            _progressTickCounter = 0;
            _processingStopwatch = null;
            _showTimeRemaining = false;
            _progressStatusText = null;
            _lastDisplayedRemaining = -1;
            _lastCountdownText = null;
            _batchTotal = 0;
            _batchCompleted = 0;
            _batchFailed = 0;
            _batchProgressPrefix = null;
            // The animations are removed first, otherwise their held values would override the
            // Value = 0 set below.
            progressBar.BeginAnimation(RangeBase.ValueProperty, null);
            overlayProgressBar?.BeginAnimation(RangeBase.ValueProperty, null);
            progressBar.Value = 0;
            if (overlayProgressBar != null) overlayProgressBar.Value = 0;
        }

        // Start processing timer for time estimation
        private void StartProcessingTimer()
        {
            _processingStopwatch = Stopwatch.StartNew();
            _showTimeRemaining = true;
            _lastDisplayedRemaining = -1;
            _lastCountdownText = null;
            // Read once per run. If the settings cannot be loaded, animated progress is used.
            try { _cachedReduceMotion = UserSettings.LoadSettings().ReduceMotion; } catch { _cachedReduceMotion = false; }
        }

        // Stop processing timer
        private void StopProcessingTimer()
        {
            _processingStopwatch?.Stop();
            _showTimeRemaining = false;
        }

        // Set batch progress prefix for current file number with failure count
        private void UpdateBatchProgressPrefix(int currentFileNum, int total, int failed)
        {
            // Example: (3, 10, 1) gives "3/10 (1 failed)" with the word translated.
            string prefix = $"{currentFileNum}/{total}";
            if (failed > 0)
                prefix += $" ({failed} {T("failed")})";
            _batchProgressPrefix = prefix;
        }

        // Build a progress message with optional percentage and time info
        private string BuildProgressMessage(int currentPercent)
        {
            // Always reports completion at 100 or above, even when a custom status was set.
            if (currentPercent >= 100)
                return T("Complete!");

            // Use the status the caller set via UpdateProcessingProgress
            string task = _progressStatusText ?? (T("Processing...") + $" {currentPercent}%");

            // Append time remaining estimate
            if (_showTimeRemaining && _processingStopwatch != null)
            {
                string? timeRemaining = EstimateTimeRemaining(currentPercent);
                if (timeRemaining != null)
                    return $"{task}  {timeRemaining}";
            }

            return task;
        }

        // Estimate time remaining based on current progress
        private string? EstimateTimeRemaining(int currentPercent)
        {
            if (_processingStopwatch == null) return null;

            double elapsedSeconds = _processingStopwatch.Elapsed.TotalSeconds;
            // Gives no estimate for the first 1.5 seconds.
            if (elapsedSeconds < 1.5) return null; // Wait for stable measurements

            // Calculate per-file average for batch operations, fall back to progress-based for single files
            double totalEstimate;

            if (_batchTotal > 1)
            {
                // Batch operation - count completed AND failed as finished
                int finishedCount = _batchCompleted + _batchFailed;
                if (finishedCount == 0)
                {
                    // First file - use progress percentage
                    if (currentPercent <= 0) return null;
                    // Uses the same progress-ratio formula as the single-file case but accepts any
                    // positive percent. The elapsed time here covers the whole batch so far.
                    totalEstimate = (elapsedSeconds / (currentPercent / 100.0)) - elapsedSeconds;
                }
                else
                {
                    // Multiple files done - use average time per finished file × remaining
                    int remaining = _batchTotal - finishedCount;
                    // Example: 60s elapsed with 3 of 10 files finished gives 60 / 3 * 7 = 140s.
                    totalEstimate = (elapsedSeconds / finishedCount) * remaining;
                }
            }
            else
            {
                // Single file - use progress-based calculation
                if (currentPercent <= 3) return null;
                // Example: 10s elapsed at 25% gives 10 / 0.25 - 10 = 30s left.
                totalEstimate = (elapsedSeconds / (currentPercent / 100.0)) - elapsedSeconds;
            }

            // Ensure at least 0.5s remaining to avoid flickering "0s"
            if (totalEstimate < 0.5) totalEstimate = 0.5;

            // Exponential moving average smoothing for non-jumpy countdown.
            // When the estimate decreases (finishing faster), blend quickly (30% new) to show
            // the 5s→4s→3s countdown naturally. When it increases, resist heavily (92% old).
            double smoothed;

            // A negative value means no estimate has been shown since the last reset. Both
            // ResetProgressBar and StartProcessingTimer set it to -1, so a new run never blends
            // with the old one.
            if (_lastDisplayedRemaining < 0)
            {
                smoothed = totalEstimate;
            }
            else if (totalEstimate <= _lastDisplayedRemaining)
            {
                smoothed = _lastDisplayedRemaining * 0.7 + totalEstimate * 0.3;
            }
            else
            {
                // Increasing - heavily resist (upward jumps look confusing)
                smoothed = _lastDisplayedRemaining * 0.92 + totalEstimate * 0.08;
            }
            // Updated on every call, so repeated calls at the same progress keep drifting toward
            // the raw estimate.
            _lastDisplayedRemaining = smoothed;

            // Rounded and floored at one second, so the countdown never shows 00:00.
            string formatted = FormatCountdown(TimeSpan.FromSeconds(Math.Max(1, (int)Math.Round(smoothed))));

            // Only return a new string when the countdown value actually changes.
            if (formatted == _lastCountdownText) return _lastCountdownText;
            _lastCountdownText = formatted;
            return formatted;
        }

        // Format as countdown: mm:ss below one hour, h:mm:ss from one hour on
        private static string FormatCountdown(TimeSpan ts)
        {
            // Example: 3725s formats as 1:02:05 and 65s as 01:05. The h specifier is the hours
            // component only, so whole days are not shown.
            if (ts.TotalHours >= 1)
                return ts.ToString(@"h\:mm\:ss");
            return ts.ToString(@"mm\:ss");
        }

        // Menu trigger methods for keyboard shortcuts
        public void TriggerSave()
        {
            // Shortcuts go through IsEnabled so they follow the same availability as the buttons.
            // They call the click handlers directly with fresh event args.
            if (btnSaveAs.IsEnabled)
            {
                btnSaveAs_Click(btnSaveAs, new RoutedEventArgs());
            }
        }

        public void TriggerCopy()
        {
            if (btnCopyClipboard.IsEnabled)
            {
                btnCopyClipboard_Click(btnCopyClipboard, new RoutedEventArgs());
            }
        }

        public void TriggerUndo()
        {
            if (btnUndo.IsEnabled)
            {
                btnUndo_Click(btnUndo, new RoutedEventArgs());
            }
        }

        public void TriggerRedo()
        {
            if (btnRedo.IsEnabled)
            {
                btnRedo_Click(btnRedo, new RoutedEventArgs());
            }
        }

        public void TriggerTogglePreview()
        {
            // Toggle between original and processed view
            TogglePreviewMode();
        }

        public void TriggerClear()
        {
            if (_imageFiles.Count > 0)
            {
                ClearWithFadeOut();
            }
        }

        public void TriggerCancelProcessing()
        {
            if (_isProcessing)
            {
                // Cancellation only signals the token. The running operation decides when to stop.
                _cancellationTokenSource?.Cancel();
            }
        }

        // Select the previous file in the list
        public void SelectPreviousFile()
        {
            // Also returns when nothing is selected (index -1).
            if (_imageFiles.Count <= 1 || lvImageFiles.SelectedIndex <= 0)
                return;
            lvImageFiles.SelectedIndex--;
        }

        // Select the next file in the list
        public void SelectNextFile()
        {
            // With nothing selected (index -1), the increment selects the first file.
            if (_imageFiles.Count <= 1 || lvImageFiles.SelectedIndex >= _imageFiles.Count - 1)
                return;
            lvImageFiles.SelectedIndex++;
        }
    }
}
