/*
 * Runs the deferred work for six debounce timers on the background-removal tab: each tick stops
 * its timer, reruns the post-processing pipeline with the same three flags, and saves the current
 * state under a label naming the adjustment, unless a state restore is in progress. Also declares
 * a snapshot type of sidebar settings and resets the result transition overlay once its fade
 * animation completes.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Selmelia.Views
{
    public partial class RemoveBackgroundTab : UserControl
    {
        private void ShadowSliderDebounceTimer_Tick(object s, EventArgs args)
        {
            // Stopping first keeps the timer from ticking again until something restarts it, so
            // the pipeline runs once rather than on every interval.
            _shadowSliderDebounceTimer.Stop();
            RunPostProcessingPipeline(false, false, true);
            // Skipping the save while _isRestoringState is set keeps a restore from saving a state
            // of its own.
            if (!_isRestoringState) { SaveCurrentState("Adjust Shadow"); }
        }

        private void CropPaddingDebounceTimer_Tick(object? s, System.EventArgs args)
        {
            _cropPaddingDebounceTimer.Stop();
            // Re-apply crop + the rest with freshly-adjusted padding.
            RunPostProcessingPipeline(false, false, true);
            if (!_isRestoringState) SaveCurrentState("Adjust Crop Padding");
        }

        private void ReflectionSliderDebounceTimer_Tick(object s, EventArgs args)
        {
            _reflectionSliderDebounceTimer.Stop();
            RunPostProcessingPipeline(false, false, true);
            if (!_isRestoringState) { SaveCurrentState("Adjust Reflection"); }
        }

        private void OutlineSliderDebounceTimer_Tick(object s, EventArgs args)
        {
            _outlineSliderDebounceTimer.Stop();
            RunPostProcessingPipeline(false, false, true);
            if (!_isRestoringState) { SaveCurrentState("Adjust Outline"); }
        }

        private void EchoSliderDebounceTimer_Tick(object s, EventArgs args)
        {
            _echoSliderDebounceTimer.Stop();
            RunPostProcessingPipeline(false, false, true);
            if (!_isRestoringState) { SaveCurrentState("Adjust Echo"); }
        }

        private void BgBlurDebounceTimer_Tick(object s, EventArgs args)
        {
            // Same stop, rerun and save order as the other handlers; only the timer and the saved
            // label differ.
            _bgBlurDebounceTimer.Stop();
            RunPostProcessingPipeline(false, false, true);
            if (!_isRestoringState) { SaveCurrentState("Adjust Background Blur"); }
        }

        /// <summary>
        /// Every field is nullable, so an instance can carry any subset of the sidebar settings
        /// with the rest left null.
        /// </summary>
        private class SidebarState
        {
            public bool? IsTransparent;
            public bool? IsSolidColor;
            public bool? IsGradient;
            public bool? IsImage;
            public System.Windows.Media.Color? BackgroundColor;
            public System.Windows.Media.Color? GradientStartColor;
            public System.Windows.Media.Color? GradientEndColor;
            public double? GradientAngle;
            public string? BackgroundImagePath;
            public bool? AddShadow;
            public bool? AddOutline;
            public bool? AddReflection;
            public bool? AddEcho;
            public double? ShadowBlur;
            public double? ShadowOpacity;
            public int? OutlineThickness;
            public double? OutlineOpacity;
            public double? ReflectionOpacity;
            public System.Windows.Media.Color? OutlineColor;
            public bool? AutoEnhance;
            public bool? SmartCrop;
            public double? Brightness;
            public double? Contrast;
            public double? Saturation;
            public int? EdgeFeather;
            public int? EdgeSmooth;
            public int? CropPadding;
        }

        private void ResultTransitionAnimation_Completed(object? s, EventArgs ea)
        {
            // Clear animation and hide overlay after transition completes
            imgResultTransition.BeginAnimation(UIElement.OpacityProperty, null);
            imgResultTransition.Visibility = Visibility.Collapsed;
            // Clearing Source means the collapsed overlay no longer holds the previous image.
            imgResultTransition.Source = null;
        }
    }
}
