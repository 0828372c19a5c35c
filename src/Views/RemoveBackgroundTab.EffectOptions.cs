/*
 * Handles the effect option controls of the background-removal tab: shadow, colour adjustment,
 * reflection, outline and motion echo. Checkbox handlers check the licence tier, show or hide the
 * effect's option panel, rerun RunPostProcessingPipeline when _rawResultImage exists, and record
 * the step with SaveCurrentState. Slider handlers refresh their value labels at once but defer the
 * pipeline run through a per-effect DispatcherTimer created on first use, so a drag ends in one
 * rerun. While _isRestoringState is set, the licence gates are skipped and no state is recorded,
 * so reapplying control values from a saved state neither prompts nor records new steps.
 */
using System;
using System.Drawing;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
using Selmelia.Utilities;
using System.Windows.Input;
using Selmelia.Views;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;
using System.Windows.Media.Animation;
using WpfPoint = System.Windows.Point;
using SDPoint = System.Drawing.Point;
using SDRectangle = System.Drawing.Rectangle;
using SDColor = System.Drawing.Color;
using SDBitmap = System.Drawing.Bitmap;
using WpfColor = System.Windows.Media.Color;
using WpfRect = System.Windows.Rect;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : UserControl
    {
        /// <summary>
        /// Shows or hides the shadow slider panel through MaxHeight and Opacity rather than
        /// Visibility. A MaxHeight of 0 collapses it, and PositiveInfinity lets it size to its
        /// content.
        /// </summary>
        private void AnimateShadowSliders(bool show)
        {
            if (shadowSlidersPanel == null) return;

            // ReduceMotion is read from the settings on each call; when it is set, the panel jumps
            // straight to its final state with no animation.
            var settings = UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                // Passing null removes any running or held animation; without this, an animation
                // holding its end value would keep overriding the local values assigned next.
                shadowSlidersPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                shadowSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                shadowSlidersPanel.MaxHeight = show ? double.PositiveInfinity : 0;
                shadowSlidersPanel.Opacity = show ? 1.0 : 0.0;
                return;
            }

            // Any animation left from the previous toggle is dropped before the new one starts, so
            // MaxHeight and Opacity go back to plain local values.
            shadowSlidersPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            shadowSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (show)
            {
                // On show the panel gets its full height at once, and only the opacity animates,
                // from 0 to 1 over 250 ms.
                shadowSlidersPanel.MaxHeight = double.PositiveInfinity;
                shadowSlidersPanel.Opacity = 0.0;

                var opacityAnim = new DoubleAnimation(0, 1,
                    TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = new QuadraticEase
                        { EasingMode = EasingMode.EaseOut }
                };
                // When the fade-in ends, the animation is removed and Opacity is set to 1 as a
                // local value, so the value no longer comes from the finished animation and later
                // direct assignments take effect.
                opacityAnim.Completed += (s, e) =>
                {
                    shadowSlidersPanel.BeginAnimation(
                        UIElement.OpacityProperty, null);
                    shadowSlidersPanel.Opacity = 1.0;
                };
                shadowSlidersPanel.BeginAnimation(
                    UIElement.OpacityProperty, opacityAnim);
            }
            else
            {
                // On hide the panel keeps its height while it fades out over 200 ms, so controls
                // below it do not move until the fade is done.
                var opacityAnim = new DoubleAnimation(1, 0,
                    TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new QuadraticEase
                        { EasingMode = EasingMode.EaseIn }
                };
                opacityAnim.Completed += (s, e) =>
                {
                    shadowSlidersPanel.BeginAnimation(
                        UIElement.OpacityProperty, null);
                    shadowSlidersPanel.Opacity = 0.0;
                    // The panel collapses only here, after the fade, so its space is given up once
                    // it is already invisible.
                    shadowSlidersPanel.MaxHeight = 0;
                };
                shadowSlidersPanel.BeginAnimation(
                    UIElement.OpacityProperty, opacityAnim);
            }
        }

        // EventHandlers
        private void ShadowSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // The null checks are there because ValueChanged can fire while the XAML is still
            // setting initial slider values, before every named element is assigned. The int cast
            // truncates, so 12.8 shows as 12.
            if (txtShadowBlur != null && sliderShadowBlur != null)
                txtShadowBlur.Text = ((int)sliderShadowBlur.Value).ToString();
            if (txtShadowOpacity != null && sliderShadowOpacity != null)
                txtShadowOpacity.Text = $"{(int)sliderShadowOpacity.Value}%";

            // Labels update even with no result image or with the shadow unchecked; only the
            // costly rerun is skipped in those cases.
            if (_rawResultImage == null || chkAddShadow?.IsChecked != true) return;

            // Debounce 80ms — không freeze UI khi slider kéo nhanh
            if (_shadowSliderDebounceTimer == null)
            {
                // The timer is created once, on the first change that needs a rerun, so its Tick
                // handler is attached only once.
                _shadowSliderDebounceTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(80)
                };
                _shadowSliderDebounceTimer.Tick += (s, args) =>
                {
                    // Stopping inside Tick makes each burst of changes end in a single run,
                    // instead of a run every 80 ms.
                    _shadowSliderDebounceTimer.Stop();
                    RunPostProcessingPipeline(false, false, true);
                    if (!_isRestoringState) SaveCurrentState("Adjust Shadow");
                };
            }
            // Restarting on every change pushes the run back: changes at 0, 30 and 60 ms lead to
            // one pipeline run at about 140 ms.
            _shadowSliderDebounceTimer.Stop();
            _shadowSliderDebounceTimer.Start();
        }

        // ========================================================
        // EVENT HANDLERS — Color Adjustment
        // ========================================================
        private void AdjustmentSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            // All three colour labels are refreshed whatever the sender, so each stays in step
            // with its slider.
            if (txtBrightness != null && sliderBrightness != null)
                txtBrightness.Text = ((int)sliderBrightness.Value).ToString();

            if (txtContrast != null && sliderContrast != null)
                txtContrast.Text = ((int)sliderContrast.Value).ToString();

            if (txtSaturation != null && sliderSaturation != null)
                txtSaturation.Text = ((int)sliderSaturation.Value).ToString();

            // Colour adjustment has no checkbox, so any loaded result image is enough to schedule
            // a rerun.
            if (_rawResultImage == null) return;

            if (_adjustmentSliderDebounceTimer == null)
            {
                // This timer is separate from the shadow one, so moving a colour slider does not
                // postpone a pending shadow rerun, and the reverse.
                _adjustmentSliderDebounceTimer = new System.Windows.Threading.DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(80)
                };
                _adjustmentSliderDebounceTimer.Tick += (s, args) =>
                {
                    _adjustmentSliderDebounceTimer.Stop();
                    // bustCache: false ensures we don't redo the expensive background removal on every slider drag
                    // restoreZoom: true ensures the user's current view is maintained while adjusting brightness
                    RunPostProcessingPipeline(false, false, true);
                    if (!_isRestoringState) SaveCurrentState("Adjust Colors");
                };
            }
            _adjustmentSliderDebounceTimer.Stop();
            _adjustmentSliderDebounceTimer.Start();
        }

        private void chkAddReflection_Changed(object sender, RoutedEventArgs e)
        {
            // Turning reflection on needs the Pro tier. The check is skipped while a saved state
            // is being restored, and turning the effect off is never blocked.
            if (chkAddReflection?.IsChecked == true && !_isRestoringState && !LicenseGateHelper.IsProOrHigher())
            {
                // The box is reverted before the prompt is shown, and the early return leaves the
                // panel, the image and the recorded states untouched.
                chkAddReflection.IsChecked = false;
                LicenseGateHelper.ShowUpgradePrompt("Add Reflection", "Pro", Window.GetWindow(this));
                return;
            }
            bool show = chkAddReflection?.IsChecked == true;
            AnimateReflectionSliders(show);
            
            // With no result image, the toggle only shows or hides the panel, but the step is
            // still recorded below.
            if (_rawResultImage != null)
            {
                RunPostProcessingPipeline(false, false, true);
            }
            if (!_isRestoringState) SaveCurrentState("Toggle Reflection");
        }

        /// <summary>
        /// Uses the same show and hide sequence as AnimateShadowSliders, applied to
        /// reflectionSlidersPanel.
        /// </summary>
        private void AnimateReflectionSliders(bool show)
        {
            if (reflectionSlidersPanel == null) return;

            var settings = UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                reflectionSlidersPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                reflectionSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                reflectionSlidersPanel.MaxHeight = show ? double.PositiveInfinity : 0;
                reflectionSlidersPanel.Opacity = show ? 1.0 : 0.0;
                return;
            }

            reflectionSlidersPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            reflectionSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (show)
            {
                reflectionSlidersPanel.MaxHeight = double.PositiveInfinity;
                reflectionSlidersPanel.Opacity = 0;
                var opacityAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                opacityAnim.Completed += (s, e) => {
                    reflectionSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    reflectionSlidersPanel.Opacity = 1.0;
                };
                reflectionSlidersPanel.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            }
            else
            {
                var opacityAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                opacityAnim.Completed += (s, e) => {
                    reflectionSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    reflectionSlidersPanel.Opacity = 0;
                    reflectionSlidersPanel.MaxHeight = 0;
                };
                reflectionSlidersPanel.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            }
        }

        private void ReflectionSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtReflectionOpacity != null && sliderReflectionOpacity != null)
                txtReflectionOpacity.Text = $"{(int)sliderReflectionOpacity.Value}%";
            if (txtReflectionOffset != null && sliderReflectionOffset != null)
                txtReflectionOffset.Text = ((int)sliderReflectionOffset.Value).ToString();

            // Reruns are skipped while the reflection is unchecked, though the labels above still
            // follow the sliders.
            if (_rawResultImage == null || chkAddReflection?.IsChecked != true) return;

            if (_reflectionSliderDebounceTimer == null)
            {
                // The reflection debounce is 100 ms, slightly longer than the 80 ms used for the
                // shadow and colour sliders.
                _reflectionSliderDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                _reflectionSliderDebounceTimer.Tick += (s, args) =>
                {
                    _reflectionSliderDebounceTimer.Stop();
                    RunPostProcessingPipeline(false, false, true);
                    if (!_isRestoringState) SaveCurrentState("Adjust Reflection");
                };
            }
            _reflectionSliderDebounceTimer.Stop();
            _reflectionSliderDebounceTimer.Start();
        }

        private void chkAddOutline_Changed(object sender, RoutedEventArgs e)
        {
            // Outline is gated at the Basic tier instead of Pro; otherwise the flow matches the
            // reflection toggle.
            if (chkAddOutline?.IsChecked == true && !_isRestoringState && !LicenseGateHelper.IsBasicOrHigher())
            {
                chkAddOutline.IsChecked = false;
                LicenseGateHelper.ShowUpgradePrompt("Add Outline", "Basic", Window.GetWindow(this));
                return;
            }
            bool show = chkAddOutline?.IsChecked == true;
            AnimateOutlineSliders(show);
            
            if (_rawResultImage != null)
            {
                RunPostProcessingPipeline(false, false, true);
            }
            if (!_isRestoringState) SaveCurrentState("Toggle Outline");
        }

        /// <summary>
        /// Uses the same show and hide sequence as the shadow and reflection panels, applied to
        /// outlineSlidersPanel.
        /// </summary>
        private void AnimateOutlineSliders(bool show)
        {
            if (outlineSlidersPanel == null) return;

            var settings = UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                outlineSlidersPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                outlineSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                outlineSlidersPanel.MaxHeight = show ? double.PositiveInfinity : 0;
                outlineSlidersPanel.Opacity = show ? 1.0 : 0.0;
                return;
            }

            outlineSlidersPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            outlineSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (show)
            {
                outlineSlidersPanel.MaxHeight = double.PositiveInfinity;
                outlineSlidersPanel.Opacity = 0;
                var opacityAnim = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(250))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                opacityAnim.Completed += (s, e) => {
                    outlineSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    outlineSlidersPanel.Opacity = 1.0;
                };
                outlineSlidersPanel.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            }
            else
            {
                var opacityAnim = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn }
                };
                opacityAnim.Completed += (s, e) => {
                    outlineSlidersPanel.BeginAnimation(UIElement.OpacityProperty, null);
                    outlineSlidersPanel.Opacity = 0;
                    outlineSlidersPanel.MaxHeight = 0;
                };
                outlineSlidersPanel.BeginAnimation(UIElement.OpacityProperty, opacityAnim);
            }
        }

        private void OutlineSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtOutlineThickness != null && sliderOutlineThickness != null)
                txtOutlineThickness.Text = ((int)sliderOutlineThickness.Value).ToString();
            if (txtOutlineOpacity != null && sliderOutlineOpacity != null)
                txtOutlineOpacity.Text = $"{(int)sliderOutlineOpacity.Value}%";

            // Each outline slider change restarts the 100 ms timer, so the outline is redrawn once
            // after the last move.
            if (_rawResultImage == null || chkAddOutline?.IsChecked != true) return;

            if (_outlineSliderDebounceTimer == null)
            {
                _outlineSliderDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                _outlineSliderDebounceTimer.Tick += (s, args) =>
                {
                    _outlineSliderDebounceTimer.Stop();
                    RunPostProcessingPipeline(false, false, true);
                    if (!_isRestoringState) SaveCurrentState("Adjust Outline");
                };
            }
            _outlineSliderDebounceTimer.Stop();
            _outlineSliderDebounceTimer.Start();
        }

        private void outlineColorPreview_Click(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            OpenOutlineColorPicker();
        }

        private void btnOutlineColorPicker_Click(object sender, RoutedEventArgs e)
        {
            OpenOutlineColorPicker();
        }

        /// <summary>
        /// This method is reached from both the colour swatch and the picker button; if the dialog
        /// is cancelled, nothing changes.
        /// </summary>
        private void OpenOutlineColorPicker()
        {
            // The dialog starts from the current _outlineColor. It is owned by the hosting window,
            // so it stays in front of that window while modal.
            var dialog = new ColorPickerDialog(_outlineColor) { Owner = Window.GetWindow(this) };
            
            if (dialog.ShowDialog() == true)
            {
                _outlineColor = dialog.SelectedColor;
                // The swatch and _outlineColor are updated even when no image is loaded or the
                // outline is off, so the chosen colour is kept for later.
                outlineColorPreview.Background = new SolidColorBrush(_outlineColor);
                
                if (_rawResultImage != null && chkAddOutline?.IsChecked == true)
                {
                    // This call runs at once, with no debounce, because a dialog choice arrives as
                    // a single change. Unlike the slider and checkbox paths, it passes false as
                    // the last pipeline argument.
                    RunPostProcessingPipeline(false, false, false);
                    if (!_isRestoringState) SaveCurrentState("Change Outline Color");
                }
            }
        }

        private void chkAddEcho_Changed(object sender, RoutedEventArgs e)
        {
            // Motion echo also requires the Pro tier, with the same revert-and-prompt handling as
            // reflection.
            if (chkAddEcho?.IsChecked == true && !_isRestoringState && !LicenseGateHelper.IsProOrHigher())
            {
                chkAddEcho.IsChecked = false;
                LicenseGateHelper.ShowUpgradePrompt("Motion Echo", "Pro", Window.GetWindow(this));
                return;
            }
            bool show = chkAddEcho?.IsChecked == true;
            AnimateEchoOptions(show);
            
            if (_rawResultImage != null)
            {
                RunPostProcessingPipeline(false, false, true);
            }
            if (!_isRestoringState) SaveCurrentState("Toggle Echo");
        }

        /// <summary>
        /// Unlike the other panels, this one animates MaxHeight itself, from 0 up to a cap of 160.
        /// Both animations are left holding their end values instead of being cleared when they
        /// complete.
        /// </summary>
        private void AnimateEchoOptions(bool show)
        {
            if (echoOptionsPanel == null) return;

            var settings = UserSettings.LoadSettings();
            if (settings.ReduceMotion)
            {
                echoOptionsPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                echoOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);
                echoOptionsPanel.MaxHeight = show ? double.PositiveInfinity : 0;
                echoOptionsPanel.Opacity = show ? 1.0 : 0.0;
                return;
            }

            echoOptionsPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
            echoOptionsPanel.BeginAnimation(UIElement.OpacityProperty, null);

            if (show)
            {
                // While this animation holds, MaxHeight stays at 160 even if the content is
                // taller; the next call to this method clears it.
                var expand = new DoubleAnimation(0, 160,
                    TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut }
                };
                var fadeIn = new DoubleAnimation(0, 1,
                    TimeSpan.FromMilliseconds(200));
                echoOptionsPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, expand);
                echoOptionsPanel.BeginAnimation(UIElement.OpacityProperty, fadeIn);
            }
            else
            {
                // The collapse starts from the current ActualHeight rather than 160, so a panel
                // shorter than the cap starts shrinking straight away instead of pausing.
                var collapse = new DoubleAnimation(
                    echoOptionsPanel.ActualHeight, 0,
                    TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new QuadraticEase
                        { EasingMode = EasingMode.EaseIn }
                };
                // The fade lasts 150 ms, shorter than the 200 ms collapse, so the content is gone
                // before the panel finishes shrinking.
                var fadeOut = new DoubleAnimation(1, 0,
                    TimeSpan.FromMilliseconds(150));
                echoOptionsPanel.BeginAnimation(FrameworkElement.MaxHeightProperty, collapse);
                echoOptionsPanel.BeginAnimation(UIElement.OpacityProperty, fadeOut);
            }
        }

        private void EchoSlider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
        {
            if (txtEchoCopies != null && sliderEchoCopies != null)
                txtEchoCopies.Text = ((int)sliderEchoCopies.Value).ToString();
            if (txtEchoDistance != null && sliderEchoDistance != null)
                txtEchoDistance.Text = ((int)sliderEchoDistance.Value).ToString();
            if (txtEchoOpacity != null && sliderEchoOpacity != null)
                txtEchoOpacity.Text = $"{(int)sliderEchoOpacity.Value}%";

            // The copies, distance and opacity labels update at once; the echo is rerendered only
            // when it is enabled and a result exists.
            if (_rawResultImage == null || chkAddEcho?.IsChecked != true) return;

            // The echo sliders share one 100 ms timer, so moving any of them schedules a single
            // rerun.
            if (_echoSliderDebounceTimer == null)
            {
                _echoSliderDebounceTimer = new DispatcherTimer
                {
                    Interval = TimeSpan.FromMilliseconds(100)
                };
                _echoSliderDebounceTimer.Tick += (s, args) =>
                {
                    _echoSliderDebounceTimer.Stop();
                    RunPostProcessingPipeline(false, false, true);
                    if (!_isRestoringState) SaveCurrentState("Adjust Echo");
                };
            }
            _echoSliderDebounceTimer.Stop();
            _echoSliderDebounceTimer.Start();
        }

        private void cmbEchoDirection_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // A direction change applies immediately, without debounce, and only when echo is
            // enabled and a result image exists; like the colour picker, it passes false as the
            // last argument.
            if (_rawResultImage != null && chkAddEcho?.IsChecked == true)
            {
                RunPostProcessingPipeline(false, false, false);
                if (!_isRestoringState) SaveCurrentState("Change Echo Direction");
            }
        }
    }
}
