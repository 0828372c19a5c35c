/*
 * Turns the popup's button clicks into three events that a host handles: NextClicked, SkipClicked
 * or PreviousClicked.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class GuidedTourPopup : UserControl
    {
        public event EventHandler NextClicked;
        public event EventHandler SkipClicked;
        public event EventHandler PreviousClicked;

        public GuidedTourPopup()
        {
            InitializeComponent();
            SkipButton.Tag = "Skip";
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            NextClicked?.Invoke(this, EventArgs.Empty);
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            // The skip button also works as a back button, and its Tag decides which event it
            // raises. The constructor sets the Tag to "Skip", and any other value makes a click
            // raise PreviousClicked.
            if (SkipButton.Tag?.ToString() == "Skip")
            {
                SkipClicked?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                PreviousClicked?.Invoke(this, EventArgs.Empty);
            }
        }
    }
}
