using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Window blur helper. The blur effect is disabled, so windows only get their system backdrop (blur/acrylic/mica) removed.
    /// </summary>
    public static class WindowBlurHelper
    {
        [DllImport("dwmapi.dll")]
        private static extern int DwmSetWindowAttribute(IntPtr hwnd, int attribute, ref int value, int size);

        private const int DWMWA_SYSTEMBACKDROP_TYPE = 38;
        private const int DWMSBT_NONE = 1;

        public static void RemoveWindowStyling(Window window)
        {
            int backdropType = DWMSBT_NONE;
            DwmSetWindowAttribute(new WindowInteropHelper(window).Handle, DWMWA_SYSTEMBACKDROP_TYPE, ref backdropType, sizeof(int));
        }
    }
}
