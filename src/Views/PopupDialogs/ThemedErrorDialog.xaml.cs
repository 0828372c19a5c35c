using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    /// <summary>
    /// Message dialog types for different styling.
    /// </summary>
    public enum MessageDialogType
    {
        Error,
        Warning,
        Info,
        Success
    }

    /// <summary>
    /// A themed message dialog that matches the app's design language.
    /// Supports Error, Warning, Info, and Success message types.
    /// </summary>
    public partial class ThemedErrorDialog : Window
    {
        /// <summary>
        /// Closing checks both flags. A close is let through while a fade-out is running
        /// (_isClosingWithAnimation) or once one has finished (_allowImmediateClose).
        /// </summary>
        private bool _isClosingWithAnimation = false;
        private bool _allowImmediateClose = false;
        private string _fullMessage;
        private string _details;

        // Icons for different message types
        private const string ErrorIcon = "\uE7BA";      // Warning icon for errors
        /// <summary>
        /// Warning uses the same glyph as Error, so only the color tells the two apart.
        /// </summary>
        private const string WarningIcon = "\uE7BA";    // Warning icon
        private const string InfoIcon = "\uE946";       // Info circle icon
        private const string SuccessIcon = "\uE73E";    // Check circle icon

        // Colors for different message types
        private static readonly Color ErrorColor = (Color)ColorConverter.ConvertFromString("#FF6B6B");
        private static readonly Color WarningColor = (Color)ColorConverter.ConvertFromString("#FFB347");
        private static readonly Color InfoColor = (Color)ColorConverter.ConvertFromString("#5DADE2");
        private static readonly Color SuccessColor = (Color)ColorConverter.ConvertFromString("#58D68D");

        public ThemedErrorDialog(string title, string message, MessageDialogType type = MessageDialogType.Error, string details = null)
        {
            InitializeComponent();

            // Set content
            HeaderText.Text = title;
            MessageText.Text = message;
            _fullMessage = message;
            _details = details;

            // Apply type-specific styling
            ApplyMessageType(type);

            // Show/hide details expander
            if (!string.IsNullOrEmpty(details))
            {
                DetailsExpander.Visibility = Visibility.Visible;
                DetailsText.Text = details;
                Height = 320; // Increase height to accommodate details
            }

            // Apply entrance animation
            Loaded += OnLoaded;
            Closing += OnClosing;
        }

        /// <summary>
        /// Backwards compatible constructor.
        /// </summary>
        public ThemedErrorDialog(string title, string message, string icon)
            : this(title, message, MessageDialogType.Error, null)
        {
            // This runs after the chained constructor, so the given icon replaces the Error glyph
            // while the Error color stays.
            HeaderIcon.Text = icon;
        }

        /// <summary>
        /// Applies visual styling based on message type.
        /// </summary>
        private void ApplyMessageType(MessageDialogType type)
        {
            Color typeColor;
            string typeIcon;

            switch (type)
            {
                case MessageDialogType.Warning:
                    typeColor = WarningColor;
                    typeIcon = WarningIcon;
                    break;
                case MessageDialogType.Info:
                    typeColor = InfoColor;
                    typeIcon = InfoIcon;
                    break;
                case MessageDialogType.Success:
                    typeColor = SuccessColor;
                    typeIcon = SuccessIcon;
                    break;
                case MessageDialogType.Error:
                default:
                    typeColor = ErrorColor;
                    typeIcon = ErrorIcon;
                    break;
            }

            // Update icon and colors
            HeaderIcon.Text = typeIcon;
            HeaderIcon.Foreground = new SolidColorBrush(typeColor);

            var iconBackgroundColor = typeColor;
            // 51 out of 255 alpha is about 20%, so the badge behind the icon is a faint tint of
            // the same color.
            iconBackgroundColor.A = 51; // 20% opacity
            IconBackground.Background = new SolidColorBrush(iconBackgroundColor);
        }

        // --- Static Helper Methods ---

        /// <summary>
        /// Shows an error dialog. Thread-safe - can be called from any thread.
        /// </summary>
        public static void Show(string title, string message, Window owner = null)
        {
            ShowDialog(title, message, MessageDialogType.Error, null, owner);
        }

        /// <summary>
        /// Shows an error dialog with default "Error" title. Thread-safe.
        /// </summary>
        public static void Show(string message, Window owner = null)
        {
            Show("Error", message, owner);
        }

        /// <summary>
        /// Shows an error dialog with an error message and optional details.
        /// </summary>
        public static void ShowError(string message, string details = null, Window owner = null)
        {
            ShowDialog("Error", message, MessageDialogType.Error, details, owner);
        }

        /// <summary>
        /// Shows an error dialog with exception details.
        /// </summary>
        public static void ShowException(Exception ex, string contextMessage = null, Window owner = null)
        {
            string message = contextMessage ?? "An unexpected error occurred.";
            // Only the type name and the messages are shown, not the stack trace. Only the first
            // inner exception is included. A null ex throws here.
            string details = ex.GetType().Name + ": " + ex.Message;
            if (ex.InnerException != null)
            {
                details += "\n\nInner Exception:\n" + ex.InnerException.Message;
            }
            ShowDialog("Error", message, MessageDialogType.Error, details, owner);
        }

        /// <summary>
        /// Shows a warning dialog.
        /// </summary>
        public static void ShowWarning(string title, string message, Window owner = null)
        {
            ShowDialog(title, message, MessageDialogType.Warning, null, owner);
        }

        /// <summary>
        /// Shows a warning dialog with default "Warning" title.
        /// </summary>
        public static void ShowWarning(string message, Window owner = null)
        {
            ShowWarning("Warning", message, owner);
        }

        /// <summary>
        /// Shows an info dialog.
        /// </summary>
        public static void ShowInfo(string title, string message, Window owner = null)
        {
            ShowDialog(title, message, MessageDialogType.Info, null, owner);
        }

        /// <summary>
        /// Shows an info dialog with default "Information" title.
        /// </summary>
        public static void ShowInfo(string message, Window owner = null)
        {
            ShowInfo("Information", message, owner);
        }

        /// <summary>
        /// Shows a success dialog.
        /// </summary>
        public static void ShowSuccess(string title, string message, Window owner = null)
        {
            ShowDialog(title, message, MessageDialogType.Success, null, owner);
        }

        /// <summary>
        /// Shows a success dialog with default "Success" title.
        /// </summary>
        public static void ShowSuccess(string message, Window owner = null)
        {
            ShowSuccess("Success", message, owner);
        }

        /// <summary>
        /// Internal method to show dialogs with thread safety.
        /// </summary>
        private static void ShowDialog(string title, string message, MessageDialogType type, string details, Window owner)
        {
            // Ensure we're on the UI thread
            if (Application.Current?.Dispatcher != null && !Application.Current.Dispatcher.CheckAccess())
            {
                // Invoke blocks the calling thread until the dialog has closed, while the nested
                // call runs on the UI thread. With no Application the dialog is shown on the
                // current thread.
                Application.Current.Dispatcher.Invoke(() => ShowDialog(title, message, type, details, owner));
                return;
            }

            var dialog = new ThemedErrorDialog(title, message, type, details);
            
            // Set owner: either the provided owner or the main window if available
            if (owner != null)
            {
                dialog.Owner = owner;
            }
            else if (Application.Current?.MainWindow != null && Application.Current.MainWindow.IsLoaded)
            {
                // Try to use main window as owner for proper dialog positioning
                try
                {
                    // Only a main window that has loaded is used. Any exception from the
                    // assignment is swallowed and the dialog opens without an owner.
                    dialog.Owner = Application.Current.MainWindow;
                }
                catch
                {
                    // If setting owner fails, just show without owner
                }
            }
            
            // This is modal and returns only after the window has closed.
            dialog.ShowDialog();
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down.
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

            // The first close request is cancelled and replayed once the fade-out ends. A request
            // that arrives while fading is let through at once.
            e.Cancel = true;
            CloseWithAnimation();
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

        private void CloseWithAnimation()
        {
            if (_isClosingWithAnimation)
                return;

            _isClosingWithAnimation = true;

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _allowImmediateClose = true;
                // Close is deferred because it is not allowed while a Closing event is being
                // handled, and this path can be reached from OnClosing.
                Dispatcher.BeginInvoke(new Action(Close));
                return;
            }

            // The fade starts from the current opacity, so closing during the fade-in does not
            // jump back to full.
            var fadeOut = new DoubleAnimation(Opacity, 0, TimeSpan.FromMilliseconds(180));
            fadeOut.Completed += (_, __) => 
            {
                // The flags change before Close so that OnClosing lets this call through.
                _isClosingWithAnimation = false;
                _allowImmediateClose = true; // Allow close
                Close();
            };
            BeginAnimation(OpacityProperty, fadeOut);
        }

        private void btnOk_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void btnClose_Click(object sender, RoutedEventArgs e)
        {
            CloseWithAnimation();
        }

        private void btnCopy_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Copy message to clipboard (include details if available)
                string textToCopy = HeaderText.Text + "\n\n" + _fullMessage;
                if (!string.IsNullOrEmpty(_details))
                {
                    textToCopy += "\n\nDetails:\n" + _details;
                }
                // Clipboard access can throw when another process holds the clipboard. The catch
                // below drops that and any other failure without feedback.
                Clipboard.SetText(textToCopy);
                
                // Show brief feedback
                string originalContent = "Copy";
                var copyTextBlock = FindCopyTextBlock();
                // Feedback is skipped when the button template has no copyText element.
                if (copyTextBlock != null)
                {
                    copyTextBlock.Text = "Copied!";
                    
                    // Reset after a moment
                    var timer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromMilliseconds(1500) };
                    timer.Tick += (s, args) =>
                    {
                        // One-shot: the timer stops on its first tick.
                        timer.Stop();
                        // This restores the fixed label "Copy", not whatever text the block held
                        // before.
                        copyTextBlock.Text = originalContent;
                    };
                    timer.Start();
                }
            }
            catch
            {
                // Clipboard might fail, ignore
            }
        }

        private TextBlock FindCopyTextBlock()
        {
            // Try to find the TextBlock by searching the button's visual tree
            if (btnCopy.Template?.FindName("copyText", btnCopy) is TextBlock textBlock)
                return textBlock;
            
            return null;
        }
    }
}
