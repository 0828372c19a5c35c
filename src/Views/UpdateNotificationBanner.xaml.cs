using System;
using System.Windows;
using System.Windows.Media.Animation;
using System.Windows.Input;
using System.Windows.Threading;
using Selmelia.Utilities;
using Selmelia.Utilities.AppUpdater;

namespace Selmelia.Views
{
    /// <summary>
    /// Modern Windows notification banner for update availability
    /// </summary>
    public partial class UpdateNotificationBanner : Window
    {
        private UpdateInfo _updateInfo;
        private DispatcherTimer _autoDismissTimer;
        private bool _isClosing;
        private Window _ownerWindow;
        private const int AUTO_DISMISS_SECONDS = 8;

        public event EventHandler BannerClicked;
        public event EventHandler BannerDismissed;

        public UpdateNotificationBanner()
        {
            InitializeComponent();
            
            _autoDismissTimer = new DispatcherTimer();
            _autoDismissTimer.Interval = TimeSpan.FromSeconds(AUTO_DISMISS_SECONDS);
            _autoDismissTimer.Tick += AutoDismissTimer_Tick;
            
            Loaded += (s, e) => PositionAboveOwner();
            SizeChanged += (s, e) => PositionAboveOwner();
        }

        /// <summary>
        /// Shows the notification banner positioned above the specified window
        /// </summary>
        public void ShowAboveWindow(Window owner, UpdateInfo updateInfo)
        {
            if (updateInfo == null || !updateInfo.UpdateAvailable)
                return;

            _updateInfo = updateInfo;
            _ownerWindow = owner;

            // Set content
            txtVersion.Text = string.Format(LocalizationManager.Instance.Translate("Version {0} - Click to install"), updateInfo.NewVersion);
            
            // Position above owner window
            PositionAboveOwner();

            // Track owner window changes
            if (_ownerWindow != null)
            {
                _ownerWindow.LocationChanged += OwnerWindow_LocationChanged;
                _ownerWindow.SizeChanged += OwnerWindow_SizeChanged;
                _ownerWindow.StateChanged += OwnerWindow_StateChanged;
                _ownerWindow.Closed += OwnerWindow_Closed;
            }

            Show();

            // Play show animation
            var showStoryboard = FindResource("ShowAnimation") as Storyboard;
            showStoryboard?.Begin(this);

            // Start auto-dismiss timer
            _autoDismissTimer.Start();
        }

        private void PositionAboveOwner()
        {
            if (_ownerWindow == null || _ownerWindow.WindowState == WindowState.Minimized)
                return;

            // Wait for banner to have actual dimensions before positioning
            if (ActualHeight == 0)
                return;

            double ownerLeft = _ownerWindow.Left;
            double ownerTop = _ownerWindow.Top;
            double ownerWidth = _ownerWindow.ActualWidth;

            // Position banner to span almost the entire top width of the window
            Width = ownerWidth - 20; // 10px margin on each side
            
            Left = ownerLeft + 10;
            Top = ownerTop + 10 - ActualHeight - 5; // Just above the owner window

            // If banner would go off-screen above, position it on the title bar instead
            if (Top < 0)
            {
                Top = 5; // Right at the very top of screen
            }

            // Ensure banner doesn't go off screen horizontally
            if (Left < 0)
                Left = 5;
        }

        private void OwnerWindow_LocationChanged(object sender, EventArgs e)
        {
            PositionAboveOwner();
        }

        private void OwnerWindow_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            PositionAboveOwner();
        }

        private void OwnerWindow_StateChanged(object sender, EventArgs e)
        {
            // Hide banner when owner window is minimized
            if (_ownerWindow?.WindowState == WindowState.Minimized)
            {
                Hide();
            }
            // Show and reposition when owner window is restored to normal state
            else if (_ownerWindow?.WindowState == WindowState.Normal && !_isClosing)
            {
                Show();
                PositionAboveOwner();
            }
        }

        private void OwnerWindow_Closed(object sender, EventArgs e)
        {
            CloseImmediately();
        }

        private void AutoDismissTimer_Tick(object sender, EventArgs e)
        {
            _autoDismissTimer.Stop();
            HideWithAnimation();
        }

        public void HideWithAnimation()
        {
            if (_isClosing) return;
            _isClosing = true;
            
            _autoDismissTimer.Stop();
            
            var hideStoryboard = FindResource("HideAnimation") as Storyboard;
            if (hideStoryboard != null)
            {
                hideStoryboard.Completed += (s, e) => CloseImmediately();
                hideStoryboard.Begin(this);
            }
            else
            {
                CloseImmediately();
            }
        }

        private void CloseImmediately()
        {
            _autoDismissTimer.Stop();
            
            // Unsubscribe from owner window events
            if (_ownerWindow != null)
            {
                _ownerWindow.LocationChanged -= OwnerWindow_LocationChanged;
                _ownerWindow.SizeChanged -= OwnerWindow_SizeChanged;
                _ownerWindow.StateChanged -= OwnerWindow_StateChanged;
                _ownerWindow.Closed -= OwnerWindow_Closed;
            }
            
            try
            {
                Close();
            }
            catch
            {
                // Banner already closed, ignore
            }
        }

        public UpdateInfo UpdateInfo => _updateInfo;

        private void Banner_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // Don't trigger main click if clicking on close button
            if (e.OriginalSource is FrameworkElement elem)
            {
                // Check if the clicked element or any parent is the close button
                FrameworkElement current = elem;
                while (current != null)
                {
                    if (current == btnClose)
                        return;
                    current = current.Parent as FrameworkElement;
                }
            }

            _autoDismissTimer.Stop();
            BannerClicked?.Invoke(this, EventArgs.Empty);
            HideWithAnimation();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            BannerDismissed?.Invoke(this, EventArgs.Empty);
            HideWithAnimation();
        }

        public void ResetAutoDismissTimer()
        {
            _autoDismissTimer.Stop();
            _autoDismissTimer.Start();
        }
    }
}
