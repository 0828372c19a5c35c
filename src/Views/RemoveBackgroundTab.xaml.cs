using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;
using Newtonsoft.Json;
using Selmelia.Utilities;
using Selmelia.Views.Controls;
using System.Collections.Concurrent;
using System.Collections.ObjectModel;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using Path = System.IO.Path;
using ToggleButton = System.Windows.Controls.Primitives.ToggleButton;

namespace Selmelia.Views;

public partial class RemoveBackgroundTab : System.Windows.Controls.UserControl
{
    /// <summary>Shortcut for loading a localized string in code-behind.</summary>
    private string T(string key) => LocalizationManager.Instance.Translate(key);

    // Whether a popup dialog is currently open in the main window
    private bool IsPopupOpen() => (System.Windows.Window.GetWindow(this) as MainWindow)?.IsPopupOpen == true;

    /// <summary>
    /// Readonly because the list view is bound to this instance. Replacing it would leave the view
    /// on the old collection.
    /// </summary>
    private readonly System.Collections.ObjectModel.ObservableCollection<ImageFileItem> _imageFiles =
        new System.Collections.ObjectModel.ObservableCollection<ImageFileItem>();

    private OnnxBackgroundRemover _processor;
    private CancellationTokenSource _cancellationTokenSource;
    private string _currentInputPath;
    private string _currentOutputPath;
    private string _autoSavedOutputPath;
    private BitmapSource _resultImage;
    private BitmapSource _originalImage;
    private bool _showingOriginal = false;
    private Storyboard _spinnerStoryboard;
    private string _batchOutputDirectory = null;
    private string _backgroundImagePath = null;
    private string _userBrowsedBackgroundPath = null;
    private System.Windows.Media.Color _backgroundColor = System.Windows.Media.Colors.Red;
    private System.Windows.Media.Color _gradientStartColor = System.Windows.Media.Color.FromRgb(0xEE, 0x09, 0x79);
    private System.Windows.Media.Color _gradientEndColor = System.Windows.Media.Color.FromRgb(0xFF, 0x6A, 0x00);
    /// <summary>
    /// Gradient angle in degrees. 45 runs the default pink-to-orange gradient diagonally.
    /// </summary>
    private double _gradientAngle = 45;

    // Image library management
    private System.Collections.Generic.List<string> _libraryBackgroundPaths = new System.Collections.Generic.List<string>();
    /// <summary>
    /// Any value of 0 or more indexes into _libraryBackgroundPaths.
    /// </summary>
    private int _libraryBackgroundIndex = -1; // -1 = not using library
    private RealEsrganProcessor _upscaler;
    private System.Windows.Media.Color _outlineColor = System.Windows.Media.Colors.White;

    // Undo system
    private readonly UndoManager<ImageEditState> _undoManager = new(maxHistorySize: 20);
    private BitmapSource _rawResultImage;
    private BitmapSource _postProcessedImage;
    private BitmapSource _displayResultImage;   // Downscaled for display in ImgResult
    private BitmapSource _displayOriginalImage; // Downscaled for original comparison

    // Display resolution cap — limits bitmap size assigned to Image controls.
    private const int MaxDisplayPixels = 1920 * 1080; // ~2.07M (1920x1080 equivalent)

    // Debounce timer for shadow sliders (prevents excessive recomposites while dragging)
    private DispatcherTimer _shadowSliderDebounceTimer;

    // Supported image extensions (excludes archives — those are handled separately)
    private static readonly string[] SupportedExtensions = {
            ".png", ".jpg", ".jpeg", ".webp", ".bmp", ".gif", ".tiff", ".tif", ".heic", ".heif",
            ".mp4", ".avi", ".mov", ".mpg", ".mpeg", ".wmv", ".3gp", ".mkv", ".webm",
            ".apng", ".avif"
        };

    private string _archiveSourcePath; // Original archive file for Extract Another

    // Animated media support (video + animated GIF)
    private AnimatedMediaInfo _animatedMediaInfo;
    private AnimatedMediaProcessor _animatedMediaProcessor;
    private bool _isAnimatedMedia;

