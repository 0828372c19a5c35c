using System;
using System.Management;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Markup;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Interop;
using System.Windows.Input;
using System.Collections.Generic;
using System.Windows.Threading;
using Selmelia.Utilities;
using System.Linq;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Controls.Primitives;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Application = System.Windows.Application;
using ComboBox = System.Windows.Controls.ComboBox;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Window = System.Windows.Window;
using System.ComponentModel;
using Selmelia.Views;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Color = System.Drawing.Color;
using DataFormats = System.Windows.DataFormats;
using DateTime = System.DateTime;
using DoubleAnimation = System.Windows.Media.Animation.DoubleAnimation;
using Hand = System.Windows.Input.Cursors;
using Image = System.Windows.Controls.Image;
using Keyboard = System.Windows.Input.Keyboard;
using ListBox = System.Windows.Controls.ListBox;
using ListBoxItem = System.Windows.Controls.ListBoxItem;
using ListView = System.Windows.Controls.ListView;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Path = System.IO.Path;
using Popup = System.Windows.Controls.Primitives.Popup;
using SaveFileDialog = Microsoft.Win32.SaveFileDialog;
using Storyboard = System.Windows.Media.Animation.Storyboard;
using System.Net.Http;
using System.Diagnostics;
using Newtonsoft.Json;
using SettingsData = Selmelia.Utilities.SettingsData;

namespace Selmelia;

/// <summary>
/// Main window hosting the background removal tab
/// </summary>
public partial class MainWindow : Window, INotifyPropertyChanged
{
    /// <summary>
    /// Private window messages start at WM_USER. A message with id WM_USER + 1 that reaches the
    /// window's hook is handled by RestoreFromSystemTray and marked handled.
    /// </summary>
    private const int WM_USER = 0x0400;
    private const int WM_RESTORE_FROM_TRAY = WM_USER + 1; // 0x0401
    
    // Guided tour state
    private List<GuidedTourStep> _guidedTourSteps;
    /// <summary>
    /// Index into _guidedTourSteps of the balloon being shown. ShowNextTourStep treats any value at
    /// or past the step count as the end of the tour, so Skip sets it to Count.
    /// </summary>
    private int _currentTourStepIndex = 0;
    /// <summary>
    /// The single tour balloon currently open. ShowNextTourStep closes it before building the next
    /// one, so only one balloon is visible at a time.
    /// </summary>
    private Popup _currentTourPopup;
    /// <summary>
    /// Created in the constructor and used as the window's RenderTransform, centred on the window.
    /// The minimize, restore, first-load and close animations all animate ScaleX and ScaleY on this
    /// one object, so it must exist before any of them run.
    /// </summary>
    private ScaleTransform _windowScaleTransform;
    /// <summary>
    /// Filled in OnSourceInitialized once the native window exists. It stays IntPtr.Zero until
    /// then.
    /// </summary>
    private IntPtr _windowHandle = IntPtr.Zero;
    private const int WM_NCHITTEST = 0x0084;
    private const int HTLEFT = 10;
    private const int HTRIGHT = 11;
    private const int HTTOP = 12;
    private const int HTTOPLEFT = 13;
    private const int HTTOPRIGHT = 14;
    private const int HTBOTTOM = 15;
    private const int HTBOTTOMLEFT = 16;
    private const int HTBOTTOMRIGHT = 17;
    /// <summary>
    /// System command codes checked in WndProc. The low four bits of the command's wParam are
    /// masked off before they are compared with these values.
    /// </summary>
    private const int WM_SYSCOMMAND = 0x0112;
    private const int SC_RESTORE = 0xF120;
    private const int SC_MINIMIZE = 0xF020;
    /// <summary>
    /// True while a minimize or restore animation is running. PerformMinimizeAnimation returns at
    /// once while it is set, and MainWindow_Activated will not start a second restore animation.
    /// The animations' Completed handlers and the reduce-motion branch clear it.
    /// </summary>
    private bool _isAnimating = false;
    private const int ANIMATION_COOLDOWN_MS = 400;
    private const int WM_ACTIVATE = 0x0006;
    private const int WA_ACTIVE = 1;
    private const int WA_CLICKACTIVE = 2;
    /// <summary>
    /// Set whenever the window goes to the minimized state: in PerformMinimizeAnimation, on
    /// SC_RESTORE and in StateChanged. MainWindow_Activated reads and clears it to play the
    /// scale-up and fade-in restore animation once.
    /// </summary>
    private bool _isMinimized = false;
    /// <summary>
    /// Set by ApplyPopupBlur and cleared by RemovePopupBlur. IsPopupOpen and MainWindow_Activated
    /// read it.
    /// </summary>
    private bool _isPopupOpen = false;

    /// <summary>
    /// The window has only this one size. ApplySavedWindowSize and SaveWindowSize write these
    /// values to settings, and StateChanged snaps a maximized window back to them.
    /// </summary>
    private const double CompactWindowWidth = 410;
    private const double CompactWindowHeight = 360;

    /// <summary>
    /// Created by InitializeNotifyIcon inside the constructor's try block. If loading settings
    /// throws first, it stays null, which is why every use checks for null.
    /// </summary>
    private System.Windows.Forms.NotifyIcon _notifyIcon;
    /// <summary>
    /// One-shot timer that SetStatus restarts for five seconds. Its Tick fades the status text out
    /// and stops the timer. It is created lazily and released in MainWindow_Unloaded.
    /// </summary>
    private DispatcherTimer _fadeTimer;

    // Navigation transition state
    private bool _isNavigatingTransition = false;
    /// <summary>
    /// The latest navigation asked for while a transition is running. ProcessPendingNavigation
    /// takes both fields and clears them before it acts.
    /// </summary>
    private UserControl? _pendingNavigationTarget;
    private Action? _pendingNavigationCallback;
    /// <summary>
    /// The navigation button that currently has SelectedNavigationButtonStyle. When another button
    /// is clicked, this one gets NavigationButtonStyle back.
    /// </summary>
    private Button? _selectedNavButton;

    // Sidebar highlight state
    private Button? _activeHighlightButton;
    /// <summary>
    /// AnimateSidebarHighlight searches this map by category Id to find the button to highlight.
    /// With no match it finds no button and only resets the highlight.
    /// </summary>
    private readonly Dictionary<Button, SidebarCategory> _buttonCategoryMap = new();

    /// <summary>
    /// Length of the fade of the filled pin icon when the pin is switched on or off.
    /// </summary>
    private static readonly Duration PinHighlightDuration = new(TimeSpan.FromMilliseconds(220));

    /// <summary>
    /// True when a popup (settings, license, etc.) is open.
    /// Tooltips use this to suppress themselves while a modal is in focus.
    /// Returns true immediately after a popup closes so that the hover that was
    /// active when the popup opened does not restart the tooltip timer.
    /// </summary>
    public bool IsPopupOpen
    {
        get
        {

            if (_isPopupOpen) return true;


            // Grace period after a popup closes. With _popupClosedAt set at time T, a read at
            // T+250 ms returns true and a read at T+300 ms returns false. Before any popup has
            // closed, _popupClosedAt is DateTime.MinValue, so the difference is huge and the
            // result is false.
            return (DateTime.Now - _popupClosedAt).TotalMilliseconds < 300;
        }
    }

    /// <summary>
    /// Returns the translated string for the given key in the current application language.
    /// </summary>
    private string T(string key, params object[] args)
    {
        // The translated text is passed through string.Format only when arguments are given, so a
        // translation that contains literal braces but is used without arguments is returned as is
        // and never parsed as a format string.
        string text = LocalizationManager.Instance.Translate(key);
        return args?.Length > 0 ? string.Format(text, args) : text;
    }

    protected override void OnSourceInitialized(EventArgs e)
    {
        base.OnSourceInitialized(e);
        // The native handle exists from this point on. Adding the hook here lets WndProc see
        // system commands and the restore-from-tray message from the first message onward.
        _windowHandle = new WindowInteropHelper(this).Handle;
        HwndSource source = HwndSource.FromHwnd(_windowHandle);
        source.AddHook(WndProc);
    }

