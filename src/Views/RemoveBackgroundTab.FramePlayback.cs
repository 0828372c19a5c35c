/*
 * Handles the animated-media side of the background-removal tab: switching controls between still
 * and GIF/video mode, scrubbing to single frames, and playing frames back. A slider move first
 * tries TryDisplayFrameInstant, which draws input or output frame files already on disk through
 * the LoadFrameBitmapCached memory cache. If that fails, a 100 ms debounced ScrubToFrameAsync
 * extracts the frame asynchronously. GIFs and videos whose background removal is complete are
 * stepped by a DispatcherTimer, while unprocessed videos play in a MediaElement. Output frames
 * taken from the bitmap cache go through CompositeFrameWithEffects, so the current effect and
 * background settings apply live. The methods share _currentPreviewFrameIndex, _isPlaying and
 * _suppressSliderValueChanged, and the slider handler depends on the playback tick setting that
 * flag around its own slider writes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Selmelia.Utilities;
using Selmelia.Views;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;
using ImageSharpImage = SixLabors.ImageSharp.Image;
using ImageSharpImageFormatException = SixLabors.ImageSharp.ImageFormatException;

namespace Selmelia.Views;

public partial class RemoveBackgroundTab
{
    /// <summary>
    /// Switches the animated-versus-still controls in one pass and reads _animatedMediaInfo for the
    /// GIF or video wording, so that field should be set before calling with true. With isAnimated
    /// true but a null _animatedMediaInfo, the panels still switch, but the process button is not
    /// shown and the Save label falls back to Save Image.
    /// </summary>
    private void UpdateAnimatedMediaUI(bool isAnimated)
    {
        animatedMediaBanner.Visibility = isAnimated ? Visibility.Visible : Visibility.Collapsed;
        frameScrubberPanel.Visibility = isAnimated ? Visibility.Visible : Visibility.Collapsed;

        // Show/hide experimental label for video mode
        if (isAnimated && _animatedMediaInfo != null)
        {
            bool isVideo = _animatedMediaInfo.MediaType == AnimatedMediaType.Video;
            // Any media type other than Video gets the GIF wording here.
            txtVideoExperimental.Text = isVideo
                ? T("Video is experimental — results may vary")
                : T("GIF is experimental — results may vary");
            txtVideoExperimental.Visibility = Visibility.Visible;
        }
        else
        {
            txtVideoExperimental.Visibility = Visibility.Collapsed;
        }

        // Hide SAM section and image-only options for animated media
        samToolsSection.Visibility = isAnimated ? Visibility.Collapsed : Visibility.Visible;
        samToolsSeparator.Visibility = isAnimated ? Visibility.Collapsed : Visibility.Visible;
        chkSmartCrop.Visibility = isAnimated ? Visibility.Collapsed : Visibility.Visible;

        // Update model dropdown for animated only
        UpdateModelDropdownForAnimatedMedia(isAnimated);

        // Toggle animated-only vs still-only action buttons
        if (isAnimated)
        {
            btnRemoveBackground.Visibility = Visibility.Collapsed;
            if (btnProcessAnimated != null && _animatedMediaInfo != null)
            {
                // Only Gif reads Process GIF; every other type, Video included, reads Process
                // Video.
                txtProcessAnimatedContent.Text = _animatedMediaInfo.MediaType == AnimatedMediaType.Gif ? T("Process GIF") : T("Process Video");
                btnProcessAnimated.IsEnabled = true;
                FadeInElement(btnProcessAnimated);
            }

            // Show Preview Frame button for animated media
            if (btnPreviewFrame != null)
            {
                txtPreviewFrameContent.Text = T("Preview Frame");
                btnPreviewFrame.IsEnabled = true;
                FadeInElement(btnPreviewFrame);
            }

            // Show Temporal Smoothing checkbox for animated media
            if (chkTemporalSmoothing != null)
            {
                chkTemporalSmoothing.Visibility = Visibility.Visible;
            }

            // Animated outputs are always watermarked for free users
            if (chkWatermark != null)
            {
                // Pro-or-higher users don't see the watermark option at all. Everyone else gets it
                // set checked and drawn at half opacity each time animated media is shown.
                if (LicenseGateHelper.IsProOrHigher())
                {
                    chkWatermark.Visibility = Visibility.Collapsed;
                }
                else
                {
                    chkWatermark.IsChecked = true;
                    chkWatermark.Opacity = 0.5;
                    chkWatermark.Visibility = Visibility.Visible;
                }
            }
        }
        else
        {
            btnRemoveBackground.Visibility = Visibility.Visible;
            if (btnProcessAnimated != null)
            {
                FadeOutElement(btnProcessAnimated);
            }
            if (btnPreviewFrame != null)
            {
                FadeOutElement(btnPreviewFrame);
            }

            // Hide Temporal Smoothing checkbox for still images
            if (chkTemporalSmoothing != null)
            {
                chkTemporalSmoothing.Visibility = Visibility.Collapsed;
            }

            // Hide animated-only checkbox for still images
            if (chkWatermark != null)
            {
                chkWatermark.Visibility = Visibility.Collapsed;
            }
        }

        // Update Save button text for animated media
        if (btnSaveAs != null)
        {
            if (isAnimated && _animatedMediaInfo != null)
            {
                // Same rule as the process button: Gif gets Save GIF, any other type Save Video.
                btnSaveAs.Content = _animatedMediaInfo.MediaType == AnimatedMediaType.Gif ? T("Save GIF") : T("Save Video");
            }
            else
            {
                btnSaveAs.Content = T("Save Image");
            }
        }

        // Hide Save Frame button for still images
        if (btnSaveFrame != null && !isAnimated)
        {
            btnSaveFrame.Visibility = Visibility.Collapsed;
        }

        // Show/hide Animated-only radio options in background toolbar
        if (rbTransparent != null && rbGreenScreen != null)
        {
            bool isVideo = isAnimated && _animatedMediaInfo?.MediaType == AnimatedMediaType.Video;
            bool isGif = isAnimated && _animatedMediaInfo?.MediaType == AnimatedMediaType.Gif;
            // Green screen is offered only when animated media of type Gif or Video is loaded.
            if (isVideo || isGif)
            {
                rbTransparent.Visibility = Visibility.Visible;
                rbGreenScreen.Visibility = Visibility.Visible;
            }
            else
            {
                rbTransparent.Visibility = Visibility.Visible;
                rbGreenScreen.Visibility = Visibility.Collapsed;
                // Moving a now-hidden green-screen selection to Transparent keeps the chosen
                // background on an option the user can see.
                if (rbGreenScreen.IsChecked == true)
                {
                    rbTransparent.IsChecked = true;
                }
            }
        }

        // Collapsed only for animated media; the still branch leaves these five controls as they
        // are.
        if (isAnimated)
        {
            // Hide standard single-image action buttons
            btnSaveAs.Visibility = Visibility.Collapsed;
            btnExportMask.Visibility = Visibility.Collapsed;
            btnCopyClipboard.Visibility = Visibility.Collapsed;
            btnExportSticker.Visibility = Visibility.Collapsed;
            cmbOutputPreset.Visibility = Visibility.Collapsed;
        }
    }

    // Frame Scrubber Event Handlers

    // Stop playback when user interacts with frame scrubber slider
    private void FrameScrubber_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // Preview events arrive before the slider handles the press, so playback stops before a
        // drag changes the value.
        if (_isPlaying)
        {
            StopPlayback();
        }
    }

    /// <summary>
    /// Returns early for changes flagged by the playback tick through _suppressSliderValueChanged,
    /// and for values that round to the frame already shown.
    /// </summary>
    private void FrameScrubber_ValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (!_isAnimatedMedia || _animatedMediaInfo == null) return;
        if (_suppressSliderValueChanged) return;

        // Use Math.Round instead of Truncation to get exact frame index
        int targetFrameIndex = (int)Math.Round(sliderFrameScrubber.Value);
        // The label is one-based, so index 0 of 120 frames reads 1/120. It updates even when the
        // frame itself does not change.
        txtFrameNumber.Text = $"{targetFrameIndex + 1}/{_animatedMediaInfo.FrameCount}";

        // Stops a sub-frame drag, such as 4.2 to 4.4, from reloading index 4.
        if (targetFrameIndex == _currentPreviewFrameIndex) return;

        // Stop playback when user is manually scrubbing
        if (_isPlaying)
        {
            StopPlayback();
        }

        // Instantly display locally extracted frame if available
        if (TryDisplayFrameInstant(targetFrameIndex)) return;

        // Debounce: cancel any pending debounced update and schedule a new one
        if (_frameScrubberDebounceTimer == null)
        {
            // The timer is created once and reused. Each change stops and restarts it, so
            // ScrubToFrameAsync runs only after 100 ms with no further movement.
            _frameScrubberDebounceTimer = new System.Windows.Threading.DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(100) // 100ms debounce
            };
            _frameScrubberDebounceTimer.Tick += async (s, args) =>
            {
                _frameScrubberDebounceTimer!.Stop();
                // The slider is read again at tick time rather than captured from the event that
                // scheduled it.
                await ScrubToFrameAsync((int)sliderFrameScrubber.Value);
            };
        }
        else
        {
            _frameScrubberDebounceTimer.Stop();
        }
        _frameScrubberDebounceTimer.Start();
    }

    /// <summary>
    /// Instantly displays a pre-extracted frame without async I/O, using a local dictionary memory cache.
    /// Returns true if handled.
    /// </summary>
    private bool TryDisplayFrameInstant(int frameIndex)
    {
        // A synchronous path that never extracts anything. It only shows files already on disk and
        // returns false so the caller falls back to the debounced async load.
        if (_animatedMediaInfo == null) return false;

        try
        {
            string? framePath = null;
            string? outputFramePath = null;

            // Extract paths
            if (_animatedMediaInfo.FramesExtracted)
            {
                // Input frames count only once the whole sequence has been extracted; before that
                // framePath stays null.
                framePath = _animatedMediaInfo.GetFramePath(frameIndex);
            }

            // A fully processed output frame takes priority. The preview-result cache is checked
            // only when no such file exists.
            if (_animatedMediaInfo.BackgroundRemovalComplete)
            {
                string outPath = _animatedMediaInfo.GetOutputFramePath(frameIndex);
                if (!string.IsNullOrEmpty(outPath) && File.Exists(outPath))
                {
                    outputFramePath = outPath;
                }
            }

            // Check preview cache
            if (outputFramePath == null && _previewFrameResultCache.TryGetValue(frameIndex, out string? cachedResult))
            {
                // Cache entries whose files no longer exist are ignored.
                if (File.Exists(cachedResult))
                {
                    outputFramePath = cachedResult;
                }
            }

            bool hasInput = !string.IsNullOrEmpty(framePath) && File.Exists(framePath);
            bool hasOutput = !string.IsNullOrEmpty(outputFramePath);

            if (!hasInput && !hasOutput) return false;

            // Set before any drawing, so a later ValueChanged or ScrubToFrameAsync for the same
            // index returns early instead of loading it again.
            _currentPreviewFrameIndex = frameIndex; // Secure current frame index synchronously

            // If we have an output path (cached preview or processed result), display it!
            if (hasOutput)
            {
                _currentOutputPath = outputFramePath;

                // Secure input frame reference for side-by-side slider comparison
                if (hasInput)
                {
                    // The input bitmap is loaded even though only the result is displayed, so
                    // _originalImage matches this frame for side-by-side comparison.
                    var inputFrameBitmap = LoadFrameBitmapCached(framePath!, frameIndex, isOutput: false);
                    if (inputFrameBitmap != null)
                    {
                        _originalImage = inputFrameBitmap;
                        _previewFramePath = framePath!;
                        _currentInputPath = framePath!;
                    }
                }

                var outputFrameBitmap = LoadFrameBitmapCached(outputFramePath!, frameIndex, isOutput: true);
                if (outputFrameBitmap != null)
                {
                    var composited = CompositeFrameWithEffects(outputFrameBitmap);
                    imgResult.Source = composited;
                    imgResult.Visibility = Visibility.Visible;
                    imgOriginal.Visibility = Visibility.Collapsed;
                    _showingOriginal = false;
                }
                else
                {
                    // If the cached decode failed, the path goes to LoadResultPreview instead, and
                    // the method still reports the frame as handled.
                    imgOriginal.Visibility = Visibility.Collapsed;
                    LoadResultPreview(outputFramePath!, animate: false);
                }
                return true;
            }

            // If no output bitmap but input bitmap exists, display as original
            if (hasInput)
            {
                var inputFrameBitmap = LoadFrameBitmapCached(framePath!, frameIndex, isOutput: false);
                if (inputFrameBitmap == null) return false;

                _previewFramePath = framePath!;
                _currentInputPath = framePath!;
                _originalImage = inputFrameBitmap;
                // _displayOriginalImage may be null, in which case the full-size bitmap is shown.
                _displayOriginalImage = CreateDisplayProxy(inputFrameBitmap);
                imgOriginal.Source = _displayOriginalImage ?? _originalImage;

                imgOriginal.Visibility = Visibility.Visible;
                imgOriginal.Opacity = 1;
                _showingOriginal = true;
                return true;
            }
        }
        catch (Exception ex)
        {
            // Any failure is logged and returned as false, which sends the caller to the debounced
            // async path.
            System.Diagnostics.Debug.WriteLine($"TryDisplayFrameInstant failed: {ex.Message}");
        }

        return false;
    }

    /// <summary>
    /// Loads and freezes a local file as a BitmapSource, storing it in the _frameBitmapCache memory dictionary.
    /// </summary>
    private BitmapSource? LoadFrameBitmapCached(string framePath, int frameIndex, bool isOutput)
    {
        // Input and output frames share one dictionary, so outputs use negative keys. Output frame
        // 0 is -1 and output frame 5 is -6, which keeps them apart from the non-negative input
        // keys.
        int cacheKey = isOutput ? -(frameIndex + 1) : frameIndex;
        if (_frameBitmapCache.TryGetValue(cacheKey, out var cached))
        {
            return cached;
        }

        try
        {
            // Reading the bytes first and decoding with OnLoad decodes the image immediately, so
            // the bitmap does not depend on the file or stream afterwards.
            var fileBytes = File.ReadAllBytes(framePath);
            var ms = new MemoryStream(fileBytes);
            var bitmapFrame = BitmapFrame.Create(ms, BitmapCreateOptions.IgnoreImageCache, BitmapCacheOption.OnLoad);
            // Freezing makes the bitmap read-only and usable across threads, so the same cached
            // instance can be handed out repeatedly.
            bitmapFrame.Freeze();

            // Keep cache size bounded
            if (_frameBitmapCache.Count >= MaxFrameBitmapCacheSize)
            {
                _frameBitmapCache.Clear();
            }
            _frameBitmapCache[cacheKey] = bitmapFrame;
            return bitmapFrame;
        }
        catch (Exception ex)
        {
            // Failures are not cached, so the next call tries the file again.
            System.Diagnostics.Debug.WriteLine($"LoadFrameBitmapCached failed for {framePath}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// The slow path behind the debounce timer. It extracts the requested frame if needed, then
    /// shows the processed output or a cached preview result with the same priority as
    /// TryDisplayFrameInstant.
    /// </summary>
    private async Task ScrubToFrameAsync(int frameIndex)
    {
        if (!_isAnimatedMedia || _animatedMediaInfo == null) return;
        // The instant path may already have shown this index while the timer was pending.
        if (frameIndex == _currentPreviewFrameIndex) return;

        try
        {
            // Seek to the requested frame (auto-extracts if missing)
            _previewFramePath = await _animatedMediaProcessor.ExtractPreviewFrameAsync(_animatedMediaInfo, frameIndex);
            // The index and input path change only after extraction returns; if it throws, the
            // previous frame stays current.
            _currentPreviewFrameIndex = frameIndex;
            _currentInputPath = _previewFramePath;

            // If animated processing was already applied, show cached output instantly
            if (_animatedMediaInfo.BackgroundRemovalComplete)
            {
                string outputFrame = _animatedMediaInfo.GetOutputFramePath(frameIndex);
                if (!string.IsNullOrEmpty(outputFrame) && File.Exists(outputFrame))
                {
                    _currentOutputPath = outputFrame;
                    // Both sides are loaded: the extracted frame as the original and the output
                    // file as the result.
                    LoadAnimatedFramePreview(_previewFramePath);
                    LoadResultPreview(outputFrame, animate: false);
                    return;
                }
            }

            // Check preview result cache for this frame
            if (_previewFrameResultCache.TryGetValue(frameIndex, out string? cachedResult) && File.Exists(cachedResult))
            {
                _currentOutputPath = cachedResult;
                LoadAnimatedFramePreview(_previewFramePath);
                LoadResultPreview(cachedResult, animate: false);
                return;
            }

            // No output — just show original frame
            LoadAnimatedFramePreview(_previewFramePath);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"ScrubToFrameAsync failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Decodes a frame file for the original side of the preview. It cross-fades from the previous
    /// frame unless reduced motion is on, and may adopt the frame as the background image.
    /// </summary>
    private void LoadAnimatedFramePreview(string framePath)
    {
        try
        {
            BitmapImage frameImage;
            try
            {
                // Decoding by URI with OnLoad reads the whole file now, and IgnoreImageCache keeps
                // WPF from reusing an earlier cached decode of the same path.
                frameImage = new BitmapImage();
                frameImage.BeginInit();
                frameImage.UriSource = new Uri(framePath);
                frameImage.CacheOption = BitmapCacheOption.OnLoad;
                frameImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;
                frameImage.EndInit();
                frameImage.Freeze();
            }
            catch (NotSupportedException) // e.g. 0x88982F50 Component not found
            {
                // Retry by decoding from an in-memory copy of the file
                frameImage = new BitmapImage();
                frameImage.BeginInit();
                frameImage.CacheOption = BitmapCacheOption.OnLoad;
                frameImage.CreateOptions = BitmapCreateOptions.IgnoreImageCache;

                // Use file stream as fallback for Modern WebP
                frameImage.StreamSource = new MemoryStream(File.ReadAllBytes(framePath));
                frameImage.EndInit();
                frameImage.Freeze();
            }

            // Settings are reloaded on every call, so a ReduceMotion change takes effect on the
            // next frame.
            var settings = UserSettings.LoadSettings();

            // Perform cross-fade transition on the original canvas if already showing original
            if (_showingOriginal && imgOriginal.Source != null && !settings.ReduceMotion)
            {
                // Setup overlay image to show current blank/old state as ghost
                imgResultTransition.Source = imgOriginal.Source;
                // The ghost overlay keeps the previous frame on top at full opacity while the new
                // frame is set underneath. It then fades out over 200 ms to reveal the new frame.
                imgResultTransition.Visibility = Visibility.Visible;
                imgResultTransition.Opacity = 1; // Ghost remains at 1 and fades out

                // Assign new frame to main image
                _originalImage = frameImage;
                _displayOriginalImage = CreateDisplayProxy(frameImage);
                imgOriginal.Source = _displayOriginalImage ?? _originalImage;
                imgOriginal.Visibility = Visibility.Visible;
                imgOriginal.Opacity = 1; // Start at full opacity, ghost fades over it

                var fadeOut = new System.Windows.Media.Animation.DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase
                    {
                        EasingMode = System.Windows.Media.Animation.EasingMode.EaseInOut
                    }
                };
                fadeOut.Completed += (s, ea) =>
                {
                    // BeginAnimation with null releases the animation's hold on Opacity. The
                    // overlay is then hidden and its source cleared so the old frame is not kept.
                    imgResultTransition.BeginAnimation(UIElement.OpacityProperty, null);
                    imgResultTransition.Visibility = Visibility.Collapsed;
                    imgResultTransition.Source = null;
                };
                imgResultTransition.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
            else
            {
                // Without a fade the frame is swapped in directly, and _showingOriginal is set so
                // the next call can cross-fade.
                _originalImage = frameImage;
                _displayOriginalImage = CreateDisplayProxy(frameImage);
                imgOriginal.Source = _displayOriginalImage ?? _originalImage;
                imgOriginal.Visibility = Visibility.Visible;
                imgOriginal.Opacity = 1; // Ensure canvas is visible
                _showingOriginal = true;
            }

            // When no library or user-browsed background is selected and the image background mode is active,
            // use the current frame as the background image
            if (_libraryBackgroundIndex == -1 && string.IsNullOrEmpty(_userBrowsedBackgroundPath))
            {
                if (rbImage?.IsChecked == true)
                {
                    // An empty framePath never overwrites an existing background path.
                    if (!string.IsNullOrEmpty(framePath))
                    {
                        _backgroundImagePath = framePath;
                    }
                }
            }
        }
        catch (Exception ex)
        {
            // Decode or display errors are only logged; the previously shown frame stays on
            // screen.
            System.Diagnostics.Debug.WriteLine($"LoadAnimatedFramePreview failed: {ex.Message}");
        }
    }

    /// <summary>
    /// Background preload of all frames for fast scrubbing after processing
    /// </summary>
    private async Task PreloadAllFramesAsync(CancellationToken cancellationToken)
    {
        // Returns without work when info or processor is missing or frames are already extracted.
        // Cancellation is swallowed and other errors only logged, so awaiting this task does not
        // throw.
        try
        {
            if (_animatedMediaInfo == null || _animatedMediaProcessor == null) return;
            // If frames already extracted, skip
            if (_animatedMediaInfo.FramesExtracted) return;

            await _animatedMediaProcessor.ExtractAllFramesAsync(_animatedMediaInfo, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            // Preloading was cancelled, which is normal
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"Background preload failed: {ex.Message}");
        }
    }

    // Playback controls
    private void btnPlayPause_Click(object sender, RoutedEventArgs e)
    {
        // Clicks are ignored while frames are being prepared, so a second start can't interrupt
        // the loading state.
        if (_isGeneratingPreview) return;

        if (_isPlaying)
        {
            StopPlayback();
        }
        else
        {
            StartPlayback();
        }
    }

    /// <summary>
    /// Declared async void, so exceptions must be caught here. The catch clears the loading flag
    /// and button state and stops playback so the controls end consistent.
    /// </summary>
    private async void StartPlayback()
    {
        // A single frame has nothing to play.
        if (!_isAnimatedMedia || _animatedMediaInfo == null || _animatedMediaInfo.FrameCount <= 1)
            return;

        // Don't allow playback while busy
        if (_isProcessing || _isExportingAnimatedMedia || _isGeneratingPreview) return;

        try
        {
            // Both GIFs and processed Videos should play back at their natural speed frame-by-frame
            if (_animatedMediaInfo.MediaType == AnimatedMediaType.Gif || _animatedMediaInfo.BackgroundRemovalComplete)
            {
                await StartFrameByFramePlayback();
            }
            else
            {
                // Only unprocessed videos play back using hardware MediaElement
                await StartVideoPlayback();
            }
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"StartPlayback failed: {ex.Message}");
            _isGeneratingPreview = false;
            SetPlayButtonLoading(false);
            StopPlayback();
        }
    }

    /// <summary>
    /// Plays back GIF/Video frames using a WPF DispatcherTimer, showing cached frames.
    /// </summary>
    private async Task StartFrameByFramePlayback()
    {
        // Ensure frames are extracted
        if (!_animatedMediaInfo!.FramesExtracted)
        {
            // Extraction is awaited before playback. Meanwhile the button shows loading, and
            // _isGeneratingPreview blocks play/pause clicks.
            _isGeneratingPreview = true;
            SetPlayButtonLoading(true);

            try
            {
                if (_animatedMediaInfo.MediaType != AnimatedMediaType.Gif)
                {
                    // Non-GIF media needs FFmpeg. If it isn't available, playback does not start,
                    // and the finally block still resets the loading state.
                    if (!await FFmpegProcessor.EnsureAvailableAsync()) return;
                }

                // Trigger background preloading if not already active
                if (_framePreloadCts == null || _framePreloadCts.IsCancellationRequested)
                {
                    // A new preload starts when there is no token or the last one was cancelled,
                    // and a running task is awaited. With a live token but no task, the loop polls
                    // every 100 ms and exits if the media info is cleared.
                    _framePreloadCts = new CancellationTokenSource();
                    _framePreloadTask = PreloadAllFramesAsync(_framePreloadCts.Token);
                    await _framePreloadTask;
                }
                else if (_framePreloadTask != null)
                {
                    await _framePreloadTask;
                }
                else
                {
                    // No preload task, wait until the frames have been extracted
                    while (_animatedMediaInfo != null && !_animatedMediaInfo.FramesExtracted)
                    {
                        await Task.Delay(100);
                    }
                }
            }
            finally
            {
                _isGeneratingPreview = false;
                SetPlayButtonLoading(false);
            }

            // If user stopped the preview while extracting, cancel playback
            if (_animatedMediaInfo == null || !_animatedMediaInfo.FramesExtracted)
            {
                return;
            }
        }

        _isPlaying = true;
        btnPlayPause.Content = "\uE769"; // Pause icon
        btnPlayPause.ToolTip = T("Pause");

        // Playback resumes from the slider position: 12.6 rounds to 13, and values past the end
        // clamp to FrameCount - 1.
        int startFrame = (int)Math.Round(sliderFrameScrubber.Value);
        startFrame = Math.Clamp(startFrame, 0, _animatedMediaInfo.FrameCount - 1);
        _currentPreviewFrameIndex = startFrame;

        // The first interval comes from the starting frame; each tick then sets the interval for
        // the frame it has just shown.
        int delayMs = GetFrameDelay(startFrame);

        _gifPlaybackTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(delayMs)
        };
        _gifPlaybackTimer.Tick += GifPlaybackTimer_Tick;
        _gifPlaybackTimer.Start();
    }

    /// <summary>
    /// Gets the delay in milliseconds for a given frame index.
    /// </summary>
    private int GetFrameDelay(int frameIndex)
    {
        // Per-frame metadata comes first, and a zero or negative delay there becomes 100 ms.
        // Without it, Fps gives a fixed delay: 30 fps gives 1000 / 30 = 33.3, truncated to 33 ms.
        // With neither, the delay is 100 ms.
        if (_animatedMediaInfo!.FrameDelaysMs != null && frameIndex < _animatedMediaInfo.FrameDelaysMs.Count)
        {
            int delay = _animatedMediaInfo.FrameDelaysMs[frameIndex];
            return delay > 0 ? delay : 100;
        }

        if (_animatedMediaInfo.Fps > 0)
        {
            return (int)(1000.0 / _animatedMediaInfo.Fps);
        }

        return 100; // default
    }

    private void GifPlaybackTimer_Tick(object? sender, EventArgs e)
    {
        // A tick still queued after StopPlayback cleared _isPlaying does nothing.
        if (!_isPlaying || _animatedMediaInfo == null || _gifPlaybackTimer == null)
            return;

        try
        {
            // Advance to next frame
            int nextFrame = _currentPreviewFrameIndex + 1;
            // Wraps to the start: with 10 frames, index 9 advances to 10, which resets to 0.
            if (nextFrame >= _animatedMediaInfo.FrameCount)
            {
                nextFrame = 0; // loop
            }

            // Output frames are played once background removal is complete; otherwise the
            // extracted input frames are.
            bool isAnimatedOutput = _animatedMediaInfo.BackgroundRemovalComplete;
            string framePath = isAnimatedOutput
                ? _animatedMediaInfo.GetOutputFramePath(nextFrame)
                : _animatedMediaInfo.GetFramePath(nextFrame);

            // A missing file skips drawing, but the index still advances so playback does not
            // stall on one frame.
            if (!string.IsNullOrEmpty(framePath) && File.Exists(framePath))
            {
                // Cache and display the frame instantly
                var bitmapFrame = LoadFrameBitmapCached(framePath, nextFrame, isAnimatedOutput);
                if (bitmapFrame != null)
                {
                    if (isAnimatedOutput)
                    {
                        // Composite background + style effects onto the subject before display
                        var composited = CompositeFrameWithEffects(bitmapFrame);
                        imgResult.Source = composited;
                        imgResult.Visibility = Visibility.Visible;
                        imgOriginal.Visibility = Visibility.Collapsed;
                    }
                    else
                    {
                        // Input frames are shown as decoded, without effects or background.
                        imgOriginal.Source = bitmapFrame;
                        imgOriginal.Visibility = Visibility.Visible;
                        imgOriginal.Opacity = 1;
                        imgResult.Visibility = Visibility.Collapsed;
                    }
                }
            }

            _currentPreviewFrameIndex = nextFrame;

            // Sync slider and label without triggering ValueChanged logic
            _suppressSliderValueChanged = true;
            sliderFrameScrubber.Value = nextFrame;
            _suppressSliderValueChanged = false;
            txtFrameNumber.Text = $"{nextFrame + 1}/{_animatedMediaInfo.FrameCount}";

            // Update playback speed from per-frame metadata delay
            int delayMs = GetFrameDelay(nextFrame);
            // A GIF with mixed delays, such as 100 ms then 40 ms, changes speed frame by frame.
            _gifPlaybackTimer.Interval = TimeSpan.FromMilliseconds(delayMs);
        }
        catch (Exception ex)
        {
            System.Diagnostics.Debug.WriteLine($"GifPlaybackTimer_Tick failed: {ex.Message}");
        }
    }

    /// <summary>Composites a BitmapSource frame with outline, shadow, reflection, echo, and background.</summary>
    private BitmapSource CompositeFrameWithEffects(BitmapSource source)
    {
        try
        {
            // Effects run in a fixed order: auto-enhance, colour adjustments, shadow, outline,
            // reflection, echo. The background is added last, so it sits beneath everything the
            // effects added.
            var result = source;

            // Apply auto-enhance first (normalize levels before color adjustments)
            if (chkAutoEnhance?.IsChecked == true)
            {
                result = ApplyAutoEnhanceBitmap(result);
            }

            // 1a: Apply brightness, contrast, and saturation adjustments
            float brightness = (float)(sliderBrightness?.Value ?? 0.0);
            float contrast = (float)(sliderContrast?.Value ?? 0.0);
            float saturation = (float)(sliderSaturation?.Value ?? 0.0);
            if (brightness != 0 || contrast != 0 || saturation != 0)
            {
                result = ApplySubjectAdjustments(result, brightness, contrast, saturation);
            }

            // 1b: Apply shadow
            if (chkAddShadow?.IsChecked == true)
            {
                float shadowBlurRadius = (float)(sliderShadowBlur?.Value ?? 12.0);
                // Opacity sliders are percentages, so the default 40 becomes 0.4. The shadow
                // offset is fixed at 8 by 8.
                float shadowOpacity = (float)((sliderShadowOpacity?.Value ?? 40.0) / 100.0);
                result = ApplyShadowBitmap(result, 8f, 8f, shadowBlurRadius, shadowOpacity);
            }

            // 2: Apply outline
            if (chkAddOutline?.IsChecked == true)
            {
                // The cast truncates, so a thickness of 4.7 becomes 4.
                int thickness = (int)(sliderOutlineThickness?.Value ?? 4.0);
                float op = (float)((sliderOutlineOpacity?.Value ?? 100.0) / 100.0);
                result = ApplyOutlineBitmap(result, thickness, _outlineColor, op, 0);
            }

            // 3: Apply reflection
            if (chkAddReflection?.IsChecked == true)
            {
                float op = (float)((sliderReflectionOpacity?.Value ?? 40.0) / 100.0);
                int offset = (int)(sliderReflectionOffset?.Value ?? 0.0);
                result = ApplyReflectionBitmap(result, op, offset);
            }

            // 4: Apply echo
            if (chkAddEcho?.IsChecked == true)
            {
                int copies = (int)(sliderEchoCopies?.Value ?? 3.0);
                int distance = (int)(sliderEchoDistance?.Value ?? 30.0);
                float op = (float)((sliderEchoOpacity?.Value ?? 50.0) / 100.0);
                // The echo direction is passed as the combo box's selected index, 0 when the box
                // is missing.
                int direction = cmbEchoDirection?.SelectedIndex ?? 0;
                result = ApplyEchoBitmap(result, copies, direction, distance, op);
            }

            // 5: Composite onto background
            if (rbGreenScreen?.IsChecked == true)
            {
                // The first checked option wins, and green screen is pure RGB 0,255,0. With
                // Transparent, or Image with no path, the frame is returned without a background.
                result = BackgroundCompositor.CompositeWithSolidColor(result, System.Windows.Media.Color.FromRgb(0, 255, 0));
            }
            else if (rbSolidColor?.IsChecked == true)
            {
                result = BackgroundCompositor.CompositeWithSolidColor(result, _backgroundColor);
            }
            else if (rbGradient?.IsChecked == true)
            {
                var settings = new BackgroundCompositor.GradientSettings
                {
                    StartColor = _gradientStartColor,
                    EndColor = _gradientEndColor,
                    Angle = _gradientAngle
                };
                result = BackgroundCompositor.CompositeWithGradient(result, settings);
            }
            else if (rbImage?.IsChecked == true && !string.IsNullOrEmpty(_backgroundImagePath))
            {
                var fit = GetSelectedImageFitMode();
                int blur = (int)(sliderBackgroundBlur?.Value ?? 0.0);
                result = BackgroundCompositor.CompositeWithImage(result, _backgroundImagePath, fit, blur);
            }

            return result;
        }
        catch (Exception ex)
        {
            // Any failure returns the untouched input, dropping the effects already applied in
            // this call.
            System.Diagnostics.Debug.WriteLine($"CompositeFrameWithEffects failed: {ex.Message}");
            return source;
        }
    }

    /// <summary>
    /// Plays back video files unprocessed using MediaElement.
    /// </summary>
    private async Task StartVideoPlayback()
    {
        // Plays the source file. If the path is empty or the file is missing, it returns before
        // any state changes.
        string? playbackPath = _animatedMediaInfo!.FilePath;

        if (string.IsNullOrEmpty(playbackPath) || !File.Exists(playbackPath))
            return;

        _isPlaying = true;
        btnPlayPause.Content = "\uE769"; // Pause icon
        btnPlayPause.ToolTip = T("Pause");

        // If we are resuming a paused video, do NOT reset the media source
        if (_videoIsPaused && mediaPreviewPlayer.Source != null &&
            mediaPreviewPlayer.Source.OriginalString == new Uri(playbackPath, UriKind.Absolute).OriginalString)
        {
            // Resuming only when paused and the player already holds the same file keeps the
            // current position instead of reloading from the start.
            _videoIsPaused = false;
            imgOriginal.Visibility = Visibility.Collapsed;
            mediaPreviewPlayer.Visibility = Visibility.Visible;
            mediaPreviewPlayer.Play();
            StartSliderSyncTimer();
            return;
        }

        _videoIsPaused = false;

        // Hide image and show MediaElement for video
        imgOriginal.Visibility = Visibility.Collapsed;
        mediaPreviewPlayer.Visibility = Visibility.Visible;

        // Calculate seek position from current slider frame
        int startFrame = (int)Math.Round(sliderFrameScrubber.Value);
        // The slider frame is turned into a time: frame 60 at 30 fps gives 2 s. Frame 0 or an
        // unknown Fps leaves _pendingSeekPosition null, meaning the start. This method only
        // records the position and does not seek.
        if (startFrame > 0 && _animatedMediaInfo.Fps > 0)
        {
            double seekSeconds = startFrame / _animatedMediaInfo.Fps;
            _pendingSeekPosition = TimeSpan.FromSeconds(seekSeconds);
        }
        else
        {
            _pendingSeekPosition = null;
        }

        // Load and play the video (original or processed)
        mediaPreviewPlayer.Source = new Uri(playbackPath, UriKind.Absolute);
        mediaPreviewPlayer.Play();
        StartSliderSyncTimer();
    }
}
