/*
 * Drives the background-removal tab's preview and its editing tools. A background image can come
 * from a file dialog or from cycling through a bundled folder of scene images, and each choice
 * updates a side-panel thumbnail, selects the Image radio button and records an undo state. Clicks
 * and Smart Brush strokes on the original image become selection points or mask strokes. Eraser
 * and Restore brushes work on the result image. Edge feather and smooth sliders are debounced
 * before the post-processing pipeline runs. Zoom, middle-button pan and crossfade helpers share
 * the `_zoomLevel`, `_isRestoringState` and `_touchUpMode` fields across these handlers.
 */
using Microsoft.Win32;
using Selmelia.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using MessageBox = System.Windows.MessageBox;
using Cursors = System.Windows.Input.Cursors;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Lets the user pick a background file. When the license gate returns false, the handler
        /// stops before a dialog is shown, so nothing in the background state changes.
        /// </summary>
        private void btnBrowseBackground_Click(object sender, RoutedEventArgs e)
        {
            if (!LicenseGateHelper.GateFeature("Custom Image Background", "Basic", Window.GetWindow(this))) return;
            var openFileDialog = new OpenFileDialog
            {
                Filter = "Image Files|*.png;*.jpg;*.jpeg;*.webp;*.bmp|All Files|*.*",
                Title = T("Select Background Image")
            };

            if (openFileDialog.ShowDialog() == true)
            {
                // The path is kept twice: `_backgroundImagePath` is the background in use, and
                // `_userBrowsedBackgroundPath` is where library cycling falls back when its index
                // wraps to -1.
                _backgroundImagePath = openFileDialog.FileName;
                _userBrowsedBackgroundPath = openFileDialog.FileName;
                // An index of -1 means no library image is selected, so the thumbnail shows the
                // browsed file and the next cycle click starts again at library entry 0.
                _libraryBackgroundIndex = -1;

                // Restore radio selection without triggering rbGrid_Checked
                _isRestoringState = true;
                rbImage.IsChecked = true;
                // Cleared right after the assignment because `EdgeRefinementSlider_ValueChanged`
                // and other handlers skip their work while this flag is true.
                _isRestoringState = false;

                UpdateImageLibraryPreview();

                // Reveal both fit options so the user can decide scale vs stretch
                AnimateImageFitOptions(show: true);

                // The crossfade only runs once a removal result exists; before that, only the
                // stored path and the radio state change.
                if (_rawResultImage != null)
                {
                    AnimateBackgroundChange();
                }
                SaveCurrentState("Change Background Image");
            }
        }

        /// <summary>
        /// Loads supported image files from the bundled scene-backgrounds folder.
        /// </summary>
        private void LoadLibraryBackgrounds()
        {
            // Cleared first so repeated loads never duplicate entries. `AddRange` only runs after
            // the whole query has finished, so a failure partway through the directory walk leaves
            // the list empty rather than partly filled.
            _libraryBackgroundPaths.Clear();
            try
            {
                string scenePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "resources", "scene-backgrounds");
                if (Directory.Exists(scenePath))
                {
                    string[] extensions = new[] { ".jpg", ".jpeg", ".png", ".bmp", ".webp" };
                    // Searches subfolders too. Extensions are lowercased so ".JPG" matches, and
                    // sorting uses only the file name, so files from different subfolders
                    // interleave alphabetically.
                    var files = Directory.GetFiles(scenePath, "*.*", SearchOption.AllDirectories)
                        .Where(f => extensions.Contains(Path.GetExtension(f).ToLowerInvariant()))
                        .OrderBy(f => Path.GetFileName(f))
                        .ToList();

                    _libraryBackgroundPaths.AddRange(files);
                }
            }
            catch (Exception)
            {
                // Silently handle directory read failures
            }
        }



        /// <summary>
        /// Updates the tiny image library thumbnail preview in the side panel.
        /// </summary>
        private void UpdateImageLibraryPreview()
        {
            // Returns quietly when the thumbnail element has not been created yet.
            if (imgLibraryPreviewThumb == null)
            {
                return;
            }

            string bgPath = null;
            // Picks the thumbnail source in a fixed order: the current library entry if the index
            // is in range, then the user-browsed file, then the input image itself. If none exists
            // on disk, the thumbnail is cleared.
            if (_libraryBackgroundIndex >= 0 && _libraryBackgroundIndex < _libraryBackgroundPaths.Count)
            {
                bgPath = _libraryBackgroundPaths[_libraryBackgroundIndex];
            }
            else if (!string.IsNullOrEmpty(_userBrowsedBackgroundPath))
            {
                bgPath = _userBrowsedBackgroundPath;
            }
            else if (!string.IsNullOrEmpty(_currentInputPath))
            {
                bgPath = _currentInputPath;
            }

            if (!string.IsNullOrEmpty(bgPath) && File.Exists(bgPath))
            {
                try
                {
                    var bitmap = new BitmapImage();
                    bitmap.BeginInit();
                    bitmap.UriSource = new Uri(bgPath, UriKind.Absolute);
                    // Decoding at 36 pixels wide keeps a large photo from being fully decoded just
                    // for a tiny swatch. The height follows the aspect ratio because only the
                    // width is set.
                    bitmap.DecodePixelWidth = 36;
                    // OnLoad reads the whole file during `EndInit`, so the file is not held open
                    // afterwards, and `Freeze` makes the bitmap read-only before it is assigned.
                    bitmap.CacheOption = BitmapCacheOption.OnLoad;
                    bitmap.EndInit();
                    bitmap.Freeze();
                    imgLibraryPreviewThumb.Source = bitmap;
                }
                catch
                {
                    imgLibraryPreviewThumb.Source = null;
                }
            }
            else
            {
                imgLibraryPreviewThumb.Source = null;
            }
        }


        /// <summary>
        /// Advances the library navigator and updates both the preview swatch and active background.
        /// </summary>
        private void imageLibraryPreview_Click(object sender, MouseButtonEventArgs e)
        {
            if (!LicenseGateHelper.GateFeature("Custom Image Background", "Basic", Window.GetWindow(this))) return;
            // With no library images, clicking does nothing at all, including no state save.
            if (_libraryBackgroundPaths.Count == 0) return;

            // Cycles through -1, 0, 1, … Count-1, then back to -1. With three files the index goes
            // -1 → 0 → 1 → 2 → -1, and -1 restores the browsed or input image.
            _libraryBackgroundIndex++;
            if (_libraryBackgroundIndex >= _libraryBackgroundPaths.Count)
            {
                _libraryBackgroundIndex = -1; // Wrap back around to default
            }

            if (_libraryBackgroundIndex >= 0)
            {
                _backgroundImagePath = _libraryBackgroundPaths[_libraryBackgroundIndex];
            }
            else
            {
                // If neither a browsed path nor an input path exists, `_backgroundImagePath` keeps
                // whatever library image it last held.
                if (!string.IsNullOrEmpty(_userBrowsedBackgroundPath))
                {
                    _backgroundImagePath = _userBrowsedBackgroundPath;
                }
                else if (!string.IsNullOrEmpty(_currentInputPath))
                {
                    _backgroundImagePath = _currentInputPath;
                }
            }

            UpdateImageLibraryPreview();

            // Switch background selection to 'Image' radio button
            _isRestoringState = true;
            rbImage.IsChecked = true;
            _isRestoringState = false;

            // Reveal both fit options (Scale to Fit / Stretch to Fit) if hidden
            AnimateImageFitOptions(show: true);

            if (_rawResultImage != null)
            {
                AnimateBackgroundChange();
            }
            SaveCurrentState("Cycle Background Image");
        }

        /// <summary>
        /// Reads the mode from the Click radio button alone, so any state other than Click checked,
        /// including a null button, means Smart Brush. Both radio buttons can share this handler.
        /// </summary>
        private void SelectionMode_Changed(object sender, RoutedEventArgs e)
        {
            _selectionMode = rbClickMode?.IsChecked == true ? SAMSelectionMode.Click : SAMSelectionMode.SmartBrush;

            if (txtModeInstructions != null)
            {
                txtModeInstructions.Text = _selectionMode == SAMSelectionMode.Click
                    ? T("Click to select objects to keep.")
                    : T("Draw around the object to select it.");
            }

            UpdateCursorForMode();
        }

        /// <summary>
        /// Saves the checkbox state to user settings on every toggle, then greys out the manual
        /// selection-mode radios while auto-select is on.
        /// </summary>
        private void chkEnableAutoMask_Changed(object sender, RoutedEventArgs e)
        {
            bool enabled = chkEnableAutoMask?.IsChecked == true;

            // Persist setting
            var settings = UserSettings.LoadSettings();
            settings.AutoMaskEnabled = enabled;
            UserSettings.SaveSettings(settings);

            // Auto-mask forces Click mode (bypasses DrawOnly) — grey out the selection mode
            // radio buttons so the user knows manual mode choice does not apply.
            if (rbClickMode != null)
            {
                rbClickMode.IsEnabled = !enabled;
                rbClickMode.Opacity = enabled ? 0.4 : 1.0;
            }
            if (rbSmartBrush != null)
            {
                rbSmartBrush.IsEnabled = !enabled;
                rbSmartBrush.Opacity = enabled ? 0.4 : 1.0;
            }

            if (enabled)
            {
                // Clear any existing SAM editing masks from previous interactions
                ClearAllMaskData();

                // Dispose SAM encoder so it reloads when auto-mask is turned off
                if (_samProcessor != null)
                {
                    _samProcessor.Dispose();
                    _samProcessor = null;
                }
            }

            // Update the inline instructions text
            if (txtModeInstructions != null)
            {
                if (enabled)
                {
                    txtModeInstructions.Text = T("Auto-select will automatically detect the subject.");
                }
                else
                {
                    // Called with null arguments because `SelectionMode_Changed` reads only the
                    // radio buttons. It rewrites the instructions for the current manual mode and
                    // refreshes the cursor and hit-test state.
                    SelectionMode_Changed(null, null);
                }
            }
        }

        /// <summary>
        /// No-op.
        /// </summary>
        private void UpdateAutoMaskAvailability()
        {
        }

        #region Tools Panel Visibility

        /// <summary>
        /// Shows the selection tools and hides the post-removal editing sections before a background removal has run.
        /// </summary>
        private void ShowPreRemovalTools()
        {
            // Each element is null-checked, so any element that does not exist yet is simply
            // skipped.
            if (samToolsSection != null) samToolsSection.Visibility = Visibility.Visible;
            if (samToolsSeparator != null) samToolsSeparator.Visibility = Visibility.Visible;
            if (preRemovalTools != null) preRemovalTools.Visibility = Visibility.Visible;
            if (postRemovalTools != null) postRemovalTools.Visibility = Visibility.Collapsed;

            DeactivateTouchUpTool();
        }

        /// <summary>
        /// Shows post-removal edge refinement and active editing tools.
        /// </summary>
        private void ShowPostRemovalTools()
        {
            if (samToolsSection != null) samToolsSection.Visibility = Visibility.Visible;
            if (samToolsSeparator != null) samToolsSeparator.Visibility = Visibility.Visible;
            if (txtRefineHeader != null) txtRefineHeader.Text = T("REFINE SELECTION");
            if (preRemovalTools != null) preRemovalTools.Visibility = Visibility.Collapsed;

            // postRemovalTools section is always visible when any masking section is shown
            if (postRemovalTools != null) postRemovalTools.Visibility = Visibility.Visible;

        }

        #endregion

        #region Edge Refinement Handlers

        /// <summary>
        /// Debounced handler for edge refinement sliders.
        /// Updates label text immediately but schedules the heavy pipeline work
        /// behind an 80ms coalescing timer. During slider drag, only the final
        /// value triggers a full re-render — pure latest-wins semantics.
        /// </summary>
        private void EdgeRefinementSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Update label text immediately for visual feedback
            if (sliderEdgeFeather != null && txtEdgeFeather != null)
                txtEdgeFeather.Text = ((int)sliderEdgeFeather.Value).ToString();
            if (sliderEdgeSmooth != null && txtEdgeSmooth != null)
                txtEdgeSmooth.Text = ((int)sliderEdgeSmooth.Value).ToString();

            // Skip pipeline update if no result, or if we are currently restoring state via Undo/Redo
            if (_rawResultImage == null || _isRestoringState) return;

            // Restart the debounce timer — only the last value in a burst gets rendered
            if (_edgeRefinementDebounceTimer == null)
            {
                // The timer is created on first use and then reused; its Tick handler is attached
                // only once, which keeps a slider burst from queuing multiple pipeline runs.
                _edgeRefinementDebounceTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(80)
                };
                _edgeRefinementDebounceTimer.Tick += (s, ea) =>
                {
                    // Stopping inside Tick makes the timer one-shot: one pipeline run and one undo
                    // entry per pause in slider movement.
                    _edgeRefinementDebounceTimer.Stop();
                    RunPostProcessingPipeline(false, false, true);
                    if (!_isRestoringState) SaveCurrentState("Adjust Edge");
                };
            }

            // Stop followed by Start restarts the 80 ms interval. Each new slider value pushes the
            // run back, so a drag with steady movement renders only after it settles.
            _edgeRefinementDebounceTimer.Stop();
            _edgeRefinementDebounceTimer.Start();
        }

        /// <summary>
        /// Applies morphological erode + box blur edge feathering to soften mask edges.
        /// Resolution-aware: scales feather radius based on image size, so larger
        /// images get a proportionally larger radius.
        /// </summary>
        private static BitmapSource ApplyEdgeFeather(BitmapSource source, int radius)
        {
            // A radius of zero or less returns the same source object unchanged, with no
            // conversion or copy.
            if (radius <= 0) return source;

            // Converting to Bgra32 guarantees four bytes per pixel with alpha at offset 3, which
            // the index arithmetic below relies on. Colour bytes are copied through untouched;
            // only alpha changes.
            BitmapSource bgra32Bitmap = new System.Windows.Media.Imaging.FormatConvertedBitmap(source, PixelFormats.Bgra32, null, 0);
            int width = bgra32Bitmap.PixelWidth;
            int height = bgra32Bitmap.PixelHeight;

            // ─── Resolution-Aware Feather Scaling ───
            // Formula: scale = sqrt(pixelCount / 2^20), clamped to [0.15, 3.0]
            //          adjustedRadius = max(1, round(radius * scale))
            double currentMP = (double)width * height / 1048576.0;
            // Worked values: 2048×2048 is 4 MP, sqrt gives 2, so radius 10 becomes 20. 640×480 is
            // about 0.29 MP, scale about 0.54, so radius 10 becomes 5. A 100×100 image clamps its
            // scale to 0.15, so radius 4 becomes round(0.6) = 1.
            double scale = Math.Sqrt(currentMP);
            scale = Math.Clamp(scale, 0.15, 3.0);
            int adjustedRadius = Math.Max(1, (int)Math.Round(radius * scale));
            int stride = width * 4;

            // Pass 1: Gather all alpha bytes into a separate alpha plane
            byte[] pixels = new byte[stride * height];
            bgra32Bitmap.CopyPixels(pixels, stride, 0);

            byte[] alphaChannel = new byte[width * height];
            // Alpha is copied to its own plane so the erode and blur passes below work on single
            // bytes instead of striding through the interleaved BGRA buffer.
            for (int i = 0; i < width * height; i++)
                alphaChannel[i] = pixels[i * 4 + 3];

            // PASS 1a: Horizontal erode (minimum) pass
            byte[] tmp1 = new byte[width * height];
            // Taking the minimum along rows and then along columns gives the minimum over a square
            // window of side 2·adjustedRadius+1. This shrinks opaque regions inward by
            // adjustedRadius pixels. Neighbours outside the image are skipped rather than treated
            // as transparent, so the image border itself does not erode.
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    byte minA = 255;
                    for (int dx = -adjustedRadius; dx <= adjustedRadius; dx++)
                    {
                        int nx = x + dx;
                        if (nx < 0 || nx >= width) continue;
                        byte v = alphaChannel[y * width + nx];
                        if (v < minA) minA = v;
                    }
                    tmp1[y * width + x] = minA;
                }
            }

            // PASS 1b: Vertical erode (minimum) pass
            byte[] tmp2 = new byte[width * height];
            // The vertical pass reads `tmp1`, the row-eroded plane, so the result in `tmp2` is the
            // full square-window minimum.
            for (int x = 0; x < width; x++)
            {
                for (int y = 0; y < height; y++)
                {
                    byte minA = 255;
                    for (int dy = -adjustedRadius; dy <= adjustedRadius; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= height) continue;
                        byte v = tmp1[ny * width + x];
                        if (v < minA) minA = v;
                    }
                    tmp2[y * width + x] = minA;
                }
            }

            // Pass 2: Box blur — horizontal then vertical (separable)
            int blurRadius = Math.Max(1, adjustedRadius / 2);
            // The blur half-width is half the erode radius, with a minimum of 1. For
            // adjustedRadius 5 the blur window spans 5 pixels; for adjustedRadius 1 it spans 3.
            byte[] temp = new byte[width * height];

            // PASS 2a: Horizontal blur
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int sum = 0, count = 0;
                    for (int dx = -blurRadius; dx <= blurRadius; dx++)
                    {
                        int nx = x + dx;
                        if (nx < 0 || nx >= width) continue;
                        sum += tmp2[y * width + nx];
                        count++;
                    }
                    // Dividing by the number of in-bounds samples, not the full window width,
                    // keeps the blur from darkening alpha near the image edges. Integer division
                    // truncates, so averages round down.
                    temp[y * width + x] = (byte)(sum / count);
                }
            }

            // PASS 2b: Vertical blur
            for (int y = 0; y < height; y++)
            {
                for (int x = 0; x < width; x++)
                {
                    int sum = 0, count = 0;
                    for (int dy = -blurRadius; dy <= blurRadius; dy++)
                    {
                        int ny = y + dy;
                        if (ny < 0 || ny >= height) continue;
                        sum += temp[ny * width + x];
                        count++;
                    }
                    // The final blurred alpha overwrites `alphaChannel` in place, which is safe
                    // because this pass reads only from `temp`.
                    alphaChannel[y * width + x] = (byte)(sum / count);
                }
            }

            // Pass 3: Write alpha values back to interleaved pixel buffer
            for (int i = 0; i < width * height; i++)
                pixels[i * 4 + 3] = alphaChannel[i];

            // The result is a new bitmap built from the modified buffer and keeps the source DPI.
            // Freezing it lets it be shared across threads and assigned to UI elements without
            // further copying.
            BitmapSource result = BitmapSource.Create(width, height, source.DpiX, source.DpiY,
                PixelFormats.Bgra32, null, pixels, stride);
            result.Freeze();
            return result;
        }

        // Smooth reuses the feathering algorithm at half the amount
        private static BitmapSource ApplyEdgeSmooth(BitmapSource source, int amount)
        {
            // Halving makes smoothing gentler than feathering at the same slider value: amount 5
            // feathers with radius 2, and amount 1 still feathers with radius 1 because of the
            // `Math.Max`.
            if (amount <= 0) return source;
            return ApplyEdgeFeather(source, Math.Max(1, amount / 2));
        }

        /// <summary>
        /// Crossfades from previous background to new background with smooth fade animation.
        /// </summary>
        private void AnimateBackgroundChange_WithOldSource(ImageSource oldSource)
        {
            // Expects `imgResult.Source` to already hold the new image. The old image is laid over
            // it in `imgResultTransition` and faded out, which reveals the new one.
            if (oldSource == null) return;

            var newSource = imgResult.Source;
            // No animation runs when there is nothing new to show or when the same image object is
            // still in place.
            if (newSource == null || oldSource == newSource) return;

            // Opacity is set to 1 and the overlay made visible before the fade starts, so the
            // first rendered frame shows the old image fully covering the new one.
            imgResultTransition.Source = oldSource;
            imgResultTransition.Opacity = 1.0;
            imgResultTransition.Visibility = Visibility.Visible;

            var fadeOut = new DoubleAnimation
            {
                From = 1.0,
                To = 0.0,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            // Cleanup runs only when the fade completes. A second call made during the fade
            // replaces the overlay source and starts a fresh animation.
            fadeOut.Completed += (s, e) =>
            {
                imgResultTransition.Visibility = Visibility.Collapsed;
                // Removing the animation releases the held end value of 0, and clearing `Source`
                // drops the reference to the old bitmap so it is not kept alive.
                imgResultTransition.BeginAnimation(UIElement.OpacityProperty, null);
                imgResultTransition.Source = null;
            };

            imgResultTransition.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        #endregion




        #region Canvas Interaction

        private void UpdateCursorForMode()
        {
            // Arrow cursors are set on both images, and the original image only receives mouse
            // input while auto-select is off, so clicks and strokes on it are ignored whenever
            // auto-select is checked.
            if (imgResult == null || imgOriginal == null) return;

            // Default mouse cursor for click modes instead of blank/none cursor
            imgResult.Cursor = System.Windows.Input.Cursors.Arrow;
            imgOriginal.Cursor = System.Windows.Input.Cursors.Arrow;

            // The original takes clicks and strokes while a manual selection mode applies (Auto Select off)
            imgOriginal.IsHitTestVisible = chkEnableAutoMask?.IsChecked != true;
        }

        private void btnResetMask_Click(object sender, RoutedEventArgs e)
        {
        }

        // ---- Zoom / pan of the preview ----

        private void PreviewBorder_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Each wheel notch multiplies or divides the zoom by `ZoomStep`, clamped to the range
            // `ZoomMin`..`ZoomMax`. Marking the event handled keeps the wheel from also scrolling
            // a parent.
            _zoomLevel = Math.Clamp(e.Delta > 0 ? _zoomLevel * ZoomStep : _zoomLevel / ZoomStep, ZoomMin, ZoomMax);
            // Reaching the minimum zoom clears any pan offset, so the image returns to its centred
            // position instead of staying shifted.
            if (_zoomLevel <= ZoomMin)
            {
                panTransform.X = 0;
                panTransform.Y = 0;
            }
            ApplyZoom();
            e.Handled = true;
        }

        /// <summary>Middle-button drag pans the zoomed preview.</summary>
        private void PreviewBorder_PreviewMouseDown(object sender, MouseButtonEventArgs e)
        {
            // Panning only starts for the middle button and only while zoomed in above `ZoomMin`.
            // Capturing the mouse keeps move and up events arriving even if the pointer leaves the
            // border during the drag.
            if (e.ChangedButton != MouseButton.Middle || _zoomLevel <= ZoomMin) return;
            _isPanning = true;
            _panStart = e.GetPosition(previewBorder);
            previewBorder.CaptureMouse();
            e.Handled = true;
        }

        private void PreviewBorder_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (!_isPanning) return;
            var pos = e.GetPosition(previewBorder);
            // The pan moves by the difference since the last move event, and `_panStart` is then
            // advanced, so the image follows the pointer one-to-one.
            panTransform.X += pos.X - _panStart.X;
            panTransform.Y += pos.Y - _panStart.Y;
            _panStart = pos;
        }

        private void PreviewBorder_PreviewMouseUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isPanning || e.ChangedButton != MouseButton.Middle) return;
            _isPanning = false;
            previewBorder.ReleaseMouseCapture();
            e.Handled = true;
        }

        /// <summary>Resets the preview to 100% zoom with no pan.</summary>
        public void ResetZoom()
        {
            // Sets the zoom back to the minimum without going through the wheel handler's clamp,
            // then refreshes the transform and label.
            _zoomLevel = ZoomMin;
            panTransform.X = 0;
            panTransform.Y = 0;
            ApplyZoom();
        }

        private void ApplyZoom()
        {
            zoomTransform.ScaleX = _zoomLevel;
            zoomTransform.ScaleY = _zoomLevel;
            // The label shows the zoom as a whole percentage; a level of 1.5 displays as "150%".
            txtZoomLevel.Text = $"{_zoomLevel * 100:0}%";
        }

        // ---- Touch-up brush on the result ----

        private void imgResult_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Result-image clicks only paint while Eraser or Restore is active; otherwise the
            // event passes on unhandled.
            if (_touchUpMode == TouchUpMode.None) return;
            StartTouchUpPainting(imgResult, e);
            e.Handled = true;
        }

        private void imgResult_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (_touchUpMode == TouchUpMode.None) return;
            UpdateBrushCursor(e.GetPosition(imgResult), imgResult);
            ContinueTouchUpPainting(imgResult, e);
        }

        private void imgResult_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Ends a stroke only if one was started on this image, so a button release that began
            // elsewhere does nothing.
            if (_isTouchUpPainting) FinishTouchUpPainting();
        }

        /// <summary>Right-click puts the active brush down.</summary>
        private void imgResult_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // A right-click while a brush is active turns the brush off through `SetTouchUpMode`,
            // which also collapses the brush options and restores the arrow cursor.
            if (_touchUpMode == TouchUpMode.None) return;
            SetTouchUpMode(TouchUpMode.None);
            e.Handled = true;
        }

        private void imgResult_MouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (brushCursorEllipse != null) brushCursorEllipse.Visibility = Visibility.Collapsed;
        }

        private void imgResult_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdateBrushCursorSize();
        }

        // ---- Point / Smart Brush selection on the original ----

        private void imgOriginal_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // In Click mode, a left click adds a positive point and a right click, handled below,
            // adds a negative point.
            if (_selectionMode == SAMSelectionMode.Click)
            {
                AddSelectionPoint(e.GetPosition(imgOriginal), isPositive: true);
                return;
            }

            // Smart Brush: paint the stroke into the selection mask
            _maskRepairCts?.Cancel();
            _isDrawingLasso = true;
            _lassoPoints.Clear();
            // The brush size is recomputed from the slider at the start of each stroke, scaled to
            // the original image's pixel size.
            if (_maskEditor != null && _originalImage != null)
                _maskEditor.BrushSize = GetScaledBrushSize(_originalImage.PixelWidth, _originalImage.PixelHeight);
            // The first point is painted on mouse-down, so a click without any movement still
            // leaves a dab.
            ContinueSmartBrushStroke(e.GetPosition(imgOriginal));
            imgOriginal.CaptureMouse();
        }

        private void imgOriginal_MouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            // Only extends a stroke that started on this image; plain hovering does nothing.
            if (_isDrawingLasso) ContinueSmartBrushStroke(e.GetPosition(imgOriginal));
        }

        private void imgOriginal_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            if (!_isDrawingLasso) return;
            _isDrawingLasso = false;
            _lassoPoints.Clear();
            imgOriginal.ReleaseMouseCapture();
            // Each completed stroke is saved once, on release, under the label "Smart Brush",
            // rather than once per mouse move.
            SaveMaskState("Smart Brush");
        }

        private void imgOriginal_MouseRightButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Negative points only apply in Click mode, and the event is handled so no context
            // menu or other right-click handling follows.
            if (_selectionMode != SAMSelectionMode.Click) return;
            AddSelectionPoint(e.GetPosition(imgOriginal), isPositive: false);
            e.Handled = true;
        }

        /// <summary>Maps a point on imgOriginal to a pixel of the original image.</summary>
        private Point ToOriginalPixel(Point uiPoint)
        {
            // Scales a UI position by the ratio of pixel size to displayed size. For a
            // 4000-pixel-wide image shown 800 units wide, x = 200 maps to pixel 1000. Callers
            // check that `ActualWidth` is positive before calling, to avoid dividing by zero.
            return new Point(uiPoint.X * _originalImage.PixelWidth / imgOriginal.ActualWidth,
                uiPoint.Y * _originalImage.PixelHeight / imgOriginal.ActualHeight);
        }

        private async void AddSelectionPoint(Point uiPoint, bool isPositive)
        {
            // Returns before any SAM work when there is no image or the image has not been laid
            // out yet.
            if (_originalImage == null || imgOriginal.ActualWidth <= 0) return;
            var pixel = ToOriginalPixel(uiPoint);

            // SAM turns points into a mask only once the image is encoded
            InitializeSAMComponents();
            // Encoding is awaited only once per image. Later clicks skip straight to adding the
            // point, and the point is added only after encoding finishes.
            if (!_samProcessor.IsImageEncoded)
                await _samProcessor.EncodeImageAsync(_currentInputPath);

            _pointManager.AddPoint((int)pixel.X, (int)pixel.Y, isPositive);
        }

        private void ContinueSmartBrushStroke(Point uiPoint)
        {
            // The point is converted to original-image pixels so the stroke lands in mask
            // coordinates, whatever the zoom or display size.
            if (_maskEditor == null || _originalImage == null || imgOriginal.ActualWidth <= 0) return;
            _lassoPoints.Add(ToOriginalPixel(uiPoint));
            // Passes only the last two points, so each move paints just the newest segment. On the
            // first point, `Skip(-1)` returns the single point unchanged.
            _maskEditor.ApplyBrushStroke(_lassoPoints.Skip(_lassoPoints.Count - 2), isEraser: false);
        }

        #endregion

        #region Touch-Up Tool Logic

        /// <summary>
        /// Toggles the eraser: clicking while it is active turns it off, and clicking otherwise
        /// switches to it, including straight from Restore. Users below the Basic tier see an
        /// upgrade prompt and nothing changes.
        /// </summary>
        private void EraserButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (!LicenseGateHelper.IsBasicOrHigher())
            {
                LicenseGateHelper.ShowUpgradePrompt("Mask Editing Tools", "Basic", Window.GetWindow(this));
                return;
            }

            if (_touchUpMode == TouchUpMode.Eraser)
            {
                SetTouchUpMode(TouchUpMode.None);
            }
            else
            {
                SetTouchUpMode(TouchUpMode.Eraser);
            }
        }

        private void RestoreButton_Click(object sender, MouseButtonEventArgs e)
        {
            if (!LicenseGateHelper.IsBasicOrHigher())
            {
                LicenseGateHelper.ShowUpgradePrompt("Mask Editing Tools", "Basic", Window.GetWindow(this));
                return;
            }

            if (_touchUpMode == TouchUpMode.Restore)
            {
                SetTouchUpMode(TouchUpMode.None);
            }
            else
            {
                SetTouchUpMode(TouchUpMode.Restore);
            }
        }

        /// <summary>
        /// Sets the active brush mode and drives all associated UI state.
        /// </summary>
        private void SetTouchUpMode(TouchUpMode mode)
        {
            // The previous mode is kept so the options panel only animates on transitions between
            // no brush and some brush, not when switching from Eraser to Restore.
            var previousMode = _touchUpMode;
            _touchUpMode = mode;

            // --- Update toolbar button appearance ---
            if (txtEraserIcon != null) txtEraserIcon.Opacity = mode == TouchUpMode.Eraser ? 1.0 : 0.6;
            if (btnEraserBorder != null) btnEraserBorder.Background = mode == TouchUpMode.Eraser
                ? (System.Windows.Media.Brush)FindResource("NavigationItemHoverBrush")
                : System.Windows.Media.Brushes.Transparent;
            if (txtRestoreIcon != null) txtRestoreIcon.Opacity = mode == TouchUpMode.Restore ? 1.0 : 0.6;
            if (btnRestoreBorder != null) btnRestoreBorder.Background = mode == TouchUpMode.Restore
                ? (System.Windows.Media.Brush)FindResource("NavigationItemHoverBrush")
                : System.Windows.Media.Brushes.Transparent;

            // --- Snapshot rawResultImage when mode becomes active ---
            bool wasActive = previousMode != TouchUpMode.None;
            bool isActive = mode != TouchUpMode.None;
            if (isActive)
            {
                // Runs on every activation, but the snapshot keeps the first copy taken, so
                // switching brushes never replaces the baseline that Restore reveals.
                SnapshotRawResultForRestore();
                if (!wasActive) AnimateTouchUpOptions(show: true);
            }
            else if (wasActive)
            {
                AnimateTouchUpOptions(show: false);
            }

            // Refreshed last so the cursor matches the new mode even when the panel did not
            // animate.
            UpdateTouchUpCursor();
        }

        /// <summary>
        /// Animates the eraser size/softness options container expand/collapse.
        /// </summary>
        private void AnimateTouchUpOptions(bool show)
        {
            // When reduce-motion is enabled, any running animations are removed and the final
            // height and opacity are set at once.
            if (touchUpOptionsPanel == null) return;

            var settings = Selmelia.Utilities.UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                touchUpOptionsPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                touchUpOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);
                touchUpOptionsPanel.MaxHeight = show ? double.PositiveInfinity : 0;
                touchUpOptionsPanel.Opacity = show ? 1 : 0;
                return;
            }

            // Cancel any in-flight animation from a previous quick toggle before starting a new one
            touchUpOptionsPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            // Removing both animations first drops their held values, so the local values set
            // below take effect and a half-finished fade from a quick toggle does not carry over.
            touchUpOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (show)
            {
                // On show, the height limit is lifted immediately and only opacity animates, so
                // the panel takes its full layout size at once and fades in.
                touchUpOptionsPanel.MaxHeight = double.PositiveInfinity;
                touchUpOptionsPanel.Opacity = 0;
                var fadeIn = new DoubleAnimation
                {
                    From = 0, To = 1,
                    Duration = TimeSpan.FromMilliseconds(250),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                // When the fade finishes, the animation is removed and opacity is set locally to
                // 1, so later local changes are not masked by the animation's held value.
                fadeIn.Completed += (s, ev) =>
                {
                    touchUpOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    touchUpOptionsPanel.Opacity = 1;
                };
                touchUpOptionsPanel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                // On hide, the panel fades first, and its height is only collapsed to 0 once the
                // fade completes, so the content does not vanish before it is faded.
                var fadeOut = new DoubleAnimation
                {
                    From = 1, To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                fadeOut.Completed += (s, ev) =>
                {
                    touchUpOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    touchUpOptionsPanel.Opacity = 0;
                    touchUpOptionsPanel.MaxHeight = 0;
                };
                touchUpOptionsPanel.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }



        private void EraserSize_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // Shows the slider value as a whole number; 24.7 displays as "24".
            if (txtEraserSize != null && sliderEraserSize != null)
                txtEraserSize.Text = ((int)sliderEraserSize.Value).ToString();
            // Size changes don't require recalculating the mask; only the brush cursor is resized.
            UpdateBrushCursorSize();
        }

        private void EraserSoftness_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtEraserSoftness != null && sliderEraserSoftness != null)
                txtEraserSoftness.Text = ((int)sliderEraserSoftness.Value).ToString();
        }

        /// <summary>Shows cursor based on current touch-up mode.</summary>
        private void UpdateTouchUpCursor()
        {
            if (imgResult == null) return;

            // While a brush is active, the system cursor is hidden and the brush ellipse canvas is
            // shown in its place; turning the brush off reverses both.
            if (_touchUpMode != TouchUpMode.None)
            {
                imgResult.Cursor = System.Windows.Input.Cursors.None; // System cursor hidden; our ellipse visible
                if (brushCursorCanvas != null) brushCursorCanvas.Visibility = Visibility.Visible;
            }
            else
            {
                imgResult.Cursor = System.Windows.Input.Cursors.Arrow;
                if (brushCursorCanvas != null) brushCursorCanvas.Visibility = Visibility.Collapsed;
            }
        }

        /// <summary>
        /// Computes the true-pixel brush diameter (in actual image pixels) by scaling the UI
        /// slider value proportionally to the result image dimensions.
        /// Reference: the slider value is relative to a 1080px short image side.
        /// </summary>
        private int GetScaledBrushSize(int imageWidth, int imageHeight)
        {
            // Falls back to 20 when the slider does not exist yet. The result never drops below 1
            // pixel, so a tiny image still gets a usable brush.
            double uiVal = sliderEraserSize?.Value ?? 20.0;
            // Uses the shorter side. For example, a slider value of 20 on an image whose short
            // side is twice `BrushSizeReferenceDim` gives a 40-pixel brush.
            double scale = Math.Min(imageWidth, imageHeight) / BrushSizeReferenceDim;
            return Math.Max(1, (int)(uiVal * scale));
        }

        private void UpdateBrushCursorSize()
        {
            // Returns when the result image has no bitmap or has not been laid out yet, which also
            // avoids a zero display width.
            if (brushCursorEllipse == null || imgResult == null) return;
            var sourceSrc = imgResult.Source as BitmapSource;
            if (sourceSrc == null || imgResult.ActualWidth <= 0) return;

            int imgW, imgH;
            // Pixel dimensions come first from the touch-up buffer when one exists, then from
            // `_resultImage`, then from the displayed bitmap. This keeps the cursor matched to the
            // surface the brush actually paints.
            if (_touchUpDisplayBuffer != null && _touchUpBufferW > 0)
            {
                imgW = _touchUpBufferW;
                imgH = _touchUpBufferH;
            }
            else
            {
                if (_resultImage != null) { imgW = _resultImage.PixelWidth; imgH = _resultImage.PixelHeight; }
                else { imgW = sourceSrc.PixelWidth; imgH = sourceSrc.PixelHeight; }
            }

            int scaledSize = GetScaledBrushSize(imgW, imgH);
            // Converts the brush size from image pixels back to display units. For a
            // 2000-pixel-wide image shown 500 units wide, a 40-pixel brush draws a 10-unit
            // ellipse.
            double displayScale = imgResult.ActualWidth / imgW;
            double size = scaledSize * displayScale;

            brushCursorEllipse.Width = size;
            brushCursorEllipse.Height = size;
        }

        private void UpdateBrushCursor(System.Windows.Point pos, System.Windows.Controls.Image targetImage)
        {
            // Matching the canvas size to the target image makes canvas coordinates equal
            // image-relative mouse coordinates, so the position can be used directly.
            if (brushCursorCanvas == null || brushCursorEllipse == null || targetImage == null) return;

            brushCursorEllipse.Visibility = Visibility.Visible;

            double canvasW = targetImage.ActualWidth;
            double canvasH = targetImage.ActualHeight;
            brushCursorCanvas.Width = canvasW;
            brushCursorCanvas.Height = canvasH;

            UpdateBrushCursorSize();

            double size = brushCursorEllipse.Width;
            double sizeH = brushCursorEllipse.Height;

            // Offsetting by half the size centres the ellipse on the pointer instead of placing
            // its top-left corner there.
            Canvas.SetLeft(brushCursorEllipse, pos.X - size / 2.0);
            Canvas.SetTop(brushCursorEllipse, pos.Y - sizeH / 2.0);

            // Uses the theme's AccentBrush when the resource is found, otherwise a fixed blue.
            System.Windows.Media.Brush strokeBrush = TryFindResource("AccentBrush") as System.Windows.Media.Brush;
            if (strokeBrush == null)
                strokeBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 122, 204));

            brushCursorEllipse.Stroke = strokeBrush;
        }

        /// <summary>
        /// Keeps one frozen copy of the raw result taken before any touch-up edits.
        /// </summary>
        private void SnapshotRawResultForRestore()
        {
            // Capture the full-resolution AI mask before applying touch-up edits.
            // Restore mode uses this to reveal the baseline AI result.
            if (_preEraserRawResult == null && _rawResultImage != null)
            {
                // The copy is taken only while no snapshot exists, so it stays the baseline until
                // `_preEraserRawResult` is reset to null. Freezing makes it read-only.
                _preEraserRawResult = _rawResultImage.Clone();
                _preEraserRawResult.Freeze();
            }
        }

        #endregion
    }
}
