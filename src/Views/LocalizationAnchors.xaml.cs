/*
 * Code-behind for a WPF user control whose constructor only loads the content defined in its XAML.
 */
using System.Windows;
using System.Windows.Controls;
using WpfUserControl = System.Windows.Controls.UserControl;

namespace Selmelia.Views;

public partial class LocalizationAnchors : WpfUserControl
{
    public LocalizationAnchors()
    {
        InitializeComponent();
    }
}
