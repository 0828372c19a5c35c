/*
 * Shows a yes/no prompt that fades in on load and fades out before closing, or skips both fades
 * when the user's ReduceMotion setting is on. Every close, including the window's own close
 * command, goes through CloseWithAnimation. OnClosing cancels the first close request and starts
 * the fade. When the fade ends, setting DialogResult closes the window again, and
 * _allowImmediateClose lets that second close through.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// A themed confirmation dialog that matches the app's design language.
    /// </summary>
    public partial class ThemedConfirmationDialog : Window
    {
        /// <summary>
        /// Set as soon as a close begins, so repeated clicks or close requests during the fade are
        /// ignored.
        /// </summary>
        private bool _isClosingWithAnimation = false;
        /// <summary>
        /// Set just before DialogResult is assigned, so the Closing event it raises is not
        /// cancelled again.
        /// </summary>
        private bool _allowImmediateClose = false;

        public ThemedConfirmationDialog(string title, string message, string icon = "\uE783")
        {
            InitializeComponent();
            
            // Set content
            HeaderText.Text = title;
            MessageText.Text = message;
            HeaderIcon.Text = icon;
            
            // Apply entrance animation
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed)
                DragMove();
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BeginFadeIn();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            if (_allowImmediateClose || _isClosingWithAnimation)
                return; // Allow close

            // A close that doesn't come from the Yes or No button reports false.
            e.Cancel = true;
            CloseWithAnimation(false);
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

            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                DialogResult = dialogResult;
                return;
            }

            // Starts from the current opacity, so a close during the fade-in continues without a
            // jump.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                // In a window shown with ShowDialog, assigning DialogResult closes it and raises
                // OnClosing again.
                DialogResult = dialogResult;
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private void btnYes_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(true);
        }

        private void btnNo_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(false);
        }
    }
}
