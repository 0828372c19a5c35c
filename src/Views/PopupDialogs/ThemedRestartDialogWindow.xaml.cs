/*
 * Shows a restart prompt that fades and grows in on load and fades and shrinks out before closing.
 * Every close request, including the window's own close, goes through CloseWithAnimation.
 * OnClosing cancels the first attempt and the animation runs. Its completion then sets
 * _allowImmediateClose and the DialogResult, so the next close goes through. Restart Now yields
 * true, and Later or any other close yields false.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;

namespace Selmelia.Views.Dialogs
{
    public partial class ThemedRestartDialogWindow : Window
    {
        private bool _isClosingWithAnimation;
        private bool _allowImmediateClose;

        public ThemedRestartDialogWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// Translates the texts into the given language rather than the current UI language; a
        /// blank code leaves the XAML texts untouched, and the English strings serve as translation
        /// keys.
        /// </summary>
        public void ApplyLanguageOverride(string languageCode)
        {
            if (string.IsNullOrWhiteSpace(languageCode))
            {
                return;
            }

            Title = Selmelia.Utilities.LocalizationManager.Instance.TranslateForLanguage("Restart Required", languageCode);
            ApplyText(DialogTitleText, "Restart Required", languageCode);
            ApplyText(DialogMessageText, "QuickRemove needs to restart to fully apply the new language. Restart now?", languageCode);
            ApplyContent(ConfirmButton, "Restart Now", languageCode);
        }

        private static void ApplyText(System.Windows.Controls.TextBlock target, string key, string languageCode)
        {
            // Skips a missing control instead of throwing.
            if (target == null)
            {
                return;
            }

            target.Text = Selmelia.Utilities.LocalizationManager.Instance.TranslateForLanguage(key, languageCode);
        }

        private static void ApplyContent(System.Windows.Controls.ContentControl target, string key, string languageCode)
        {
            if (target == null)
            {
                return;
            }

            target.Content = Selmelia.Utilities.LocalizationManager.Instance.TranslateForLanguage(key, languageCode);
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            BeginFadeIn();
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(true);
        }

        private void LaterButton_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation(false);
        }

        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowImmediateClose)
            {
                return;
            }

            // Cancels this close and repeats it after the fade-out; the completion handler sets
            // _allowImmediateClose, so that second close returns early above.
            e.Cancel = true;
            CloseWithAnimation(false);
        }

        private void BeginFadeIn()
        {
            // The starting values match the animations' From values (opacity 0, 90% scale), so
            // nothing jumps before the first frame.
            Opacity = 0;
            RootScale.ScaleX = 0.9;
            RootScale.ScaleY = 0.9;

            var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(200));
            var grow = new DoubleAnimation(0.9, 1, TimeSpan.FromMilliseconds(200));

            BeginAnimation(OpacityProperty, fadeIn);
            RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, grow);
            RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, grow);
        }

        private void CloseWithAnimation(bool? dialogResult)
        {
            // Ignores repeated clicks or close requests while a fade-out is already running.
            if (_isClosingWithAnimation)
            {
                return;
            }

            _isClosingWithAnimation = true;

            // Both animations start from the current values, so closing during the 200 ms fade-in
            // continues smoothly from wherever it had reached.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            var shrink = new DoubleAnimation(RootScale.ScaleX, 0.9, TimeSpan.FromMilliseconds(180));

            fadeOut.Completed += (_, _) =>
            {
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;

                if (dialogResult.HasValue)
                {
                    // On a modal window, setting DialogResult closes it, which enters OnClosing
                    // again and now passes.
                    DialogResult = dialogResult;
                }
                else
                {
                    Close();
                }
            };

            BeginAnimation(OpacityProperty, fadeOut);
            RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleXProperty, shrink);
            RootScale.BeginAnimation(System.Windows.Media.ScaleTransform.ScaleYProperty, shrink);
        }
    }
}
