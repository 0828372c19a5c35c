using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Drawing;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// Dialog prompting to upgrade to a higher license tier.
    /// Custom styled to match the app's design system.
    /// </summary>
    public partial class UpgradePromptDialog : Window
    {
        private bool _isClosingWithAnimation = false;
        private bool _allowImmediateClose = false;

        public UpgradePromptDialog(string featureName, string requiredTier)
        {
            string T(string key) => LocalizationManager.Instance.Translate(key);
            InitializeComponent();
            runFeatureName.Text = featureName;
            runTierName.Text = requiredTier;

            // This is an exact, case-sensitive match. Any tier other than "Pro" gets the Basic
            // wording.
            string motivationKey = requiredTier == "Pro"
                ? "Unlock this feature and more with a Pro license."
                : "Unlock this feature and more with a Basic license.";
            // An empty or whitespace translation falls back to the English key text.
            string translatedMotivation = T(motivationKey);
            txtMotivation.Text = string.IsNullOrWhiteSpace(translatedMotivation)
                ? motivationKey
                : translatedMotivation;
            
            Loaded += OnLoaded;
            Closing += OnClosing;
            Deactivated += OnDeactivated;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BeginFadeIn();
        }

        private void BeginFadeIn()
        {
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                Opacity = 1;
                return;
            }

            Opacity = 0;
            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            BeginAnimation(OpacityProperty, fadeIn);
        }

        private void CloseWithAnimation(bool? dialogResult)
        {
            if (_isClosingWithAnimation)
                return;

            // This is never reset, so once closing starts, further close calls and deactivation
            // are ignored.
            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                // Setting DialogResult closes the window, and _allowImmediateClose lets that close
                // pass OnClosing. This requires the dialog to have been opened with ShowDialog.
                DialogResult = dialogResult;
                return;
            }

            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) => 
            {
                _allowImmediateClose = true; // Allow close
                DialogResult = dialogResult;
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_allowImmediateClose || _isClosingWithAnimation)
                return; // Allow close

            e.Cancel = true;
            CloseWithAnimation(false); // Default to cancel (false) when closing normally (Alt+F4, Taskbar)
        }

        // Close dialog when the user clicks back into the main window
        private void OnDeactivated(object sender, EventArgs e)
        {
            // Only close if:
            // - We're not already closing with an animation (to prevent double-close)
            // - The window is not active anymore
            // - We have an owner (MainWindow)
            if (!_isClosingWithAnimation && !IsActive && Owner is MainWindow owner)
            {
                // Get the current mouse position
                var mousePos = System.Windows.Forms.Control.MousePosition;
                var devicePos = new System.Windows.Point(mousePos.X, mousePos.Y);
                // MousePosition is in device pixels. Converting through the owner's transform puts
                // it in the same units as Left and Top. Without a presentation source the raw
                // pixel values are used.
                var dipPos = PresentationSource.FromVisual(owner)?.CompositionTarget?.TransformFromDevice.Transform(devicePos) ?? devicePos;
                
                // Get the owner window bounds in screen coordinates
                var ownerBounds = new System.Drawing.Rectangle(
                    (int)owner.Left,
                    (int)owner.Top,
                    (int)owner.ActualWidth,
                    (int)owner.ActualHeight
                );
                
                // Mouse is within the main window, so the user clicked back into it
                if (ownerBounds.Contains((int)dipPos.X, (int)dipPos.Y))
                {
                    CloseWithAnimation(false);
                }
            }
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void btnUpgrade_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(true);
        }

        private void btnMaybeLater_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(false);
        }
    }
}
