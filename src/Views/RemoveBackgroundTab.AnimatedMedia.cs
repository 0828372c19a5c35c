/*
 * Drives the animated-media side of the background-removal tab: it plays, pauses and scrubs a GIF
 * or video preview, gathers the UI controls into frame-processing settings, exports all frames
 * through the animated media processor, and removes temporary files and state. Playback state is
 * shared through _isPlaying, the media player, _animatedMediaInfo and _currentPreviewFrameIndex,
 * and a 50 ms timer keeps the frame slider in step while the player runs. Save and auto-save both
 * choose an output path, pass it through GetEffectiveOutputPath and then call
 * ProcessAndSaveAnimatedMediaAsync, which owns the cancellation source and progress reporting.
 * CleanupAnimatedMedia stops playback first, then clears caches, waits briefly for the preload
 * task and disposes the processor; the close handler adds the image, raw, batch and zip temp
 * cleanups.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;
using Selmelia.Views.PopUpDialogs;

namespace Selmelia.Views
{
    /// <summary>
    /// RemoveBackgroundTab partial: animated media preview, frame scrubbing, and save handling.
    /// </summary>
    public partial class RemoveBackgroundTab
    {
        private void StopPlayback()
        {
            // The old play state is captured before clearing it, because only a stop during
            // playback should move the slider and preview to the player's current frame.
            bool wasPlaying = _isPlaying;
            _isPlaying = false;
            // Resetting the suppression flag here means an earlier assignment that threw midway
            // cannot leave slider changes ignored for good.
            _suppressSliderValueChanged = false;

            if (_gifPlaybackTimer != null)
            {
                _gifPlaybackTimer.Stop();
                // The Tick handler is detached before the reference is dropped, so a later timer
                // cannot run this handler twice.
                _gifPlaybackTimer.Tick -= GifPlaybackTimer_Tick;
                _gifPlaybackTimer = null;
            }

            if (_sliderSyncTimer != null)
            {
                _sliderSyncTimer.Stop();
                _sliderSyncTimer = null;
            }

            // By default playback resumes at the last frame that was shown, and it is only
            // replaced when the player position can be read.
            int resumeFrameIndex = _currentPreviewFrameIndex;
            if (wasPlaying && mediaPreviewPlayer != null && mediaPreviewPlayer.Source != null && _animatedMediaInfo != null)
            {
                try
                {
                    TimeSpan position = mediaPreviewPlayer.Position;
                    if (_animatedMediaInfo.Fps > 0)
                    {
                        // Converts the player's time to a frame index, for example 2.5 s at 24 fps
                        // gives frame 60. The clamp keeps a position at or past the end inside 0
                        // to FrameCount - 1.
                        resumeFrameIndex = (int)(position.TotalSeconds * _animatedMediaInfo.Fps);
                        resumeFrameIndex = Math.Clamp(resumeFrameIndex, 0, _animatedMediaInfo.FrameCount - 1);
                    }
                }
                catch
                {
                }
            }

            // The player is paused rather than stopped, so its position is kept and _videoIsPaused
            // records that a paused source is loaded.
            if (mediaPreviewPlayer != null && mediaPreviewPlayer.Source != null)
            {
                mediaPreviewPlayer.Pause();
                _videoIsPaused = true;
                mediaPreviewPlayer.Visibility = Visibility.Collapsed;
            }
            else if (mediaPreviewPlayer != null)
            {
                mediaPreviewPlayer.Visibility = Visibility.Collapsed;
            }

            if (_animatedMediaInfo != null && wasPlaying)
            {
                // The flag is raised only while the slider is assigned, so the change is marked as
                // coming from code and not from the user.
                _suppressSliderValueChanged = true;
                sliderFrameScrubber.Value = resumeFrameIndex;
                _suppressSliderValueChanged = false;
                // The frame label is 1-based: index 0 of 120 frames shows as "1/120".
                txtFrameNumber.Text = $"{resumeFrameIndex + 1}/{_animatedMediaInfo.FrameCount}";

                // When TryDisplayFrameInstant returns false, ScrubToFrameAsync is started and left
                // to finish without being awaited, so StopPlayback returns at once.
                bool showedProcessed = TryDisplayFrameInstant(resumeFrameIndex);
                if (!showedProcessed)
                {
                    _ = ScrubToFrameAsync(resumeFrameIndex);
                }
            }

            if (btnPlayPause != null)
            {
                // The button shows the same glyph that SetPlayButtonLoading restores when loading
                // ends, and its tooltip goes back to Play.
                btnPlayPause.Content = "\uE768";
                btnPlayPause.ToolTip = T("Play");
            }
        }

        private void MediaPreviewPlayer_MediaOpened(object sender, RoutedEventArgs e)
        {
            // A seek requested before the media had loaded is applied here and then cleared, so it
            // runs once per opened source.
            if (_pendingSeekPosition.HasValue)
            {
                mediaPreviewPlayer.Position = _pendingSeekPosition.Value;
                _pendingSeekPosition = null;
            }
        }

        private void MediaPreviewPlayer_MediaEnded(object sender, RoutedEventArgs e)
        {
            // Media only loops while playback is active. After StopPlayback has cleared
            // _isPlaying, reaching the end leaves the player where it stopped.
            if (_isPlaying && mediaPreviewPlayer != null)
            {
                mediaPreviewPlayer.Stop();
                // The restart position is 1 ms, not zero, and the slider sync timer uses the same
                // value for its own loop.
                mediaPreviewPlayer.Position = TimeSpan.FromMilliseconds(1);
                mediaPreviewPlayer.Play();
            }
        }

        private void StartSliderSyncTimer()
        {
            // A 50 ms interval updates the slider and frame label about 20 times a second during
            // playback.
            _sliderSyncTimer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(50)
            };
            _sliderSyncTimer.Tick += SliderSyncTimer_Tick;
            _sliderSyncTimer.Start();
        }

        private void SliderSyncTimer_Tick(object? sender, EventArgs e)
        {
            // Ticks that arrive after playback stopped or media was cleared do nothing.
            // StopPlayback also stops and drops this timer.
            if (!_isPlaying || mediaPreviewPlayer == null || _animatedMediaInfo == null)
            {
                return;
            }

            try
            {
                TimeSpan position = mediaPreviewPlayer.Position;
                Duration naturalDuration = mediaPreviewPlayer.NaturalDuration;

                // The timer restarts the clip itself once it is within 150 ms of the natural
                // duration, for example at 4.85 s or later in a 5 s clip. This check runs only
                // after the player reports a duration.
                if (naturalDuration.HasTimeSpan && naturalDuration.TimeSpan.TotalMilliseconds > 0 &&
                    position.TotalMilliseconds >= naturalDuration.TimeSpan.TotalMilliseconds - 150)
                {
                    mediaPreviewPlayer.Stop();
                    mediaPreviewPlayer.Position = TimeSpan.FromMilliseconds(1);
                    mediaPreviewPlayer.Play();
                    return;
                }

                if (_animatedMediaInfo.Fps > 0)
                {
                    // This uses the same time-to-frame conversion as StopPlayback, so the frame
                    // index shown while playing matches the one kept after pausing.
                    int currentFrame = (int)(position.TotalSeconds * _animatedMediaInfo.Fps);
                    currentFrame = Math.Clamp(currentFrame, 0, _animatedMediaInfo.FrameCount - 1);

                    // The current frame index is stored on each tick, so later code that reads it
                    // gets the frame last shown during playback.
                    _currentPreviewFrameIndex = currentFrame;
                    _suppressSliderValueChanged = true;
                    sliderFrameScrubber.Value = currentFrame;
                    _suppressSliderValueChanged = false;
                    txtFrameNumber.Text = $"{currentFrame + 1}/{_animatedMediaInfo.FrameCount}";
                }
            }
            catch (Exception)
            {
            }
        }

        private void SetPlayButtonLoading(bool isLoading)
        {
            if (btnPlayPause == null)
            {
                return;
            }

            // The button is disabled while loading so that a second play request cannot start;
            // leaving the loading state enables it again.
            if (isLoading)
            {
                btnPlayPause.Content = "\uE895";
                btnPlayPause.IsEnabled = false;
            }
            else
            {
                btnPlayPause.Content = "\uE768";
                btnPlayPause.IsEnabled = true;
            }
        }

        private void InvalidatePreviewVideo()
        {
            try
            {
                // The rendered preview file is deleted from disk first. A failed delete is ignored
                // and the in-memory state is still reset below.
                if (!string.IsNullOrEmpty(_previewVideoPath) && File.Exists(_previewVideoPath))
                {
                    File.Delete(_previewVideoPath);
                }
            }
            catch (Exception)
            {
            }

            _previewVideoPath = null;
            _previewVideoIsProcessed = false;

            if (mediaPreviewPlayer != null)
            {
                mediaPreviewPlayer.Stop();
                // The source is cleared as well as stopped, so the player does not keep a
                // reference to the deleted file and a later play has to build a new preview.
                mediaPreviewPlayer.Source = null;
                mediaPreviewPlayer.Visibility = Visibility.Collapsed;
            }
            _videoIsPaused = false;
        }

        private static string GetEffectiveOutputPath(string outputPath, AnimatedMediaProcessor.FrameProcessingSettings processingSettings)
        {
            // The extension is compared in lower case, so ".MP4" and ".mp4" are handled the same
            // way.
            string extension = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? "";
            // With a transparent background, a path with a non-GIF extension is switched to GIF,
            // for example "clip.mp4" becomes "clip.gif". A path with no extension, or any other
            // background type, is returned unchanged.
            if (extension != ".gif" && extension != "" && processingSettings.BackgroundType == BackgroundCompositor.BackgroundType.Transparent)
            {
                return Path.ChangeExtension(outputPath, ".gif");
            }
            return outputPath;
        }

        private async Task<bool> ProcessAndSaveAnimatedMediaAsync(string outputPath, AnimatedMediaProcessor.FrameProcessingSettings processingSettings)
        {
            outputPath = GetEffectiveOutputPath(outputPath, processingSettings);
            string extension = Path.GetExtension(outputPath)?.ToLowerInvariant() ?? "";

            // Only non-GIF output needs FFmpeg. If it is missing, the method tries to set it up,
            // and if that fails it returns false before any processing state is touched.
            if (extension != ".gif" && !FFmpegProcessor.IsAvailable())
            {
                UpdateProcessingProgress(0, T("Setting up video support..."));
                ShowProgressSection(true);
                bool ffmpegOk = await FFmpegProcessor.EnsureAvailableAsync();
                if (!ffmpegOk)
                {
                    ShowProgressSection(false);
                    ThemedErrorDialog.ShowError(
                        T("FFmpeg could not be extracted. Video processing is unavailable."),
                        "Expected location: resources/ffmpeg/ffmpeg.exe",
                        Window.GetWindow(this));
                    return false;
                }
            }

            try
            {
                // A new cancellation source is created for each export and is disposed and cleared
                // in the finally block, whatever the outcome.
                _cancellationTokenSource = new CancellationTokenSource();
                _isExportingAnimatedMedia = true;
                ShowProgressSection(true);
                StartProcessingTimer();

                // The last update time is a local captured by the progress callback, so throttling
                // applies only to this export.
                long lastAnimProgressTick = 0;
                var progress = new Progress<AnimatedMediaProcessor.FrameProgressInfo>(info =>
                {
                    long now = Environment.TickCount64;
                    // Updates that arrive within ProgressThrottleMs of the previous shown one are
                    // dropped, unless they are at 99 percent or more, so the final progress is
                    // always displayed.
                    if (now - lastAnimProgressTick < ProgressThrottleMs && info.OverallPercent < 99)
                    {
                        return;
                    }

                    lastAnimProgressTick = now;
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        UpdateProcessingProgress(info.OverallPercent, info.Phase);
                    }));
                });

                // Processing is awaited. A cancellation from the token ends in the
                // OperationCanceledException branch, and any other failure is shown in the error
                // dialog.
                await _animatedMediaProcessor!.ProcessAllFramesAsync(
                    _animatedMediaInfo!,
                    processingSettings,
                    outputPath,
                    progress,
                    _cancellationTokenSource.Token);
                // The result is added to history only after processing has finished without an
                // exception.
                AddSavedResultToHistory(_animatedMediaInfo!.FilePath, outputPath);

                StopProcessingTimer();
                UpdateProcessingProgress(100, T("Saved!") + " " + Path.GetFileName(outputPath));
                HideProgressAfterDelay();

                // The Save button text follows the media type, so GIF sources read "Save GIF" and
                // all others "Save Video".
                btnSaveAs.Content = _animatedMediaInfo?.MediaType == AnimatedMediaType.Gif ? T("Save GIF") : T("Save Video");
                btnSaveAs.Visibility = Visibility.Visible;
                btnSaveAs.IsEnabled = true;

                // The cached preview video is dropped after the export, and the current frame's
                // processed image is then loaded as the result preview.
                InvalidatePreviewVideo();

                if (_animatedMediaInfo != null && _animatedMediaInfo.BackgroundRemovalComplete)
                {
                    // The processed frame is only loaded if background removal is marked complete
                    // and the frame file exists on disk.
                    string? processedFramePath = _animatedMediaInfo.GetOutputFramePath(_currentPreviewFrameIndex);
                    if (!string.IsNullOrEmpty(processedFramePath) && File.Exists(processedFramePath))
                    {
                        _currentOutputPath = processedFramePath;
                        LoadResultPreview(processedFramePath, true);
                    }
                }

                return true;
            }
            catch (OperationCanceledException)
            {
                StopProcessingTimer();
                UpdateProcessingProgress(0, T("Cancelled"));
                HideProgressAfterDelay();
                return false;
            }
            catch (Exception ex)
            {
                StopProcessingTimer();
                ThemedErrorDialog.ShowError(T("Error processing media") + ": " + ex.Message, ex.StackTrace, Window.GetWindow(this));
                return false;
            }
            finally
            {
                // The export flag is cleared and the token source is disposed on every exit path,
                // including cancellation and errors.
                _isExportingAnimatedMedia = false;
                _cancellationTokenSource?.Dispose();
                _cancellationTokenSource = null;
            }
        }

        private async Task SaveAnimatedMediaAsync()
        {
            if (_animatedMediaInfo == null || _animatedMediaProcessor == null)
            {
                return;
            }

            AnimatedMediaProcessor.FrameProcessingSettings processingSettings = CaptureFrameProcessingSettings();
            SettingsData settings = Selmelia.Utilities.UserSettings.LoadSettings();
            // An earlier auto-save counts only if its file still exists. In that case its name and
            // folder are offered again, and overwriting is allowed.
            bool alreadyAutoSaved = !string.IsNullOrEmpty(_autoSavedOutputPath) && File.Exists(_autoSavedOutputPath);

            string pattern;
            if (alreadyAutoSaved)
            {
                pattern = Path.GetFileNameWithoutExtension(_autoSavedOutputPath);
            }
            else
            {
                pattern = FileNameFormatter.Format(settings.OutputFilePattern, _animatedMediaInfo.FilePath, 1);
            }

            // The dialog takes the extension without its dot. When the source has no extension
            // recorded, "mp4" is used.
            string extension = _animatedMediaInfo.OriginalExtension?.TrimStart('.') ?? "mp4";

            var saveDialog = new CustomSaveDialog
            {
                DefaultFileName = pattern,
                DefaultExtension = extension,
                DefaultDirectory = alreadyAutoSaved
                    ? (Path.GetDirectoryName(_autoSavedOutputPath) ?? "")
                    : (Path.GetDirectoryName(_animatedMediaInfo.FilePath) ?? ""),
                SourceImageWidth = _animatedMediaInfo.Width,
                SourceImageHeight = _animatedMediaInfo.Height,
                AllowFormatChange = true,
                AllowOverwrite = alreadyAutoSaved,
                Title = T("Save Processed Media"),
                Mode = CustomSaveDialog.SaveMode.AnimatedMedia
            };

            // Apply popup blur
            var saveMainWindow = Window.GetWindow(this) as MainWindow;
            // The blur is removed from the Closed event, so it is lifted however the dialog is
            // closed.
            if (saveMainWindow != null) saveDialog.Owner = saveMainWindow;
            saveMainWindow?.ApplyPopupBlur();
            saveDialog.Closed += (_, __) => saveMainWindow?.RemovePopupBlur();

            // The dialog is shown without blocking, and the completion source turns its
            // DialogCompleted event into an awaitable result. If that event never fires, this
            // method never continues.
            var tcs = new TaskCompletionSource<bool>();
            saveDialog.DialogCompleted += (confirmed) => tcs.TrySetResult(confirmed);
            saveDialog.Show();
            bool result = await tcs.Task;

            // The save goes ahead only if the completion result and the dialog's Confirmed flag
            // are both true.
            if (!result || !saveDialog.Confirmed)
            {
                return;
            }

            // The chosen path is adjusted here and again inside ProcessAndSaveAnimatedMediaAsync.
            // The second call leaves an already adjusted path unchanged.
            string outputPath = GetEffectiveOutputPath(saveDialog.SaveFilePath, processingSettings);
            // The label is worked out before the button changes to Cancel, so the finally block
            // can put it back after success, failure or cancellation.
            string saveLabel = _animatedMediaInfo.MediaType == AnimatedMediaType.Gif ? T("Save GIF") : T("Save Video");
            btnSaveAs.Content = T("Cancel");
            btnSaveAs.IsEnabled = true;
            try
            {
                bool success = await ProcessAndSaveAnimatedMediaAsync(outputPath, processingSettings);
                if (success)
                {
                    // A successful save becomes the new auto-save target, so later auto-saves
                    // write to this file.
                    _autoSavedOutputPath = outputPath;
                    string fileName = Path.GetFileName(outputPath);
                    ShowBottomBarToast(T("Saved to") + " " + fileName, 3000);
                }
            }
            finally
            {
                btnSaveAs.Content = saveLabel;
                btnSaveAs.IsEnabled = true;
            }
        }

        private async Task AutoSaveAnimatedMediaAsync()
        {
            if (_animatedMediaInfo == null || _animatedMediaProcessor == null)
            {
                return;
            }

            AnimatedMediaProcessor.FrameProcessingSettings processingSettings = CaptureFrameProcessingSettings();
            string outputPath;

            // If an earlier auto-save file still exists, it is reused. Otherwise a new name is
            // built beside the source from the user's output pattern.
            if (!string.IsNullOrEmpty(_autoSavedOutputPath) && File.Exists(_autoSavedOutputPath))
            {
                outputPath = _autoSavedOutputPath;
            }
            else
            {
                SettingsData settings = Selmelia.Utilities.UserSettings.LoadSettings();
                string outputDirectory = Path.GetDirectoryName(_animatedMediaInfo.FilePath) ?? "";
                string pattern = FileNameFormatter.Format(settings.OutputFilePattern, _animatedMediaInfo.FilePath, 1);
                // This extension keeps its dot because it is appended directly to the pattern, for
                // example "photo_out" + ".mp4".
                string extension = _animatedMediaInfo.OriginalExtension ?? ".mp4";
                outputPath = Path.Combine(outputDirectory, pattern + extension);
                // The extension is adjusted for the background before the path goes through
                // GetUniqueFilePath, so the uniqueness check runs on the final GIF or video name.
                outputPath = FileNameFormatter.GetUniqueFilePath(GetEffectiveOutputPath(outputPath, processingSettings));
            }

            // This second adjustment also covers a reused auto-save path, which may end in ".mp4"
            // after the background has since been set to transparent.
            outputPath = GetEffectiveOutputPath(outputPath, processingSettings);
            bool success = await ProcessAndSaveAnimatedMediaAsync(outputPath, processingSettings);
            if (success)
            {
                _autoSavedOutputPath = outputPath;
                string fileName = Path.GetFileName(outputPath);
                ShowBottomBarToast(T("Saved to") + " " + fileName, 3000);
            }
        }

        /// <summary>
        /// Handles the Process (main) button for animated media.
        /// </summary>
        private async Task AutoSaveAnimatedMediaFromPreviewButton()
        {
            // The export flag is set before the UI changes and cleared in finally, so it also
            // covers the FFmpeg setup and path work that happen before processing starts.
            _isExportingAnimatedMedia = true;
            txtProcessAnimatedContent.Text = T("Cancel");
            // The main button stays enabled while its text reads Cancel, whereas the preview-frame
            // button is disabled until the export ends.
            btnProcessAnimated.IsEnabled = true;
            btnPreviewFrame.IsEnabled = false;
            FadeOutNotice(txtVideoExperimental);

            try
            {
                await AutoSaveAnimatedMediaAsync();
            }
            finally
            {
                _isExportingAnimatedMedia = false;
                btnPreviewFrame.IsEnabled = true;
                btnProcessAnimated.IsEnabled = true;
                // The button text goes back according to media type. If the media info was cleared
                // meanwhile, the null check gives "Process Video".
                txtProcessAnimatedContent.Text = _animatedMediaInfo?.MediaType == AnimatedMediaType.Gif ? T("Process GIF") : T("Process Video");
            }
        }

        private AnimatedMediaProcessor.FrameProcessingSettings CaptureFrameProcessingSettings()
        {
            // Settings are loaded again on each call, so a change to stored settings applies to
            // the next export without a reload.
            SettingsData settings = Selmelia.Utilities.UserSettings.LoadSettings();

            // Each control falls back to a default when it is null, for example shadow blur 12 and
            // echo copies 3. Opacity sliders are read as percentages, so a value of 40 becomes
            // 0.4.
            var processingSettings = new AnimatedMediaProcessor.FrameProcessingSettings
            {
                FeatherRadius = (int)(sliderEdgeFeather?.Value ?? 0),
                SmoothAmount = (int)(sliderEdgeSmooth?.Value ?? 0),
                AutoEnhance = chkAutoEnhance?.IsChecked ?? false,
                Brightness = (float)(sliderBrightness?.Value ?? 0),
                Contrast = (float)(sliderContrast?.Value ?? 0),
                Saturation = (float)(sliderSaturation?.Value ?? 0),
                AddShadow = chkAddShadow?.IsChecked ?? false,
                ShadowBlur = (float)(sliderShadowBlur?.Value ?? 12),
                ShadowOpacity = (float)((sliderShadowOpacity?.Value ?? 40) / 100.0),
                ShadowOffsetX = 8,
                ShadowOffsetY = 8,
                AddOutline = chkAddOutline?.IsChecked ?? false,
                OutlineThickness = (int)(sliderOutlineThickness?.Value ?? 4),
                OutlineColor = new SixLabors.ImageSharp.Color(new SixLabors.ImageSharp.PixelFormats.Rgba32(_outlineColor.R, _outlineColor.G, _outlineColor.B, _outlineColor.A)),
                OutlineOpacity = (float)((sliderOutlineOpacity?.Value ?? 100) / 100.0),
                AddReflection = chkAddReflection?.IsChecked ?? false,
                ReflectionOpacity = (float)((sliderReflectionOpacity?.Value ?? 40) / 100.0),
                ReflectionOffset = (int)(sliderReflectionOffset?.Value ?? 0),
                AddEcho = chkAddEcho?.IsChecked ?? false,
                EchoCopies = (int)(sliderEchoCopies?.Value ?? 3),
                EchoDistance = (int)(sliderEchoDistance?.Value ?? 30),
                EchoOpacity = (float)((sliderEchoOpacity?.Value ?? 50) / 100.0),
                UseGpu = settings.EnableGPUAcceleration,
                Model = GetSelectedModel(),
                MaxResolution = settings.BiRefNetMaxResolution,
                ComfortMode = settings.ComfortMode,
                GifDithering = "none",
                GifMaxColors = settings.ImageGifMaxColors,
                GifLoopCount = settings.ImageGifLoopCount,
                PreserveAudio = settings.AnimatedMediaPreserveAudio,
                EnableTemporalSmoothing = settings.EnableTemporalSmoothing,
                TemporalSmoothingStrength = settings.TemporalSmoothingStrength,
                UseRvmForVideo = IsPortraitVideoModelSelected(),
                RvmDownsampleRatio = settings.RvmDownsampleRatio,
                SceneChangeThreshold = settings.SceneChangeThreshold
            };

            // Enforce free-tier limits for animated media
            if (_isFreeAnimatedMedia)
            {
                // In free-tier mode, resolution is capped at 720 (a setting of 1024 becomes 720,
                // 512 stays 512) and a watermark is turned on.
                processingSettings.MaxResolution = Math.Min(processingSettings.MaxResolution, 720);
                processingSettings.AddWatermark = true;
            }

            // The background options are checked in a fixed order (green screen, solid colour,
            // gradient, image). If none is checked, the background is transparent.
            if (rbGreenScreen?.IsChecked == true)
            {
                processingSettings.BackgroundType = BackgroundCompositor.BackgroundType.SolidColor;
                processingSettings.SolidColor = System.Windows.Media.Color.FromRgb(0, 255, 0);
            }
            else if (rbSolidColor?.IsChecked == true)
            {
                processingSettings.BackgroundType = BackgroundCompositor.BackgroundType.SolidColor;
                processingSettings.SolidColor = _backgroundColor;
            }
            else if (rbGradient?.IsChecked == true)
            {
                processingSettings.BackgroundType = BackgroundCompositor.BackgroundType.Gradient;
                processingSettings.GradientSettings = new BackgroundCompositor.GradientSettings
                {
                    StartColor = _gradientStartColor,
                    EndColor = _gradientEndColor,
                    Angle = _gradientAngle
                };
            }
            else if (rbImage?.IsChecked == true && !string.IsNullOrEmpty(_backgroundImagePath))
            {
                processingSettings.BackgroundType = BackgroundCompositor.BackgroundType.Image;
                processingSettings.BackgroundImagePath = _backgroundImagePath;
                processingSettings.ImageFitMode = GetSelectedImageFitMode();
                processingSettings.BackgroundBlurPercent = (int)(sliderBackgroundBlur?.Value ?? 0);
                // The original frame is used as the background only for animated media with no
                // library background chosen (index -1) and no image the user browsed to.
                processingSettings.UseOriginalFrameBackground =
                    _isAnimatedMedia &&
                    _libraryBackgroundIndex == -1 &&
                    string.IsNullOrEmpty(_userBrowsedBackgroundPath);
            }
            else
            {
                processingSettings.BackgroundType = BackgroundCompositor.BackgroundType.Transparent;
            }

            // The echo direction is set after the background choice, from the combo box index, and
            // index 0 is used when the combo box is missing.
            processingSettings.EchoDirection = (int)GetEchoDirection(cmbEchoDirection?.SelectedIndex ?? 0);

            return processingSettings;
        }

        private void CleanupAnimatedMedia()
        {
            // Playback is stopped first, so the timers are gone before the player and media info
            // they read are cleared.
            StopPlayback();

            if (mediaPreviewPlayer != null)
            {
                mediaPreviewPlayer.Stop();
                mediaPreviewPlayer.Source = null;
                mediaPreviewPlayer.Visibility = Visibility.Collapsed;
            }
            _videoIsPaused = false;

            InvalidatePreviewVideo();

            // The preload is cancelled before the cache is cleared. The method then waits up to 3
            // seconds for the task, and if the task is still running after that, cleanup goes on
            // without it.
            _framePreloadCts?.Cancel();

            _frameBitmapCache.Clear();

            if (_framePreloadTask != null && !_framePreloadTask.IsCompleted)
            {
                try { _framePreloadTask.Wait(TimeSpan.FromSeconds(3)); }
                catch (AggregateException) { }
            }
            _framePreloadTask = null;

            if (_animatedMediaInfo != null)
            {
                // The processor cleans up the media info's data before the info is dropped and the
                // processor is disposed, because this call needs both of them.
                _animatedMediaProcessor?.Cleanup(_animatedMediaInfo);
                _animatedMediaInfo = null;
            }

            _animatedMediaProcessor?.Dispose();
            _animatedMediaProcessor = null;

            _isAnimatedMedia = false;
            _currentPreviewFrameIndex = 0;
            _previewFramePath = null;
            // The frame index, preview path and per-frame result cache are reset, so the next
            // media file starts from frame 0 with no results from this one.
            _previewFrameResultCache.Clear();

            _frameScrubberDebounceTimer?.Stop();
        }

        /// <summary>
        /// Public cleanup for app close — stops all background work before exit.
        /// </summary>
        public void CleanupAnimatedMediaOnClose()
        {
            // Animated-media cleanup runs first and stops playback and preloading before the temp
            // folders those steps may use are deleted.
            CleanupAnimatedMedia();
            CleanupImageTempFiles();
            CleanupRawTransparentFiles();
            CleanupBatchVideoTempFrames();
            CleanupZipTempDirs();
        }

        private void CleanupBatchVideoTempFrames()
        {
            try
            {
                // The whole shared animated-media temp folder is deleted recursively, and any
                // failure, such as a file still in use, is ignored.
                string tempDir = Path.Combine(Path.GetTempPath(), "QuickRemove_AnimatedMedia");
                if (Directory.Exists(tempDir))
                    Directory.Delete(tempDir, true);
            }
            catch (Exception )
            {
            }
        }

        private void CleanupZipTempDirs()
        {
            // Each extracted zip folder is deleted on its own, so one that fails does not stop the
            // others. The list is cleared afterwards either way.
            foreach (string dir in _tempZipExtractDirs)
            {
                try { if (Directory.Exists(dir)) Directory.Delete(dir, true); }
                catch { }
            }
            _tempZipExtractDirs.Clear();

            // Also clean the base zip directory if empty
            try
            {
                string baseZipDir = Path.Combine(Path.GetTempPath(), "QuickRemove_Zip");
                // The base zip folder is removed only when it is empty, so entries that could not
                // be deleted are left in place.
                if (Directory.Exists(baseZipDir) && !Directory.EnumerateFileSystemEntries(baseZipDir).Any())
                    Directory.Delete(baseZipDir);
            }
            catch { }
        }

        private void CleanupImageTempFiles()
        {
            try
            {
                if (!string.IsNullOrEmpty(_currentOutputPath) && File.Exists(_currentOutputPath))
                {
                    string appTempDir = Path.Combine(Path.GetTempPath(), "QuickRemove");
                    // The current output is deleted only when its path starts with the app's temp
                    // folder, so a result the user saved anywhere else is kept.
                    if (_currentOutputPath.StartsWith(appTempDir, StringComparison.OrdinalIgnoreCase))
                    {
                        try { File.Delete(_currentOutputPath); } catch { }
                    }
                }

                // Clean up preview frame temp directory
                string previewDir = Path.Combine(Path.GetTempPath(), "QuickRemove", "previews");
                try
                {
                    if (Directory.Exists(previewDir))
                    {
                        Directory.Delete(previewDir, true);
                    }
                }
                catch { }

                string baseTempDir = Path.Combine(Path.GetTempPath(), "QuickRemove");
                // The base temp folder is removed only when nothing is left in it after the
                // deletions above.
                if (Directory.Exists(baseTempDir) && !Directory.EnumerateFileSystemEntries(baseTempDir).Any())
                {
                    try { Directory.Delete(baseTempDir); } catch { }
                }
            }
            catch (Exception )
            {
            }
        }

        private void CleanupRawTransparentFiles()
        {
            foreach (var item in _imageFiles)
            {
                // The raw transparent paths are cleared on every item before the folder is
                // deleted, so no item keeps a path to a removed file.
                item.RawTransparentPath = null;
            }

            if (!string.IsNullOrEmpty(_batchOutputDirectory))
            {
                // The raw folder is a "_raw" subfolder of the batch output directory, and it is
                // deleted with its contents.
                string rawDir = Path.Combine(_batchOutputDirectory, "_raw");
                try
                {
                    if (Directory.Exists(rawDir))
                    {
                        Directory.Delete(rawDir, true);
                    }
                }
                catch (Exception )
                {
                }
            }
        }

        /// <summary>
        /// Loads and displays the original image without resetting the selected file in the UI.
        /// </summary>
        private async void LoadOriginalQuiet(string imagePath)
        {
            try
            {
                string loadPath = imagePath;
                // HEIC files are converted to a temporary PNG off the UI thread. The PNG is
                // recorded in _tempHeicFiles, and it replaces the current input path if that still
                // points at this image.
                if (HeicConverter.IsHeicFormat(imagePath))
                {
                    loadPath = await Task.Run(() =>
                        HeicConverter.ConvertToTempPng(imagePath));
                    _tempHeicFiles.Add(loadPath);
                    if (_currentInputPath == imagePath)
                        _currentInputPath = loadPath;
                }

                var bitmap = await Task.Run(() =>
                {
                    try
                    {
                        var img = new System.Windows.Media.Imaging.BitmapImage();
                        img.BeginInit();
                        img.UriSource = new Uri(loadPath);
                        // OnLoad reads the whole file during EndInit, and Freeze makes the bitmap
                        // usable on the UI thread after it was built on a worker thread.
                        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        img.EndInit();
                        img.Freeze();
                        return img;
                    }
                    catch (NotSupportedException)
                    {
                        var img = new System.Windows.Media.Imaging.BitmapImage();
                        img.BeginInit();
                        img.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
                        img.StreamSource = new MemoryStream(File.ReadAllBytes(loadPath));
                        img.EndInit();
                        img.Freeze();
                        return img;
                    }
                });

                // If another file was selected while this one was loading, the result is dropped.
                // Both the original and converted paths count as still current.
                if (_currentInputPath != imagePath && _currentInputPath != loadPath)
                {
                    return;
                }

                _originalImage = bitmap;
                _displayOriginalImage = CreateDisplayProxy(bitmap);
                // The display proxy is shown when one is created. Otherwise the full bitmap is
                // shown.
                imgOriginal.Source = _displayOriginalImage ?? _originalImage;
            }
            catch (Exception)
            {
            }
        }
    }
}
