/*
 * Swaps a Frame's content with a two-phase animation. A 150 ms storyboard fades the frame out
 * while moving its left margin to -50, so it slides left. When that finishes, the new content is
 * assigned, and a second 150 ms storyboard fades it in as the margin slides back to zero.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace Selmelia.Views
{
    public static class PageTransitions
    {
        public static void NavigateWithAnimation(Frame frame, object content)
        {
            var storyboard = new Storyboard();

            // Fade out
            var fadeOut = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(150)
            };

            var slideOut = new ThicknessAnimation
            {
                From = new System.Windows.Thickness(0),
                To = new System.Windows.Thickness(-50, 0, 0, 0),
                Duration = TimeSpan.FromMilliseconds(150)
            };

            Storyboard.SetTarget(fadeOut, frame);
            Storyboard.SetTargetProperty(fadeOut, new PropertyPath(Frame.OpacityProperty));
            storyboard.Children.Add(fadeOut);

            Storyboard.SetTarget(slideOut, frame);
            Storyboard.SetTargetProperty(slideOut, new PropertyPath(Frame.MarginProperty));
            storyboard.Children.Add(slideOut);

            // The content switch waits for the fade-out's Completed event, so the old page stays
            // on screen until it has faded. The method returns at once, and Frame.Content changes
            // about 150 ms later.
            storyboard.Completed += (s, e) =>
            {
                frame.Content = content;
                
                // Fade in from left
                var storyboard2 = new Storyboard();
                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                // Starting at a left margin of 50 makes the new page enter offset to the right and
                // slide left into place, the opposite side from the exit.
                var slideIn = new ThicknessAnimation
                {
                    From = new System.Windows.Thickness(50, 0, 0, 0),
                    To = new System.Windows.Thickness(0),
                    Duration = TimeSpan.FromMilliseconds(150)
                };

                Storyboard.SetTarget(fadeIn, frame);
                Storyboard.SetTargetProperty(fadeIn, new PropertyPath(Frame.OpacityProperty));
                storyboard2.Children.Add(fadeIn);

                Storyboard.SetTarget(slideIn, frame);
                Storyboard.SetTargetProperty(slideIn, new PropertyPath(Frame.MarginProperty));
                storyboard2.Children.Add(slideIn);

                storyboard2.Begin();
            };

            storyboard.Begin();
        }
    }
}
