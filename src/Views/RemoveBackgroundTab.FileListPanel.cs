/*
 * Shows and hides the file list and the multi-file panel that holds it, animating opacity and
 * height unless Reduce Motion is set. The toggle reads the list's current Visibility to pick a
 * direction, and AnimateFileListPanel swaps the chevron glyph to match. ShowMultiFilePanel and
 * HideMultiFilePanel move the compare, clear and mode-indicator controls between bottom and top
 * anchoring before animating the panel. Each Completed handler releases the animated property so
 * that later local writes to Opacity or MaxHeight take effect.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;
using Selmelia.Utilities;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab
    {
        // ==================== FILE LIST PANEL ====================

        private void btnToggleFileList_Click(object sender, RoutedEventArgs e)
        {
            // Toggle file list visibility
            var isExpanded = lvImageFiles.Visibility == Visibility.Visible;
            // The list stays Visible until a collapse fade completes, so a second click within the
            // 150 ms fade-out starts another collapse rather than an expand.
            AnimateFileListPanel(!isExpanded);
        }

        private void AnimateFileListPanel(bool expand)
        {
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                lvImageFiles.Visibility = expand ? Visibility.Visible : Visibility.Collapsed;
                txtCollapseIcon.Text = expand ? "\uE70E" : "\uE70D";
                return;
            }

            if (expand)
            {
                lvImageFiles.Visibility = Visibility.Visible;
                // The list is made visible at zero opacity so it can fade in from nothing.
                lvImageFiles.Opacity = 0;

                // The glyph changes at the start of an expand but only at the end of a collapse.
                txtCollapseIcon.Text = "\uE70E"; // ChevronUp

                var fadeIn = new DoubleAnimation
                {
                    From = 0,
                    To = 1,
                    Duration = TimeSpan.FromMilliseconds(200),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                fadeIn.Completed += (s, ev) =>
                {
                    // Releases the hold and writes 1 as the local value, so later direct
                    // assignments work.
                    lvImageFiles.BeginAnimation(OpacityProperty, null);
                    lvImageFiles.Opacity = 1;
                };
                lvImageFiles.BeginAnimation(OpacityProperty, fadeIn);
            }
            else
            {
                var fadeOut = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(150),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                fadeOut.Completed += (s, ev) =>
                {
                    lvImageFiles.BeginAnimation(OpacityProperty, null);
                    // A collapse leaves local Opacity at 0; the expand branch sets 0 again before
                    // fading, so this leftover does not matter there.
                    lvImageFiles.Opacity = 0;
                    lvImageFiles.Visibility = Visibility.Collapsed;
                    txtCollapseIcon.Text = "\uE70D"; // ChevronDown
                };
                lvImageFiles.BeginAnimation(OpacityProperty, fadeOut);
            }
        }

        private void ShowMultiFilePanel()
        {
            // The panel is made visible first, then revealed by growing MaxHeight from 0.
            multiFilePanel.Visibility = Visibility.Visible;

            // Reposition floating buttons to anchor to the bottom of the preview
            btnToggleCompare.VerticalAlignment = VerticalAlignment.Bottom;
            // Controls move to bottom anchoring with a 15 px bottom margin; HideMultiFilePanel
            // mirrors this with a 15 px top margin.
            btnToggleCompare.Margin = new Thickness(10, 10, 44, 15);
            btnClearImage.VerticalAlignment = VerticalAlignment.Bottom;
            btnClearImage.Margin = new Thickness(10, 10, 10, 15);
            previewModeIndicator.VerticalAlignment = VerticalAlignment.Bottom;
            previewModeIndicator.Margin = new Thickness(10, 10, 10, 15);

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                // Any running animations are cleared first so the held values do not override the
                // full height and opacity set next.
                multiFilePanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                multiFilePanel.BeginAnimation(UIElement.OpacityProperty, null);
                multiFilePanel.MaxHeight = double.PositiveInfinity;
                multiFilePanel.Opacity = 1;
                return;
            }

            multiFilePanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            multiFilePanel.BeginAnimation(UIElement.OpacityProperty, null);
            // Existing holds are removed so the reveal always starts from zero height and opacity.
            multiFilePanel.MaxHeight = 0;
            multiFilePanel.Opacity = 0;

            // MaxHeight caps the panel during the reveal. For example, 120 px of content is fully
            // shown once the cap passes 120 partway through, but 350 px is clipped at 200 until
            // Completed lifts the cap and the panel jumps to full height.
            var expandAnimation = new DoubleAnimation
            {
                From = 0,
                To = 200,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            expandAnimation.Completed += (s, ev) =>
            {
                multiFilePanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                multiFilePanel.MaxHeight = double.PositiveInfinity;
                // The list's items are refreshed once the panel has its unrestricted height.
                lvImageFiles.Items.Refresh();
            };

            var fadeInAnimation = new DoubleAnimation
            {
                From = 0,
                To = 1,
                Duration = TimeSpan.FromMilliseconds(300),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
            };
            fadeInAnimation.Completed += (s, ev) =>
            {
                multiFilePanel.BeginAnimation(UIElement.OpacityProperty, null);
                multiFilePanel.Opacity = 1;
            };

            // Height and fade both run for 300 ms and start together.
            multiFilePanel.BeginAnimation(FrameworkElement.MaxHeightProperty, expandAnimation);
            multiFilePanel.BeginAnimation(UIElement.OpacityProperty, fadeInAnimation);
        }

        private void HideMultiFilePanel()
        {
            // Return floating buttons to their original top-anchored position
            btnToggleCompare.VerticalAlignment = VerticalAlignment.Top;
            btnToggleCompare.Margin = new Thickness(10, 15, 44, 10);
            btnClearImage.VerticalAlignment = VerticalAlignment.Top;
            btnClearImage.Margin = new Thickness(10, 15, 10, 10);
            previewModeIndicator.VerticalAlignment = VerticalAlignment.Top;
            previewModeIndicator.Margin = new Thickness(10, 15, 10, 10);

            if (UserSettings.LoadSettings().ReduceMotion)
            {
                multiFilePanel.Visibility = Visibility.Collapsed;
                multiFilePanel.MaxHeight = 0;
                multiFilePanel.Opacity = 0;
                return;
            }

            // Only opacity is animated on hide, so the panel keeps its height through the 200 ms
            // fade and collapses at the end.
            var fadeOutAnimation = new DoubleAnimation
            {
                From = 1,
                To = 0,
                Duration = TimeSpan.FromMilliseconds(200),
                EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
            };
            fadeOutAnimation.Completed += (s, ev) =>
            {
                multiFilePanel.BeginAnimation(UIElement.OpacityProperty, null);
                multiFilePanel.Opacity = 0;
                multiFilePanel.MaxHeight = 0;
                // MaxHeight is left at 0, which ShowMultiFilePanel resets before its next reveal.
                multiFilePanel.Visibility = Visibility.Collapsed;
            };

            multiFilePanel.BeginAnimation(UIElement.OpacityProperty, fadeOutAnimation);
        }
    }
}
