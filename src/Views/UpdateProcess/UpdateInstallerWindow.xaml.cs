using System;
using System.Diagnostics;
using System.IO;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Selmelia.Utilities;
using Selmelia.Utilities.AppUpdater;

namespace Selmelia.Views
{
    /// <summary>
    /// Window that shows progress while installing updates via a small installer ( no re-download of the app ).
    /// </summary>
    public partial class UpdateInstallerWindow : Window, System.ComponentModel.INotifyPropertyChanged
    {
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;

        private string _statusText = "";
        private double _progressValue = 0;
        private bool _canCancel = true;
        private UpdateInfo _updateInfo;
        private bool _installationStarted = false;
        private string _installerFilePath;

        public string StatusText
        {
            get => _statusText;
            set { _statusText = value; OnPropertyChanged(nameof(StatusText)); }
        }

        public double ProgressValue
        {
            get => _progressValue;
            set { _progressValue = value; OnPropertyChanged(nameof(ProgressValue)); }
        }

        public bool CanCancel
        {
            get => _canCancel;
            set { _canCancel = value; OnPropertyChanged(nameof(CanCancel)); }
        }

        public UpdateInstallerWindow(UpdateInfo updateInfo, string installerFilePath)
        {
            InitializeComponent();
            DataContext = this;
            
            _updateInfo = updateInfo;
            _installerFilePath = installerFilePath;

            // Start with preparation status
            StatusText = LocalizationManager.Instance.Translate("Preparing to install update...");
            
            // Start installation when window loads
            Loaded += (s, e) => StartInstallation();
        }

        private void DragHandle_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            DragMove();
        }

        private void btnCancel_Click(object sender, RoutedEventArgs e)
        {
            if (_installationStarted)
                return;

            DialogResult = false;
            Close();
        }

        private async void StartInstallation()
        {
            try
            {
                _installationStarted = true;
                CanCancel = false;
                ProgressValue = 50;
                StatusText = LocalizationManager.Instance.Translate("Starting installer...");

                // Run installer directly - it's now a small, fast installer
                await RunInstallerDirectly();

                ProgressValue = 100;
                StatusText = LocalizationManager.Instance.Translate("Installer started. Application will close.");

                // Wait a moment for UI to update
                await Task.Delay(1000);

                // Installer will handle the restart after installation completes
                DialogResult = true;
                Application.Current.Shutdown();
            }
            catch (Exception ex)
            {
                StatusText = string.Format(LocalizationManager.Instance.Translate("Error starting installer: {0}"), ex.Message);
                CanCancel = true;
                _installationStarted = false;
            }
        }

        private Task RunInstallerDirectly()
        {
            // Quotes and percent signs would let the path break out of the cmd.exe command line
            if (_installerFilePath != null && _installerFilePath.IndexOfAny(new[] { '"', '%' }) >= 0)
                throw new ArgumentException("Invalid installer path.");

            // Run the installer silently and let it restart the application afterwards
            string arguments = "\"" + _installerFilePath + "\" /VERYSILENT /SUPPRESSMSGBOXES /RESTARTAPPLICATIONS";
            
            // Launch the installer through cmd.exe with "start /min /b" so it runs
            // detached from the current application, without a visible console window.
            string cmdArgs = $"/c start \"\" /min /b {arguments}";

            // Set working directory to the installer's directory (temp folder as fallback)
            string workingDir = Path.GetDirectoryName(_installerFilePath);
            if (workingDir is null)
            {
                workingDir = Path.GetTempPath();
            }

            var startInfo = new ProcessStartInfo
            {
                FileName = "cmd.exe",
                Arguments = cmdArgs,
                UseShellExecute = false,
                CreateNoWindow = true,
                WindowStyle = ProcessWindowStyle.Hidden,
                WorkingDirectory = workingDir
            };

            try
            {
                Process.Start(startInfo);
            }
            catch (Exception ex)
            {
                throw new Exception(string.Format(LocalizationManager.Instance.Translate("Error starting installer: {0}"), ex.Message));
            }

            return Task.CompletedTask;
        }


        protected virtual void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(propertyName));
        }
    }
}
