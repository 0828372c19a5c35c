/*
 * Modal welcome window that asks whether to start the tutorial. It fades in on load and fades out
 * before closing, unless the user's reduce-motion setting is on; that setting is read again at
 * each check. Every close request goes through OnClosing, which cancels it and starts
 * CloseWithAnimation. The two flags then let the final Close through. ShowWelcome creates the
 * dialog, picks an owner, shows it modally and returns the StartTutorial choice.
 */
using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

using Selmelia.Views.PopUpDialogs;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class WelcomeTutorialDialog : Window
    {
        /// <summary>
        /// True while a fade-out is running. It stops a second animation from starting and lets
        /// closes pass OnClosing during that time.
        /// </summary>
        private bool _isClosingWithAnimation = false;
        /// <summary>
        /// Set just before the final Close, so OnClosing does not cancel that close again.
        /// </summary>
        private bool _allowImmediateClose = false;
        public bool StartTutorial { get; private set; }

        public WelcomeTutorialDialog()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Fade in animation
            if (Selmelia.Utilities.UserSettings.LoadSettings().ReduceMotion)
            {
                Opacity = 1;
            }
            else
            {
                Opacity = 0;
                var fadeIn = new System.Windows.Media.Animation.DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
                BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            // If already closing with animation, allow it
            if (_allowImmediateClose || _isClosingWithAnimation)
                return;

            // Cancel the close and play animation
            e.Cancel = true;
            // This path covers the title-bar close and Alt+F4 as well as the buttons.
            CloseWithAnimation();
        }

        private void CloseWithAnimation()
        {
            if (_isClosingWithAnimation)
                return;

            _isClosingWithAnimation = true;

            if (Selmelia.Utilities.UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                // Close is deferred through the dispatcher because this can run inside the Closing
                // event, and WPF rejects a Close call made during Closing.
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }

            // Starts from the current opacity, so a close during the fade-in does not jump back to
            // full opacity.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;
                // This Close passes OnClosing because _allowImmediateClose is now true.
                Close();
            };
            BeginAnimation(UIElement.OpacityProperty, fadeOut);
        }

        private void btnStartTutorial_Click(object sender, RoutedEventArgs e)
        {
            StartTutorial = true;
            CloseWithAnimation();
        }

        private void btnSkip_Click(object sender, RoutedEventArgs e)
        {
            StartTutorial = false;
            CloseWithAnimation();
        }

        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.ButtonState == MouseButtonState.Pressed)
            {
                // DragMove is only valid while the left button is down, hence the state check.
                DragMove();
            }
        }

        public static bool ShowWelcome(Window? owner = null)
        {
            var dialog = new WelcomeTutorialDialog();
            // An explicit owner wins; otherwise the main window is used only once it has loaded.
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            else if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsLoaded)
            {
                // Only set Owner if MainWindow is fully loaded
                try
                {
                    dialog.Owner = Application.Current.MainWindow;
                }
                catch
                {
                    // Ignore if Owner assignment fails
                }
            }
            
            // Blocks until the fade-out, or the deferred Close, has finished closing the window.
            dialog.ShowDialog();
            // Stays false unless the start button was used, including when the window was closed
            // another way.
            return dialog.StartTutorial;
        }
    }
}