    /// <summary>
    /// Fades opacity from 1 to 0 and scales the window from 1 to 0.8, then sets WindowState to
    /// Minimized once the fade ends. WndProc swallows SC_MINIMIZE and calls this instead, so both
    /// the title-bar button and system minimize go through here.
    /// </summary>
    private void PerformMinimizeAnimation()
    {
        // Stops a second minimize from starting while one is running. _isMinimized is set before
        // the animation so that the next activation plays the restore animation.
        if (_isAnimating) return;
        _isAnimating = true;
        _isMinimized = true;
        
        // Removing any animations still attached (a finished restore, for example, holds its end
        // value) lets the new animations and the reduce-motion branch start from the property's
        // base values.
        BeginAnimation(OpacityProperty, null);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
        
        var settings = UserSettings.LoadSettings();
        bool reduceMotion = settings.ReduceMotion;
        // AnimationSpeed multiplies the duration, so larger values are slower. Values outside the
        // open range 0 to 10 fall back to 1.0. For example, 2 gives a 360 ms minimize, and 0 or 12
        // gives 180 ms.
        double speed = settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10 ? settings.AnimationSpeed : 1.0;

        if (reduceMotion)
        {
            // Instant minimize
            Opacity = 0.0;
            // Reduce motion skips the animation. The window is left at opacity 0, and
            // MainWindow_Activated sets opacity from 0 back to 1 when the window is restored.
            WindowState = WindowState.Minimized;
            _isAnimating = false;
            return;
        }

        var duration = TimeSpan.FromMilliseconds(180 * speed);
        var opacityAnimation = new DoubleAnimation(1.0, 0.0, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        var scaleAnimation = new DoubleAnimation(1.0, 0.8, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        
        // Minimize once the fade-out has finished
        opacityAnimation.Completed += (s, e) =>
        {
            // The fade keeps holding opacity 0 after it ends, so the minimized window stays
            // invisible until the restore path removes the animation. Setting WindowState here
            // raises StateChanged, which may hide the window to the tray.
            _isAnimating = false;
            this.WindowState = WindowState.Minimized;
        };
        
        BeginAnimation(OpacityProperty, opacityAnimation);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
    }
    /// <summary>
    /// Plays the close window fade-out animation. Calls onComplete when the animation finishes,
    /// or immediately when Reduce Motion is enabled.
    /// </summary>
    public void FadeOutForShutdown(Action onComplete)
    {
        // Existing window animations are removed first so that a held minimize or restore value
        // cannot fight the shutdown fade.
        BeginAnimation(OpacityProperty, null);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);

        var settings = UserSettings.LoadSettings();
        bool reduceMotion = settings.ReduceMotion;
        // Same speed rule as minimizing. The shutdown fade lasts 250 ms times the speed, for
        // example 125 ms at speed 0.5, and shrinks the window only to 0.95.
        double speed = settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10 ? settings.AnimationSpeed : 1.0;

        if (reduceMotion)
        {
            // Instant close without animations
            Opacity = 0.0;
            onComplete?.Invoke();
            return;
        }

        var duration = TimeSpan.FromMilliseconds(250 * speed);
        var opacityAnimation = new DoubleAnimation(1.0, 0.0, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        var scaleAnimation = new DoubleAnimation(1.0, 0.95, duration) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        // onComplete runs once, when the opacity fade completes. The reduce-motion branch calls it
        // synchronously instead, before this method returns.
        opacityAnimation.Completed += (s, e) => onComplete?.Invoke();
        BeginAnimation(OpacityProperty, opacityAnimation);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
    }

    public void FadeConversionOptionsButton(bool show)
    {
    }

    /// <summary>
    /// Animates the title from its current margin to 10 on the left and right over 300 ms. Because
    /// From is the current margin, the slide starts wherever the title is now.
    /// </summary>
    private void RestoreApplicationTitleMargin()
    {
        var marginAnimation = new ThicknessAnimation
        {
            From = ApplicationTitle.Margin,
            To = new Thickness(10, 0, 10, 0),
            Duration = new Duration(TimeSpan.FromMilliseconds(300))
        };
        ApplicationTitle.BeginAnimation(FrameworkElement.MarginProperty, marginAnimation);
    }

    /// <summary>
    /// Builds the tour from elements looked up by name in the background-removal tab. An element
    /// that cannot be found is left out, which shortens the tour. The pin-button step is always
    /// added last, so the list is never empty. StartTutorial here pairs with EndTutorial, which
    /// ShowNextTourStep calls when the tour ends.
    /// </summary>
    private void StartGuidedTour()
    {
        Selmelia.Utilities.TutorialSessionManager.StartTutorial();

        // Define tour steps with proper positioning
        _guidedTourSteps = new List<GuidedTourStep>();
        
        // Use dynamic FindName to get elements in RemoveBackgroundTab
        var dropZone = _removeBackgroundTab.FindName("dropZone") as UIElement;
        // FindName searches the tab's own name scope. The as cast yields null when a name is
        // absent, and the null checks below then skip that step.
        var cbModel = _removeBackgroundTab.FindName("cbModel") as UIElement;
        var btnRemoveBackground = _removeBackgroundTab.FindName("btnRemoveBackground") as UIElement;
        var btnSaveAs = _removeBackgroundTab.FindName("btnSaveAs") as UIElement;

        if (dropZone != null)
        {
            _guidedTourSteps.Add(new GuidedTourStep
            {
                Target = dropZone,
                Message = T("Drag an image here or click to browse for a file."),
                HorizontalOffset = 0,    // Center horizontally
                VerticalOffset = 0,
                Placement = PlacementMode.Center // show over the element
            });
        }

        if (cbModel != null)
        {
            _guidedTourSteps.Add(new GuidedTourStep
            {
                Target = cbModel,
                Message = T("Choose an AI model for background removal."),
                HorizontalOffset = 0,
                VerticalOffset = 10,
                Placement = PlacementMode.Bottom  // show below the element
            });
        }

        if (btnRemoveBackground != null)
        {
            _guidedTourSteps.Add(new GuidedTourStep
            {
                Target = btnRemoveBackground,
                Message = T("Click this button to remove the background from your image."),
                HorizontalOffset = 0,
                VerticalOffset = 10,
                Placement = PlacementMode.Bottom  // show below the element
            });
        }

        if (btnSaveAs != null)
        {
            _guidedTourSteps.Add(new GuidedTourStep
            {
                Target = btnSaveAs,
                Message = T("Save your result to a file when you're happy with it."),
                HorizontalOffset = 0,
                VerticalOffset = -10,
                Placement = PlacementMode.Top  // show above the element
            });
        }

        // Add pin button tour step
        _guidedTourSteps.Add(new GuidedTourStep
        {
            Target = btnPin,
            Message = T("Click this button to make the application stay on top of everything."),
            HorizontalOffset = 0,
            VerticalOffset = -65,
            Placement = PlacementMode.Center
        });

        // Starts at the first step. ShowNextTourStep opens the balloon for whatever index is
        // current.
        _currentTourStepIndex = 0;
        ShowNextTourStep();
    }

    /// <summary>
    /// Shows the balloon for _currentTourStepIndex. The Next, Previous and Skip handlers change the
    /// index and call this method again, so it drives the whole tour. Each call builds a new
    /// GuidedTourPopup and Popup, so handlers are never shared between steps.
    /// </summary>
    private void ShowNextTourStep()
    {
        // Finish any previous popup
        if (_currentTourPopup != null)
            _currentTourPopup.IsOpen = false;

        // End of the tour, reached when Finish on the last step moves the index to Count or when
        // Skip sets it to Count. The completion flag is saved to settings before the tutorial
        // session ends.
        if (_currentTourStepIndex >= _guidedTourSteps.Count)
        {
            // Mark tour as completed
            var settings = UserSettings.LoadSettings();
            settings.GuidedTourCompleted = true;
            UserSettings.SaveSettings(settings);
            Selmelia.Utilities.TutorialSessionManager.EndTutorial();
            return;
        }

        var currentStep = _guidedTourSteps[_currentTourStepIndex];

        // --- Configure the balloon's text and placement ---
        var tourPopup = new GuidedTourPopup();
        // Each step gets a new popup control, so the handlers attached below belong only to this
        // step's balloon.
        tourPopup.MessageTextBlock.Text = currentStep.Message;

        // If it is the last step, change the buttons
        if (_currentTourStepIndex == _guidedTourSteps.Count - 1)
        {
            // On the last step the Next button reads Finish. Clicking it moves the index to Count,
            // which ends the tour on the next call.
            tourPopup.NextButton.Content = T("Finish");
        }

        // If it is not the first step, allow the use of the Previous button
        if (_currentTourStepIndex > 0)
        {
            // From the second step onward the Skip button serves as Previous. Its Tag records
            // which role it has in this step.
            tourPopup.SkipButton.Content = T("Previous");
            tourPopup.SkipButton.Tag = "Previous";
        }
        else
        {
            // If it is the first step, change the buttons
            tourPopup.SkipButton.Content = T("Skip");
            tourPopup.SkipButton.Tag = "Skip";
        }

        // In every step, associate Event Handlers:
        tourPopup.NextClicked += (s, e) =>
        {
            // Go to next step
            _currentTourStepIndex++;
            // Moves forward and redraws. The previous balloon is closed at the start of that call.
            ShowNextTourStep();
        };
        tourPopup.SkipClicked += (s, e) =>
        {
            // Conclude the tutorial
            _currentTourStepIndex = _guidedTourSteps.Count;
            // Jumping to Count ends the tour through the same completion path as Finish, so a
            // skipped tour is saved as completed too.
            ShowNextTourStep();
        };
        tourPopup.PreviousClicked += (s, e) =>
        {
            // Go to the previous step
            if (_currentTourStepIndex > 0)
            {
                // Does nothing on the first step, so the index can never go below zero.
                _currentTourStepIndex--;
                ShowNextTourStep();
            }
        };

        // Create the popup
        _currentTourPopup = new Popup
        {
            AllowsTransparency = true,
            PopupAnimation = PopupAnimation.Fade,
            PlacementTarget = currentStep.Target,
            Placement = currentStep.Placement,
            VerticalOffset = currentStep.VerticalOffset,
            HorizontalOffset = currentStep.HorizontalOffset,
            Child = tourPopup,
            IsOpen = true
        };
    }

    /// <summary>
    /// On a first run, shows the tutorial window modally, then offers the guided tour, then shows
    /// any update notification that arrived meanwhile. Returning users get the What's New check
    /// instead. ShowDialog blocks, so MainWindow_Loaded continues only after the tutorial window
    /// closes.
    /// </summary>
    private void CheckFirstRun()
    {
        var settings = UserSettings.LoadSettings();
        if (!settings.FirstRunCompleted)
        {
            // While this is true, ShowUpdateNotification stores updates in _deferredUpdateInfo
            // instead of showing a banner over the tutorial. The flag is cleared right after
            // StartGuidedTour returns, which happens as soon as the first balloon opens.
            _isTutorialOpen = true;
            var window = new Selmelia.Views.TutorialWindow();
            window.Owner = this;
            window.ShowDialog();

            // Offer the guided tour once the first-run tutorial is done
            if (Selmelia.Views.PopUpDialogs.WelcomeTutorialDialog.ShowWelcome(this))
                StartGuidedTour();
            _isTutorialOpen = false;

            if (_deferredUpdateInfo != null)
            {
                // The field is cleared before the call so that the replayed notification is shown
                // and not stored again. Only the last update deferred is kept.
                var deferred = _deferredUpdateInfo;
                _deferredUpdateInfo = null;
                ShowUpdateNotification(deferred);
            }
        }
        else
        {
            // Only runs when the first run is already done, so a new user never sees the tutorial
            // and What's New at the same start.
            ShowUpdateHighlights(settings);
        }
    }

    /// <summary>
    /// Shows What's New once for each highlights version, or at every start when ForceShowUpdateHighlights is on.
    /// </summary>
    private void ShowUpdateHighlights(SettingsData settings)
    {
        // The version of the current highlights is compared with the version last shown. If
        // settings hold A and the current highlights are B, B is saved and the window opens; at
        // the next start both are B and nothing opens, unless ForceShowUpdateHighlights is on.
        string version = UpdateHighlightsProvider.GetCurrentHighlights().Version;
        if (!settings.ForceShowUpdateHighlights && settings.LastShownUpdateVersion == version)
            return;

        settings.LastShownUpdateVersion = version;
        UserSettings.SaveSettings(settings);
        // The version is saved before the window opens, so it counts as shown even if the user
        // closes it at once. Show is non-modal and does not block startup.
        new Selmelia.Views.PopUpDialogs.UpdateHighlightsWindow { Owner = this }.Show();
    }

    /// <summary>
    /// Toggles always-on-top, fades the filled pin icon to match and saves the new state. The
    /// constructor reads AlwaysOnTop back at the next start.
    /// </summary>
    private void btnPin_Click(object sender, RoutedEventArgs e)
    {
        Topmost = !Topmost;
        ApplyPinHighlightFromTheme(animate: true);

        var settings = UserSettings.LoadSettings();
        settings.AlwaysOnTop = Topmost;
        UserSettings.SaveSettings(settings);
    }

    /// <summary>
    /// Dispatcher.Invoke runs the update synchronously on the UI thread, so a theme change raised
    /// from another thread can still touch the pin icon.
    /// </summary>
    private void HandleThemeChangedForPin()
    {
        // Always run on UI thread, with latest theme values
        Dispatcher.Invoke(() => ApplyPinHighlightFromTheme(animate: true));
    }

    private void ApplyWindowBlurFromTheme()
    {
        // Blur effect is disabled
    }

    /// <summary>
    /// The filled pin icon is fully visible while the window is topmost and hidden otherwise. The
    /// animated path sets only To, so a second click during a fade reverses from the current
    /// opacity without a jump. Returns early if the named icon element is not available.
    /// </summary>
    private void ApplyPinHighlightFromTheme(bool animate = true)
    {
        if (PinIconFilled == null)
            return;

        double targetOpacity = Topmost ? 1.0 : 0.0;

        if (animate)
        {
            var fadeAnimation = new DoubleAnimation
            {
                To = targetOpacity,
                Duration = PinHighlightDuration,
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseInOut }
            };

            PinIconFilled.BeginAnimation(OpacityProperty, fadeAnimation);
        }
        else
        {
            PinIconFilled.Opacity = targetOpacity;
        }
    }

    /// <summary>
    /// SC_MINIMIZE is marked handled so that the system does not minimize at once;
    /// PerformMinimizeAnimation sets Minimized itself once its fade ends. SC_RESTORE only sets the
    /// flag and leaves the message unhandled, so the normal restore goes ahead and activation then
    /// plays the restore animation.
    /// </summary>
    private IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        if (msg == WM_SYSCOMMAND)
        {
            // The low four bits of the command value are used by the system, so they are masked
            // off. For example, a wParam of 0xF022 becomes 0xF020, which is SC_MINIMIZE.
            int command = ((int)wParam) & 0xFFF0;
            if (command == SC_MINIMIZE)
            {
                PerformMinimizeAnimation();
                handled = true;
                return IntPtr.Zero;
            }
            else if (command == SC_RESTORE)
            {
                _isMinimized = true;
            }
        }

        if (msg == WM_RESTORE_FROM_TRAY)
        {
            RestoreFromSystemTray();
            handled = true;
            return IntPtr.Zero;
        }

        return IntPtr.Zero;
    }

