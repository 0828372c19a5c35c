using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace Selmelia.Utilities;

/// <summary>
/// Attached behavior that provides Chrome-style inertial smooth scrolling.
/// Can be enabled per-ScrollViewer or globally for all ScrollViewers via IsGloballyEnabled.
/// </summary>
public static class SmoothScrollBehavior
{
    /// <summary>
    /// Share of the remaining distance covered per 1/60 s in UpdateScroll.
    /// </summary>
    private const double DefaultSmoothness = 0.1; // Lower = smoother/slower
    /// <summary>
    /// In velocity units (wheel delta × 0.5). Used both for blending opposite input and for the
    /// stop test.
    /// </summary>
    private const double VelocityThreshold = 0.5; // Stop animating when velocity drops below this
    private const double ScrollMultiplier = 0.5;  // Multiplier for wheel delta distance
    private const double MaxVelocity = 1200; // Cap to prevent insanely fast flinging

    #region Monitor Refresh Rate Detection

    [DllImport("user32.dll")]
    private static extern bool EnumDisplaySettings(string? deviceName, int modeNum, ref DEVMODE devMode);

    /// <summary>
    /// Field order and sizes must match the native DEVMODE. DllImport defaults to CharSet.Ansi, so
    /// the 32-character strings are 32 bytes each. Reordering or resizing a field would shift
    /// dmDisplayFrequency.
    /// </summary>
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmDeviceName;
        public short dmSpecVersion;
        public short dmDriverVersion;
        public short dmSize;
        public short dmDriverExtra;
        public int dmFields;
        public int dmPositionX;
        public int dmPositionY;
        public int dmDisplayOrientation;
        public int dmDisplayFixedOutput;
        public short dmColor;
        public short dmDuplex;
        public short dmYResolution;
        public short dmTTOption;
        public short dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)]
        public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel;
        public int dmPelsWidth;
        public int dmPelsHeight;
        public int dmDisplayFlags;
        public int dmDisplayFrequency;
    }

    /// <summary>
    /// Detected monitor refresh rate in Hz. Defaults to 60 if detection fails.
    /// </summary>
    public static int MonitorRefreshRate { get; private set; } = 60;

    /// <summary>
    /// Detects the monitor refresh rate using Windows display settings.
    /// Call this once at application startup for optimal performance.
    /// </summary>
    public static void DetectMonitorRefreshRate()
    {
        try
        {
            DEVMODE devMode = default;
            // dmSize must hold the struct size before the call; the API reads it to know how much
            // it may fill in.
            devMode.dmSize = (short)Marshal.SizeOf(devMode);
            
            // ENUM_CURRENT_SETTINGS = -1
            if (EnumDisplaySettings(null, -1, ref devMode))
            {
                MonitorRefreshRate = devMode.dmDisplayFrequency;
                // Sanity check - if detection fails, display frequency might be 0
                if (MonitorRefreshRate <= 0)
                {
                    MonitorRefreshRate = 60;
                }
            }
        }
        catch
        {
            // Use default
            MonitorRefreshRate = 60;
        }
    }

    #endregion

    #region Static Global Toggle

    /// <summary>
    /// When true, all ScrollViewers in the application get smooth scrolling automatically.
    /// Set this once at application startup for global behavior.
    /// </summary>
    public static bool IsGloballyEnabled
    {
        get => _isGloballyEnabled;
        set
        {
            if (_isGloballyEnabled != value)
            {
                _isGloballyEnabled = value;
                if (value)
                {
                    // The class handler is registered once and never removed. OnScrollViewerLoaded
                    // checks the flag, so after disabling, new loads are ignored.
                    HookPopupEvents();
                }
                else
                {
                    UnhookPopupEvents();
                    DisableAllScrollViewers();
                }
            }
        }
    }

    private static void DisableAllScrollViewers()
    {
        // When globally disabling, disable smooth scroll on all known ScrollViewers
        lock (_lock)
        {
            foreach (var weakRef in _enabledScrollViewers)
            {
                if (weakRef.TryGetTarget(out var sv))
                {
                    sv.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
                    sv.PreviewMouseDown -= ScrollViewer_PreviewMouseDown;
                    sv.PreviewKeyDown -= ScrollViewer_PreviewKeyDown;
                    sv.ScrollChanged -= ScrollViewer_ScrollChanged;
                    sv.Unloaded -= ScrollViewer_Unloaded;
                    SetScrollState(sv, null);
                }
            }
            _enabledScrollViewers.Clear();
            // The Rendering hook stays registered until the next frame, where OnRendering sees the
            // empty list and unhooks.
            _animatingScrollers.Clear();
        }
    }

    #endregion

    #region Attached Properties

    /// <summary>
    /// Per-ScrollViewer opt-in. When IsGloballyEnabled is false, you can also set this
    /// attached property on individual ScrollViewers for selective smooth scrolling.
    /// </summary>
    public static readonly DependencyProperty IsEnabledProperty =
        DependencyProperty.RegisterAttached(
            "IsEnabled",
            typeof(bool),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(false, OnIsEnabledChanged));

    public static bool GetIsEnabled(DependencyObject obj) => (bool)obj.GetValue(IsEnabledProperty);
    public static void SetIsEnabled(DependencyObject obj, bool value) => obj.SetValue(IsEnabledProperty, value);

    /// <summary>
    /// Optional per-ScrollViewer smoothness override (lower = smoother/slower).
    /// </summary>
    public static readonly DependencyProperty SmoothnessProperty =
        DependencyProperty.RegisterAttached(
            "Smoothness",
            typeof(double),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(DefaultSmoothness));

    public static double GetSmoothness(DependencyObject obj) => (double)obj.GetValue(SmoothnessProperty);
    public static void SetSmoothness(DependencyObject obj, double value) => obj.SetValue(SmoothnessProperty, value);
    
    /// <summary>
    /// Global frame rate limit setting.
    /// </summary>
    public static int FpsLimit { get; set; } = 0; // 0 = uncapped
    
    /// <summary>
    /// Enable/disable BitmapCaching for scroll animations via code.
    /// Set this property before enabling smooth scroll.
    /// </summary>
    public static bool IsBitmapCachingEnabled { get; set; } = false;

    /// <summary>
    /// Pre-allocated bitmap cache for scroll operations (avoids GC thrashing).
    /// </summary>
    private static readonly BitmapCache _bitmapCache = new()
    {
        EnableClearType = false,
        SnapsToDevicePixels = false,
        RenderAtScale = 1.0
    };

    /// <summary>
    /// Popup scroll viewer marker - set on ScrollViewers inside Popups so we skip
    /// the global smooth scroll handler for those.
    /// </summary>
    private static readonly DependencyProperty IsPopupScrollViewerProperty =
        DependencyProperty.RegisterAttached(
            "IsPopupScrollViewer",
            typeof(bool),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(false));

    private static bool GetIsPopupScrollViewer(DependencyObject obj) => (bool)obj.GetValue(IsPopupScrollViewerProperty);
    private static void SetIsPopupScrollViewer(DependencyObject obj, bool value) => obj.SetValue(IsPopupScrollViewerProperty, value);

    #endregion

    #region Private Fields

    private static bool _isGloballyEnabled = false;

    private static readonly DependencyProperty ScrollStateProperty =
        DependencyProperty.RegisterAttached(
            "ScrollState",
            typeof(SmoothScrollState),
            typeof(SmoothScrollBehavior),
            new PropertyMetadata(null));

    /// <summary>
    /// Tracks all ScrollViewers currently in animation - ONE rendering hook for ALL of them.
    /// </summary>
    private static readonly List<ScrollViewer> _animatingScrollers = new();
    private static bool _isRenderingHooked = false;
    private static readonly object _lock = new();

    /// <summary>
    /// WeakReferences to all ScrollViewers enabled for smooth scroll - used for global disable.
    /// </summary>
    private static readonly List<WeakReference<ScrollViewer>> _enabledScrollViewers = new();

    /// <summary>
    /// Whether the class-wide ScrollViewer Loaded handler has been registered.
    /// </summary>
    private static bool _popupHooksRegistered;

    #endregion

    #region State Management

    private class SmoothScrollState
    {
        public double TargetOffset { get; set; }
        public double CurrentVelocity { get; set; }
        public bool IsAnimating { get; set; }
        public DateTime LastFrameTime { get; set; }
        public WeakReference<ScrollViewer>? ScrollViewerRef { get; set; }
    }

    private static SmoothScrollState? GetScrollState(DependencyObject obj) => (SmoothScrollState?)obj.GetValue(ScrollStateProperty);
    private static void SetScrollState(DependencyObject obj, SmoothScrollState? value) => obj.SetValue(ScrollStateProperty, value);

    /// <summary>
    /// Registers a class-wide Loaded handler so every ScrollViewer that loads
    /// can be set up for smooth scrolling.
    /// </summary>
    private static void HookPopupEvents()
    {
        if (_popupHooksRegistered)
        {
            return;
        }

        _popupHooksRegistered = true;

        // Register for ScrollViewer loaded events globally
        EventManager.RegisterClassHandler(
            typeof(ScrollViewer),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler(OnScrollViewerLoaded));
    }

    /// <summary>
    /// Called when globally disabling.
    /// </summary>
    private static void UnhookPopupEvents()
    {
        // ScrollViewer events are handled directly, no cleanup needed
    }

    /// <summary>
    /// Called when any ScrollViewer is loaded - sets up smooth scrolling unless it's in a Popup.
    /// </summary>
    private static void OnScrollViewerLoaded(object sender, RoutedEventArgs e)
    {
        if (!_isGloballyEnabled)
        {
            return;
        }

        if (sender is not ScrollViewer sv)
        {
            return;
        }

        // Skip if already set up
        if (GetScrollState(sv) != null)
        {
            return;
        }

        // Check if this ScrollViewer is inside a Popup
        bool isPopupScroll = IsScrollViewerInsidePopup(sv);

        // Mark it
        SetIsPopupScrollViewer(sv, isPopupScroll);

        // Skip popup scroll viewers
        if (isPopupScroll)
        {
            return;
        }

        // Enable smooth scroll
        EnableSmoothScroll(sv);
    }

    /// <summary>
    /// Check if a ScrollViewer is inside a Popup (PopupRoot visual tree).
    /// </summary>
    private static bool IsScrollViewerInsidePopup(ScrollViewer scrollViewer)
    {
        // Walk up the visual tree to find PopupRoot or Popup
        DependencyObject? current = scrollViewer;
        while (current != null)
        {
            if (current is System.Windows.Controls.Primitives.Popup)
            {
                return true;
            }

            // Check for PopupRoot (internal WPF type created when Popup is shown)
            if (current.GetType().Name == "PopupRoot")
            {
                return true;
            }

            current = System.Windows.Media.VisualTreeHelper.GetParent(current);
        }

        // Also check logical tree for popups
        current = scrollViewer;
        while (current != null)
        {
            if (current is System.Windows.Controls.Primitives.Popup)
            {
                return true;
            }

            if (current.GetType().Name == "PopupRoot")
            {
                return true;
            }

            // Popup content's logical parent is the Popup itself, so this walk can find a popup
            // the visual walk misses.
            current = LogicalTreeHelper.GetParent(current);
        }

        return false;
    }

    #endregion

    #region Event Handlers

    /// <summary>
    /// FindAllVisualChildren - find ALL visual children matching a type (not just first).
    /// </summary>
    private static List<T> FindAllVisualChildren<T>(DependencyObject parent) where T : DependencyObject
    {
        var results = new List<T>();
        if (parent == null)
        {
            return results;
        }

        var queue = new Queue<DependencyObject>();
        queue.Enqueue(parent);

        while (queue.Count > 0)
        {
            var current = queue.Dequeue();

            // Breadth-first, so results come in level order and include the parent itself when it
            // is a T.
            if (current is T typed)
            {
                results.Add(typed);
            }

            int childCount = System.Windows.Media.VisualTreeHelper.GetChildrenCount(current);
            for (int i = 0; i < childCount; i++)
            {
                queue.Enqueue(System.Windows.Media.VisualTreeHelper.GetChild(current, i));
            }
        }

        return results;
    }

    private static void OnIsEnabledChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (d is not ScrollViewer scrollViewer)
        {
            return;
        }

        bool enabled = (bool)e.NewValue;

        // When a ScrollViewer is explicitly marked IsEnabled, force global mode on.
        // This ensures nested ScrollViewers (e.g. ListBox) inherit smooth scroll.
        if (enabled && !_isGloballyEnabled)
        {
            // Setting IsEnabled true on any one viewer switches global mode on, so every non-popup
            // ScrollViewer that loads afterwards is enabled too. Setting it false only disables
            // this viewer and leaves global mode on.
            IsGloballyEnabled = true;
        }

        if (enabled)
        {
            EnableSmoothScroll(scrollViewer);
        }
        else
        {
            DisableSmoothScroll(scrollViewer);
        }
    }

    private static void EnableSmoothScroll(ScrollViewer scrollViewer)
    {
        var state = new SmoothScrollState
        {
            TargetOffset = scrollViewer.VerticalOffset,
            CurrentVelocity = 0,
            IsAnimating = false,
            LastFrameTime = DateTime.Now,
            ScrollViewerRef = new WeakReference<ScrollViewer>(scrollViewer)
        };

        // This state doubles as the "already set up" marker that OnScrollViewerLoaded checks.
        SetScrollState(scrollViewer, state);

        // Add event handlers
        scrollViewer.PreviewMouseWheel += ScrollViewer_PreviewMouseWheel;
        scrollViewer.PreviewMouseDown += ScrollViewer_PreviewMouseDown;
        scrollViewer.PreviewKeyDown += ScrollViewer_PreviewKeyDown;
        scrollViewer.ScrollChanged += ScrollViewer_ScrollChanged;
        scrollViewer.Unloaded += ScrollViewer_Unloaded;

        // Track for global disable
        lock (_lock)
        {
            // Weak references let global disable reach every viewer without keeping unloaded ones
            // alive.
            _enabledScrollViewers.Add(new WeakReference<ScrollViewer>(scrollViewer));
        }
    }

    private static void DisableSmoothScroll(ScrollViewer scrollViewer)
    {
        scrollViewer.PreviewMouseWheel -= ScrollViewer_PreviewMouseWheel;
        scrollViewer.PreviewMouseDown -= ScrollViewer_PreviewMouseDown;
        scrollViewer.PreviewKeyDown -= ScrollViewer_PreviewKeyDown;
        scrollViewer.ScrollChanged -= ScrollViewer_ScrollChanged;
        scrollViewer.Unloaded -= ScrollViewer_Unloaded;

        // Must run before the state is cleared: StopAnimation returns early when there is no state
        // and would leave the viewer in the animating list.
        StopAnimation(scrollViewer);
        SetScrollState(scrollViewer, null);

        // Remove from tracking
        lock (_lock)
        {
            // Also prunes references whose viewer has been collected.
            _enabledScrollViewers.RemoveAll(weakRef =>
            {
                if (!weakRef.TryGetTarget(out var sv))
                {
                    return true; // Garbage collected
                }

                return sv == scrollViewer; // Match
            });
        }
    }

    private static void ScrollViewer_Unloaded(object sender, RoutedEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            // Dropping the state here is what lets OnScrollViewerLoaded set the viewer up again
            // when it loads once more under global mode.
            DisableSmoothScroll(sv);
        }
    }

    private static void ScrollViewer_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        // Skip if already handled
        if (e.Handled)
        {
            return;
        }

        var state = GetScrollState(scrollViewer);
        if (state == null)
        {
            return;
        }

        // Check if mouse is over a popup scroll viewer - let the popup handle it
        var popupSv = FindPopupScrollViewerUnderMouse(e);
        // Preview events tunnel from the outermost element, so an outer viewer sees the wheel
        // first. Returning unhandled lets the inner viewer get it.
        if (popupSv != null)
        {
            return;
        }

        // Check if mouse is over a nested scrollable element - let the nested one handle it
        if (IsMouseOverNestedScrollable(e, scrollViewer))
        {
            return;
        }

        // Skip scroll viewers that can't scroll
        if (scrollViewer.ScrollableHeight <= 0)
        {
            // Left unhandled so normal wheel processing still runs for a viewer with nothing to
            // scroll.
            return;
        }

        // Only update target if not mid-animation - allows rapid flicks to accumulate
        if (!state.IsAnimating)
        {
            // When idle, the target is rebased on the real offset so a scrollbar drag or key
            // scroll doesn't cause a jump back. While animating, the old target is kept so new
            // notches extend the pending distance.
            state.TargetOffset = scrollViewer.VerticalOffset;
        }

        // Calculate scroll amount with velocity
        ApplySmoothScroll(scrollViewer, state, e.Delta);

        // Marking the preview event handled keeps the ScrollViewer's own wheel handling from
        // scrolling a second time.
        e.Handled = true;
    }

    private static void ApplySmoothScroll(ScrollViewer scrollViewer, SmoothScrollState state, int wheelDelta)
    {
        // Use configurable scroll multiplier for velocity/distance
        double delta = wheelDelta * ScrollMultiplier;

        // Velocity-based: if same direction as momentum, add to it; if opposite, blend
        // This creates Chrome-like feel where rapid flicks accumulate progressively
        if (Math.Sign(delta) == Math.Sign(state.CurrentVelocity) || Math.Abs(state.CurrentVelocity) < VelocityThreshold)
        {
            // Example: a 120 wheel notch gives delta 60. From rest, velocity becomes 60 and the
            // target moves 30 px. Further notches in the same direction add to the decayed
            // velocity. Each notch moves the target by the whole accumulated velocity, so quick
            // flicks grow in distance.
            state.CurrentVelocity += delta;
        }
        else
        {
            // Blend with existing velocity so quick position changes still feel responsive
            state.CurrentVelocity = state.CurrentVelocity * 0.3 + delta;
        }

        // Cap velocity to prevent insane flinging
        state.CurrentVelocity = Math.Clamp(state.CurrentVelocity, -MaxVelocity, MaxVelocity);

        // Position-based: scroll by delta pixels
        double targetOffset = state.TargetOffset - (state.CurrentVelocity * ScrollMultiplier);
        // ScrollMultiplier is applied twice (delta and here), so a notch moves the target by
        // velocity × 0.5. The 1200 cap therefore limits one notch to 600 px.
        targetOffset = Math.Clamp(targetOffset, 0, scrollViewer.ScrollableHeight);

        state.TargetOffset = targetOffset;

        // Start animation if not already animating
        if (!state.IsAnimating)
        {
            StartAnimation(scrollViewer, state);
        }
    }

    private static void StartAnimation(ScrollViewer scrollViewer, SmoothScrollState state)
    {
        state.IsAnimating = true;
        // Reset so the first frame measures from the start of this animation, not from the end of
        // the last one.
        state.LastFrameTime = DateTime.Now;

        // Apply BitmapCache if enabled
        if (IsBitmapCachingEnabled)
        {
            // One shared BitmapCache instance is assigned to every animating viewer.
            scrollViewer.CacheMode = _bitmapCache;
        }

        // ONE hook for ALL animating scroll viewers
        lock (_lock)
        {
            // SmoothScrollTo/By call StartAnimation even while animating; the check keeps each
            // viewer listed once.
            if (!_animatingScrollers.Contains(scrollViewer))
            {
                _animatingScrollers.Add(scrollViewer);
                EnsureRenderingHooked();
            }
        }
    }

    /// <summary>
    /// Safely get the parent of a DependencyObject: the visual parent for visuals,
    /// otherwise the logical parent.
    /// </summary>
    private static DependencyObject? GetSafeParent(DependencyObject element)
    {
        if (element == null)
        {
            return null;
        }

        // Try visual parent (Visual and Visual3D)
        if (element is System.Windows.Media.Visual || element is System.Windows.Media.Media3D.Visual3D)
        {
            // VisualTreeHelper.GetParent throws for objects that are neither Visual nor Visual3D.
            // Wheel sources such as a Run inside text need the content-element path below.
            return System.Windows.Media.VisualTreeHelper.GetParent(element);
        }

        // For FrameworkContentElement (non-visual)
        if (element is FrameworkContentElement fce)
        {
            return fce.Parent;
        }

        // Fallback to logical tree
        return LogicalTreeHelper.GetParent(element);
    }

    private static ScrollViewer? FindPopupScrollViewerUnderMouse(MouseWheelEventArgs e)
    {
        // Get the original source element
        if (e.OriginalSource is not DependencyObject source)
        {
            return null;
        }

        // Walk up the visual tree to find ScrollViewers
        ScrollViewer? foundScrollViewer = null;
        DependencyObject? current = source;

        while (current != null)
        {
            // Only the nearest enclosing ScrollViewer is considered. Outer viewers above it are
            // never checked for popups.
            if (current is ScrollViewer sv)
            {
                foundScrollViewer = sv;
                break;
            }

            current = GetSafeParent(current);
        }

        if (foundScrollViewer == null)
        {
            return null;
        }

        // Check if this ScrollViewer is inside a Popup
        current = foundScrollViewer;
        while (current != null)
        {
            if (current is System.Windows.Controls.Primitives.Popup)
            {
                return foundScrollViewer;
            }

            // PopupRoot is internal but we can check its type name
            if (current.GetType().Name == "PopupRoot")
            {
                return foundScrollViewer;
            }

            current = GetSafeParent(current);
        }

        return null;
    }

    private static void ScrollViewer_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is ScrollViewer sv)
        {
            StopAnimation(sv);
        }
    }

    private static void ScrollViewer_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Stop animation on vertical navigation keys
        if (e.Key == Key.Up || e.Key == Key.Down || e.Key == Key.PageUp ||
            e.Key == Key.PageDown || e.Key == Key.Home || e.Key == Key.End)
        {
            if (sender is ScrollViewer sv)
            {
                StopAnimation(sv);
            }
        }
    }

    private static void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e)
    {
        if (sender is not ScrollViewer scrollViewer)
        {
            return;
        }

        var state = GetScrollState(scrollViewer);
        if (state == null)
        {
            return;
        }

        // Sync target when scroll changes (e.g., programmatic scroll or scrollbar drag)
        if (!state.IsAnimating)
        {
            state.TargetOffset = scrollViewer.VerticalOffset;
        }
    }

    #endregion

    #region Animation Logic

    private static void StopAnimation(ScrollViewer? scrollViewer)
    {
        if (scrollViewer == null)
        {
            return;
        }

        var state = GetScrollState(scrollViewer);
        if (state == null)
        {
            return;
        }

        state.IsAnimating = false;
        state.CurrentVelocity = 0;
        // The target is left at the real offset, so the next wheel notch or ScrollChanged starts
        // from where motion stopped.
        state.TargetOffset = scrollViewer.VerticalOffset;
        
        // Clear the bitmap cache
        if (IsBitmapCachingEnabled)
        {
            scrollViewer.CacheMode = null;
        }

        // Remove from scanner list
        lock (_lock)
        {
            if (_animatingScrollers.Remove(scrollViewer))
            {
                CleanupRenderingHookIfNeeded();
            }
        }
    }

    /// <summary>
    /// Check if the mouse is over a nested scrollable element (another ScrollViewer,
    /// ListBox, ListView, DataGrid, TreeView, etc.) that should handle scrolling itself.
    /// </summary>
    private static bool IsMouseOverNestedScrollable(MouseWheelEventArgs e, ScrollViewer parentScrollViewer)
    {
        // Get the original source element where the mouse wheel event was triggered
        var source = e.OriginalSource as DependencyObject;
        if (source == null)
        {
            return false;
        }

        // Walk up the visual tree from the source
        var current = source;
        // Only elements between the source and this viewer count. A nested viewer or list that
        // can't scroll vertically doesn't stop the outer one.
        while (current != null && current != parentScrollViewer)
        {
            // If we find another ScrollViewer that can scroll, let it handle the event
            if (current is ScrollViewer nestedScrollViewer && current != parentScrollViewer)
            {
                if (nestedScrollViewer.ScrollableHeight > 0)
                {
                    return true;
                }
            }

            // Also check for ListBox/ListView/DataGrid that have their own scroll containers
            if (current is ListBox listBox)
            {
                // ListBox has internal ScrollViewer, check if it can scroll
                var innerSv = FindVisualChild<ScrollViewer>(listBox);
                if (innerSv != null && innerSv.ScrollableHeight > 0)
                {
                    return true;
                }
            }

            if (current is ListView listView)
            {
                var innerSv = FindVisualChild<ScrollViewer>(listView);
                if (innerSv != null && innerSv.ScrollableHeight > 0)
                {
                    return true;
                }
            }

            if (current is DataGrid dataGrid)
            {
                var innerSv = FindVisualChild<ScrollViewer>(dataGrid);
                if (innerSv != null && innerSv.ScrollableHeight > 0)
                {
                    return true;
                }
            }

            if (current is TreeView treeView)
            {
                var innerSv = FindVisualChild<ScrollViewer>(treeView);
                if (innerSv != null && innerSv.ScrollableHeight > 0)
                {
                    return true;
                }
            }

            current = GetSafeParent(current);
        }

        return false;
    }

    /// <summary>
    /// Find a visual child of specific type
    /// </summary>
    private static T? FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
    {
        if (parent == null)
        {
            return null;
        }

        // Depth-first, pre-order; the first match wins and the parent itself is never tested. For
        // a ListBox this is the first ScrollViewer in its template.
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is T typedChild)
            {
                return typedChild;
            }

            var result = FindVisualChild<T>(child);
            if (result != null)
            {
                return result;
            }
        }

        return null;
    }

    /// <summary>
    /// Ensure CompositionTarget.Rendering is hooked once for ALL animating scroll viewers.
    /// </summary>
    private static void EnsureRenderingHooked()
    {
        if (!_isRenderingHooked)
        {
            CompositionTarget.Rendering += OnRendering;
            _isRenderingHooked = true;
        }
    }

    /// <summary>
    /// Clean up the rendering hook when no scroll viewers are animating.
    /// </summary>
    private static void CleanupRenderingHookIfNeeded()
    {
        if (_animatingScrollers.Count == 0 && _isRenderingHooked)
        {
            CompositionTarget.Rendering -= OnRendering;
            _isRenderingHooked = false;
        }
    }

    /// <summary>
    /// Single Rendering hook serving ALL animating scroll viewers.
    /// </summary>
    private static void OnRendering(object? sender, EventArgs e)
    {
        // StopAnimation, reached through UpdateScroll, takes this lock again on the same thread;
        // C# lock is reentrant, so that doesn't deadlock.
        lock (_lock)
        {
            // Iterate through all animating scroll viewers
            for (int i = _animatingScrollers.Count - 1; i >= 0; i--)
            {
                // The loop runs backwards because the current entry can be removed during the
                // pass, either by RemoveAt here or by StopAnimation inside UpdateScroll. Removing
                // index i never shifts the indices still to be visited.
                var scrollViewer = _animatingScrollers[i];
                var state = GetScrollState(scrollViewer);

                if (state == null || !state.IsAnimating)
                {
                    // Remove completed/disabled animations
                    _animatingScrollers.RemoveAt(i);
                    continue;
                }

                UpdateScroll(scrollViewer, state);
            }

            // Unhooks Rendering once nothing is animating, so idle viewers cost nothing per frame.
            // This also covers lists emptied elsewhere without an unhook.
            CleanupRenderingHookIfNeeded();
        }
    }

    private static void UpdateScroll(ScrollViewer scrollViewer, SmoothScrollState state)
    {
        double currentOffset = scrollViewer.VerticalOffset;
        double targetOffset = state.TargetOffset;

        // Calculate raw distance to target
        double distance = targetOffset - currentOffset;

        // Chrome-style easing: finite increments based on elapsed time
        double smoothness = GetSmoothness(scrollViewer);
        // Smoothness is the share of the remaining distance covered per 1/60 s. At 0.1, a 60 Hz
        // frame moves 1 - 0.9^1 = 10% of the gap. A 120 Hz frame moves 1 - 0.9^0.5 ≈ 5.1%, and two
        // of those also total 10%, so the speed doesn't depend on frame rate. The clamp keeps a
        // bad attached value from freezing (0) or jumping (1).
        smoothness = Math.Clamp(smoothness, 0.02, 0.5); // Safety clamp

        // Calculate elapsed time since last frame
        DateTime now = DateTime.Now;
        // The gap is capped at 0.1 s below, so after a stall one frame covers at most 1 - 0.9^6 ≈
        // 47% of the remaining distance at the default smoothness.
        double elapsedSeconds = (now - state.LastFrameTime).TotalSeconds;
        state.LastFrameTime = now;

        // Cap elapsed time to prevent huge jumps on frame drops
        elapsedSeconds = Math.Min(elapsedSeconds, 0.1);

        // Calculate finite easing multiplier based on elapsed time
        // This is Chrome's approach: consistent behavior regardless of frame rate
        double easingMultiplier = 1.0 - Math.Pow(1.0 - smoothness, elapsedSeconds * 60.0);

        // Apply exponential decay EASING, not velocity addition
        // This is critical: velocity should separately decay, not be added to position
        double scrollDelta = distance * easingMultiplier;

        // Decay velocity independently (affects future wheel input blending)
        state.CurrentVelocity *= Math.Pow(0.85, elapsedSeconds * 60.0);

        // Snap to target when close enough (prevents endless micro-scrolls)
        if (Math.Abs(distance) < 0.5 && Math.Abs(state.CurrentVelocity) < VelocityThreshold)
        {
            // Snapping needs both the distance and the decayed velocity to be small. Velocity
            // falls by 0.85 per 1/60 s, so from the 1200 cap it takes about 48 frames (0.8 s at 60
            // Hz) to drop below 0.5, even once the position has arrived.
            scrollViewer.ScrollToVerticalOffset(targetOffset);
            StopAnimation(scrollViewer);
            return;
        }

        // New offset = current + easing delta (NOT current + targetVelocity)
        double newOffset = currentOffset + scrollDelta;
        newOffset = Math.Clamp(newOffset, 0, scrollViewer.ScrollableHeight);
        
        scrollViewer.ScrollToVerticalOffset(newOffset);
    }

    #endregion

    #region Public API

    /// <summary>
    /// Programmatically scroll to a specific offset with smooth animation
    /// </summary>
    public static void SmoothScrollTo(ScrollViewer scrollViewer, double targetOffset)
    {
        if (scrollViewer == null)
        {
            return;
        }

        var state = GetScrollState(scrollViewer);
        if (state == null)
        {
            // No smooth scroll state - fall back to instant scroll
            scrollViewer.ScrollToVerticalOffset(targetOffset);
            return;
        }

        state.TargetOffset = Math.Clamp(targetOffset, 0, scrollViewer.ScrollableHeight);
        // Momentum is dropped, so only the distance decides when this animation ends and later
        // wheel input blends from zero.
        state.CurrentVelocity = 0;
        StartAnimation(scrollViewer, state);
    }

    /// <summary>
    /// Programmatically scroll by a delta with smooth animation
    /// </summary>
    public static void SmoothScrollBy(ScrollViewer scrollViewer, double delta)
    {
        if (scrollViewer == null)
        {
            return;
        }

        var state = GetScrollState(scrollViewer);
        if (state == null)
        {
            // No smooth scroll state - fall back to instant scroll
            scrollViewer.ScrollToVerticalOffset(scrollViewer.VerticalOffset + delta);
            return;
        }

        // Adds to the pending target, so repeated calls during an animation accumulate instead of
        // restarting from the current offset.
        double newTarget = state.TargetOffset + delta;
        newTarget = Math.Clamp(newTarget, 0, scrollViewer.ScrollableHeight);
        state.TargetOffset = newTarget;

        StartAnimation(scrollViewer, state);
    }

    /// <summary>
    /// Reset scroll state for a ScrollViewer (e.g. after programmatic scroll)
    /// </summary>
    public static void RefreshState(ScrollViewer scrollViewer)
    {
        if (scrollViewer == null)
        {
            return;
        }

        var state = GetScrollState(scrollViewer);
        if (state == null)
        {
            return;
        }

        // Re-clamps only, for when the content has shrunk; it doesn't resync the target to
        // VerticalOffset.
        state.TargetOffset = Math.Clamp(state.TargetOffset, 0, scrollViewer.ScrollableHeight);
    }

    #endregion
}
