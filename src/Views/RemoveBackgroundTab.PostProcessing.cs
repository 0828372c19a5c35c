/*
 * Holds the per-image settings model, the batch queue item and the post-processing chain that
 * turns the raw cutout into the displayed result. ImageOverrideSettings keeps nullable values plus
 * Clear flags. An ImageFileItem carries one of these and raises change notifications, so bound
 * thumbnails refresh their status and gear icon. RunPostProcessingPipeline reads the tab's
 * controls on the UI thread and runs each enabled bitmap stage in turn on the thread pool. It then
 * passes the result to the background step and a crossfade. Three shared fields (_pipelineRunning,
 * _pipelineDirty, _pipelineGeneration) collapse overlapping requests into one follow-up render and
 * drop stale results, while animated media with finished background removal takes a separate
 * frame-compositing path.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using WpfRectangle = System.Windows.Shapes.Rectangle;
using WpfColor = System.Windows.Media.Color;
using WpfPoint = System.Windows.Point;
using WpfCursors = System.Windows.Input.Cursors;
using WpfMouse = System.Windows.Input.Mouse;
using WpfUserControl = System.Windows.Controls.UserControl;
using WpfButton = System.Windows.Controls.Button;
using DrawingColor = System.Drawing.Color;
using DrawingBitmap = System.Drawing.Bitmap;
using DrawingImage = System.Drawing.Image;

namespace Selmelia.Views;

/// <summary>Per-image override settings that replace global settings when not null.</summary>
public class ImageOverrideSettings
{
    // Edge Refinement
    public int? FeatherRadius { get; set; }
    public int? SmoothAmount { get; set; }

    // Auto Processing
    public bool? AutoEnhance { get; set; }
    public bool? SmartCrop { get; set; }
    public int? CropPadding { get; set; }

    // Color Adjustments
    public float? Brightness { get; set; }
    public float? Contrast { get; set; }
    public float? Saturation { get; set; }

    // Shadow Effects
    public bool? AddShadow { get; set; }
    public float? ShadowBlur { get; set; }
    public float? ShadowOpacity { get; set; }
    public bool? AddContactShadow { get; set; }

    // Other Effects
    public bool? AddOutline { get; set; }
    public int? OutlineThickness { get; set; }
    public float? OutlineOpacity { get; set; }
    public bool? AddReflection { get; set; }
    public float? ReflectionOpacity { get; set; }

    // Echo
    public bool? AddEcho { get; set; }
    public int? EchoCopies { get; set; }
    public int? EchoDistance { get; set; }
    public float? EchoOpacity { get; set; }
    public int? EchoDirection { get; set; }

    // Background
    public string? BackgroundType { get; set; }
    /// <summary>
    /// Color here is the WPF System.Windows.Media.Color, since the System.Drawing color type is
    /// only reachable through the DrawingColor alias.
    /// </summary>
    public Color? BackgroundColor { get; set; }
    public Color? GradientStartColor { get; set; }
    public Color? GradientEndColor { get; set; }
    public double? GradientAngle { get; set; }
    public string? BackgroundImagePath { get; set; }
    public string? ImageFitMode { get; set; }

    // Background Blur
    public int? BackgroundBlurPercent { get; set; }

    // Original Background
    public bool? UseOriginalBackground { get; set; }

    // Background values to drop when the background type changes
    public bool ClearBackgroundColor { get; set; }
    /// <summary>
    /// The Clear flags are plain bools, so false means nothing to clear; HasAnyOverride counts each
    /// one that is true.
    /// </summary>
    public bool ClearGradientColors { get; set; }
    public bool ClearGradientAngle { get; set; }
    public bool ClearBackgroundImage { get; set; }
    public bool ClearImageFitMode { get; set; }
    public bool ClearBackgroundBlurPercent { get; set; }

    /// <summary>
    /// Only BackgroundType decides this, so a BackgroundColor or gradient set without a type leaves
    /// it false.
    /// </summary>
    public bool HasBackgroundOverride => BackgroundType != null;

    /// <summary>
    /// Any non-null tested value or true Clear flag counts; BackgroundColor, the gradient colors
    /// and angle, BackgroundImagePath, ImageFitMode, BackgroundBlurPercent and
    /// UseOriginalBackground are not tested, so on their own they leave this false.
    /// </summary>
    public bool HasAnyOverride =>
        FeatherRadius != null || SmoothAmount != null ||
        AutoEnhance != null || SmartCrop != null || CropPadding != null ||
        Brightness != null || Contrast != null || Saturation != null ||
        AddShadow != null || ShadowBlur != null || ShadowOpacity != null || AddContactShadow != null ||
        AddOutline != null || OutlineThickness != null || OutlineOpacity != null ||
        AddReflection != null || ReflectionOpacity != null ||
        AddEcho != null || EchoCopies != null || EchoDistance != null || EchoOpacity != null || EchoDirection != null ||
        BackgroundType != null ||
        ClearBackgroundColor || ClearGradientColors || ClearGradientAngle ||
        ClearBackgroundImage || ClearImageFitMode || ClearBackgroundBlurPercent;

    /// <summary>
    /// MemberwiseClone makes a shallow copy, and because every member is a nullable value type, a
    /// bool or an immutable string, the copy can be edited without touching the source.
    /// </summary>
    public ImageOverrideSettings Clone() => (ImageOverrideSettings)MemberwiseClone();
}

/// <summary>Represents a single image item in the batch processing queue.</summary>
public class ImageFileItem : System.ComponentModel.INotifyPropertyChanged
{
    private string _status = "Pending"; // Pending, Processing, Done, Failed
    private string _fileName = string.Empty;
    private string _fileSize = string.Empty;
    private ImageOverrideSettings? _overrideSettings;

    public ImageFileItem() { }

    /// <summary>
    /// FileName is derived from the path once here; FilePath itself raises no notification, so
    /// assigning it later does not update FileName.
    /// </summary>
    public ImageFileItem(string filePath)
    {
        FilePath = filePath;
        FileName = Path.GetFileName(filePath);
    }

    public string FilePath { get; set; } = string.Empty;
    public string RelativePath { get; set; } = string.Empty;
    public string? RawTransparentPath { get; set; } = null;
    public string FileName
    {
        get => _fileName;
        set
        {
            _fileName = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(FileName)));
        }
    }
    public string FileSize
    {
        get => _fileSize;
        set
        {
            _fileSize = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(FileSize)));
        }
    }
    public string OutputPath { get; set; } = string.Empty;
    /// <summary>
    /// StatusIcon and StatusColor are computed from the status, so the setter raises their names
    /// too, letting bindings re-read them.
    /// </summary>
    public string Status
    {
        get => _status;
        set
        {
            _status = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(Status)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusIcon)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(StatusColor)));
        }
    }

    /// <summary>Per-image override settings. Null = use global settings.</summary>
    public ImageOverrideSettings? OverrideSettings
    {
        get => _overrideSettings;
        set
        {
            // Changing fields inside the existing settings object raises nothing; only assigning
            // this property makes HasOverrides, OverrideIcon and OverrideIconColor refresh.
            _overrideSettings = value;
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OverrideSettings)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(HasOverrides)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OverrideIcon)));
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(OverrideIconColor)));
        }
    }

    /// <summary>True when this image has per-image settings overrides.</summary>
    public bool HasOverrides => _overrideSettings?.HasAnyOverride == true;

    /// <summary>Gear icon to show on the thumbnail. Always gear; color indicates overrides.</summary>
    public string OverrideIcon => "\uE713";

    /// <summary>Gear icon color: blue when overrides active, dim when using global.</summary>
    public System.Windows.Media.Brush OverrideIconColor => HasOverrides
        ? System.Windows.Media.Brushes.DodgerBlue
        : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(80, 150, 150, 150));

    /// <summary>
    /// Matching is exact and case-sensitive, so any status text other than the three listed shows
    /// the pending glyph.
    /// </summary>
    public string StatusIcon => _status switch
    {
        "Done" => "\uE73E",      // Checkmark
        "Failed" => "\uE711",    // X-close
        "Processing" => "\uE895", // Loading spinner
        _ => "\uE739"            // Pending = circle
    };
    // Theme-aware brush from the application resources, falling back to white.
    public System.Windows.Media.Brush StatusColor =>
        System.Windows.Application.Current?.TryFindResource("PrimaryForegroundBrush") as System.Windows.Media.Brush
        ?? System.Windows.Media.Brushes.White;

    /// <summary>
    /// Raised with the name of each changed or derived property so WPF bindings update.
    /// </summary>
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}

/// <summary>AI-powered background removal tab.</summary>
public partial class RemoveBackgroundTab : WpfUserControl
{
    public enum SAMSelectionMode { Click, SmartBrush }

    private enum TouchUpMode
    {
        None,
        Eraser,
        Restore
    }

    /// <summary>
    /// Runs the refinement and effect chain on the raw cutout and shows the result.
    /// The previous frame can be crossfaded out while the new one is shown.
    /// </summary>
    private async void RunPostProcessingPipeline(
        bool animate = true,
        bool fadeInNew = false,
        bool sliderFade = false,
        int sliderFadeDurationMs = 200)
    {
        // This check comes before the animated branch, so that branch also needs a raw result to
        // exist.
        if (_rawResultImage == null) return;
        // Only the current preview frame is loaded, through the frame cache, and composited with
        // effects. The method returns here even when the frame file is missing, leaving the
        // previous image shown and never touching the coalescing flags.
        if (_isAnimatedMedia && _animatedMediaInfo != null && _animatedMediaInfo.BackgroundRemovalComplete)
        {
            int frameIdx = _currentPreviewFrameIndex;
            string framePath = _animatedMediaInfo.GetOutputFramePath(frameIdx);
            if (!string.IsNullOrEmpty(framePath) && File.Exists(framePath))
            {
                var raw = LoadFrameBitmapCached(framePath, frameIdx, true);
                if (raw != null)
                {
                    var composited = CompositeFrameWithEffects(raw);
                    imgResult.Source = composited;
                    imgResult.Visibility = System.Windows.Visibility.Visible;
                    imgOriginal.Visibility = System.Windows.Visibility.Collapsed;
                }
            }
            return;
        }
        // Requests that arrive while a render is running are coalesced:
        //   - _pipelineDirty is set and the call returns. When the running render
        //     finishes, it re-renders once with the latest settings.
        //   - _pipelineGeneration keeps a stale render from committing its result.
        if (_pipelineRunning)
        {
            _pipelineDirty = true;
            return;
        }

        // Set before the first await so a call arriving during the awaits sees a render in
        // progress; clearing _pipelineDirty here drops requests already covered by this run.
        _pipelineRunning = true;
        _pipelineDirty = false;
        // Captured once; if _pipelineGeneration changes during any await below, this run discards
        // its output at the commit check.
        int generation = _pipelineGeneration;

        // Capture the image that's still in imgResult.Source so the crossfade
        // has something to fade out while the new frame is shown.
        ImageSource? outgoingImage = (animate || sliderFade) ? imgResult.Source : null;

        try
        {
            // Each stage replaces src with its output, so stages apply in the order written; smart
            // crop, for example, precedes shadow, outline, reflection and echo, which therefore
            // work on the cropped image.
            var src = _rawResultImage;

            // Read slider values on UI thread BEFORE entering the background task.
            int featherRadius = 0;
            int smoothAmount = 0;
            // Control values are copied into locals on the UI thread because WPF controls are
            // thread-bound and the Task.Run lambdas run on the thread pool. The int cast
            // truncates, so a feather slider at 2.7 gives radius 2, and any value below 1 skips
            // the stage.
            Dispatcher.Invoke(() =>
            {
                featherRadius = (int)sliderEdgeFeather.Value;
                smoothAmount = (int)sliderEdgeSmooth.Value;
            });

            // 1. Mask refinement (Feather + Smooth)
            if (featherRadius > 0)
                src = await Task.Run(() => ApplyEdgeFeather(src, featherRadius));
            if (smoothAmount > 0)
                src = await Task.Run(() => ApplyEdgeSmooth(src, smoothAmount));

            // 2. Auto-Enhance
            if (chkAutoEnhance?.IsChecked == true)
            {
                // The stage lambda captures this fixed local rather than the src variable that
                // every stage reassigns.
                var input = src;
                src = await Task.Run(() => ApplyAutoEnhanceBitmap(input));
            }

            // 3. Color & Tone (Brightness, Contrast, Saturation)
            float brightness = 0, contrast = 0, saturation = 0;
            Dispatcher.Invoke(() =>
            {
                brightness = (float)sliderBrightness.Value;
                contrast = (float)sliderContrast.Value;
                saturation = (float)sliderSaturation.Value;
            });
            // All three at zero means no change, so the stage is skipped; brightness 0, contrast
            // 15, saturation 0 still runs it.
            if (brightness != 0 || contrast != 0 || saturation != 0)
            {
                var input = src;
                src = await Task.Run(() => ApplySubjectAdjustments(input, brightness, contrast, saturation));
            }

            // 4. Smart crop
            if (chkSmartCrop?.IsChecked == true)
            {
                var input = src;
                // Read without Dispatcher.Invoke; this relies on the code after each await
                // resuming on the UI thread, which holds when the method was started there under
                // WPF's synchronization context.
                int cropPad = (int)sliderCropPadding.Value;
                src = await Task.Run(() => ApplySmartCropBitmap(input, cropPad));
            }

            // 5. Shadow Effects
            if (chkAddShadow?.IsChecked == true)
            {
                var input = src;
                // The shadow offset is fixed at 8 and 8. Opacity comes from a percent slider
                // scaled to 0–1, so 40 becomes 0.4.
                float offsetX = 8; float offsetY = 8; float blur = (float)sliderShadowBlur.Value; float opacity = (float)(sliderShadowOpacity.Value / 100.0);
                src = await Task.Run(() => ApplyShadowBitmap(input, offsetX, offsetY, blur, opacity));
            }

            if (chkAddOutline?.IsChecked == true)
            {
                var input = src;
                // The outline color is copied from the _outlineColor field into a local before the
                // hand-off, and thickness is truncated to an int.
                int outlineThickness = (int)sliderOutlineThickness.Value; float outlineOpacity = (float)(sliderOutlineOpacity.Value / 100.0); var outlineColor = _outlineColor;
                src = await Task.Run(() => ApplyOutlineBitmap(input, outlineThickness, outlineColor, outlineOpacity));
            }

            if (chkAddReflection?.IsChecked == true)
            {
                var input = src;
                // Reflection offset is truncated to an int and opacity is scaled from a percent,
                // so 25 becomes 0.25.
                float reflectionOpacity = (float)(sliderReflectionOpacity.Value / 100.0); int reflectionOffset = (int)sliderReflectionOffset.Value;
                src = await Task.Run(() => ApplyReflectionBitmap(input, reflectionOpacity, reflectionOffset));
            }

            // 6. Echo Image
            if (chkAddEcho?.IsChecked == true)
            {
                var input = src;
                // These starting values are overwritten by the synchronous Invoke below before
                // ApplyEchoBitmap sees them. The direction is passed as the combo box index, which
                // is -1 when nothing is selected.
                int echoCopies = 3; int echoDistance = 30; float echoOpacity = 0.5f; int echoDirIndex = 0;
                Dispatcher.Invoke(() =>
                {
                    echoCopies = (int)sliderEchoCopies.Value;
                    echoDistance = (int)sliderEchoDistance.Value;
                    echoOpacity = (float)(sliderEchoOpacity.Value / 100.0);
                    echoDirIndex = cmbEchoDirection.SelectedIndex;
                });
                src = await Task.Run(() => ApplyEchoBitmap(input, echoCopies, echoDirIndex, echoDistance, echoOpacity));
            }

            // 7. Commit to UI if still relevant
            if (generation != _pipelineGeneration) return;

            // The effect-chain output is stored in _postProcessedImage before the background step
            // is applied to it.
            _postProcessedImage = src;
            ApplyBackgroundToResult(src);

            // A slider fade takes precedence over the regular crossfade; neither runs when no
            // previous image was captured, for example on the first render.
            if (sliderFade && outgoingImage != null && generation == _pipelineGeneration)
                AnimateSliderCrossfade(outgoingImage, sliderFadeDurationMs);
            else if (animate && outgoingImage != null && generation == _pipelineGeneration)
                AnimateCrossfade(outgoingImage, fadeInNew);
        }
        catch (Exception ex)
        {
            // A stage failure before the commit is only logged, so the displayed image and
            // _postProcessedImage keep their previous values, and the finally block still frees
            // the pipeline.
            Debug.WriteLine($"[RemoveBackgroundTab] Post-processing pipeline error: {ex.Message}");
        }
        finally
        {
            // This also runs on the stale-generation return and on errors, so the running flag
            // cannot stay set.
            _pipelineRunning = false;
            if (_pipelineDirty)
            {
                _pipelineDirty = false;
                // One follow-up render uses the latest control values without animation. It is not
                // awaited, and requests arriving during it coalesce again the same way.
                RunPostProcessingPipeline(false, false, false);
            }
        }
    }
}
