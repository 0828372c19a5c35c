using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;
using SixLabors.ImageSharp;
using SixLabors.ImageSharp.PixelFormats;

namespace Selmelia.Views
{
    /// <summary>
    /// Remove Background tab - AI-powered background removal using ONNX models
    /// </summary>
    public partial class RemoveBackgroundTab : UserControl
    {
        #region Core AI Processing Methods

        private async Task RunRemoveBackgroundAsync()
        {
            var model = cmbModelSelect.SelectedIndex switch
            {
                0 => OnnxBackgroundRemover.Model.ISnetGeneralUse,
                1 => OnnxBackgroundRemover.Model.ISNetAnime,
                2 => OnnxBackgroundRemover.Model.MODNet,
                3 => OnnxBackgroundRemover.Model.UxUDisIStyle,
                4 => OnnxBackgroundRemover.Model.RMBG14,
                5 => OnnxBackgroundRemover.Model.InSPyReNet,
                6 => OnnxBackgroundRemover.Model.IsNetDIS,
                7 => OnnxBackgroundRemover.Model.SAM,
                8 => OnnxBackgroundRemover.Model.SAM20,
                _ => OnnxBackgroundRemover.Model.ISnetGeneralUse
            };

            StartProcessingTimer();
            var inputPath = !string.IsNullOrEmpty(_currentInputPath) ? _currentInputPath : _imageFiles[0].FilePath;
            var outputPath = GetTempOutputPath(inputPath);
            
            var progress = new Progress<int>(value =>
            {
                if (Dispatcher.CheckAccess()) SetProgressValue(value);
                else Dispatcher.Invoke(() => SetProgressValue(value));
            });

            var edgeSettings = GetEdgeSettingsFromUI();
            var settings = UserSettings.LoadSettings();
            bool useGpu = settings.EnableGPUAcceleration;

            // Check Auto-Masking state (CheckBox)
            // If enabled, we ignore manual mask and use AI detection
            Image<L8>? externalMask = null;
            var maskCombineMode = OnnxBackgroundRemover.MaskCombineMode.AIOnly;
            
            if (chkEnableAutoMask?.IsChecked == true)
            {
                externalMask = null;
                maskCombineMode = OnnxBackgroundRemover.MaskCombineMode.AIOnly;
            }
            else if (_maskEditor?.IsMaskDirty == true && _maskEditor.CurrentMask != null)
            {
                // Start from the mask the user painted, repair it and refine its edges
                externalMask = _maskEditor.GetMaskClone();
                RepairSAMMask(externalMask);
                externalMask = await TryApplyMODNetEnhancement(inputPath, externalMask, useGpu, _cancellationTokenSource.Token);
                
                maskCombineMode = OnnxBackgroundRemover.MaskCombineMode.SAMOnly;
            }

            try 
            {
                var result = await Task.Run(() => OnnxBackgroundRemover.ProcessImage(inputPath, outputPath, model, progress, edgeSettings, useGpu, externalMask, maskCombineMode, allowHighResOutput: !_isFreeResolutionLimited), _cancellationTokenSource.Token);
                
                if (result.Success)
                {
                    if (result.FallbackModelUsed != null)
                    {
                        // Update the LARGE main model selector (cmbModelSelect) - this is what defines which AI is being used
                        SetModelComboBox(result.FallbackModelUsed.Value);

                        // SAVE immediately to keep JSON in sync
                        var s = UserSettings.LoadSettings();
                        s.RemBgModel = result.FallbackModelUsed.Value.ToString();
                        UserSettings.SaveSettings(s);
                    }

                    // Downscale output to 1080p for free tier users
                    if (_isFreeResolutionLimited)
                    {
                        await DownscaleOutputForFreeTier(result.OutputPath);
                    }

                    _currentOutputPath = result.OutputPath;
                    _imageFiles[0].Status = "Done";
                    LoadResultPreview(result.OutputPath, true);

                    // Reinitialize eraser mask from the AI output so Eraser can be used
                    // immediately after background removal without needing to press Reset first
                    try
                    {
                        var outputPathForMask = result.OutputPath;
                        var maskFromOutput = await Task.Run(async () =>
                        {
                            using var resultForMask = await SixLabors.ImageSharp.Image.LoadAsync<Rgba32>(outputPathForMask);
                            var gray = new Image<L8>(resultForMask.Width, resultForMask.Height);
                            resultForMask.ProcessPixelRows(gray, (srcAcc, maskAcc) =>
                            {
                                for (int y = 0; y < resultForMask.Height; y++)
                                {
                                    var srcRow = srcAcc.GetRowSpan(y);
                                    var maskRow = maskAcc.GetRowSpan(y);
                                    for (int x = 0; x < resultForMask.Width; x++)
                                        maskRow[x] = new L8(srcRow[x].A); // Alpha as L8 mask for eraser
                                }
                            });
                            return gray;
                        });
                        _maskEditor?.SetBaseMask(maskFromOutput);
                        maskFromOutput.Dispose();
                    }
                    catch (Exception)
                    {
                    }

                    // Snapshot immediately for animated GIF editing flow
                    SaveCurrentState("Background Removal");

                    // Show save buttons
                    if (_isAnimatedMedia)
                    {
                        btnSaveFrame.Visibility = Visibility.Visible;
                        btnSaveFrame.IsEnabled = true;
                    }
                    else
                    {
                        btnSaveAs.Visibility = Visibility.Visible;
                        btnSaveAs.IsEnabled = true;
                    }

                    // Show export mask and copy clipboard buttons
                    if (!_isAnimatedMedia)
                    {
                        btnExportMask.Visibility = Visibility.Visible;
                        btnExportMask.IsEnabled = true;

                        btnCopyClipboard.Visibility = Visibility.Visible;
                        btnCopyClipboard.IsEnabled = true;

                        // Show output preset selector
                        cmbOutputPreset.Visibility = Visibility.Visible;

                        // Only hide the notice bar (keep preset dropdown visible)
                        FadeOutNotice(txtResolutionLimited);
                    }
                        
                    StopProcessingTimer();
                    txtProgress.Text = T("Complete!");
                    HideProgressAfterDelay();
                    
                    // Auto-save image results (don't auto-save GIFs - use Save Frame/Save Animated GIF buttons instead)
                    if (!_isAnimatedMedia)
                        AutoSaveImageResult();
                }
                else
                {
                    _imageFiles[0].Status = "Failed";
                    StopProcessingTimer();
                    
                    ResetProgressBar();
                    txtProgress.Text = ErrorReportService.GetFriendlyErrorMessage(result.ErrorMessage);
                    HideProgressAfterDelay();
                }
            }
            finally
            {
                // Dispose the mask clone to free Image<L8> memory
                ((IDisposable?)externalMask)?.Dispose();
                
                // Let the GC reclaim the disposed mask
                GC.Collect(GC.MaxGeneration, GCCollectionMode.Optimized, blocking: false);
            }
        }

        #endregion
    }
}
