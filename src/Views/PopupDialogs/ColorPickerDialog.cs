/*
 * Lets a WPF window pick a colour through the Windows Forms colour dialog. Set Owner before
 * calling ShowDialog. SelectedColor starts as the initial colour and changes only when the user
 * presses OK. Alpha is dropped in both directions, so the colour that comes back is always opaque.
 */
using System.Windows;
using System.Windows.Interop;
using WpfColor = System.Windows.Media.Color;
using WinFormsColorDialog = System.Windows.Forms.ColorDialog;
using WinFormsDialogResult = System.Windows.Forms.DialogResult;
using WinFormsNativeWindow = System.Windows.Forms.NativeWindow;

namespace Selmelia.Views
{
    /// <summary>
    /// Color picker for the background, gradient and outline colors: a thin wrapper over the Windows color dialog.
    /// </summary>
    public class ColorPickerDialog
    {
        public ColorPickerDialog(WpfColor initialColor)
        {
            SelectedColor = initialColor;
        }

        public Window? Owner { get; set; }

        public WpfColor SelectedColor { get; private set; }

        public bool? ShowDialog()
        {
            using var dialog = new WinFormsColorDialog
            {
                FullOpen = true,
                Color = System.Drawing.Color.FromArgb(SelectedColor.R, SelectedColor.G, SelectedColor.B)
            };

            // The wrapper lends the WPF window's handle to the dialog so it opens modal to that
            // window. With no Owner, null is passed and the dialog has no owner.
            var owner = new WinFormsNativeWindow();
            if (Owner != null)
                owner.AssignHandle(new WindowInteropHelper(Owner).Handle);
            try
            {
                // A cancel returns false and keeps the earlier SelectedColor.
                if (dialog.ShowDialog(Owner != null ? owner : null) != WinFormsDialogResult.OK)
                    return false;
            }
            finally
            {
                // Detaches the wrapper from the WPF handle even when the dialog throws.
                owner.ReleaseHandle();
            }

            SelectedColor = WpfColor.FromRgb(dialog.Color.R, dialog.Color.G, dialog.Color.B);
            return true;
        }
    }
}
