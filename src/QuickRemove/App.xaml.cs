/*
 * Starts the application. A named mutex allows one instance, and a second launch signals the
 * running one to show its window and then shuts down. The first instance loads saved settings,
 * applies the language and theme, and waits for the licence check. It then starts the update check
 * without awaiting it, and only after that creates and shows the main window. Theme changes
 * replace shared brush resources and raise ThemeChanged, and the static events let other code
 * react to preview and GPU setting changes.
 */
using System;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows;
using System.Windows.Media;
using Selmelia.Utilities;
using Selmelia.Views.TutorialPages;

namespace Selmelia
{
    public partial class App : Application
    {
        // One instance at a time; released before a restart (language change)
        private Mutex? _singleInstanceMutex;

        public LicenseManager LicenseManager { get; private set; }

        public static SettingsData? CurrentSettings { get; private set; }

        public static event Action ThemeChanged;
        public static event EventHandler GPUSettingChanged;
        public static event Action PreviewSettingsChanged;

        public static void RaisePreviewSettingsChanged() => PreviewSettingsChanged?.Invoke();
        public static void RaiseGPUSettingChanged() => GPUSettingChanged?.Invoke(null, EventArgs.Empty);

        protected override async void OnStartup(StartupEventArgs e)
        {
            base.OnStartup(e);

            // Initial ownership is requested, and createdNew is false when another process already
            // holds a mutex of this name, which is how a running instance is detected.
            _singleInstanceMutex = new Mutex(true, "QuickRemove_SingleInstance", out bool createdNew);
            if (!createdNew)
            {
                BringRunningInstanceBack();
                // Shutdown does not stop the rest of this method, so the return is needed to skip
                // loading settings and creating a window.
                Shutdown();
                return;
            }

            // Saved settings: language and theme
            CurrentSettings = UserSettings.LoadSettings();
            LocalizationManager.Instance.SetLanguage(CurrentSettings.PreferredLanguage);
            ApplyTheme(CurrentSettings.Theme);

            // The stored licence is valid only when the licence server says so
            LicenseManager = new LicenseManager();
            // Awaited so that CurrentLicense is set before the window exists. A refusal by the
            // server or a failed request gives a Free result rather than an exception.
            await LicenseManager.ValidateCurrentLicense();

            // Not awaited, so the check runs on while the window is created. If it finishes before
            // MainWindow is set, the update is still stored as pending, but no notification is
            // shown.
            CheckForUpdatesAtStartup();

            MainWindow = new MainWindow();
            MainWindow.Show();
        }

        private const int WM_RESTORE_FROM_TRAY = 0x0400 + 1; // WM_USER + 1, handled by MainWindow.WndProc

        private delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        private static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);

        [DllImport("user32.dll")]
        private static extern bool PostMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern bool AllowSetForegroundWindow(int processId);

        /// <summary>
        /// Asks the running instance to show its window, also from the tray. A hidden window has no
        /// Process.MainWindowHandle, so the main window is found among that process's windows by its title,
        /// which begins with QuickRemove whatever the tier.
        /// </summary>
        private static void BringRunningInstanceBack()
        {
            var current = Process.GetCurrentProcess();
            // Ids of other processes with this executable's name; the current process is left out
            // so that its own windows are not signalled.
            var running = Process.GetProcessesByName(current.ProcessName).Where(p => p.Id != current.Id).Select(p => p.Id).ToList();
            // One buffer is reused for every window. GetWindowText overwrites it and returns the
            // copied length, which is 0 for an untitled window.
            var title = new StringBuilder(256);
            EnumWindows((hWnd, _) =>
            {
                // Each top-level window is matched by the id of its owning process against the
                // list above.
                GetWindowThreadProcessId(hWnd, out uint processId);
                if (running.Contains((int)processId) && GetWindowText(hWnd, title, title.Capacity) > 0
                    && title.ToString().StartsWith("QuickRemove", StringComparison.Ordinal))
                {
                    // Lets the other process bring its window to the foreground while handling the
                    // message, which a background process is otherwise normally not allowed to do.
                    AllowSetForegroundWindow((int)processId);
                    // Posted rather than sent, so this process does not wait on the other one's
                    // message loop before shutting down.
                    PostMessage(hWnd, WM_RESTORE_FROM_TRAY, IntPtr.Zero, IntPtr.Zero);
                }
                // True continues the enumeration, so every matching window of every other instance
                // is signalled.
                return true;
            }, IntPtr.Zero);
        }

        /// <summary>
        /// Frees the name so that a restarted process gets createdNew as true. Mutex ownership
        /// belongs to a thread, so this needs the thread that created it in OnStartup. Once the
        /// field is null, further calls do nothing.
        /// </summary>
        public void ReleaseMutex()
        {
            _singleInstanceMutex?.ReleaseMutex();
            _singleInstanceMutex?.Dispose();
            _singleInstanceMutex = null;
        }

        /// <summary>
        /// Applies one of the themes of ThemeSelectionPage (an unknown name is Dark): the theme brushes, with the
        /// colours of MainWindow.ApplyThemeToContextMenu, and the animated background effect the theme names.
        /// </summary>
        public void ApplyTheme(string themeName)
        {
            // The ?? keeps a null name away from the lookup. Null and unlisted names both become
            // Dark.
            if (!ThemeSelectionPage.ThemeRequirements.ContainsKey(themeName ?? ""))
                themeName = "Dark";

            (Color background, Color foreground, Color hover) = themeName switch
            {
                "Light" => (Color.FromRgb(245, 245, 245), Color.FromRgb(30, 30, 30), Color.FromRgb(230, 230, 230)),
                "Ocean" => (Color.FromRgb(1, 87, 155), Color.FromRgb(220, 240, 255), Color.FromRgb(30, 110, 170)),
                "Emerald" => (Color.FromRgb(0, 77, 64), Color.FromRgb(220, 240, 235), Color.FromRgb(20, 100, 85)),
                "Crimson" => (Color.FromRgb(97, 11, 11), Color.FromRgb(255, 225, 225), Color.FromRgb(120, 30, 30)),
                "Violet" => (Color.FromRgb(74, 20, 140), Color.FromRgb(230, 215, 245), Color.FromRgb(95, 40, 165)),
                _ => (Color.FromRgb(30, 30, 30), Color.FromRgb(240, 240, 240), Color.FromRgb(50, 50, 50))
            };

            // Names without a colour entry, the animated themes included, take the Dark colours
            // from the default arm; for example, Starlight gives the Dark brushes with the Stars
            // effect.
            Resources["SecondaryBackgroundBrush"] = new SolidColorBrush(background);
            Resources["PrimaryForegroundBrush"] = new SolidColorBrush(foreground);
            Resources["NavigationItemHoverBrush"] = new SolidColorBrush(hover);
            // Only these four theme names select an effect; every other theme stores None.
            Resources["AnimatedBackgroundEffect"] = themeName switch
            {
                "Aqua Ripples" => "Ripples",
                "Rainy Day" => "Rain",
                "Starlight" => "Stars",
                "Meteor Shower" => "MeteorShower",
                _ => "None"
            };

            // Stored before ThemeChanged fires so that handlers read the name actually applied,
            // for example Dark after an unknown name.
            Properties["CurrentTheme"] = themeName;
            ThemeChanged?.Invoke();
        }
    }
}