    private bool _isExportingAnimatedMedia = false; // True while video/GIF export loop is running
    private bool _isFreeAnimatedMedia = false;       // True when animated media but free tier
    private ComboBoxItem _portraitVideoItem = null; // Cached portrait item for select/deselect logic
    private string _modelBeforeAnimatedMedia = null; // Saved model to restore after animated media
    private int _currentPreviewFrameIndex = 0; // Frame index for the current preview thumbnail
    private string _previewFramePath = null; // Path to preview frame PNG (for quick processing)
    private readonly System.Collections.Generic.Dictionary<int, string> _previewFrameResultCache = new System.Collections.Generic.Dictionary<int, string>();
    private DispatcherTimer _frameScrubberDebounceTimer; // Debounces rapid scrubber drags
    private bool _isPlaying = false; // Video playback state
    private bool _isGeneratingPreview = false; // Guards against concurrent preview generation
    private string _previewVideoPath = null; // Path to temp video with background applied for preview playback
    private bool _previewVideoIsProcessed = false; // True if _previewVideoPath has background applied
    // Video/GIF playback timers
    private DispatcherTimer _sliderSyncTimer;   // Syncs slider with MediaElement position
    private DispatcherTimer _gifPlaybackTimer;  // Plays GIF frame-by-frame from cache
    private bool _suppressSliderValueChanged;   // Prevents seek loop when syncing slider
    private bool _videoIsPaused;               // Track video pause state
    private TimeSpan? _pendingSeekPosition;     // Queued seek while playing (applied on pause)
    private readonly System.Collections.Generic.Dictionary<int, BitmapSource> _frameBitmapCache = new System.Collections.Generic.Dictionary<int, BitmapSource>();
    /// <summary>
    /// At most 200 decoded frames are kept, which bounds memory for long GIFs.
    /// </summary>
    private const int MaxFrameBitmapCacheSize = 200; // Max frames cached for GIF playback
    private CancellationTokenSource _framePreloadCts; // Cancellation for background preloading
    private Task _framePreloadTask;             // Tracked preload task for drain on scene change

    // Free tier preset selection state
    private SidebarState _userSettingsBeforePreset;

    /// <summary>
    /// Kept apart from SupportedExtensions because archives are extracted rather than loaded as
    /// images.
    /// </summary>
    private static readonly string[] ArchiveExtensions = { ".zip", ".rar" };

    // Free tier display-only resolution cap
    private bool _isFreeResolutionLimited;
    private const int FreeResolutionCap = 1024; // 1024x1024 = ~1.05MP display cap
    private bool _isCompareMode = false;
    private bool _isLoadingOverrides = false;

    // Scene-change loading flag — prevents cascading re-processing
    private bool _isSwitchingFiles;

    private bool _isProcessing;

    // Single-slot pipeline serialization — ensures only one ProcessClickingModeAsync runs at a time
    private bool _pipelineRunning;
    private bool _pipelineDirty;
    /// <summary>
    /// A pipeline run compares this value before and after processing. A mismatch means sliders
    /// moved meanwhile, so its export is treated as stale.
    /// </summary>
    private int _pipelineGeneration; // Incremented by UpdatePreview on slider changes — pipeline checks after processing to skip stale export

    // Debounce timers for post-processing sliders (prevents pipeline re-running on every drag pixel)
    private DispatcherTimer _cropPaddingDebounceTimer;
    private DispatcherTimer _adjustmentSliderDebounceTimer;
    private DispatcherTimer _reflectionSliderDebounceTimer;
    private DispatcherTimer _outlineSliderDebounceTimer;
    private DispatcherTimer _echoSliderDebounceTimer;
    private DispatcherTimer _bgBlurDebounceTimer;

    // ==================== SAM / Precision Mode ====================
    // Zoom / Pan
    private const double ZoomMin = 1.0;
    private const double ZoomMax = 5.0;
    /// <summary>
    /// Each zoom step multiplies by 1.15. From 1.0, eleven steps give about 4.65 and a twelfth
    /// would give about 5.35, past ZoomMax.
    /// </summary>
    private const double ZoomStep = 1.15;
    private double _zoomLevel = 1.0;
    private bool _isPanning;
    private bool _isShowingZoomText;
    private Point _panStart;

    // Selection mode: Click to include/exclude vs. Smart Brush
    private SAMSelectionMode _selectionMode = SAMSelectionMode.Click;

    // Lasso / Polygon selection state
    private bool _isDrawingLasso;
    private List<Point> _lassoPoints = new List<Point>();
    private Polygon _lassoVisual; // Visual feedback polygon drawn on selectionCanvas