    private int GetXLParam(IntPtr lParam)
    {
        // The low word is cast to short so that coordinates left of or above the primary monitor
        // come out negative. For an lParam of 0x0010FFF6 this gives -10.
        return unchecked((short)(lParam.ToInt32() & 0xFFFF));
    }

    private int GetYLParam(IntPtr lParam)
    {
        // The high word is shifted down and sign-extended the same way. For an lParam of
        // 0x0010FFF6 this gives 16.
        return unchecked((short)((lParam.ToInt32() >> 16) & 0xFFFF));
    }

    private void RestoreFromSystemTray()
    {
        // Acts only while the tray icon is showing, that is, while the window is hidden to the
        // tray. Activate brings the window to the front, and the Activated handler then plays the
        // restore animation because _isMinimized is still set.
        if (_notifyIcon != null && _notifyIcon.Visible)
        {
            Show();
            WindowState = WindowState.Normal;
            _notifyIcon.Visible = false;
            Activate();
        }
    }
    
    /// <summary>
    /// Routes files to a specific tab and navigates to that tab
    /// </summary>
    public void RouteFilesToTab(string tabName, List<string> filePaths)
    {
        // Files pile up per tab name: repeated calls append to the same list, and duplicates are
        // kept. The queue stays until GetPendingFiles hands it over.
        if (!_pendingFiles.ContainsKey(tabName))
        {
            _pendingFiles[tabName] = new List<string>();
        }

        // Add files to the pending queue for the target tab
        _pendingFiles[tabName].AddRange(filePaths);

        // Switch to the target tab
        SwitchToTab(tabName);
    }

    /// <summary>
    /// Switches to a specific tab by name
    /// </summary>
    public void SwitchToTab(string tabName)
    {
        // Only these three names do anything; any other name is ignored. Settings and License open
        // popups instead of changing the content.
        switch (tabName)
        {
            case "RemoveBackground":
                NavigateContent(_removeBackgroundTab);
                break;
            case "Settings":
                ShowSettingsPopup();
                break;
            case "License":
                ShowLicensePopup();
                break;
        }
    }

    /// <summary>
    /// Gets pending files for a tab (called after tab switch)
    /// </summary>
    public List<string>? GetPendingFiles(string tabName)
    {
        // Hands the list over and removes it in one step, so a second call for the same tab
        // returns null until more files are routed to it.
        if (_pendingFiles.TryGetValue(tabName, out var files))
        {
            _pendingFiles.Remove(tabName); // Clear after retrieving
            return files;
        }
        return null;
    }

    /// <summary>
    /// Lets MainWindow_Loaded play the entrance animation only the first time the window loads.
    /// </summary>
    bool _isFirstLoad = true;

    // Track pending files for routing between tabs
    private Dictionary<string, List<string>> _pendingFiles = new();
    // Debounce animation spam
    private DateTimeOffset _lastAnimationTime = DateTimeOffset.MinValue;
    // Suppress tooltips briefly after a modal popup closes
    private DateTime _popupClosedAt = DateTime.MinValue;

    // Child component (allocated once, reused across navigations)
    private RemoveBackgroundTab _removeBackgroundTab = new RemoveBackgroundTab();

    // Sidebar value
    public static readonly DependencyProperty SidebarWidthProperty =
        DependencyProperty.Register("SidebarWidth", typeof(double), typeof(MainWindow), new PropertyMetadata(60.0));

    /// <summary>
    /// A dependency property so that ToggleSidebar_Click can animate it through a Storyboard
    /// property path. It starts at 60, the collapsed width.
    /// </summary>
    public double SidebarWidth
    {
        get => (double)GetValue(SidebarWidthProperty);
        set => SetValue(SidebarWidthProperty, value);
    }

    private bool _isSidebarExtended = false;
    /// <summary>
    /// ToggleSidebarIcon is computed from this property and has no setter of its own, so its change
    /// notice is raised here along with this property's.
    /// </summary>
    public bool IsSidebarExtended
    {
        get => _isSidebarExtended;
        set
        {
            if (_isSidebarExtended != value)
            {
                _isSidebarExtended = value;
                OnPropertyChanged(nameof(IsSidebarExtended));
                OnPropertyChanged(nameof(ToggleSidebarIcon));
            }
        }
    }

    /// <summary>
    /// Returns one of two glyph strings, chosen by IsSidebarExtended.
    /// </summary>
    public string ToggleSidebarIcon => IsSidebarExtended ? "\uE76B" : "\uE76C";


    /// <summary>
    /// InitializeComponent must run first so that named elements such as MainContent and txtStatus
    /// exist for the steps below. The scale transform is created before ResetAnimationState, which
    /// writes to it.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();
        // NoResize also removes the maximize button. MainWindow_StateChanged still snaps a
        // maximized window back in case a maximize request arrives another way.
        ResizeMode = ResizeMode.NoResize; // Prevent maximize, only allow minimize/close

        // Re-apply translations and theme when the user changes language/theme
        LocalizationManager.LanguageChanged += LocalizationManager_LanguageChanged;

        // LocalizationManager.LanguageChanged and App.ThemeChanged are reached through their
        // types, so they keep this window alive until MainWindow_Unloaded removes the handlers.
        Unloaded += MainWindow_Unloaded;

        // Initialize window scale transform
        _windowScaleTransform = new ScaleTransform(1.0, 1.0);
        RenderTransform = _windowScaleTransform;
        RenderTransformOrigin = new Point(0.5, 0.5);

        // Initialize animation state
        Opacity = 0;
        ResetAnimationState();

        Loaded += MainWindow_Loaded;
        Activated += MainWindow_Activated;
        Deactivated += MainWindow_Deactivated;

        // Bindings in the XAML resolve against the window itself, such as SidebarWidth,
        // IsSidebarExtended and ToggleSidebarIcon.
        DataContext = this;

        // Apply saved window size
        ApplySavedWindowSize();

        try
        {
            var settings = UserSettings.LoadSettings();
            // The pattern "RemoveBackground" or _ matches every value, null included, so the
            // background tab is loaded whatever LastActiveTab holds.
            UserControl tabToLoad = settings.LastActiveTab switch
            {
                "RemoveBackground" or _ => _removeBackgroundTab
            };

            MainContent.Content = tabToLoad;
            Topmost = settings.AlwaysOnTop;
            InitializeNotifyIcon();
        }
        catch
        {
            // If loading settings throws, the content is still set, but Topmost is not restored
            // and the tray icon is not created, leaving _notifyIcon null.
            MainContent.Content = _removeBackgroundTab;
        }

        // Keep the status text margin in step with the window size
        SizeChanged += MainWindow_SizeChanged;
        // StateChanged hides the window to the tray on minimize and undoes maximizing.
        StateChanged += MainWindow_StateChanged;

        UpdateStatusTextMargin();

        // Subscribe to theme changes and initialize animated background
        App.ThemeChanged += UpdateAnimatedBackground;
        App.ThemeChanged += HandleThemeChangedForPin;
        App.ThemeChanged += ApplyWindowBlurFromTheme;
        // The theme handlers only fire on later changes, so each is called once now to match the
        // current theme. The pin icon is set without animation so that it does not fade in at
        // startup.
        UpdateAnimatedBackground();
        ApplyPinHighlightFromTheme(animate: false);
        ApplyWindowBlurFromTheme();

