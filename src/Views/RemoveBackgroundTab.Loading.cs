using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab
    {
        /// <summary>
        /// Shows the picked file as the "Original" preview and resets result and editing state for
        /// it. Every failure inside the try, including decode errors, ends in the empty catch at
        /// the bottom, so the previous preview simply stays on screen.
        /// </summary>
        private async void LoadOriginalPreview(string imagePath)
        {
            // The tutorial is notified before any conversion or decoding, so it fires even when
            // the file later fails to load.
            TutorialSessionManager.OnFileLoaded();

            try
            {
                // Convert HEIC/AVIF files to PNG for proper preview
                string loadPath = imagePath;
                // A HEIC file is converted to a temp PNG on a worker thread. The temp path, not
                // imagePath, is what gets decoded below.
                if (HeicConverter.IsHeicFormat(imagePath))
                {
                    var convertedPath = await Task.Run(() => HeicConverter.ConvertToTempPng(imagePath));
                    loadPath = convertedPath;
                    // HEIC and AVIF temp files both go into _tempHeicFiles, so that list holds
                    // converted files of either format.
                    _tempHeicFiles.Add(loadPath);
                    // Ensure _currentInputPath is synchronized with the converted temp file
                    // This prevents mismatch issues during background removal
                    if (_currentInputPath == imagePath)
                        _currentInputPath = loadPath;
                }
                else if (AnimatedMediaInfo.IsAvifExtension(imagePath) && FFmpegProcessor.IsAvailable())
                {
                    // AVIF is converted only when FFmpeg is available. Otherwise the original path
                    // is decoded directly and may reach the stream fallback below.
                    var convertedPath = await AvifConverter.ConvertToTempPngAsync(imagePath);
                    loadPath = convertedPath;
                    _tempHeicFiles.Add(loadPath);
                    // Ensure _currentInputPath is synchronized with the converted temp file
                    if (_currentInputPath == imagePath)
                        _currentInputPath = loadPath;
                }

                // Decode on a background worker and freeze the bitmap
                // so it can be used on the UI thread.
                // If decoding from the URI is not supported, fall back to a MemoryStream.
                var previewImage = await Task.Run(() =>
                {
                    // Decoding runs off the UI thread. Freeze makes the bitmap usable on the UI
                    // thread once the await resumes.
                    BitmapImage bi;
                    try
                    {
                        bi = new BitmapImage();
                        bi.BeginInit();
                        bi.UriSource = new Uri(loadPath);
                        // OnLoad reads the whole image during EndInit, so the file is not held
                        // open afterwards.
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.EndInit();
                        bi.Freeze();
                        return bi;
                    }
                    catch (NotSupportedException)
                    {
                        // This second attempt is made only after NotSupportedException. Any
                        // exception it throws escapes to the outer catch.
                        bi = new BitmapImage();
                        bi.BeginInit();
                        bi.CacheOption = BitmapCacheOption.OnLoad;
                        bi.StreamSource = new MemoryStream(File.ReadAllBytes(loadPath));
                        bi.EndInit();
                        bi.Freeze();
                        return bi;
                    }
                });

                // Guard: if the user switched files while the decode was in-flight, never
                // bind a stale image. _currentInputPath may now be a different converted temp.
                if (_currentInputPath != imagePath && _currentInputPath != loadPath)
                {
                    // Both paths count as current because _currentInputPath may have been
                    // rewritten to the temp path above. Returning here leaves the previous preview
                    // and all state untouched.
                    return;
                }

                // _originalImage keeps the full-resolution decode. Only the on-screen image uses
                // the proxy.
                _originalImage = previewImage;

                // Create downscaled proxy for display
                _displayOriginalImage = CreateDisplayProxy(previewImage);

                // Use display-size proxy for UI when available
                imgOriginal.Source = _displayOriginalImage ?? _originalImage;
                imgOriginal.Visibility = Visibility.Visible;
                imgResult.Visibility = Visibility.Collapsed;
                _showingOriginal = true;

                // Fade in new image (respect Reduce Motion)
                var animSettingsPreview = UserSettings.LoadSettings();
                if (!animSettingsPreview.ReduceMotion)
                {
                    // Opacity starts at 0 before the animation begins so no frame is drawn at full
                    // opacity.
                    imgOriginal.Opacity = 0;
                    var fadeInPreview = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
                    {
                        EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                    };
                    fadeInPreview.Completed += (s, ea) =>
                    {
                        // Removing the animation releases its hold on Opacity. Without this the
                        // value set on the next line would not take effect.
                        imgOriginal.BeginAnimation(OpacityProperty, null);
                        imgOriginal.Opacity = 1;
                    };
                    imgOriginal.BeginAnimation(OpacityProperty, fadeInPreview);
                }

                // Clear any remaining result image synchronously (no fade — avoids visible background flash)
                imgResult.Source = null;
                _resultImage = null;
                _rawResultImage = null;
                _postProcessedImage = null;
                _pipelineGeneration++;
                checkerboardBackground.Visibility = Visibility.Collapsed;

                txtPreviewMode.Text = T("Original");
                previewModeIndicator.Visibility = Visibility.Visible;

                // Only set up editing for still images when not switching between files
                if (!_isAnimatedMedia && !_isSwitchingFiles)
                {
                    // Show background remove button and tools immediately for single file
                    ShowPreRemovalTools();

                    // Ensure core components are initialized before use
                    InitializeCoreComponents();

                    // Reset editing state and eagerly create a blank mask editor
                    // sized to the loaded image.
                    ClearAllMaskData();
                    // The mask is sized from the full-resolution pixel size, not from the display
                    // proxy.
                    _maskEditor?.CreateBlankMask(previewImage.PixelWidth, previewImage.PixelHeight);
                    _samProcessor?.ClearCache();
                    _autoMaskGenerator?.ClearCache();
                }

                // Update library preview preserving library selection
                if (_libraryBackgroundIndex >= 0 && _libraryBackgroundIndex < _libraryBackgroundPaths.Count)
                {
                    // Background path priority: a valid library selection, then a user-browsed
                    // file, then the loaded image itself. imagePath is used here, not the
                    // converted temp.
                    _backgroundImagePath = _libraryBackgroundPaths[_libraryBackgroundIndex];
                }
                else if (!string.IsNullOrEmpty(_userBrowsedBackgroundPath))
                {
                    _backgroundImagePath = _userBrowsedBackgroundPath;
                }
                else if (!string.IsNullOrEmpty(imagePath))
                {
                    _backgroundImagePath = imagePath;
                }
                UpdateImageLibraryPreview();

                // Always create initial undo state when image is loaded
                SaveInitialState();
            }
            catch (Exception)
            {
                // Silently handle preview load errors
            }
        }

        /// <summary>
        /// Empty list shows the supported formats, one file shows its name and size, several show
        /// the count and summed size. FileInfo.Length throws if a listed file no longer exists.
        /// </summary>
        private void UpdateFileInfoText()
        {
            // Update file info text to reflect current file list state
            if (_imageFiles.Count == 0)
            {
                txtFileInfo.Text = T("Supported: PNG, JPG, WEBP, BMP, HEIC, AVIF, APNG");
            }
            else if (_imageFiles.Count == 1)
            {
                var fileInfo = new FileInfo(_imageFiles[0].FilePath);
                txtFileInfo.Text = $"{fileInfo.Name} ({FormatFileSize(fileInfo.Length)})";
            }
            else
            {
                long totalSize = _imageFiles.Sum(f => new FileInfo(f.FilePath).Length);
                txtFileInfo.Text = $"{_imageFiles.Count} files ({FormatFileSize(totalSize)})";
            }
        }

        /// <summary>
        /// Binary units with one decimal: 1536 gives "1.5 KB" and 1048576 gives "1.0 MB". There is
        /// no larger unit, so 5 GiB prints as "5120.0 MB".
        /// </summary>
        private string FormatFileSize(long bytes)
        {
            if (bytes < 1024) return $"{bytes} B";
            if (bytes < 1024 * 1024) return $"{bytes / 1024.0:F1} KB";
            return $"{bytes / (1024.0 * 1024.0):F1} MB";
        }
    }
}