    // Touch-up mode: Eraser vs Restore brush (shared settings)
    // Touch-up state
    private TouchUpMode _touchUpMode = TouchUpMode.None;
    private bool _isTouchUpPainting;
    private BitmapSource _preEraserRawResult; // Snapshot of raw result before first touch-up (for ResetForNewImage)
    private BitmapSource _cleanAiResult;       // AI result before any manual touch-up (for edge refinement restore)
    private DispatcherTimer _edgeRefinementDebounceTimer;
    private List<Point> _touchUpPoints = new List<Point>();
    private byte[] _touchUpPixelBuffer;
    private byte[] _touchUpOrigPixelBuffer;
    private int _touchUpBufferW, _touchUpBufferH, _touchUpBufferStride;
    private double _touchUpDpiX, _touchUpDpiY;
    private byte[] _touchUpDisplayBuffer;
    private int _touchUpDisplayW, _touchUpDisplayH, _touchUpDisplayStride;
    private double _touchUpScale;
    /// <summary>
    /// 1920 × 1080 = 2,073,600 pixels, the same cap as MaxDisplayPixels but kept separate for
    /// touch-up buffers.
    /// </summary>
    private const int TouchUpMaxDisplayPixels = 1920 * 1080; // 1080p display cap
    private byte[] _touchUpBgBuffer;   // Background pixels for restore blending
    private int _touchUpBgW = 0, _touchUpBgH = 0;

    // SAM / precision mode services
    private const double BrushSizeReferenceDim = 1080.0;
    private SAMProcessor _samProcessor;
    private InteractionPointManager _pointManager;
    private MaskOverlayRenderer _overlayRenderer;
    private MaskEditor _maskEditor;
    private AutoMaskGenerator _autoMaskGenerator;
    private BiRefNetProcessor _birefnet;
    private FaceDetector _faceDetector;
    private MODNetProcessor _modnetProcessor;
    private System.Threading.CancellationTokenSource _maskRepairCts; // Cancelled when a brush stroke starts
    private bool _repairingMaskOverlay;
    private bool _clearingMaskData;
    private bool _restoringMaskState; // True when StateSave.RestoreAll is creating the overlay — suppresses HasData=false
    private bool _isRestoringState; // True during UndoManager restore — prevents recursion via UpdateGatedControlStates

    #region Processing Progress Overlay — Smooth Vector Bar

    // Version counter: incremented on each show/hide cycle so stale tail
    // animations (scheduled by a previous Done) cannot fire after the user
    // has already dismissed the operation and started a new one.
    private int _progressShowVersion;

    // Target progress value: the Tick timer drives the actual visual fill toward
    // this value every ~16ms, completely independent of when model callbacks fire.
    private int _progressTarget;   // Where the bar should go (set by callbacks)
    private int _progressCurrent;  // Where the bar actually is (driven by timer)

    // When true, the visual fill creeps at a capped rate so it never outruns the
    // real processing pipeline.
    private bool _progressSlowFill;

    // Timer that fires every ~16ms to step _progressCurrent toward _progressTarget
    private DispatcherTimer _progressTickTimer;

    // Time-remaining display — stopwatch tracks elapsed time since processing began
    private System.Diagnostics.Stopwatch _processingStopwatch;
    private bool _showTimeRemaining;
    private string _progressStatusText;
    private string _lastCountdownText; // cached to avoid redundant allocations between updates
    private double _lastDisplayedRemaining = -1;

    // Batch progress tracking — set when processing multiple files
    private int _batchTotal;
    private int _batchCompleted;
    private int _batchFailed;
    private string _batchProgressPrefix; // e.g. "Processing file 3 of 12"

    // Cached at import time to avoid a file read on every animation frame tick
    private bool _cachedReduceMotion;

    // Tick counter for throttling title bar updates
    private int _progressTickCounter;

    // Reusable animation objects — avoid per-tick GC churn
    private System.Windows.Media.Animation.DoubleAnimation _progressBarAnim;
    /// <summary>
    /// Shared by all instances. Each progress step animates over 200 ms and eases out, so the bar
    /// decelerates into its target.
    /// </summary>
    private static readonly System.Windows.Duration _progressAnimDuration = new(System.TimeSpan.FromMilliseconds(200));
    private static readonly System.Windows.Media.Animation.QuadraticEase _progressAnimEasing = new() { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut };

    #endregion

