/*
 * Hosts the tutorial's final page, and its code only loads the XAML layout.
 */
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;

namespace Selmelia.Views.TutorialPages
{
    public partial class CompletionPage : UserControl
    {
        public CompletionPage()
        {
            InitializeComponent();
        }
    }
}
