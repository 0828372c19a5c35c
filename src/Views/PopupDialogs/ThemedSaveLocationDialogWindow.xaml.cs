/*
 * Asks where to save a converted file. Desktop builds a path from the Desktop folder and FileName,
 * Browse opens a CustomSaveDialog locked to FileName's extension, and Cancel leaves SelectedPath
 * null. The window animates in and out like the restart dialog: OnClosing cancels the first close
 * request, and CloseWithAnimation sets _allowImmediateClose and the DialogResult once the 180 ms
 * fade-out completes. Callers read SelectedPath after a true result.
 */
using System;
using System.Windows;
using System.Windows.Media.Animation;
using Selmelia.Views.PopUpDialogs;

namespace Selmelia.Views.Dialogs
{
    public partial class ThemedSaveLocationDialogWindow : Window
    {
        private static string HelpUrl => "https://help.example/help";
        
        private bool _isClosingWithAnimation;
        private bool _allowImmediateClose;

        public string? SelectedPath { get; private set; }
        
        /// <summary>
        /// Callers may set a name with an extension, which decides the locked format; a blank value
        /// is reset on load.
        /// </summary>
        public string FileName { get; set; } = "ConvertedFile";

        public ThemedSaveLocationDialogWindow()
        {
            InitializeComponent();
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Reset in Loaded, so a blank name set by a caller before showing still gives a usable
            // name.
            if (string.IsNullOrWhiteSpace(FileName))
            {
                FileName = "ConvertedFile";
            }

            BeginFadeIn();
        }

        private void DesktopButton_Click(object sender, RoutedEventArgs e)
        {
            var desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
            // FileName is used as it is, so a name without an extension gives a path without one,
            // such as "...\Desktop\ConvertedFile".
            SelectedPath = System.IO.Path.Combine(desktopPath, FileName);
            CloseWithAnimation(true);
        }

        private async void BrowseButton_Click(object sender, RoutedEventArgs e)
        {
            // Use the custom save dialog instead of standard Microsoft dialog
            var extension = GetDefaultExtension().TrimStart('.');
            // The extension is passed without its dot and locked, so the user can change folder
            // and name but not format; "photo.png" gives "png" and the default name "photo".
            var dialog = new CustomSaveDialog
            {
                DefaultFileName = System.IO.Path.GetFileNameWithoutExtension(FileName),
                DefaultExtension = extension,
                DefaultDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Desktop),
                Title = Utilities.LocalizationManager.Instance.Translate("SaveLocationChooseDialogTitle"),
                Mode = CustomSaveDialog.SaveMode.SingleImage,
                LockedFormat = extension,
                AllowFormatChange = false
            };
            dialog.Owner = this;

            // The custom dialog is shown modelessly with Show, so its DialogCompleted event
            // becomes an awaitable task; TrySetResult ignores any later firing.
            var tcs = new System.Threading.Tasks.TaskCompletionSource<bool>();
            dialog.DialogCompleted += confirmed => tcs.TrySetResult(confirmed);
            dialog.Show();

            var confirmed = await tcs.Task;
            // Both the event flag and the dialog's Confirmed property must be true; otherwise this
            // window stays open for another choice.
            if (confirmed && dialog.Confirmed)
            {
                SelectedPath = dialog.SaveFilePath;
                CloseWithAnimation(true);
            }
        }

        private void FixPermissions_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // UseShellExecute lets the system open the help address with its default handler;
                // launch failures are caught and ignored.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                {
                    FileName = HelpUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception)
            {
            }
        }

        private string GetDefaultExtension()
        {
            var ext = System.IO.Path.GetExtension(FileName);
            // A FileName with no extension, such as the default "ConvertedFile", falls back to
            // ".converted".
            if (string.IsNullOrWhiteSpace(ext))
            {
                ext = ".converted";
            }
            return ext;
        }

        private string BuildFilter()
        {
            var ext = GetDefaultExtension();
            var label = ext.TrimStart('.').ToUpperInvariant();
            // For example, ".png" yields "PNG files (*.png)|*.png|All files (*.*)|*.*", the
            // pipe-separated filter format of Windows file dialogs.
            return $"{label} files (*{ext})|*{ext}|All files (*.*)|*.*";
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Cleared before closing, so a false result never carries a stale path.
            SelectedPath = null;
            CloseWithAnimation(false);
        }

        private void OnClosing(object? sender, System.ComponentModel.CancelEventArgs e)
        {
            if (_allowImmediateClose)
            {
                return;
            }

            // Turns a window close into an animated close with a false result.
            e.Cancel = true;
            CloseWithAnimation(false);
        }

        private void BeginFadeIn()
        {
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
            if (_isClosingWithAnimation)
            {
                return;
            }

            _isClosingWithAnimation = true;

            // Both animations start from the current values, so a close during the fade-in
            // continues from where the fade-in had reached.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            var shrink = new DoubleAnimation(RootScale.ScaleX, 0.9, TimeSpan.FromMilliseconds(180));

            fadeOut.Completed += (_, _) =>
            {
                _isClosingWithAnimation = false;
                _allowImmediateClose = true;

                if (dialogResult.HasValue)
                {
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