    // Temporary converted HEIC files and extracted archive folders
    private readonly List<string> _tempHeicFiles = new List<string>();
    /// <summary>
    /// Temporary HEIC conversions and archive extraction folders are tracked here so they can be
    /// located for removal later.
    /// </summary>
    private readonly List<string> _tempZipExtractDirs = new List<string>();

    public RemoveBackgroundTab()
    {
        InitializeComponent();
        // Bound once to the readonly collection, so files added or removed later appear in the
        // list without rebinding.
        this.lvImageFiles.ItemsSource = _imageFiles;

        // Check processor readiness at startup — gives clear feedback if AI failed to init
        if (!OnnxBackgroundRemover.IsReady())
        {
            // Processing is blocked up front so a missing AI processor fails here with a message,
            // not later mid-run.
            this.btnRemoveBackground.IsEnabled = false;
            this.txtDropArea.Text = T("Failed to initialize AI processor. Please check disk permissions.");
        }

        // Initialize SAM / precision mode
        InitializeCoreComponents();

        // Subscribe to undo state changes for UI updates
        _undoManager.StateChanged += UndoManager_StateChanged;

        // Subscribe to GPU setting changes — reset model to force re-initialization
        App.GPUSettingChanged += OnGPUSettingChanged;
        App.PreviewSettingsChanged += OnPreviewSettingsChanged;

        // Load persisted settings for model and auto-mask
        var savedSettings = Selmelia.Utilities.UserSettings.LoadSettings();
        // The checkbox null checks below tolerate controls absent from the layout. AutoMask is
        // assumed present.
        this.chkEnableAutoMask.IsChecked = savedSettings.AutoMaskEnabled;
        if (this.chkHairRefinement != null)
            this.chkHairRefinement.IsChecked = savedSettings.RemBgHairRefinement;
        if (this.chkTemporalSmoothing != null)
            this.chkTemporalSmoothing.IsChecked = savedSettings.EnableTemporalSmoothing;
        if (this.cbModel != null && !string.IsNullOrEmpty(savedSettings.RemBgModel))
        {
            foreach (ComboBoxItem item in this.cbModel.Items)
            {
                // Items are matched by their string Tag. If no Tag equals the saved model, the
                // selection from markup stays as it is.
                if (item.Tag is string tag && tag == savedSettings.RemBgModel)
                {
                    this.cbModel.SelectedItem = item;
                    break;
                }
            }
        }

        // Presets are set up before the gated states are computed, so gating sees the initial
        // preset state.
        InitializeOutputPresets();
        UpdateGatedControlStates();
        LoadLibraryBackgrounds();

        // Pre-download and initialize the default model in the background
        PreloadModelAsync();
    }

    /// <summary>
    /// Started from the constructor without being awaited, so the catch below is the only thing
    /// that observes a failure. Nothing here may throw back into the UI.
    /// </summary>
    private async Task PreloadModelAsync()
    {
        try
        {
            await Task.Delay(1500); // Wait for UI to finish building first

            // The field is copied to a local so the await below uses one instance even if the
            // field changes meanwhile. It is null when core initialization did not create a
            // processor, and then no preload happens.
            var bg = _birefnet;
            if (bg == null) return;

            // Settings are read after the delay, so GPU or comfort changes made in the first 1.5 s
            // still apply.
            var settings = UserSettings.LoadSettings();
            // This load has no cancellation token, so a started download runs to completion or
            // failure even if the tab goes away.
            await bg.LoadModelAsync(settings.EnableGPUAcceleration, CancellationToken.None, settings.ComfortMode);
        }
        catch (Exception)
        {
            // Background pre-download is non-critical — model will download on demand during processing
        }
    }

    private void UndoManager_StateChanged(object sender, EventArgs e)
    {
        // Marshals to the UI thread so the buttons can be touched whichever thread raises
        // StateChanged. Invoke blocks the raising thread until both buttons are updated.
        Dispatcher.Invoke(() =>
        {
            this.btnUndo.IsEnabled = _undoManager.CanUndo;
            this.btnRedo.IsEnabled = _undoManager.CanRedo;
        });
    }

    private void OnGPUSettingChanged(object sender, EventArgs e)
    {
        // Unloading makes the next load pick up the new GPU choice. The null check covers a
        // processor that was never created.
        _birefnet?.UnloadModel();
    }

    private void OnPreviewSettingsChanged()
    {
        // Called when the global DisableAllPreviews setting changes.
        Dispatcher.Invoke(() =>
        {
            ApplyPreviewDisabledState();
        });
    }

