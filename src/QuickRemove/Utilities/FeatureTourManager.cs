/*
 * Runs a guided, step-by-step tour over the application's main window. StartMainTour builds a
 * fixed list of steps that name target elements. CreateOverlay builds a dimming overlay, a glowing
 * highlight frame and a tooltip card with Skip and Next buttons, and adds them to the window's
 * root grid. ShowCurrentStep then places the frame and the card around the target named by the
 * shared step index, and Next advances that index, quietly passing over steps whose element cannot
 * be found. When the index runs past the last step, or Skip is pressed, EndTour removes the
 * layers, records the tour as completed in user settings and ends the tutorial session.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Animation;

namespace Selmelia.Utilities
{
    public class FeatureTourManager
    {
        /// <summary>
        /// Created on first access to Instance; the constructor is private, so no other instance
        /// can be made.
        /// </summary>
        private static FeatureTourManager _instance;
        private Window _mainWindow;
        private Grid _rootGrid;
        /// <summary>
        /// Index into _tourSteps, reset to 0 by StartMainTour and advanced by Next or by skipping a
        /// missing target; a value equal to the step count ends the tour.
        /// </summary>
        private int _currentStep = 0;

        // UI Components
        private Border _overlayBorder;
        /// <summary>
        /// These controls are created anew by each CreateOverlay call and kept so ShowCurrentStep
        /// can re-text and reposition them and EndTour can remove them.
        /// </summary>
        private Border _highlightBorder;
        private Border _tooltipBorder;
        private Button _nextButton;
        private Button _skipButton;
        private TextBlock _stepCounterText;
        private TextBlock _tooltipTextBlock;

        public static FeatureTourManager Instance => _instance ??= new FeatureTourManager();

        /// <summary>
        /// When false, StartMainTour returns at once and nothing is shown.
        /// </summary>
        public bool ShowTips { get; set; } = true;

        /// <summary>
        /// Side of the target on which PositionTooltip places the tooltip card.
        /// </summary>
        public enum TooltipPosition
        {
            Top,
            Right,
            Bottom,
            Left
        }

        /// <summary>
        /// One tour step: the x:Name of the element to highlight, its text, the tooltip side, and
        /// the gap between the element and the highlight frame.
        /// </summary>
        public class FeatureTourStep
        {
            public string TargetElementName { get; set; }
            public string ToolTipText { get; set; }
            public TooltipPosition Position { get; set; } = TooltipPosition.Bottom;
            /// <summary>
            /// Added on each side of the target when sizing the frame; the constructor leaves it at
            /// the default of 5.
            /// </summary>
            public Thickness Padding { get; set; } = new Thickness(5);

            public FeatureTourStep(string targetElementName, string toolTipText, TooltipPosition position = TooltipPosition.Bottom)
            {
                TargetElementName = targetElementName;
                ToolTipText = toolTipText;
                Position = position;
            }
        }

        /// <summary>
        /// Null until StartMainTour fills it, so ShowCurrentStep must not run before that.
        /// </summary>
        private List<FeatureTourStep> _tourSteps;

        private FeatureTourManager() { }

        public void StartMainTour()
        {
            if (!ShowTips) return;

            _mainWindow = Application.Current.MainWindow;
            if (_mainWindow == null) return;

            // List order is display order, and each name must match an x:Name in the window's
            // visual tree, or that step is skipped.
            _tourSteps = new List<FeatureTourStep>
            {
                new FeatureTourStep("dropZone", LocalizationManager.Instance.Translate("Drag an image here or click to browse for a file."), TooltipPosition.Bottom),
                new FeatureTourStep("cbModel", LocalizationManager.Instance.Translate("Choose an AI model — all models are unlocked during the tutorial!"), TooltipPosition.Bottom),
                new FeatureTourStep("preRemovalTools", LocalizationManager.Instance.Translate("Use Click or Lasso to select areas, or enable Auto Select for hands-free masking."), TooltipPosition.Right),
                new FeatureTourStep("btnRemoveBackground", LocalizationManager.Instance.Translate("Click this button to remove the background from your image."), TooltipPosition.Bottom),
                new FeatureTourStep("postRemovalTools", LocalizationManager.Instance.Translate("Fine-tune edges with Feather and Smooth controls after removal."), TooltipPosition.Right),
                new FeatureTourStep("btnSaveAs", LocalizationManager.Instance.Translate("Save your result to a file when you're happy with it."), TooltipPosition.Top)
            };

            _currentStep = 0;
            // CreateOverlay must come first, because ShowCurrentStep writes to the controls it
            // creates.
            CreateOverlay();
            ShowCurrentStep();
        }

        /// <summary>
        /// Returns the themed brush for the key, or the fallback when the resource is missing, is
        /// not a Brush, or the lookup throws.
        /// </summary>
        private Brush GetDynamicBrush(string resourceKey, Brush fallback)
        {
            try
            {
                return Application.Current.TryFindResource(resourceKey) as Brush ?? fallback;
            }
            catch
            {
                return fallback;
            }
        }

        /// <summary>
        /// Descends from the window content through nested Border children until it reaches a Grid.
        /// It returns null when the chain ends in any other element or in a Border with no child.
        /// </summary>
        private Grid FindRootGrid()
        {
            DependencyObject current = _mainWindow.Content as DependencyObject;
            while (current != null)
            {
                if (current is Grid grid) return grid;
                if (current is Border border) { current = border.Child; continue; }
                break;
            }
            return null;
        }

        private void CreateOverlay()
        {
            // Semi-transparent black (alpha 150 of 255) with no size set, so it stretches over the
            // whole grid. Because it has a background, it takes mouse hits there, leaving only the
            // layers above it clickable.
            _overlayBorder = new Border
            {
                Background = new SolidColorBrush(Color.FromArgb(150, 0, 0, 0)),
                CornerRadius = new CornerRadius(15)
            };

            // Highlight border with dynamic accent color
            _highlightBorder = new Border
            {
                BorderBrush = GetDynamicBrush("AccentBrush", new SolidColorBrush(Colors.White)),
                BorderThickness = new Thickness(2),
                Background = new SolidColorBrush(Color.FromArgb(0, 0, 0, 0)),
                CornerRadius = new CornerRadius(5),
                Effect = new DropShadowEffect
                {
                    Color = Colors.White,
                    ShadowDepth = 0,
                    BlurRadius = 15,
                    Opacity = 0.8
                }
            };

            // Tooltip with dynamic theming
            _tooltipBorder = new Border
            {
                Background = GetDynamicBrush("SecondaryBackgroundBrush", new SolidColorBrush(Color.FromRgb(30, 30, 30))),
                BorderBrush = GetDynamicBrush("NavigationItemHoverBrush", new SolidColorBrush(Color.FromRgb(100, 100, 100))),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(15, 12, 15, 12),
                MaxWidth = 320,
                Effect = new DropShadowEffect
                {
                    Color = Colors.Black,
                    ShadowDepth = 5,
                    BlurRadius = 10,
                    Opacity = 0.5
                }
            };

            // Stacks the step counter, the step text and the button row vertically.
            var tooltipPanel = new StackPanel();

            // Step counter with dynamic secondary text color
            _stepCounterText = new TextBlock
            {
                Foreground = GetDynamicBrush("SecondaryForegroundBrush", new SolidColorBrush(Color.FromRgb(160, 160, 160))),
                FontSize = 11,
                Margin = new Thickness(0, 0, 0, 6)
            };

            _tooltipTextBlock = new TextBlock
            {
                Foreground = GetDynamicBrush("PrimaryForegroundBrush", new SolidColorBrush(Colors.White)),
                TextWrapping = TextWrapping.Wrap,
                FontSize = 14,
                Margin = new Thickness(0, 0, 0, 12)
            };

            var buttonPanel = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                HorizontalAlignment = HorizontalAlignment.Right
            };

            _nextButton = new Button
            {
                Content = LocalizationManager.Instance.Translate("Next"),
                Padding = new Thickness(12, 6, 12, 6),
                Margin = new Thickness(8, 0, 0, 0),
                Background = GetDynamicBrush("AccentBrush", new SolidColorBrush(Color.FromRgb(0, 120, 215))),
                Foreground = new SolidColorBrush(Colors.White),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            // Handlers are attached to fresh buttons on each CreateOverlay call.
            _nextButton.Click += NextButton_Click;

            _skipButton = new Button
            {
                Content = LocalizationManager.Instance.Translate("Skip Tour"),
                Padding = new Thickness(12, 6, 12, 6),
                Background = GetDynamicBrush("NavigationItemHoverBrush", new SolidColorBrush(Color.FromRgb(60, 60, 60))),
                Foreground = GetDynamicBrush("SecondaryForegroundBrush", new SolidColorBrush(Colors.White)),
                BorderThickness = new Thickness(0),
                Cursor = System.Windows.Input.Cursors.Hand
            };
            _skipButton.Click += SkipButton_Click;

            // Skip is added first, so it sits to the left of Next in the right-aligned row.
            buttonPanel.Children.Add(_skipButton);
            buttonPanel.Children.Add(_nextButton);

            tooltipPanel.Children.Add(_stepCounterText);
            tooltipPanel.Children.Add(_tooltipTextBlock);
            tooltipPanel.Children.Add(buttonPanel);
            _tooltipBorder.Child = tooltipPanel;

            // Set z-index
            Panel.SetZIndex(_overlayBorder, 1000);
            // Overlay 1000, frame 1001, tooltip 1002, so the tooltip always draws above the frame
            // and the frame above the dimming.
            Panel.SetZIndex(_highlightBorder, 1001);
            Panel.SetZIndex(_tooltipBorder, 1002);

            // When no grid is found, the layers are built but never added to the tree, so nothing
            // appears; positioning then measures against the window instead.
            _rootGrid = FindRootGrid();
            if (_rootGrid != null)
            {
                // Spanning every row makes each layer cover the whole grid rather than only row 0.
                // A grid without row definitions has one implicit row, hence the minimum of 1.
                int rowSpan = _rootGrid.RowDefinitions.Count > 0 ? _rootGrid.RowDefinitions.Count : 1;
                Grid.SetRowSpan(_overlayBorder, rowSpan);
                Grid.SetRowSpan(_highlightBorder, rowSpan);
                Grid.SetRowSpan(_tooltipBorder, rowSpan);
                _rootGrid.Children.Add(_overlayBorder);
                _rootGrid.Children.Add(_highlightBorder);
                _rootGrid.Children.Add(_tooltipBorder);
            }
        }

        private void ShowCurrentStep()
        {
            // Reached from Next on the last step or after skipping trailing missing targets.
            if (_currentStep >= _tourSteps.Count)
            {
                EndTour();
                return;
            }

            var step = _tourSteps[_currentStep];
            var targetElement = FindElementByName(step.TargetElementName, _mainWindow);
            // A missing target advances the index and recurses, so a run of missing steps at the
            // end still reaches EndTour.
            if (targetElement == null)
            {
                _currentStep++;
                ShowCurrentStep();
                return;
            }

            // Position highlight border around target element
            PositionHighlightBorder(targetElement, step.Padding);

            // Update tooltip text and step counter
            _stepCounterText.Text = string.Format(LocalizationManager.Instance.Translate("Step {0} of {1}"), _currentStep + 1, _tourSteps.Count);
            // The counter is 1-based and the total includes skipped steps; index 2 of six steps
            // shows "Step 3 of 6".
            _tooltipTextBlock.Text = step.ToolTipText;
            // With six steps, index 5 labels the button Finish; clicking it moves the index to 6,
            // which ends the tour.
            _nextButton.Content = _currentStep == _tourSteps.Count - 1 ? LocalizationManager.Instance.Translate("Finish") : LocalizationManager.Instance.Translate("Next");

            // Position tooltip
            PositionTooltip(targetElement, step.Position);

            // Animate appearance
            AnimateHighlightAppearance();
        }

        /// <summary>
        /// Sizes the frame to the target plus padding and places it by a top-left margin. For a
        /// 200x30 target at (100,40) with padding 5, the frame is 210x40 at margin (95,35).
        /// </summary>
        private void PositionHighlightBorder(FrameworkElement targetElement, Thickness padding)
        {
            // Coordinates are taken relative to the grid that holds the frame, or to the window
            // when no grid was found.
            var coordinateReferenceElement = _rootGrid ?? (FrameworkElement)_mainWindow;
            Point targetPosition = targetElement.TranslatePoint(new Point(0, 0), coordinateReferenceElement);

            _highlightBorder.Width = targetElement.ActualWidth + padding.Left + padding.Right;
            _highlightBorder.Height = targetElement.ActualHeight + padding.Top + padding.Bottom;
            _highlightBorder.Margin = new Thickness(
                targetPosition.X - padding.Left,
                targetPosition.Y - padding.Top,
                0, 0
            );
            // Left/Top alignment makes the margin an absolute offset; with the default stretch
            // alignment, the fixed-size frame would be placed within the remaining space instead.
            _highlightBorder.HorizontalAlignment = HorizontalAlignment.Left;
            _highlightBorder.VerticalAlignment = VerticalAlignment.Top;
        }

        /// <summary>
        /// Places the card 10 px off the chosen side of the target, centred on the other axis, then
        /// clamps it inside the container.
        /// </summary>
        private void PositionTooltip(FrameworkElement targetElement, TooltipPosition position)
        {
            var coordinateReferenceElement = _rootGrid ?? (FrameworkElement)_mainWindow;
            Point targetPosition = targetElement.TranslatePoint(new Point(0, 0), coordinateReferenceElement);

            // Forces a layout pass so ActualWidth and ActualHeight reflect the new step text
            // before they are used in the sums below.
            _tooltipBorder.UpdateLayout();
            double left = 0, top = 0;

            switch (position)
            {
                case TooltipPosition.Top:
                    left = targetPosition.X + (targetElement.ActualWidth / 2) - (_tooltipBorder.ActualWidth / 2);
                    top = targetPosition.Y - _tooltipBorder.ActualHeight - 10;
                    break;
                case TooltipPosition.Right:
                    left = targetPosition.X + targetElement.ActualWidth + 10;
                    top = targetPosition.Y + (targetElement.ActualHeight / 2) - (_tooltipBorder.ActualHeight / 2);
                    break;
                case TooltipPosition.Bottom:
                    // For a 200x30 target at (100,40) and a 300x120 card: left = 100 + 100 - 150 =
                    // 50, top = 40 + 30 + 10 = 80.
                    left = targetPosition.X + (targetElement.ActualWidth / 2) - (_tooltipBorder.ActualWidth / 2);
                    top = targetPosition.Y + targetElement.ActualHeight + 10;
                    break;
                case TooltipPosition.Left:
                    left = targetPosition.X - _tooltipBorder.ActualWidth - 10;
                    top = targetPosition.Y + (targetElement.ActualHeight / 2) - (_tooltipBorder.ActualHeight / 2);
                    break;
            }

            // Adjust to keep within window bounds
            double containerWidth = coordinateReferenceElement.ActualWidth;
            double containerHeight = coordinateReferenceElement.ActualHeight;
            // Keeps a 10 px margin on every side. With a container 800 wide and a card 300 wide, a
            // computed left of 600 becomes min(490, 600) = 490. Max is applied last, so a card too
            // wide to fit sticks to 10.
            left = Math.Max(10, Math.Min(containerWidth - _tooltipBorder.ActualWidth - 10, left));
            top = Math.Max(10, Math.Min(containerHeight - _tooltipBorder.ActualHeight - 10, top));

            _tooltipBorder.Margin = new Thickness(left, top, 0, 0);
            _tooltipBorder.HorizontalAlignment = HorizontalAlignment.Left;
            _tooltipBorder.VerticalAlignment = VerticalAlignment.Top;
        }

        /// <summary>
        /// Fades the frame and the card from 0 to 1 over 250 ms on every step. If ReduceMotion is
        /// set in the loaded settings, both are set fully opaque at once instead.
        /// </summary>
        private void AnimateHighlightAppearance()
        {
            if (UserSettings.LoadSettings().ReduceMotion)
            {
                _highlightBorder.Opacity = 1;
                _tooltipBorder.Opacity = 1;
                return;
            }

            var highlightTransition = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250));
            var tooltipTransition = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250));

            _highlightBorder.BeginAnimation(UIElement.OpacityProperty, highlightTransition);
            _tooltipBorder.BeginAnimation(UIElement.OpacityProperty, tooltipTransition);
        }

        /// <summary>
        /// Depth-first search of the visual tree that checks each child before descending into it
        /// and returns the first match in that order, or null. Only elements already present in the
        /// visual tree can be found.
        /// </summary>
        private FrameworkElement FindElementByName(string name, DependencyObject parent)
        {
            int childCount = VisualTreeHelper.GetChildrenCount(parent);
            for (int i = 0; i < childCount; i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is FrameworkElement element && element.Name == name)
                    return element;

                var found = FindElementByName(name, child);
                if (found != null) return found;
            }
            return null;
        }

        private void NextButton_Click(object sender, RoutedEventArgs e)
        {
            // ShowCurrentStep handles an index past the end by ending the tour.
            _currentStep++;
            ShowCurrentStep();
        }

        private void SkipButton_Click(object sender, RoutedEventArgs e)
        {
            EndTour();
        }

        /// <summary>
        /// Runs on Skip and on natural completion alike, so a skipped tour is also saved as
        /// completed.
        /// </summary>
        private void EndTour()
        {
            if (_rootGrid != null)
            {
                _rootGrid.Children.Remove(_overlayBorder);
                _rootGrid.Children.Remove(_highlightBorder);
                _rootGrid.Children.Remove(_tooltipBorder);
            }

            // Settings are loaded fresh here, the flag is set, and the result is saved before the
            // tutorial session is ended.
            var settings = UserSettings.LoadSettings();
            settings.FeatureTourCompleted = true;
            UserSettings.SaveSettings(settings);

            TutorialSessionManager.EndTutorial();
        }
    }
}
