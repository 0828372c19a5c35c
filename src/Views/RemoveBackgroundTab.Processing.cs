/*
 * Runs background removal for the tab and shows its results. The start handlers set _isProcessing,
 * a fresh _cancellationTokenSource and the progress overlay, and their finally blocks reset all
 * three, so a second click while busy cancels the run instead of starting another. One file goes
 * through RunRemoveBackgroundAsync via ProcessSingleImage. Several files go through the processor
 * one by one on a worker thread, with progress sent back to the UI thread. A finished result is
 * decoded by LoadResultPreview into the raw, clean and displayed bitmap fields, then
 * ApplyBackgroundToResult puts the chosen background behind it; the animation helpers fade images
 * unless ReduceMotion is set.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using Microsoft.Win32;
using Selmelia.Utilities;
using WpfMedia = System.Windows.Media;
using SysColor = System.Windows.Media.Color;
using SharpCompress.Archives;
using SharpCompress.Common;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using SixLabors.ImageSharp.Processing;
using System.Windows.Media.Animation;
using IOPath = System.IO.Path;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : UserControl
    {
        /// <summary>
        /// The same button starts and cancels. While _isProcessing is true a click only signals the
        /// token. One listed file goes to ProcessSingleImage and two or more go to ProcessBatch.
        /// Cancellation comes back as OperationCanceledException and only changes the progress
        /// text, without an error dialog.
        /// </summary>
        private async void btnRemoveBackground_Click(object sender, RoutedEventArgs e)
        {
            // The running call still owns the token source, so this click leaves disposing and
            // clearing it to that call's finally block.
            if (_isProcessing)
            {
                // Cancel ongoing processing
                _cancellationTokenSource?.Cancel();
                btnRemoveBackground.Content = T("Cancelling...");
                // Disabling blocks repeated cancel clicks until the running call's finally block
                // re-enables the button and restores its label.
                btnRemoveBackground.IsEnabled = false;
                return;
            }

            // Returning before any state changes keeps the UI idle when there is nothing to
            // process.
            if (_imageFiles.Count == 0)
                return;

            // Get selected model
            var model = GetSelectedModel();

            // A new token source for each run, shared through the field with the Stop button
            // handler and the batch loop.
            _cancellationTokenSource = new CancellationTokenSource();
            _isProcessing = true;
            btnRemoveBackground.Content = T("Cancel");
            ShowProgressSection(true);
            txtProgress.Text = T("Processing...");
            processingOverlay.Visibility = Visibility.Visible;
            StartSpinnerAnimation();

            try
            {
                // For example, with three listed files ProcessBatch runs; with exactly one,
                // ProcessSingleImage runs.
                if (_imageFiles.Count == 1)
                {
                    // Single image processing
                    await ProcessSingleImage(model);
                }
                else
                {
                    // Batch processing
                    await ProcessBatch(model);
                }
            }
            catch (OperationCanceledException)
            {
                txtProgress.Text = T("Cancelled");
            }
            catch (Exception ex)
            {
                // The dialog gets the stack trace as detail, and a report is sent. The progress
                // text keeps whatever it last showed.
                ThemedErrorDialog.ShowError(T("Error") + ": " + ex.Message, ex.StackTrace, Window.GetWindow(this));
                ErrorReportService.SendErrorReport("Background removal", ex);
            }
            finally
            {
                // This runs after success, cancel and error alike, so the button, overlay and
                // spinner never stay busy. The Stop button is re-enabled here because
                // btnCancelProcessing_Click disables it.
                _isProcessing = false;
                btnRemoveBackground.IsEnabled = true;
                btnRemoveBackground.Content = T("Remove Background");
                processingOverlay.Visibility = Visibility.Collapsed;
                StopSpinnerAnimation();
                btnCancelProcessing.IsEnabled = true;
                btnCancelProcessing.Content = T("✕ Stop");
                // Disposing and then nulling makes later ?.Cancel calls from either cancel path do
                // nothing while idle.
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
                
                // Force garbage collection to release resources
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, false);
            }
        }
        /// <summary>
        /// Only signals the shared token. The finally block of the running start handler restores
        /// this button's label and enabled state.
        /// </summary>
        private void btnCancelProcessing_Click(object sender, RoutedEventArgs e)
        {
            _cancellationTokenSource?.Cancel();
            if (btnCancelProcessing != null)
            {
                btnCancelProcessing.IsEnabled = false;
                btnCancelProcessing.Content = T("Cancelling...");
            }
        }

        /// <summary>
        /// Processes the current frame of animated media as a preview through ProcessSingleImage.
        /// It shares the _isProcessing toggle with the remove button, so a click while busy
        /// cancels. btnProcessAnimated stays disabled until the finally block.
        /// </summary>
        private async void btnPreviewFrame_Click(object sender, RoutedEventArgs e)
        {
            if (_isProcessing)
            {
                _cancellationTokenSource?.Cancel();
                txtPreviewFrameContent.Text = T("Cancelling...");
                btnPreviewFrame.IsEnabled = false;
                return;
            }

            // A preview needs at least one file and animated media to be loaded.
            if (_imageFiles.Count == 0 || !_isAnimatedMedia)
                return;

            _cancellationTokenSource = new CancellationTokenSource();
            _isProcessing = true;
            txtPreviewFrameContent.Text = T("Cancel");
            btnProcessAnimated.IsEnabled = false;
            ShowProgressSection(true);
            txtProgress.Text = T("Processing...");
            processingOverlay.Visibility = Visibility.Visible;
            StartSpinnerAnimation();
            FadeOutNotice(txtVideoExperimental);

            try
            {
                var model = GetSelectedModel();
                await ProcessSingleImage(model);
                
                // Cache the result for this frame index so we don't reprocess when starting/cancelling export
                if (!string.IsNullOrEmpty(_currentOutputPath) && File.Exists(_currentOutputPath))
                {
                    // The entry is keyed by frame index and stored only when the output file
                    // exists on disk. Previewing the same frame again overwrites the earlier path.
                    _previewFrameResultCache[_currentPreviewFrameIndex] = _currentOutputPath;
                }
            }
            catch (OperationCanceledException)
            {
                // Cancelling leaves the cache untouched because the assignment above is skipped.
                txtProgress.Text = T("Cancelled");
            }
            catch (Exception ex)
            {
                ThemedErrorDialog.ShowError(T("Error") + ": " + ex.Message, ex.StackTrace, Window.GetWindow(this));
                ErrorReportService.SendErrorReport("Animated frame processing", ex);
            }
            finally
            {
                // Restores both buttons and the overlay whatever the outcome, mirroring the remove
                // handler but without forcing a collection.
                _isProcessing = false;
                btnPreviewFrame.IsEnabled = true;
                btnProcessAnimated.IsEnabled = true;
                txtPreviewFrameContent.Text = T("Preview Frame");
                processingOverlay.Visibility = Visibility.Collapsed;
                StopSpinnerAnimation();
                btnCancelProcessing.IsEnabled = true;
                btnCancelProcessing.Content = T("✕ Stop");
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }
        /// <summary>
        /// The toggle here is keyed on _isExportingAnimatedMedia, not _isProcessing. A click during
        /// an export cancels the shared token; this handler does not restore the label or the
        /// enabled state itself.
        /// </summary>
        private async void btnProcessAnimated_Click(object sender, RoutedEventArgs e)
        {
            // If already exporting, cancel instead of starting a new export
            if (_isExportingAnimatedMedia)
            {
                _cancellationTokenSource?.Cancel();
                txtProcessAnimatedContent.Text = T("Cancelling...");
                btnProcessAnimated.IsEnabled = false;
                return;
            }

            // Export needs the parsed animated media info as well as a loaded file.
            if (_imageFiles.Count == 0 || !_isAnimatedMedia || _animatedMediaInfo == null)
                return;

            // Direct to auto-save GIF or AnimatedWEBP
            await AutoSaveAnimatedMediaFromPreviewButton();
        }

        /// <summary>
        /// _currentOutputPath is cleared first, so a failed run leaves it null; the preview handler
        /// checks it before caching. On success the time shows with one decimal, for example 2.345
        /// s shows as "(2.3s)".
        /// </summary>
        private async Task ProcessSingleImage(OnnxBackgroundRemover.Model model)
        {
            _currentOutputPath = null;
            var finalResult = await RunRemoveBackgroundAsync(model);

            if (finalResult.Success)
            {
                // The stored path is what the Save buttons made visible below work from.
                _currentOutputPath = finalResult.OutputPath;
                txtProgress.Text = T("Completed") + $" ({finalResult.ProcessingTime.TotalSeconds:F1}s)";
                btnSaveAs.Visibility = Visibility.Visible;
                btnSaveAllImages.Visibility = Visibility.Visible;

                // Hide inline GIF export progress (keep GIF summary visible for reference)
                if (_isAnimatedMedia)
                {
                    pnlGifExportProgressOverlay.Visibility = Visibility.Collapsed;
                    UpdateUIForFileCount();
                }

                // The before/after comparison is already loaded by RunRemoveBackgroundAsync
                if (!_isAnimatedMedia) ShowSaveFirstMessage();
                else
                {
                    // For animated media the still-image result fields are dropped and the
                    // highlight's scale is reset to 1 around its centre. The casts need
                    // imgGifHighlight.RenderTransform to be a ScaleTransform, or they throw
                    // InvalidCastException.
                    _displayResultImage = null;
                    _resultImage = null;
                    ((ScaleTransform)imgGifHighlight.RenderTransform).ScaleX = 1.0;
                    ((ScaleTransform)imgGifHighlight.RenderTransform).ScaleY = 1.0;
                    ((ScaleTransform)imgGifHighlight.RenderTransform).CenterX = 0.5;
                    ((ScaleTransform)imgGifHighlight.RenderTransform).CenterY = 0.5;
                }
            }
            else
            {
                // Failure comes back as a result, not an exception. The report falls back to
                // "Unknown error" when the message is null, while the progress text shows the raw
                // message.
                ErrorReportService.SendErrorReport(
                    "Background removal",
                    finalResult.ErrorMessage ?? T("Unknown error"));
                txtProgress.Text = $"{T("Error")}: {finalResult.ErrorMessage}";
            }
        }

        /// <summary>
        /// Applies a pre-existing alpha mask directly to an image without re-running AI inference.
        /// </summary>
        private async Task<OnnxBackgroundRemover.ProcessResult> ApplyMaskDirectlyAsync(
            string inputPath,
            string outputPath,
            SixLabors.ImageSharp.Image<L8> externalMask,
            OnnxBackgroundRemover.EdgeSettings edgeSettings,
            IProgress<int> progress = null,
            CancellationToken cancellationToken = default)
        {
            // The elapsed time covers loading, mask work and saving, and is returned in each of
            // the three result shapes.
            var sw = Stopwatch.StartNew();

            try
            {
                progress?.Report(10);

                // Loaded as Rgba32 so the alpha of each pixel can be replaced later.
                using var image = await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(inputPath, cancellationToken);
                progress?.Report(30);

                // The work is done on a clone, so resizing and edge steps never change the
                // caller's mask; the caller still owns and disposes externalMask.
                using var mask = externalMask.Clone();

                // Resize mask to match image dimensions if needed
                if (mask.Width != image.Width || mask.Height != image.Height)
                {
                    // Stretch ignores aspect ratio so the mask matches the image pixel for pixel.
                    // The paired row loops below index both images with the same x and y.
                    mask.Mutate(ctx => ctx.Resize(new ResizeOptions
                    {
                        Size = new SixLabors.ImageSharp.Size(image.Width, image.Height),
                        Sampler = KnownResamplers.Lanczos3,
                        Mode = SixLabors.ImageSharp.Processing.ResizeMode.Stretch
                    }));
                    
                    // After Lanczos scaling, near-extreme values are snapped back. For example 230
                    // becomes 255, 12 becomes 0 and 128 stays 128. This only happens when a resize
                    // took place.
                    mask.ProcessPixelRows(accessor =>
                    {
                        for (int y = 0; y < mask.Height; y++)
                        {
                            var row = accessor.GetRowSpan(y);
                            for (int x = 0; x < mask.Width; x++)
                            {
                                var val = row[x].PackedValue;
                                if (val > 220) row[x] = new L8(255);
                                else if (val < 20) row[x] = new L8(0);
                            }
                        }
                    });
                }

                progress?.Report(50);

                // Apply edge settings (feather, smooth, sharpen)
                if (edgeSettings.FeatherRadius > 0)
                {
                    // Feathering uses a blur whose sigma is a third of the radius; for example
                    // FeatherRadius 6 gives sigma 2.
                    var sigma = edgeSettings.FeatherRadius / 3.0f;
                    mask.Mutate(ctx => ctx.GaussianBlur(sigma));
                }

                if (edgeSettings.SmoothAmount > 0)
                {
                    // SmoothAmount 50 gives sigma 1. When feathering and smoothing are both set,
                    // the two blurs run one after the other.
                    var sigma = edgeSettings.SmoothAmount / 50.0f;
                    mask.Mutate(ctx => ctx.GaussianBlur(sigma));
                }

                if (edgeSettings.SharpenAmount > 0)
                {
                    // An unsharp mask: a blurred copy is compared with the mask, and the
                    // difference is pushed further by strength = SharpenAmount / 100.
                    using var blurred = mask.Clone();
                    blurred.Mutate(ctx => ctx.GaussianBlur(1.5f));

                    var strength = edgeSettings.SharpenAmount / 100.0f;

                    mask.ProcessPixelRows(blurred, (origAccessor, blurAccessor) =>
                    {
                        for (int y = 0; y < mask.Height; y++)
                        {
                            var origRow = origAccessor.GetRowSpan(y);
                            var blurRow = blurAccessor.GetRowSpan(y);

                            for (int x = 0; x < mask.Width; x++)
                            {
                                var orig = origRow[x].PackedValue;
                                var blur = blurRow[x].PackedValue;
                                var diff = orig - blur;
                                // Example with SharpenAmount 50 (strength 0.5): orig 200 and blur
                                // 150 give diff 50 and val 225. Orig 250 and blur 150 at strength
                                // 1 give 350, which the clamp cuts to 255. The cast truncates
                                // toward zero.
                                var val = orig + (int)(diff * strength);
                                origRow[x] = new L8((byte)Math.Clamp(val, 0, 255));
                            }
                        }
                    });
                }

                progress?.Report(70);

                // Alpha is written on a clone of the loaded image. The mask was matched to its
                // size above, so each row span lines up with the mask row of the same index.
                using var result = image.Clone();
                result.ProcessPixelRows(mask, (imgAccessor, maskAccessor) =>
                {
                    for (int y = 0; y < result.Height; y++)
                    {
                        var imgRow = imgAccessor.GetRowSpan(y);
                        var maskRow = maskAccessor.GetRowSpan(y);

                        for (int x = 0; x < result.Width; x++)
                        {
                            byte alpha = maskRow[x].PackedValue;
                            var pixel = imgRow[x];
                            // RGB is copied unchanged and only alpha comes from the mask, so
                            // colours are not premultiplied.
                            imgRow[x] = new Rgba32(pixel.R, pixel.G, pixel.B, alpha);
                        }
                    }
                });

                progress?.Report(85);

                // Missing parent folders are created. A bare file name gives an empty directory,
                // so this step is skipped and the file is written relative to the current
                // directory.
                var directory = IOPath.GetDirectoryName(outputPath);
                if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                    Directory.CreateDirectory(directory);

                // FileMode.Create overwrites an existing file. The encoder is always PNG, whatever
                // extension outputPath has.
                using (var fs = new FileStream(outputPath, FileMode.Create, FileAccess.Write))
                {
                    await result.SaveAsync(fs, new SixLabors.ImageSharp.Formats.Png.PngEncoder(), cancellationToken);
                }

                progress?.Report(100);
                sw.Stop();

                return new OnnxBackgroundRemover.ProcessResult
                {
                    Success = true,
                    OutputPath = outputPath,
                    ProcessingTime = sw.Elapsed
                };
            }
            catch (OperationCanceledException)
            {
                // Cancellation is returned as a result with IsCancelled set rather than rethrown,
                // so callers must check the flag.
                sw.Stop();
                return new OnnxBackgroundRemover.ProcessResult
                {
                    Success = false,
                    IsCancelled = true,
                    ErrorMessage = "Operation was cancelled.",
                    ProcessingTime = sw.Elapsed
                };
            }
            catch (Exception ex)
            {
                // Any other failure is returned with a prefixed message; nothing is rethrown to
                // the caller.
                sw.Stop();
                return new OnnxBackgroundRemover.ProcessResult
                {
                    Success = false,
                    ErrorMessage = "Processing failed: " + ex.Message,
                    ProcessingTime = sw.Elapsed
                };
            }
        }

        /// <summary>
        /// Processes every listed file in order, reading the model, edge settings and GPU flag once
        /// at the start. Each file item gets its OutputPath and Status, and each success is added
        /// to history. Overall progress advances by file count, and the run ends with a summary and
        /// a re-raised selection event.
        /// </summary>
        private async Task ProcessBatch(OnnxBackgroundRemover.Model model)
        {
            _currentOutputPath = null;
            // Edge settings and the GPU flag are read once on the UI thread, before the worker
            // loop, so every file in the batch uses the same values.
            var edgeSettings = GetEdgeSettingsFromUI();
            var useGpu = UserSettings.LoadSettings().EnableGPUAcceleration;
            // The Task.Run worker adds to this bag; it is read only after that task has finished.
            var results = new ConcurrentBag<(string original, string output, bool success, string error)>();

            // Determine output directory
            var outputDirectory = GetBatchOutputDirectory();
            _batchOutputDirectory = outputDirectory;

            // The outer lambda runs on the UI thread, and its task is awaited, so the summary
            // lines below run on the UI thread after the worker loop ends.
            await Dispatcher.Invoke(async () =>
            {
                var completed = 0;
                var total = _imageFiles.Count;

                await Task.Run(async () =>
                {
                    for (int i = 0; i < total; i++)
                    {
                        // Checked before each file. A cancel between files throws out of Task.Run,
                        // skips the summary and reaches the click handler's catch; outputs already
                        // written stay on disk.
                        _cancellationTokenSource.Token.ThrowIfCancellationRequested();

                        var file = _imageFiles[i];
                        var outputFilePath = OnnxBackgroundRemover.GenerateOutputPath(file.FilePath, outputDirectory);

                        var result = await _processor.ProcessImageAsync(
                            file.FilePath,
                            outputFilePath,
                            model,
                            edgeSettings,
                            useGpu,
                            progress: new Progress<int>(p => { }),
                            cancellationToken: _cancellationTokenSource.Token);

                        results.Add((file.FilePath, outputFilePath, result.Success, result.ErrorMessage));
                        file.OutputPath = outputFilePath;
                        file.Status = result.Success ? "Done" : "Failed";
                        if (result.Success) AddSavedResultToHistory(file.FilePath, outputFilePath);

                        // completed is changed only on the worker, and Invoke runs the UI callback
                        // synchronously. For example, after 3 of 8 files the bar shows (int)37.5 =
                        // 37.
                        completed++;
                        var fileName = IOPath.GetFileName(file.FilePath);
                        Dispatcher.Invoke(() =>
                        {
                            UpdateProcessingProgress((int)((completed / (double)total) * 100));
                            txtProgress.Text = $"{T("Processing")} ({completed}/{total}) - {fileName}";
                        });
                    }
                }, _cancellationTokenSource.Token);

                // For example, 5 successes out of 8 shows "5/8". Save As appears with at least one
                // success, and Save All only with two or more.
                var successResults = results.Where(r => r.success).Select(r => r.output).ToList();
                txtProgress.Text = $"{T("Completed")} - {successResults.Count}/{total} {T("files")}";
                btnSaveAs.Visibility = successResults.Any() ? Visibility.Visible : Visibility.Collapsed;
                btnSaveAllImages.Visibility = successResults.Count > 1 ? Visibility.Visible : Visibility.Collapsed;

                // Show the selected item's result and enable saving, as selecting it does
                if (lvImageFiles.SelectedItem is ImageFileItem selectedItem)
                    lvImageFiles_SelectionChanged(lvImageFiles, new SelectionChangedEventArgs(
                        System.Windows.Controls.Primitives.Selector.SelectionChangedEvent, new[] { selectedItem }, new[] { selectedItem }));
            });
        }

        /// <summary>
        /// Decodes the output on the thread pool, then on the UI thread fills the raw, clean,
        /// result and display fields, reruns the post-processing pipeline and reveals the result.
        /// Any exception is swallowed, which leaves the previous result on screen.
        /// </summary>
        private async void LoadResultPreview(string outputPath, bool animate = true)
        {
            try
            {
                // Load on background thread to avoid UI stutter
                var bitmap = await Task.Run(() =>
                {
                    // Try multiple methods to load the bitmap
                    BitmapImage bmp;
                    
                    try
                    {
                        // Method 1: Direct file path
                        bmp = new BitmapImage();
                        bmp.BeginInit();
                        bmp.UriSource = new Uri(outputPath);
                        // OnLoad reads the whole file during EndInit, so the file is not held open
                        // afterwards. IgnoreImageCache forces a fresh decode when the same path
                        // was overwritten. Freeze lets the bitmap pass from the worker to the UI
                        // thread.
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bmp.EndInit();
                        bmp.Freeze();
                    }
                    catch (NotSupportedException)
                    {
                        // Method 2: Load via byte array
                        bmp = new BitmapImage();
                        // If the Uri route throws NotSupportedException, the bytes are read into
                        // memory and decoded from a stream. Other exceptions go to the outer
                        // catch.
                        bmp.BeginInit();
                        bmp.CacheOption = BitmapCacheOption.OnLoad;
                        bmp.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                        bmp.StreamSource = new MemoryStream(File.ReadAllBytes(outputPath));
                        bmp.EndInit();
                        bmp.Freeze();
                    }
                    
                    // Convert to Bgra32 format if needed
                    if (bmp.Format != System.Windows.Media.PixelFormats.Bgra32 && 
                        bmp.Format != System.Windows.Media.PixelFormats.Pbgra32)
                    {
                        var converted = new FormatConvertedBitmap(bmp, System.Windows.Media.PixelFormats.Bgra32, null, 0);
                        converted.Freeze();
                        return (BitmapSource)converted;
                    }
                    
                    return (BitmapSource)bmp;
                });
                
                _rawResultImage = bitmap;
                _preEraserRawResult = null;
                // A frozen independent copy kept as the unedited AI result. _preEraserRawResult is
                // cleared because this is a new result.
                _cleanAiResult = bitmap.Clone();
                _cleanAiResult.Freeze();
                _resultImage = bitmap;
                // The display proxy may be null, in which case the full-resolution image is shown.
                _displayResultImage = CreateDisplayProxy(bitmap);
                imgResult.Source = _displayResultImage ?? _resultImage;
                checkerboardBackground.Visibility = Visibility.Visible;
                // The pipeline runs without its own crossfade; its slider fade is used only when
                // the reveal animation is not.
                RunPostProcessingPipeline(
                    animate: false,
                    fadeInNew: false,
                    sliderFade: !animate);

                // Show compare button when an original image is loaded
                if (_originalImage != null)
                {
                    btnToggleCompare.Visibility = Visibility.Visible;
                }

                FadeOutMaskOverlay();

                // Show post-removal tools for still images
                if (!_isAnimatedMedia)
                {
                    ShowPostRemovalTools();
                }

                if (animate)
                {
                    AnimateRevealTransition();
                }
                else
                {
                    // Without animation the views are swapped directly, and _showingOriginal is
                    // set to match so the compare toggle starts from the result.
                    imgResult.Visibility = Visibility.Visible;
                    imgOriginal.Visibility = Visibility.Collapsed;
                    _showingOriginal = false;
                }
            }
            catch (Exception)
            {
                // Handle error silently
            }
        }
        /// <summary>
        /// Does nothing if the overlay is missing or hidden. With ReduceMotion it hides at once;
        /// otherwise it fades over 400 ms from its current opacity, then collapses and restores
        /// opacity 1 for the next time it is shown.
        /// </summary>
        private void FadeOutMaskOverlay()
        {
            if (imgMaskOverlay == null || imgMaskOverlay.Visibility != Visibility.Visible) return;

            // Respect reduced motion
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                imgMaskOverlay.Visibility = Visibility.Collapsed;
                imgMaskOverlay.Opacity = 1;
                return;
            }

            var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
            {
                From = imgMaskOverlay.Opacity,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(400),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                {
                    EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn
                }
            };

            fadeOut.Completed += (s, e) =>
            {
                imgMaskOverlay.Visibility = Visibility.Collapsed;
                // Removing the animation is needed because its held end value of 0 would otherwise
                // override the local Opacity set next.
                imgMaskOverlay.BeginAnimation(UIElement.OpacityProperty, null);
                imgMaskOverlay.Opacity = 1;
            };

            imgMaskOverlay.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }
        /// <summary>
        /// The base is the argument, else _postProcessedImage, else _rawResultImage. The radio
        /// buttons are tested in a fixed order and the first checked one wins. The full-resolution
        /// composite goes to _resultImage, and the checkerboard shows only for transparent output.
        /// </summary>
        private void ApplyBackgroundToResult(BitmapSource processedImage = null)
        {
            var baseImage = processedImage ?? _postProcessedImage ?? _rawResultImage;
            if (baseImage == null)
                return;

            BitmapSource compositedImage;
            if (rbGreenScreen.IsChecked == true)
            {
                // Composite with pure green background (#00FF00)
                compositedImage = BackgroundCompositor.CompositeWithSolidColor(baseImage, WpfMedia.Color.FromRgb(0x00, 0xFF, 0x00));
                checkerboardBackground.Visibility = Visibility.Collapsed;
            }
            else if (rbTransparent.IsChecked == true)
            {
                compositedImage = baseImage;
                checkerboardBackground.Visibility = Visibility.Visible;
            }
            else if (rbSolidColor.IsChecked == true)
            {
                compositedImage = BackgroundCompositor.CompositeWithSolidColor(baseImage, _backgroundColor);
                checkerboardBackground.Visibility = Visibility.Collapsed;
            }
            else if (rbGradient.IsChecked == true)
            {
                var gradientSettings = new BackgroundCompositor.GradientSettings
                {
                    StartColor = _gradientStartColor,
                    EndColor = _gradientEndColor,
                    Angle = _gradientAngle
                };
                compositedImage = BackgroundCompositor.CompositeWithGradient(baseImage, gradientSettings);
                checkerboardBackground.Visibility = Visibility.Collapsed;
            }
            else if (rbImage.IsChecked == true && !string.IsNullOrEmpty(_backgroundImagePath))
            {
                var fitMode = GetSelectedImageFitMode();
                // A null slider gives blur 0. The value is truncated, so 7.8 becomes 7.
                int blurRadius = (int)(sliderBackgroundBlur?.Value ?? 0);
                compositedImage = BackgroundCompositor.CompositeWithImage(baseImage, _backgroundImagePath, fitMode, blurRadius);
                checkerboardBackground.Visibility = Visibility.Collapsed;
            }
            else
            {
                // None selected - show transparency checkerboard
                compositedImage = baseImage;
                checkerboardBackground.Visibility = Visibility.Visible;
            }

            _resultImage = compositedImage;
            _displayResultImage = CreateDisplayProxy(compositedImage);
            imgResult.Source = _displayResultImage ?? _resultImage;
        }
        // --- Crossfade / transition animation helpers ---

        /// <summary>
        /// Crossfades the result image.
        /// When fadeInNew=true: old content stays visible, new fades in (initial processing).
        /// When fadeInNew=false: new content is already showing, old fades out as overlay (slider recalculation).
        /// </summary>
        private void AnimateCrossfade(ImageSource oldSource, bool fadeInNew = false)
        {
            // With reduced motion, or with no old image to fade from, the new source is simply
            // left in imgResult.
            if (UserSettings.LoadSettings().ReduceMotion) return; // instant cut
            if (oldSource == null) return;

            // The caller has already put the new image in imgResult.Source; it is captured here
            // before being swapped.
            var newSource = imgResult.Source;
            int duration = 300;
            if (fadeInNew)
            {
                // Initial processing: old (original image) visible, fade in new (processed) on top
                imgResult.Source = oldSource;
                imgResultTransition.Source = newSource;
                imgResultTransition.Opacity = 0;
                imgResultTransition.Visibility = Visibility.Visible;

                var fadeIn = new DoubleAnimation
                {
                    From = 0, To = 1,
                    Duration = TimeSpan.FromMilliseconds(duration),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
                };
                fadeIn.Completed += (s, e) =>
                {
                    imgResult.Source = newSource;
                    imgResultTransition.Visibility = Visibility.Collapsed;
                    // Clearing the animation lets later local Opacity assignments on the overlay
                    // take effect.
                    imgResultTransition.BeginAnimation(UIElement.OpacityProperty, null);
                    imgResultTransition.Source = null;
                };
                imgResultTransition.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                // Slider recalculation: new content already showing, fade out old as overlay
                imgResultTransition.Source = oldSource;
                imgResultTransition.Opacity = 1;
                imgResultTransition.Visibility = Visibility.Visible;

                var fadeOut = new DoubleAnimation
                {
                    From = 1, To = 0,
                    Duration = TimeSpan.FromMilliseconds(duration),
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
        /// Shows a crossfade during slider recalculation with an explicit duration.
        /// The old overlay fades out while the new content is already showing.
        /// </summary>
        private void AnimateSliderCrossfade(ImageSource oldSource, int durationMs = 200)
        {
            if (UserSettings.LoadSettings().ReduceMotion) return; // instant cut
            if (oldSource == null) return;

            // Uses the same overlay fade-out as AnimateCrossfade's non-fadeInNew branch, with the
            // duration set by the caller.
            imgResultTransition.Source = oldSource;
            imgResultTransition.Opacity = 1;
            imgResultTransition.Visibility = Visibility.Visible;

            var fadeOut = new DoubleAnimation
            {
                From = 1, To = 0,
                Duration = TimeSpan.FromMilliseconds(durationMs),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };
            fadeOut.Completed += (s, e) =>
            {
                imgResultTransition.Visibility = Visibility.Collapsed;
                imgResultTransition.BeginAnimation(UIElement.OpacityProperty, null);
                // Dropping the source releases the old image once the overlay is hidden.
                imgResultTransition.Source = null;
            };
            imgResultTransition.BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        /// <summary>
        /// Fades in an element after removing any previous animation. ReduceMotion-aware.
        /// </summary>
        private void FadeInElement(UIElement element, int durationMs = 200)
        {
            if (element == null) return;
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                element.Opacity = 1;
                element.Visibility = Visibility.Visible;
                return;
            }

            // Starting at opacity 0 and visible keeps the element from flashing at full opacity
            // before the animation begins.
            element.Opacity = 0;
            element.Visibility = Visibility.Visible;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(durationMs))
            {
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            fadeIn.Completed += (s, e) =>
            {
                // The animation is removed and opacity set to 1 so later local opacity changes are
                // not overridden by the finished animation.
                element.BeginAnimation(UIElement.OpacityProperty, null);
                element.Opacity = 1;
            };
            element.BeginAnimation(UIElement.OpacityProperty, fadeIn);
        }
    }
}
