/*
 * Shows a window that fades and grows in when it loads and fades and shrinks out before it closes.
 * Every close request passes through OnClosing. The first request is cancelled and starts the exit
 * animation. When the fade-out finishes, a flag is set and Close is called again, and OnClosing
 * then lets that call through. A button opens the release notes page through the shell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;

using Selmelia.Views.PopUpDialogs;

namespace Selmelia.Views.PopUpDialogs
{
    public partial class UpdateHighlightsWindow : Window
    {
        /// <summary>
        /// Set only when the fade-out finishes, so the second Close call is not cancelled again.
        /// </summary>
        private bool _allowImmediateClose;
        /// <summary>
        /// Stops a second close request during the fade-out from starting the animation over.
        /// </summary>
        private bool _isClosing;

        public UpdateHighlightsWindow()
        {
            InitializeComponent();


            this.Loaded += (_, __) => BeginFadeIn();
            this.Closing += OnClosing;
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowImmediateClose)
                return;

            e.Cancel = true;
            CloseWithAnimation();
        }

        private void BeginFadeIn()
        {
            // Starts from a hidden, slightly shrunk state that matches the animations' start
            // values.
            Opacity = 0;
            RootScale.ScaleX = 0.92;
            RootScale.ScaleY = 0.92;

            var fade = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };
            var scale = new DoubleAnimation(0.92, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut } };

            BeginAnimation(OpacityProperty, fade);
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }

        private void CloseWithAnimation()
        {
            if (_isClosing) return;
            _isClosing = true;

            // The animations start from the current values, so closing during the fade-in doesn't
            // jump. For example, an opacity of 0.6 fades from 0.6 to 0.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };
            var scaleOut = new DoubleAnimation(RootScale.ScaleX, 0.90, TimeSpan.FromMilliseconds(180)) { EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn } };

            // Only the fade-out is watched. It runs as long as the scale animation, so both end
            // together.
            fadeOut.Completed += (_, __) =>
            {
                _allowImmediateClose = true;
                _isClosing = false;
                Close();
            };

            BeginAnimation(OpacityProperty, fadeOut);
            RootScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleOut);
            RootScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleOut);
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void ViewReleaseNotes_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system's default handler open the address instead of
                // running it as a file.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = "https://vendor.example/releases",
                    UseShellExecute = true
                });
            }
            catch { }
        }


    }
}