        // Populate the window title and tier label from the current license.
        RefreshWindowTitleFromLicense();
    }

    private void MainWindow_Unloaded(object sender, RoutedEventArgs e)
    {
        // Reverses the subscriptions made in the constructor so that the static events stop
        // holding this window. The handler removes itself from Unloaded too, so it runs once.
        LocalizationManager.LanguageChanged -= LocalizationManager_LanguageChanged;
        Unloaded -= MainWindow_Unloaded;
        App.ThemeChanged -= UpdateAnimatedBackground;
        App.ThemeChanged -= HandleThemeChangedForPin;
        App.ThemeChanged -= ApplyWindowBlurFromTheme;

        // Cleanup dispatcher timer
        if (_fadeTimer != null)
        {
            // The Tick handler is removed and the field cleared, so a later SetStatus creates a
            // new timer.
            _fadeTimer.Stop();
            _fadeTimer.Tick -= FadeTimer_Tick;
            _fadeTimer = null;
        }
    }

    private void LocalizationManager_LanguageChanged()
    {
        // Handler can fire from any thread; UI updates must run on the UI thread.
        Dispatcher.Invoke(RefreshWindowTitleFromLicense);
    }

    /// <summary>
    /// Re-applies the window title (and its tier label) based on the current license state.
    /// </summary>
    private void RefreshWindowTitleFromLicense()
    {
        try
        {
            // Each step of the null-conditional chain can yield null, and a null, empty or blank
            // type becomes Free. This path passes the stored license type whether or not the
            // license is valid; the IsValid check in UpdateWindowTitle only applies when it is
            // given no type.
            var licenseType = ((App)Application.Current)?.LicenseManager?.CurrentLicense?.LicenseType;
            if (string.IsNullOrWhiteSpace(licenseType)) licenseType = "Free";
            UpdateWindowTitle(licenseType);
        }
        catch
        {
            // Any exception while reading the license falls back to the Free title, so the title
            // is always set.
            UpdateWindowTitle("Free");
        }
    }

    /// <summary>
    /// Puts the window back to full size and full opacity with no animation attached. The base
    /// values are set first; removing the animations afterwards makes those base values take effect
    /// at once.
    /// </summary>
    private void ResetAnimationState()
    {
        _isAnimating = false;
        _isMinimized = false;
        _windowScaleTransform.ScaleX = 1.0;
        _windowScaleTransform.ScaleY = 1.0;
        Opacity = 1.0;
        BeginAnimation(OpacityProperty, null);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    private void MainWindow_Activated(object sender, EventArgs e)
    {
        // When the main window regains focus (e.g. returning from a snipping tool),
        // dismiss any open popups that are not hovered.
        if (_isPopupOpen)
        {
            // Deferred at Input priority so that the check runs after activation is processed. The
            // cursor comes from Windows Forms in device pixels and is converted to
            // device-independent units to match Left, Top and ActualWidth. At 150% scaling, a
            // device point of 900,600 becomes 600,400.
            Dispatcher.BeginInvoke(new System.Action(() =>
            {
                var mousePos = System.Windows.Forms.Control.MousePosition;
                var devicePos = new System.Windows.Point(mousePos.X, mousePos.Y);
                var dipPos = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.Transform(devicePos) ?? devicePos;
                var mainWindowRect = new System.Drawing.Rectangle(
                    (int)Left, (int)Top,
                    (int)ActualWidth, (int)ActualHeight);
                // If the cursor is outside the main window, nothing closes. Otherwise each visible
                // owned window that the cursor is not over is closed, so a click on the main
                // window behind a popup dismisses it.
                if (!mainWindowRect.Contains((int)dipPos.X, (int)dipPos.Y))
                    return;
                foreach (Window win in OwnedWindows)
                {
                    if (win.IsVisible && win.Owner == this)
                    {
                        var winRect = new System.Drawing.Rectangle(
                            (int)win.Left, (int)win.Top,
                            (int)win.ActualWidth, (int)win.ActualHeight);
                        if (!winRect.Contains((int)dipPos.X, (int)dipPos.Y))
                            win.Close();
                    }
                }
            }), System.Windows.Threading.DispatcherPriority.Input);
        }

        if (WindowState == WindowState.Minimized)
        {
            // Activation while minimized, from a taskbar click for example, returns the window to
            // normal so the restore animation below is visible.
            WindowState = WindowState.Normal;
        }

        if (_isMinimized)
        {
            // The flag is cleared before the _isAnimating check, so if a minimize is still running
            // the restore animation is skipped and not left pending.
            _isMinimized = false;
            if (_isAnimating) return;
            _isAnimating = true;
            _lastAnimationTime = DateTimeOffset.Now;

            // The start values are set as base values and the old animations are removed below.
            // Removing the minimize animations that still hold opacity 0 and scale 0.8 then
            // reveals these values, with no frame at full size. The restore lasts a fixed 220 ms
            // and does not use the speed setting.
            _windowScaleTransform.ScaleX = 0.8;
            _windowScaleTransform.ScaleY = 0.8;
            Opacity = 0;

            var scaleAnimation = new DoubleAnimation(0.8, 1.0, TimeSpan.FromMilliseconds(220))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            var opacityAnimation = new DoubleAnimation(0.0, 1.0, TimeSpan.FromMilliseconds(220))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

            BeginAnimation(OpacityProperty, null);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, null);

            opacityAnimation.Completed += (s, args) =>
            {
                // Only the opacity animation clears the flag. It and the scale animations share
                // one duration and end together.
                _isAnimating = false;
            };

            BeginAnimation(OpacityProperty, opacityAnimation);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
        }
    }

    private void MainWindow_Deactivated(object sender, EventArgs e) { }

    private void MainWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Called first so that the window styling is in place before the clip and the entrance
        // animation.
        WindowBlurHelper.RemoveWindowStyling(this);

        // Apply clip to match MainBorder's rounded corners
        MainBorder.SizeChanged += (_, args) =>
        {
            // The rounded clip with 15-unit corners is rebuilt on every size change of MainBorder
            // so that it always matches its current bounds.
            MainBorder.Clip = new RectangleGeometry(
                new Rect(0, 0, args.NewSize.Width, args.NewSize.Height), 15, 15);
        };

        // The border may already be measured before the handler above was attached, so the clip is
        // also set once here when the size is known.
        if (MainBorder.ActualWidth > 0 && MainBorder.ActualHeight > 0)
        {
            MainBorder.Clip = new RectangleGeometry(
                new Rect(0, 0, MainBorder.ActualWidth, MainBorder.ActualHeight), 15, 15);
        }

        // On a first run this blocks in the tutorial dialog, so the entrance animation and the
        // update status below wait until the tutorial closes.
        CheckFirstRun();

        // Uses the settings the app already holds and loads from storage only when there are none.
        var settings = App.CurrentSettings ?? UserSettings.LoadSettings();
        EnsureSidebarScrollHintShown(settings);

        // Animate window only on first load
        if (_isFirstLoad)
        {
            // Cleared before animating so that a later Loaded does not replay the entrance
            // animation.
            _isFirstLoad = false;
            // The scale base values start at 0.95 to match the animations' From value, and the
            // constructor has already set opacity to 1. The animation starts from 0, so the window
            // does not flash at full size.
            _windowScaleTransform.ScaleX = 0.95;
            _windowScaleTransform.ScaleY = 0.95;
            var opacityAnimation = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(300))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            var scaleXAnimation = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(300))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            var scaleYAnimation = new DoubleAnimation(0.95, 1.0, TimeSpan.FromMilliseconds(300))
            { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

            BeginAnimation(OpacityProperty, opacityAnimation);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleXAnimation);
            _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleYAnimation);
        }

        // Check for pending update from splash
        if (Application.Current.Properties.Contains("PendingUpdate"))
        {
            // A value left in Application.Properties under this key is shown only as a status
            // message, not as a banner. The as cast gives null for any other type, and nothing is
            // shown then.
            var updateInfo = Application.Current.Properties["PendingUpdate"] as Utilities.AppUpdater.UpdateInfo;
            if (updateInfo != null)
            {
                SetStatus(T("New version available! Click 'Check for Updates' in Settings to update.", updateInfo.NewVersion));
            }
        }

        // Queued at Loaded priority so that it runs after the current layout pass. A null
        // LastActiveTab is replaced by a default module name.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            var initialModule = settings.LastActiveTab ?? "ImageConversion";
            EnsureSidebarButtonVisible(initialModule);
        }), DispatcherPriority.Loaded);
    }

    private void EnsureSidebarScrollHintShown(SettingsData? preloadedSettings = null) { }

    private void ShowSidebarScrollHintPopup(SettingsData settings) { }

    private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Keeps the status text offset in line with the current window size.
        UpdateStatusTextMargin();
    }

    /// <summary>
    /// With no type given, the type of a valid license is used; no license, an invalid one or any
    /// exception gives Free. Basic and Pro append the translated tier to the translated app name;
    /// Enterprise shows the bare name and collapses the tier label; every other string, unknown
    /// ones included, falls to Free.
    /// </summary>
    public void UpdateWindowTitle(string licenseType = null)
    {
        string title;
        string tier;

        // If not provided, default to Free
        if (string.IsNullOrEmpty(licenseType))
        {
            try
            {
                var licenseManager = ((App)Application.Current)?.LicenseManager;
                if (licenseManager?.CurrentLicense != null && licenseManager.CurrentLicense.IsValid)
                {
                    licenseType = licenseManager.CurrentLicense.LicenseType ?? "Free";
                }
                else
                {
                    licenseType = "Free";
                }
            }
            catch
            {
                licenseType = "Free";
            }
        }

        switch (licenseType)
        {
            case "Basic":
                title = T("QuickRemove") + " " + T("Basic");
                tier = T("Basic");
                break;
            case "Pro":
                title = T("QuickRemove") + " " + T("Pro");
                tier = T("Pro");
                break;
            case "Enterprise":
                title = T("QuickRemove");
                tier = "";
                break;
            default:
                title = T("QuickRemove") + " " + T("Free");
                tier = T("Free");
                break;
        }

        // Title is the native window title. The custom title bar shows the tier separately through
        // ApplicationTitleTier.
        Title = title;

        // Keep the custom title bar tier label in sync with the current license.
        if (ApplicationTitleTier != null)
        {
            ApplicationTitleTier.Text = tier;
            ApplicationTitleTier.Visibility = string.IsNullOrEmpty(tier)
                ? System.Windows.Visibility.Collapsed
                : System.Windows.Visibility.Visible;
        }

        // The tray icon tooltip follows the same title, so it reflects the license too.
        if (_notifyIcon != null)
        {
            _notifyIcon.Text = title;
        }
    }

    /// <summary>
    /// Stored sizes are ignored. The window always opens at the compact size, and settings are
    /// rewritten when they hold anything else. For example, a stored 800 by 600 gives a 410 by 360
    /// window and 410 by 360 in settings.
    /// </summary>
    private void ApplySavedWindowSize()
    {
        var settings = UserSettings.LoadSettings();
        Width = CompactWindowWidth;
        Height = CompactWindowHeight;

        if (settings.WindowWidth != CompactWindowWidth || settings.WindowHeight != CompactWindowHeight)
        {
            settings.WindowWidth = CompactWindowWidth;
            settings.WindowHeight = CompactWindowHeight;
            UserSettings.SaveSettings(settings);
        }
    }

    private void UpdateStatusTextMargin()
    {
        // Here large means either dimension above 500 units. At the fixed compact size of 410 by
        // 360 this is false, so the margin stays zero unless the window is sized past that.
        bool isMaximized = ActualWidth > 500 || ActualHeight > 500;

        if (isMaximized)
            txtStatus.Margin = new Thickness(-50, 0, 0, 0);
        else
            txtStatus.Margin = new Thickness(0, 0, 0, 0);
    }

    private void UpdateAnimatedBackground()
    {
        // The pattern match returns early when the element is missing or is not an
        // AnimatedBackgroundControl.
        if (FindName("AnimatedBackground") is not AnimatedBackgroundControl animatedBackground)
            return;

        // Check if an effect has been set in the resources
        string effectType = "None";
        // The effect name comes from application resources. A missing key or a value that is not a
        // string leaves the effect as None.
        if (Application.Current.Resources.Contains("AnimatedBackgroundEffect"))
        {
            if (Application.Current.Resources["AnimatedBackgroundEffect"] is string effect)
            {
                effectType = effect;
            }
        }

        animatedBackground.SetEffect(effectType);
    }

    // INotifyPropertyChanged implementation
    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string propertyName)
    {
        // Raised with the property name so that bindings on DataContext = this refresh.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void btnSettings_Click(object sender, RoutedEventArgs e)
    {
        ShowSettingsPopup();
    }

    private void btnLicense_Click(object sender, RoutedEventArgs e)
    {
        ShowLicensePopup();
    }

    #region Popup Blur Helpers

    /// <summary>Applies Gaussian Blur to main content and disables interaction.</summary>
    internal void ApplyPopupBlur()
    {
        // The flag is set first so that IsPopupOpen is true from now on and shortcuts stop at
        // once. Hit testing is turned off so the blurred content cannot be clicked while the blur
        // radius grows from 0 to 8 over 200 ms.
        _isPopupOpen = true;
        MainContentBorder.IsHitTestVisible = false;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(0, 8, System.TimeSpan.FromMilliseconds(200));
        MainContentBlur.BeginAnimation(System.Windows.Media.Effects.BlurEffect.RadiusProperty, anim);
    }

    /// <summary>Removes the blur and restores interaction.</summary>
    internal void RemovePopupBlur()
    {
        // The close time starts the 300 ms grace period that IsPopupOpen reports. The blur
        // animation starts at 8, so closing mid-fade jumps to full blur first and then clears.
        _isPopupOpen = false;
        _popupClosedAt = DateTime.Now;
        MainContentBorder.IsHitTestVisible = true;
        var anim = new System.Windows.Media.Animation.DoubleAnimation(8, 0, System.TimeSpan.FromMilliseconds(200));
        MainContentBlur.BeginAnimation(System.Windows.Media.Effects.BlurEffect.RadiusProperty, anim);
    }

    #endregion

    public void ShowSettingsPopup()
    {
        // The blur goes on before the popup is created, and the popup's Closed event takes it off.
        // Show is non-modal, so this method returns at once.
        ApplyPopupBlur();
        var window = new Selmelia.Views.SettingsPopup();
        window.Owner = this;
        window.Closed += (s, e) => RemovePopupBlur();
        window.Show();
    }

    public void ShowLicensePopup()
    {
        // The blur is applied here; the shared show method only arranges its removal.
        ApplyPopupBlur();
        ShowLicensePopupWithoutBlur();
    }

    /// <summary>
    /// Shows the license popup without applying the blur effect (for use when already in a popup context)
    /// </summary>
    public void ShowLicensePopupWithoutBlur()
    {
        // Callers use this when a blur is already on. Closing the popup still runs
        // RemovePopupBlur, which clears the blur, the popup flag and the click block.
        var window = new Selmelia.Views.LicensePopup();
        window.Owner = this;
        window.Closed += (s, e) => RemovePopupBlur();
        window.Show();
    }

    private Window CreateModalWindow()
    {
        // Returns a borderless, transparent owned window centred on this one and sized to its
        // content. It is not shown; the caller decides whether to call Show or ShowDialog.
        Window window = new Window
        {
            Owner = this,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,

            Topmost = false
        };
        return window;
    }

    private void btnSupport_Click(object sender, RoutedEventArgs e)
    {
        ShowSupportPopup();
    }

    private void btnHistory_Click(object sender, RoutedEventArgs e)
    {
        // The history popup is filtered by the kind of tab that is active.
        ShowHistoryPopup(GetCurrentTabType());
    }

    public void RefreshLicenseDisplay()
    {
    }

    public void ShowSupportPopup()
    {
        // The blur is on while the support popup is open; the window's Closed event takes it off.
        ApplyPopupBlur();

        // Track if window is in the process of closing
        bool isClosing = false;

        Window window = new Window
        {
            Owner = this,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Opacity = 0,
            Topmost = false
        };

        var supportPopup = new Views.SupportPopup();

        // Helper to close the window with fade-out
        Action closeWithAnimation = () =>
        {
            // The guard makes the fade and Close run once, even if CloseRequested and Deactivated
            // both fire.
            if (isClosing) return;
            isClosing = true;
            // With reduce motion the window closes at once. Otherwise it fades from its current
            // opacity to 0 over 180 ms and then closes.
            if (Utilities.UserSettings.LoadSettings().ReduceMotion) { window.Close(); return; }
            var fadeOut = new DoubleAnimation(window.Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) => window.Close();
            window.BeginAnimation(OpacityProperty, fadeOut);
        };

        supportPopup.CloseRequested += ((s, e) => closeWithAnimation());

        // Close when the window loses focus (click outside)
        window.Deactivated += ((s, e) =>
        {
            // Deactivated can fire while a close is already running, so isClosing is checked
            // again. IsActive confirms that focus really left the popup.
            if (!isClosing && !window.IsActive)
            {
                var mousePos = System.Windows.Forms.Control.MousePosition;
                var devicePos = new System.Windows.Point(mousePos.X, mousePos.Y);
                var dipPos = PresentationSource.FromVisual(this)?.CompositionTarget?.TransformFromDevice.Transform(devicePos) ?? devicePos;
                var mainWindowRect = new System.Drawing.Rectangle((int)Left, (int)Top, (int)ActualWidth, (int)ActualHeight);
                // Only a click that lands on the main window closes the popup; focus moving to
                // another app leaves it open. The cursor goes through the same device-to-DIP
                // conversion as in MainWindow_Activated.
                if (mainWindowRect.Contains((int)dipPos.X, (int)dipPos.Y))
                    closeWithAnimation();
            }
        });

        window.Content = supportPopup;

        // Removing the blur here covers every way the window can close, not just the fade path.
        window.Closed += ((s, e) => RemovePopupBlur());

        // Add fade-in animation when the window loads
        window.Loaded += ((s, e) =>
        {
            // The window is created at opacity 0, so reduce motion must set 1 directly or the
            // popup would stay invisible.
            if (Utilities.UserSettings.LoadSettings().ReduceMotion) { window.Opacity = 1; return; }
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            window.BeginAnimation(OpacityProperty, fadeIn);
        });

        window.Show();
    }

    private string GetCurrentTabType()
    {
        // When no element named MainTabControl is found, or nothing is selected, the type is All.
        var tabControl = FindName("MainTabControl") as TabControl;
        if (tabControl == null) return "All";

        var selectedTab = tabControl.SelectedItem as TabItem;
        if (selectedTab == null) return "All";

        var header = selectedTab.Header?.ToString() ?? "";

        // Header keywords are checked in this order and the first match wins, so a header
        // containing both Video and Image gives Video. The background-removal content is checked
        // only after all the keywords.
        if (header.Contains("Video")) return "Video";
        if (header.Contains("Image")) return "Image";
        if (header.Contains("Audio")) return "Audio";
        if (header.Contains("Document")) return "Document";
        if (header.Contains("eBook")) return "eBook";
        if (header.Contains("Archive")) return "Archive";
        if (selectedTab.Content is RemoveBackgroundTab) return "BackgroundRemoval";

        return "All";
    }

    /// <summary>
    /// Opens the history popup modally, without a blur. ShowDialog blocks until the popup closes.
    /// The content scales from 0.9 to 1 while the window fades in over 200 ms, and the close
    /// request reverses both over 150 ms before closing.
    /// </summary>
    private void ShowHistoryPopup(string conversionType)
    {
        Window window = new Window
        {
            Owner = this,
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = System.Windows.Media.Brushes.Transparent,
            ResizeMode = ResizeMode.NoResize,
            ShowInTaskbar = false,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Opacity = 0,
            Topmost = false
        };

        var historyPopup = new Views.ConversionHistoryPopup(conversionType);

        // Apply scale transform to the popup content
        var scaleTransform = new ScaleTransform(0.9, 0.9);
        // The scale goes on the popup content and not the window, because a transparent window
        // sized to its content scales around the content's centre this way.
        historyPopup.RenderTransform = scaleTransform;
        historyPopup.RenderTransformOrigin = new Point(0.5, 0.5);

        historyPopup.CloseRequested += ((s, e) =>
        {
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150));
            var scaleDown = new DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(150));

            // Close waits for the fade to finish. The scale animation has the same length, so both
            // end together.
            fadeOut.Completed += (_, __) => window.Close();

            window.BeginAnimation(OpacityProperty, fadeOut);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleDown);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleDown);
        });

        window.Content = historyPopup;

        // Add fade-in animation with scale when the window loads
        window.Loaded += ((s, e) =>
        {
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            var scaleUp = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

            window.BeginAnimation(OpacityProperty, fadeIn);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleUp);
            scaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleUp);
        });

        window.ShowDialog();
    }


    public void SetStatus(string message)
    {
        // The text is set to full opacity before the blink, so a message that arrives mid-fade
        // shows at once.
        txtStatus.Text = message;
        txtStatus.Opacity = 1;

        // Each cycle fades to 0 in 150 ms and back in 150 ms, repeated twice: two blinks over 600
        // ms. AutoReverse ends on the From value, so the text is left fully visible.
        var animation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(150))
        {
            AutoReverse = true,
            RepeatBehavior = new System.Windows.Media.Animation.RepeatBehavior(2)
        };

        txtStatus.BeginAnimation(OpacityProperty, animation);

        // Removing the handler before adding it again keeps Tick from being attached twice.
        // Restarting means every new message gets a full five seconds before fading.
        if (_fadeTimer != null)
        {
            _fadeTimer.Stop();
            _fadeTimer.Tick -= FadeTimer_Tick;
        }

        if (_fadeTimer == null)
        {
            _fadeTimer = new DispatcherTimer();
        }

        _fadeTimer.Interval = TimeSpan.FromSeconds(5);
        _fadeTimer.Tick += FadeTimer_Tick;
        _fadeTimer.Start();
    }

    // Keep a reference to the current update notification banner to prevent premature GC/disposal
    private Views.UpdateNotificationBanner? _updateNotificationBanner = null;

    // Defer update notification if tutorial is open
    private Utilities.AppUpdater.UpdateInfo? _deferredUpdateInfo = null;
    /// <summary>
    /// True only while the first-run tutorial sequence runs in CheckFirstRun. See
    /// ShowUpdateNotification for how it defers banners.
    /// </summary>
    private bool _isTutorialOpen = false;
    
    public void ShowUpdateNotification(Utilities.AppUpdater.UpdateInfo updateInfo)
    {
        // No info, or info without an available update, shows nothing and does not replace a
        // banner already shown.
        if (updateInfo == null || !updateInfo.UpdateAvailable)
            return;

        if (_isTutorialOpen)
        {
            _deferredUpdateInfo = updateInfo;
            return;
        }

        // Hide any existing banner first
        HideUpdateNotification();
        
        _updateNotificationBanner = new Views.UpdateNotificationBanner();
        
        // Wire up event handlers
        _updateNotificationBanner.BannerClicked += UpdateNotificationBanner_BannerClicked;
        _updateNotificationBanner.BannerDismissed += UpdateNotificationBanner_BannerDismissed;


        _updateNotificationBanner.ShowAboveWindow(this, updateInfo);
    }

    /// <summary>
    /// Hides the current update notification banner
    /// </summary>
    public void HideUpdateNotification()
    {
        // The handlers are removed before hiding so that this banner's events no longer reach the
        // window. The finally block clears the reference even if hiding throws.
        if (_updateNotificationBanner != null)
        {
            try
            {
                _updateNotificationBanner.BannerClicked -= UpdateNotificationBanner_BannerClicked;
                _updateNotificationBanner.BannerDismissed -= UpdateNotificationBanner_BannerDismissed;
                _updateNotificationBanner.HideWithAnimation();
            }
            catch
            {
                // If banner is disposed, just clear the reference
            }
            finally
            {
                _updateNotificationBanner = null;
            }
        }
    }

    private void UpdateNotificationBanner_BannerClicked(object? sender, EventArgs e)
    {
        // Clean up our reference to the banner
        _updateNotificationBanner = null;

        if (Application.Current is App app)
        {
            app.HandleUpdateNotificationClicked();
        }
    }

    private void UpdateNotificationBanner_BannerDismissed(object? sender, EventArgs e)
    {
        // Clean up our reference to the banner
        _updateNotificationBanner = null;

        if (Application.Current is App app)
        {
            // Passes postponeForLater as false on dismissal, and the App instance handles the
            // rest.
            app.HandleUpdateNotificationDismissed(postponeForLater: false);
        }
    }

    private void FadeTimer_Tick(object? sender, EventArgs e)
    {
        // One-second fade of the status text to invisible. The timer is stopped, so it fires once
        // per SetStatus call.
        var animation = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromSeconds(1)));
        txtStatus.BeginAnimation(OpacityProperty, animation);
        _fadeTimer?.Stop();
    }

    public void RefreshSidebarFromSettings()
    {
        // RemoveBackground-only build - sidebar removed
    }

    public void UpdateConversionTabFormats()
    {
        // No-op: RemoveBackground-only build has no format conversion tabs
    }

    #region Sidebar

    /// <summary>
    /// Returns the highlighted button to rest: animations removed, slide offset 0, full opacity.
    /// When keep is that same button, nothing is done, so highlighting the same button again does
    /// not snap it back first.
    /// </summary>
    private void ResetActiveHighlight(Button? keep = null)
    {
        if (_activeHighlightButton == null)
            return;

        if (keep != null && ReferenceEquals(_activeHighlightButton, keep))
            return;

        _activeHighlightButton.BeginAnimation(OpacityProperty, null);
        if (_activeHighlightButton.RenderTransform is TranslateTransform transform)
        {
            transform.BeginAnimation(TranslateTransform.XProperty, null);
            transform.X = 0;
        }

        _activeHighlightButton.Opacity = 1;
        _activeHighlightButton = null;
    }

    /// <summary>
    /// With reduce motion, an empty id or no matching button, only the old highlight is cleared.
    /// Otherwise the button fades in from 0.4 over 260 ms and slides in from 16 units over 320 ms,
    /// both times multiplied by the speed; at speed 0.5 that is 130 ms and 160 ms.
    /// </summary>
    private void AnimateSidebarHighlight(string categoryId, bool reduceMotion, double speed)
    {
        if (reduceMotion || string.IsNullOrWhiteSpace(categoryId))
        {
            ResetActiveHighlight();
            return;
        }

        // FirstOrDefault on the map returns a default pair when no category matches, and its Key
        // is null, which the check below handles.
        Button target = _buttonCategoryMap
            .FirstOrDefault(kvp => kvp.Value.Id == categoryId)
            .Key;

        if (target == null)
        {
            ResetActiveHighlight();
            return;
        }

        // A button with no TranslateTransform gets a new one, which replaces any other transform
        // it had.
        TranslateTransform transform = target.RenderTransform as TranslateTransform;
        if (transform == null)
        {
            transform = new TranslateTransform();
            target.RenderTransform = transform;
        }

        ResetActiveHighlight(keep: target);
        _activeHighlightButton = target;

        target.BeginAnimation(OpacityProperty, null);
        transform.BeginAnimation(TranslateTransform.XProperty, null);

        var fade = new DoubleAnimation(0.4, 1.0, TimeSpan.FromMilliseconds(260 * speed))
        {
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        // When the fade ends, the button is forgotten as the active one unless another highlight
        // has taken over, and its base values are set back to rest.
        fade.Completed += (s, e) =>
        {
            if (ReferenceEquals(_activeHighlightButton, target))
                _activeHighlightButton = null;
            target.Opacity = 1;
            transform.X = 0;
        };

        var slide = new DoubleAnimation(16, 0, TimeSpan.FromMilliseconds(320 * speed))
        {
            EasingFunction = new System.Windows.Media.Animation.QuinticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };

        // The start values are set as base values as well, so the button is at the start pose from
        // the first frame. The Completed handler and ResetActiveHighlight put the rest values
        // back.
        target.Opacity = 0.4;
        transform.X = 16;
        target.BeginAnimation(OpacityProperty, fade);
        transform.BeginAnimation(TranslateTransform.XProperty, slide);
    }

    private void SidebarScroll_PreviewMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e) { }

    private void SidebarScroll_Rendering(object sender, System.EventArgs e) { }

    private void CloseSidebarTooltips() { }

    private void InvalidateSidebarItemStride() { }

    private double GetSidebarItemStride() => 0;

    private Button CreateSidebarButton(SidebarCategory category) { return null; }

    private void SidebarButton_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) { }

    private void SidebarButton_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e) { }

    private void SidebarButton_DragOver(object sender, DragEventArgs e) { }

    private void SidebarButton_Drop(object sender, DragEventArgs e) { }

    private void ToggleSidebarItem(Button btn) { }

    private void PersistSidebarOrderFromUI() { }

    private void SelectSidebarModule(string module) { }

    private void EnsureSidebarButtonVisible(string module) { }

    private void NavigationButton_Click(object sender, RoutedEventArgs e)
    {
        // Buttons say where they lead through a string Tag. A button with no string Tag does
        // nothing.
        if (sender is Button btn && btn.Tag is string module)
        {
            // Handle popup navigation (Settings and License are popups, not tabs)
            if (module == "Settings")
            {
                ShowSettingsPopup();
                return;
            }
            // Settings and License open popups and return before the selected style changes, so
            // the highlighted button stays on the last content module.
            if (module == "License")
            {
                ShowLicensePopup();
                return;
            }

            // Update selected navigation button (uses NavigationButtonStyle / SelectedNavigationButtonStyle)
            if (_selectedNavButton != null && !ReferenceEquals(_selectedNavButton, btn))
            {
                // FindResource throws when a key cannot be found, so both styles must be reachable
                // from this window.
                _selectedNavButton.Style = (Style)FindResource("NavigationButtonStyle");
            }
            _selectedNavButton = btn;
            btn.Style = (Style)FindResource("SelectedNavigationButtonStyle");

            // Every module name leads to the background tab.
            UserControl? target = module switch
            {
                "RemoveBackground" => _removeBackgroundTab,
                _ => _removeBackgroundTab
            };

            if (target != null)
            {
                // The module is saved as the last active tab. Any failure to save is ignored so
                // the navigation still takes place.
                try { var s = UserSettings.LoadSettings(); s.LastActiveTab = module; UserSettings.SaveSettings(s); } catch { }
                NavigateContent(target, () => LoadPendingFilesForTab(module));
            }
        }
    }

    /// <summary>
    /// Opens the License popup
    /// </summary>
    public void NavigateToLicense()
    {
        ShowLicensePopup();
    }

    #endregion

    /// <summary>
    /// Standard navigation method that handles fade transitions between child containers.
    /// </summary>
    private void NavigateContent(UserControl target, Action? afterShown = null)
    {
        // Three cases: the target is already shown, so the callback runs at once with no
        // animation; a transition is in flight, so the new target replaces it; otherwise the old
        // content fades out over 200 ms, the content is swapped and the new content fades in over
        // 220 ms. Hit testing stays off during a transition.
        try
        {
            // Skip if already on this content — avoids destroy-and-recreate churn
            if (target == null || ReferenceEquals(MainContent.Content, target))
            {
                // A null target also ends up here and runs the callback without changing the
                // content.
                afterShown?.Invoke();
                return;
            }

            if (_isNavigatingTransition)
            {
                // A transition is already in flight. Cancel its Completed handler path
                // and directly set up the new transition to avoid premature content set
                // and the fade-in invoking the callback for the wrong navigation.
                _pendingNavigationTarget = target;
                _pendingNavigationCallback = afterShown;
                // Cancel the in-flight fade-out animation
                MainContent.BeginAnimation(OpacityProperty, null);
                MainContent.Opacity = 0;
                // Trigger the content swap + fade-in for the new target
                ProcessPendingNavigation();
                return;
            }

            // Starting a fresh transition clears stale pending values and blocks clicks on the
            // content until the fade-in completes.
            _isNavigatingTransition = true;
            _pendingNavigationTarget = null;
            _pendingNavigationCallback = null;
            MainContent.IsHitTestVisible = false;

            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
            };

            // Copied into locals so that this transition's Completed handler uses its own target
            // and callback, whatever the shared fields hold by then.
            UserControl? capturedTarget = target;
            Action? capturedCallback = afterShown;
            fadeOut.Completed += (s, e) =>
            {
                try
                {
                    if (_pendingNavigationTarget != null)
                    {
                        // Another click arrived during the fade-out; redirect to it.
                        ProcessPendingNavigation();
                        return;
                    }

                    MainContent.Content = capturedTarget;
                    AnimateFadeIn(capturedCallback);
                }
                catch
                {
                    // If the swap or fade-in throws, the transition state is reset and the content
                    // is swapped with no animation, so the window is never left unclickable.
                    _isNavigatingTransition = false;
                    MainContent.IsHitTestVisible = true;
                    _pendingNavigationTarget = null;
                    _pendingNavigationCallback = null;
                    MainContent.Content = capturedTarget;
                    capturedCallback?.Invoke();
                }
            };

            MainContent.BeginAnimation(OpacityProperty, fadeOut);
        }
        catch
        {
            // The same fallback for exceptions raised while the fade is being set up.
            _isNavigatingTransition = false;
            MainContent.IsHitTestVisible = true;
            _pendingNavigationTarget = null;
            _pendingNavigationCallback = null;
            MainContent.Content = target;
            afterShown?.Invoke();
        }
    }

    /// <summary>
    /// Processes the most recently queued navigation target (handles rapid consecutive clicks).
    /// </summary>
    private void ProcessPendingNavigation()
    {
        // The pending values are taken and cleared before acting, so a navigation that arrives
        // during the next fade-in is seen as new.
        var navTarget = _pendingNavigationTarget;
        var callback = _pendingNavigationCallback;
        _pendingNavigationTarget = null;
        _pendingNavigationCallback = null;

        if (navTarget == null)
        {
            // No pending navigation (edge case) - just finish the transition
            _isNavigatingTransition = false;
            MainContent.IsHitTestVisible = true;
            return;
        }

        MainContent.Content = navTarget;
        AnimateFadeIn(callback);
    }

    /// <summary>
    /// Fades in the current MainContent, then invokes the callback. Checks for newer navigation
    /// on completion to redirect rapid consecutive clicks.
    /// </summary>
    private void AnimateFadeIn(Action? afterShown)
    {
        // After the fade-in, a newly pending target gets a 150 ms fade-out and is then processed.
        // Otherwise the transition ends, clicks are restored and the callback runs. The callback
        // therefore runs only for the navigation that finishes last.
        var fadeIn = new DoubleAnimation
        {
            From = 0,
            To = 1,
            Duration = TimeSpan.FromMilliseconds(220),
            EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseOut }
        };
        fadeIn.Completed += (s2, e2) =>
        {
            // If a newer navigation was queued during this fade-in, chain to it
            if (_pendingNavigationTarget != null)
            {
                // A newer navigation arrived - fade out current and go to the new target
                var fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150),
                    EasingFunction = new System.Windows.Media.Animation.QuadraticEase { EasingMode = System.Windows.Media.Animation.EasingMode.EaseIn }
                };
                fadeOut.Completed += (s3, e3) => ProcessPendingNavigation();
                MainContent.BeginAnimation(OpacityProperty, fadeOut);
            }
            else
            {
                _isNavigatingTransition = false;
                MainContent.IsHitTestVisible = true;
                afterShown?.Invoke();
            }
        };

        MainContent.BeginAnimation(OpacityProperty, fadeIn);
    }

    private void LoadPendingFilesForTab(string tabName)
    {
        GetPendingFiles(tabName);
    }

    #region Keyboard Shortcuts

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // IsPopupOpen stays true for 300 ms after a popup closes, so a key pressed to close a
        // popup is not also treated as a shortcut.
        if (IsPopupOpen) return;
        // Do not intercept keys while typing in a text field or combo box
        var focused = Keyboard.FocusedElement;
        // A focused text box or combo box keeps its own keys, so Ctrl+C, the arrows, Space and
        // Delete edit text as usual there.
        if (focused is System.Windows.Controls.TextBox) return;
        if (focused is System.Windows.Controls.ComboBox) return;

        // Only handle shortcuts when RemoveBackground tab is active
        if (MainContent.Content != _removeBackgroundTab) return;

        // HasFlag is also true when Shift or Alt are held with Ctrl, so Ctrl+Shift+S still saves.
        bool ctrl = Keyboard.Modifiers.HasFlag(ModifierKeys.Control);

        if (ctrl)
        {
            switch (e.Key)
            {
                case Key.S:
                    _removeBackgroundTab.TriggerSave();
                    // Handled stops the key from reaching the focused control.
                    e.Handled = true;
                    break;
                case Key.Z:
                    _removeBackgroundTab.TriggerUndo();
                    e.Handled = true;
                    break;
                case Key.Y:
                    _removeBackgroundTab.TriggerRedo();
                    e.Handled = true;
                    break;
                case Key.C:
                    _removeBackgroundTab.TriggerCopy();
                    e.Handled = true;
                    break;
                case Key.D0:
                case Key.NumPad0:
                    // The main-row 0 and the numeric-pad 0 both reset the zoom.
                    _removeBackgroundTab.ResetZoom();
                    e.Handled = true;
                    break;
            }
        }
        else
        {
            switch (e.Key)
            {
                // Without Ctrl, these keys act on the tab and are marked handled, so Space does
                // not also press a focused button. Other keys pass through.
                case Key.Space:
                    _removeBackgroundTab.TriggerTogglePreview();
                    e.Handled = true;
                    break;
                case Key.Left:
                    _removeBackgroundTab.SelectPreviousFile();
                    e.Handled = true;
                    break;
                case Key.Right:
                    _removeBackgroundTab.SelectNextFile();
                    e.Handled = true;
                    break;
                case Key.Delete:
                    _removeBackgroundTab.TriggerClear();
                    e.Handled = true;
                    break;
                case Key.Escape:
                    _removeBackgroundTab.TriggerCancelProcessing();
                    e.Handled = true;
                    break;
            }
        }
    }

    #endregion

    private void MinimizeButton_Click(object sender, RoutedEventArgs e)
    {
        // Goes through the same animated path as the system minimize command that WndProc
        // intercepts.
        PerformMinimizeAnimation();
    }

    private void InitializeNotifyIcon()
    {
        // The icon stays hidden until MainWindow_StateChanged puts the window in the tray.
        // GetResourceStream reads the icon from the app's resources through a pack URI.
        _notifyIcon = new System.Windows.Forms.NotifyIcon()
        {
            Icon = new Icon(Application.GetResourceStream(new Uri("pack://application:,,,/Resources/assets/logo.ico")).Stream),
            Text = T("QuickRemove"),
            Visible = false
        };

        // Margins are removed and sizes fixed so that the custom renderer controls how the menu
        // looks.
        var contextMenu = new System.Windows.Forms.ContextMenuStrip
        {
            ShowImageMargin = false,
            ShowCheckMargin = false,
            Padding = new System.Windows.Forms.Padding(1)
        };

        contextMenu.Font = new System.Drawing.Font("Segoe UI", 9);

        var openItem = new System.Windows.Forms.ToolStripMenuItem(T("Open QuickRemove"));
        // Opening shows the window, returns it to normal and hides the tray icon again. Restoring
        // fires Activated, where _isMinimized starts the restore animation.
        openItem.Click += (s, e) =>
        {
            Show();
            WindowState = WindowState.Normal;
            _notifyIcon.Visible = false;
        };
        openItem.Padding = new System.Windows.Forms.Padding(12, 7, 12, 7);
        openItem.AutoSize = false;
        openItem.Height = 30;
        openItem.Width = 400;
        contextMenu.Items.Add(openItem);

        var separator = new System.Windows.Forms.ToolStripSeparator();
        separator.Height = 6;
        contextMenu.Items.Add(separator);

        var exitItem = new System.Windows.Forms.ToolStripMenuItem(T("Exit"));
        // Exit goes through Close, so OnClosing still saves the size and releases the preview
        // files.
        exitItem.Click += (s, e) => Close();
        exitItem.Padding = new System.Windows.Forms.Padding(12, 7, 12, 7);
        exitItem.AutoSize = false;
        exitItem.Height = 30;
        exitItem.Width = 400;
        contextMenu.Items.Add(exitItem);

        // Themed once now; the subscription below re-themes the menu whenever the app theme
        // changes.
        ApplyThemeToContextMenu(contextMenu);

        _notifyIcon.ContextMenuStrip = contextMenu;

        _notifyIcon.DoubleClick += (s, e) =>
        {
            Show();
            WindowState = WindowState.Normal;
            _notifyIcon.Visible = false;
        };

        // This handler is a lambda that captures the menu, so it stays attached for as long as
        // App.ThemeChanged exists.
        App.ThemeChanged += () => ApplyThemeToContextMenu(contextMenu);
    }
    /// <summary>
    /// Picks background, text, separator and hover colours for the tray menu from the saved theme
    /// name. Any name not listed, null included, gets the default dark grey palette. A new renderer
    /// is created each time with the chosen colours.
    /// </summary>
    private void ApplyThemeToContextMenu(System.Windows.Forms.ContextMenuStrip menu)
    {
        var settings = UserSettings.LoadSettings();
        string theme = settings.Theme;

        System.Drawing.Color backColor, foreColor, separatorColor, hoverColor;

        switch (theme)
        {
            case "Light":
                backColor = System.Drawing.Color.FromArgb(245, 245, 245);
                foreColor = System.Drawing.Color.FromArgb(30, 30, 30);
                separatorColor = System.Drawing.Color.FromArgb(200, 200, 200);
                hoverColor = System.Drawing.Color.FromArgb(230, 230, 230);
                break;
            case "Black":
                backColor = System.Drawing.Color.FromArgb(15, 15, 15);
                foreColor = System.Drawing.Color.FromArgb(240, 240, 240);
                separatorColor = System.Drawing.Color.FromArgb(40, 40, 40);
                hoverColor = System.Drawing.Color.FromArgb(35, 35, 35);
                break;
            case "Ocean":
                backColor = System.Drawing.Color.FromArgb(1, 87, 155);
                foreColor = System.Drawing.Color.FromArgb(220, 240, 255);
                separatorColor = System.Drawing.Color.FromArgb(0, 105, 170);
                hoverColor = System.Drawing.Color.FromArgb(30, 110, 170);
                break;
            case "Emerald":
                backColor = System.Drawing.Color.FromArgb(0, 77, 64);
                foreColor = System.Drawing.Color.FromArgb(220, 240, 235);
                separatorColor = System.Drawing.Color.FromArgb(0, 97, 84);
                hoverColor = System.Drawing.Color.FromArgb(20, 100, 85);
                break;
            case "Crimson":
                backColor = System.Drawing.Color.FromArgb(97, 11, 11);
                foreColor = System.Drawing.Color.FromArgb(255, 225, 225);
                separatorColor = System.Drawing.Color.FromArgb(117, 31, 31);
                hoverColor = System.Drawing.Color.FromArgb(120, 30, 30);
                break;
            case "Violet":
                backColor = System.Drawing.Color.FromArgb(74, 20, 140);
                foreColor = System.Drawing.Color.FromArgb(230, 215, 245);
                separatorColor = System.Drawing.Color.FromArgb(90, 40, 160);
                hoverColor = System.Drawing.Color.FromArgb(95, 40, 165);
                break;
            default:
                backColor = System.Drawing.Color.FromArgb(30, 30, 30);
                foreColor = System.Drawing.Color.FromArgb(240, 240, 240);
                separatorColor = System.Drawing.Color.FromArgb(60, 60, 60);
                hoverColor = System.Drawing.Color.FromArgb(50, 50, 50);
                break;
        }

        menu.BackColor = backColor;
        menu.ForeColor = foreColor;
        menu.Renderer = new EnhancedMenuRenderer(backColor, separatorColor, hoverColor);

        foreach (System.Windows.Forms.ToolStripItem item in menu.Items)
        {
            item.BackColor = backColor;
            item.ForeColor = foreColor;

            // The Exit item is found by comparing its text with the current translation of Exit,
            // so it gets its icon only while the two match.
            if (item is System.Windows.Forms.ToolStripMenuItem menuItem && menuItem.Text == T("Exit"))
            {
                menuItem.DisplayStyle = System.Windows.Forms.ToolStripItemDisplayStyle.ImageAndText;
                menuItem.TextImageRelation = System.Windows.Forms.TextImageRelation.ImageBeforeText;
                menuItem.Image = CreateTextIcon("\uE8BB", new System.Drawing.Font("Segoe MDL2 Assets", 10), foreColor);
                // The Exit item is made as wide as the menu less 4, matching the 2-unit inset of
                // the hover shape on each side.
                menuItem.Width = menu.Width - 4;
            }

            if (item is System.Windows.Forms.ToolStripSeparator separator)
            {
                separator.Height = 6;
                // The separator's colour is kept in its Tag for SeparatorPaintHandler. The handler
                // is removed before it is added, so re-theming never stacks it.
                separator.Tag = separatorColor;
                separator.Paint -= SeparatorPaintHandler; // Remove previous handler to avoid duplicates
                separator.Paint += SeparatorPaintHandler;
            }
        }
    }

    /// <summary>
    /// Draws a 1-pixel line across the middle of the separator, 12 units in from each side. For a
    /// 200 by 6 clip the line runs at y 3 from x 12 to x 188. A separator whose Tag is not a colour
    /// draws nothing.
    /// </summary>
    private void SeparatorPaintHandler(object sender, System.Windows.Forms.PaintEventArgs e)
    {
        if (sender is System.Windows.Forms.ToolStripSeparator separator)
        {
            System.Drawing.Color lineColor;
            if (separator.Tag is System.Drawing.Color color)
            {
                lineColor = color;
            }
            else
            {
                return;
            }
            var clientRect = e.ClipRectangle;
            int lineY = clientRect.Height / 2;
            int horizontalPadding = 12;

            using (var pen = new System.Drawing.Pen(lineColor, 1))
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // Draw centered within the specified padding
                e.Graphics.DrawLine(pen,
                                    new System.Drawing.Point(horizontalPadding, lineY), // Start X, Y
                                    new System.Drawing.Point(clientRect.Width - horizontalPadding, lineY)); // End X, Y
            }
        }
    }

    /// <summary>
    /// Renders one glyph centred on a transparent 16 by 16 bitmap. The bitmap is returned to the
    /// caller, who owns it. The font passed in is not disposed here.
    /// </summary>
    private System.Drawing.Image CreateTextIcon(string text, System.Drawing.Font font, System.Drawing.Color color)
    {
        var bitmap = new System.Drawing.Bitmap(16, 16);
        using (var g = System.Drawing.Graphics.FromImage(bitmap))
        {
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAlias;
            g.Clear(System.Drawing.Color.Transparent);

            using (var brush = new System.Drawing.SolidBrush(color))
            {
                var format = new System.Drawing.StringFormat
                {
                    Alignment = System.Drawing.StringAlignment.Center,
                    LineAlignment = System.Drawing.StringAlignment.Center
                };
                g.DrawString(text, font, brush, new System.Drawing.RectangleF(0, 0, 16, 16), format);
            }
        }
        return bitmap;
    }

    /// <summary>
    /// Draws the tray menu: selected items get a filled rounded rectangle in the hover colour, the
    /// outline is a rounded rectangle in the separator colour, and the background gets a faint
    /// white vertical gradient. EnhancedColorTable supplies the colours for everything the base
    /// renderer still draws.
    /// </summary>
    private class EnhancedMenuRenderer : System.Windows.Forms.ToolStripProfessionalRenderer
    {
        private System.Drawing.Color _backColor;
        private System.Drawing.Color _borderColor;
        private System.Drawing.Color _hoverColor;

        public EnhancedMenuRenderer(System.Drawing.Color backColor, System.Drawing.Color borderColor, System.Drawing.Color hoverColor)
            : base(new EnhancedColorTable(backColor, hoverColor))
        {
            _backColor = backColor;
            _borderColor = borderColor;
            _hoverColor = hoverColor;
        }

        protected override void OnRenderMenuItemBackground(System.Windows.Forms.ToolStripItemRenderEventArgs e)
        {
            if (e.Item.Selected)
            {
                // The hover shape is inset 2 units on each side and 1 at the bottom. For a 400 by
                // 30 item that is x 2, width 396, height 29, with corners 4 units in radius.
                var rect = new System.Drawing.Rectangle(2, 0, e.Item.Width - 4, e.Item.Height - 1);
                using (var brush = new System.Drawing.SolidBrush(_hoverColor))
                {
                    var path = new System.Drawing.Drawing2D.GraphicsPath();
                    int radius = 4;
                    path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
                    path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
                    path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                    path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                    path.CloseAllFigures();

                    e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                    e.Graphics.FillPath(brush, path);
                }
            }
            else
            {
                base.OnRenderMenuItemBackground(e);
            }
        }

        protected override void OnRenderToolStripBorder(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
            // Width and height are reduced by 1 so that the 1-pixel pen stays inside the strip.
            // The corners have a radius of 6.
            var rect = new System.Drawing.Rectangle(0, 0, e.ToolStrip.Width - 1, e.ToolStrip.Height - 1);
            using (var pen = new System.Drawing.Pen(_borderColor))
            {
                e.Graphics.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

                // Draw rounded border
                var path = new System.Drawing.Drawing2D.GraphicsPath();
                int radius = 6;
                path.AddArc(rect.X, rect.Y, radius * 2, radius * 2, 180, 90);
                path.AddArc(rect.Right - radius * 2, rect.Y, radius * 2, radius * 2, 270, 90);
                path.AddArc(rect.Right - radius * 2, rect.Bottom - radius * 2, radius * 2, radius * 2, 0, 90);
                path.AddArc(rect.X, rect.Bottom - radius * 2, radius * 2, radius * 2, 90, 90);
                path.CloseAllFigures();

                e.Graphics.DrawPath(pen, path);
            }
        }

        protected override void OnRenderToolStripBackground(System.Windows.Forms.ToolStripRenderEventArgs e)
        {
            // The base renderer fills the background first; the gradient then lays white at alpha
            // 15 at the top, fading to 0 at the bottom.
            base.OnRenderToolStripBackground(e);

            // Add subtle gradient background
            var rect = new System.Drawing.Rectangle(0, 0, e.ToolStrip.Width, e.ToolStrip.Height);
            using (var brush = new System.Drawing.Drawing2D.LinearGradientBrush(
                rect,
                System.Drawing.Color.FromArgb(15, System.Drawing.Color.White),
                System.Drawing.Color.FromArgb(0, System.Drawing.Color.White),
                System.Drawing.Drawing2D.LinearGradientMode.Vertical))
            {
                e.Graphics.FillRectangle(brush, rect);
            }
        }
    }

    /// <summary>
    /// Feeds the base renderer the hover colour for every selected-item colour and the back colour
    /// for the drop-down and image margin. Item and menu borders are transparent, so the renderer's
    /// own rounded border is the only outline.
    /// </summary>
    private class EnhancedColorTable : System.Windows.Forms.ProfessionalColorTable
    {
        private System.Drawing.Color _backColor;
        private System.Drawing.Color _hoverColor;

        public EnhancedColorTable(System.Drawing.Color backColor, System.Drawing.Color hoverColor)
        {
            _backColor = backColor;
            _hoverColor = hoverColor;
        }

        public override System.Drawing.Color MenuItemSelected => _hoverColor;
        public override System.Drawing.Color MenuItemSelectedGradientBegin => _hoverColor;
        public override System.Drawing.Color MenuItemSelectedGradientEnd => _hoverColor;
        public override System.Drawing.Color MenuItemBorder => System.Drawing.Color.Transparent;
        public override System.Drawing.Color MenuBorder => System.Drawing.Color.Transparent;
        public override System.Drawing.Color ToolStripDropDownBackground => _backColor;
        public override System.Drawing.Color ImageMarginGradientBegin => _backColor;
        public override System.Drawing.Color ImageMarginGradientMiddle => _backColor;
        public override System.Drawing.Color ImageMarginGradientEnd => _backColor;
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // The size is saved and preview files released before base.OnClosing raises the Closing
        // event. A cleanup error is ignored so that closing is never blocked.
        SaveWindowSize();
        // Release any open files used for animated preview on application exit.
        try { _removeBackgroundTab?.CleanupAnimatedMediaOnClose(); } catch (System.Exception) { }
        base.OnClosing(e);
    }

    private void SaveWindowSize()
    {
        // Always stores the compact size, matching what ApplySavedWindowSize enforces at startup.
        var settings = UserSettings.LoadSettings();
        settings.WindowWidth = CompactWindowWidth;
        settings.WindowHeight = CompactWindowHeight;
        UserSettings.SaveSettings(settings);
    }

    private void CloseButton_Click(object sender, RoutedEventArgs e)
    {
        // Fades to 0 and shrinks to 0.9 over a fixed 200 ms, then calls Close, which runs
        // OnClosing.
        var opacityAnimation = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
        var scaleAnimation = new DoubleAnimation(1, 0.9, TimeSpan.FromMilliseconds(200))
        { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };

        opacityAnimation.Completed += (s, args) => Close();

        BeginAnimation(OpacityProperty, opacityAnimation);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnimation);
        _windowScaleTransform.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnimation);
    }

    private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        // The second click of a double-click does not start a drag. DragMove must be called while
        // the left button is down, which holds inside this handler.
        if (e.ClickCount == 2) return;
        DragMove();
    }

    private void ToggleSidebar_Click(object sender, RoutedEventArgs e)
    {
        // The target is chosen from the state before the toggle: an extended sidebar collapses to
        // 60, a collapsed one extends to 200.
        var targetWidth = IsSidebarExtended ? 60 : 200;

        // Only To is set, so a click during a running animation reverses it from the current width
        // without a jump. After it ends, the storyboard keeps holding the final width.
        var animation = new DoubleAnimation
        {
            To = targetWidth,
            Duration = TimeSpan.FromMilliseconds(300),
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseInOut }
        };

        Storyboard.SetTarget(animation, this);
        Storyboard.SetTargetProperty(animation, new PropertyPath("SidebarWidth"));

        var storyboard = new Storyboard();
        storyboard.Children.Add(animation);
        storyboard.Begin();

        // The flag flips right after the animation starts, so the icon changes at once instead of
        // when the width arrives.
        IsSidebarExtended = !IsSidebarExtended;
    }

    private void MainWindow_StateChanged(object sender, EventArgs e)
    {
        if (WindowState == WindowState.Minimized)
        {
            // Marks the window for the restore animation. The tray setting is read at each
            // minimize, so changing it applies to the next minimize.
            _isMinimized = true;
            if (_notifyIcon != null && UserSettings.LoadSettings().MinimizeToSystemTray)
            {
                Hide();
                _notifyIcon.Visible = true;
            }
        }
        else if (WindowState == WindowState.Maximized)
        {
            // Any maximize is undone at once: back to normal and to the compact size.
            WindowState = WindowState.Normal;
            Width = CompactWindowWidth;
            Height = CompactWindowHeight;
        }
    }
}