    /// <summary>
    /// Show/hide the preview-disabled overlay based on the global setting.
    /// </summary>
    private void ApplyPreviewDisabledState()
    {
        // Settings are reloaded rather than cached, so the overlay always reflects the stored
        // value at the time of the call.
        var settings = Selmelia.Utilities.UserSettings.LoadSettings();
        bool previewsDisabled = settings.DisableAllPreviews;
        this.previewDisabledOverlay.Visibility = previewsDisabled ? Visibility.Visible : Visibility.Collapsed;
    }

    private string GetCurrentLicenseType()
    {
        return Utilities.LicenseGateHelper.GetCurrentTier();
    }

    #region Drag and Drop / File Selection
    /// <summary>
    /// Handles drag-enter events on the drop area
    /// </summary>
    private void DropArea_DragEnter(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // FindResource throws if the key is missing from the resource scope, so both brush
            // keys must stay defined.
            this.dropZone.BorderBrush = (System.Windows.Media.Brush)FindResource("AccentBrush");
            // A 3 px border marks an active file drag. The idle width is 2 px.
            this.dropZone.BorderThickness = new Thickness(3);
        }
    }

    /// <summary>
    /// Handles drag-leave events on the drop area
    /// </summary>
    private void DropArea_DragLeave(object sender, DragEventArgs e)
    {
        this.dropZone.BorderBrush = (System.Windows.Media.Brush)FindResource("NavigationItemHoverBrush");
        this.dropZone.BorderThickness = new Thickness(2);
    }

    /// <summary>
    /// Handles drag-over events on the drop area
    /// </summary>
    private void DropArea_DragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
        }
        else
        {
            e.Effects = DragDropEffects.None;
        }
        // Marking the event handled keeps the chosen Effects from being overridden further up the
        // tree. Non-file data shows the no-drop cursor.
        e.Handled = true;
    }

    /// <summary>
    /// Handles drop events on the drop area - accepts files and folders
    /// </summary>
    private void DropArea_Drop(object sender, DragEventArgs e)
    {
        // The idle border is restored here too, because the drag ends with the drop. This happens
        // before the popup check so the highlight never stays on when a drop is ignored.
        this.dropZone.BorderBrush = (System.Windows.Media.Brush)FindResource("NavigationItemHoverBrush");
        this.dropZone.BorderThickness = new Thickness(2);

        // Ignore file drops while a popup dialog is open
        if (IsPopupOpen()) return;

        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            // FileDrop yields full paths, and these may be folders as well as files. AddPaths
            // receives them all.
            string[] droppedPaths = (string[])e.Data.GetData(DataFormats.FileDrop);
            AddPaths(droppedPaths);
        }
    }

    /// <summary>
    /// Handles mouse clicks on the drop area (shows file browser)
    /// </summary>
    private void DropArea_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        // Ignore clicks while a popup dialog is open (gate alerts, etc.)
        if (IsPopupOpen()) return;

        // Only open file browser if no files are loaded yet
        if (_imageFiles.Count == 0)
        {
            // Once any file is in the list, clicks on the drop area do nothing, so files are then
            // added only by dropping them.
            BrowseForFiles();
        }
        // If files already loaded, clicking on drop area does nothing
    }

    /// <summary>
    /// Handles mouse clicks on the actions panel (prevents event from falling through to drop area).
    /// </summary>
    private void OptionsPanel_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Stops the bubbling MouseLeftButtonDown here so the event does not reach ancestors such
        // as the drop area.
        e.Handled = true;
    }

    /// <summary>
    /// Opens file browser dialog for image selection.
    /// </summary>
    private void BrowseForFiles()
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Image & Video Files|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tiff;*.tif;*.heic;*.heif;*.mp4;*.mov;*.webm;*.apng;*.avif|Image Files|*.png;*.jpg;*.jpeg;*.webp;*.bmp;*.gif;*.tiff;*.tif;*.heic;*.heif;*.avif|Video & Animated Files|*.mp4;*.mov;*.webm;*.gif;*.apng|All Files|*.*",
            Multiselect = CanAddMultipleFiles(),
            Title = T("Select Image(s)")
        };

        // ShowDialog returns a nullable bool. Only an explicit true adds files, and both cancel
        // and null are ignored.
        if (dialog.ShowDialog() == true)
        {
            AddPaths(dialog.FileNames);
        }
    }

    #endregion
}
