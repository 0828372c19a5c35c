/*
 * Adds animated expand and collapse to WPF Expanders: once attached, the Expanded and Collapsed
 * events grow or shrink the content's MaxHeight while fading its Opacity, and timing is scaled by
 * user settings. A click on the header of an open expander is intercepted in the preview phase so
 * the collapse can play out before IsExpanded is set to false. That path marks the expander in
 * SuppressCollapsed so that OnCollapsed doesn't animate a second time. Content heights are cached
 * per expander and refreshed on SizeChanged, and all bookkeeping lives in static collections keyed
 * by expander.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Selmelia.Utilities;

namespace Selmelia.Utilities
{
    public static class ExpanderAnimations
    {
        /// <summary>
        /// Expanders already wired up, so repeated Attach calls on the same instance do not stack
        /// event handlers.
        /// </summary>
        private static readonly HashSet<Expander> Attached = new HashSet<Expander>();
        /// <summary>
        /// Last known content height per expander, used as the animation target or start; zero
        /// entries are ignored by GetFinalHeight.
        /// </summary>
        private static readonly Dictionary<Expander, double> CachedHeights = new Dictionary<Expander, double>();
        /// <summary>
        /// Expanders whose next Collapsed event must be skipped because AnimateCollapseThenToggle
        /// has already played the collapse animation.
        /// </summary>
        private static readonly HashSet<Expander> SuppressCollapsed = new HashSet<Expander>();

        /// <summary>
        /// Forces the next GetFinalHeight call to re-read or re-measure the content, for callers
        /// whose content changed size.
        /// </summary>
        public static void InvalidateCachedHeight(Expander exp)
        {
            if (exp == null) return;
            CachedHeights.Remove(exp);
        }

        /// <summary>
        /// Hooks the animations onto one expander; a null or already attached expander is ignored.
        /// </summary>
        public static void Attach(Expander exp)
        {
            if (exp == null) return;
            if (Attached.Contains(exp)) return;
            Attached.Add(exp);

            exp.Expanded += OnExpanded;
            exp.Collapsed += OnCollapsed;
            AttachHeaderInterception(exp);

            // The header ToggleButton comes from the template, which may not exist yet at attach
            // time, so the lookup is repeated on Loaded.
            exp.Loaded += (s, e) => AttachHeaderInterception(exp);
            // Unloading removes the expander's bookkeeping entries; the event subscriptions made
            // above stay on the instance.
            exp.Unloaded += (s, e) =>
            {
                Attached.Remove(exp);
                CachedHeights.Remove(exp);
            };
        }

        /// <summary>
        /// Walks the whole visual tree below root depth-first and attaches every Expander found,
        /// including expanders nested inside other expanders.
        /// </summary>
        public static void AttachToDescendants(DependencyObject root)
        {
            if (root == null) return;
            int count = VisualTreeHelper.GetChildrenCount(root);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(root, i);
                if (child is Expander exp) Attach(exp);
                AttachToDescendants(child);
            }
        }

        /// <summary>
        /// Applies the template first so the first ToggleButton in the visual tree can be found;
        /// the remove-then-add keeps a single subscription however often this runs.
        /// </summary>
        private static void AttachHeaderInterception(Expander exp)
        {
            try
            {
                exp.ApplyTemplate();
                var toggle = FindDescendant<ToggleButton>(exp);
                if (toggle == null) return;
                toggle.PreviewMouseLeftButtonDown -= HeaderToggle_PreviewMouseLeftButtonDown;
                toggle.PreviewMouseLeftButtonDown += HeaderToggle_PreviewMouseLeftButtonDown;
            }
            catch { }
        }

        /// <summary>
        /// Takes over only the closing click: with reduced motion on, or when the expander is
        /// closed, the toggle handles the click normally and the expand animation runs from
        /// OnExpanded.
        /// </summary>
        private static void HeaderToggle_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            try
            {
                if (!(sender is DependencyObject dobj)) return;
                var exp = FindAncestor<Expander>(dobj);
                if (exp == null) return;

                if (GetReduceMotion()) return;
                if (!exp.IsExpanded) return;

                // Marking the event handled stops the ToggleButton from flipping IsExpanded
                // immediately; the animation sets it later.
                e.Handled = true;
                AnimateCollapseThenToggle(exp);
            }
            catch { }
        }

        /// <summary>
        /// Depth-first search that returns the first match in child order, checking each child
        /// before descending into it.
        /// </summary>
        private static T FindDescendant<T>(DependencyObject start) where T : DependencyObject
        {
            if (start == null) return null;
            int count = VisualTreeHelper.GetChildrenCount(start);
            for (int i = 0; i < count; i++)
            {
                var child = VisualTreeHelper.GetChild(start, i);
                if (child is T found) return found;
                var deep = FindDescendant<T>(child);
                if (deep != null) return deep;
            }
            return null;
        }

        /// <summary>
        /// Walks up visual parents and includes the start element itself, so a match on the start
        /// is returned unchanged.
        /// </summary>
        private static T FindAncestor<T>(DependencyObject current) where T : DependencyObject
        {
            while (current != null)
            {
                if (current is T t) return t;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private static void OnExpanded(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is Expander exp)) return;
                if (!(exp.Content is FrameworkElement content)) return;

                // Deferred to Loaded priority so the newly visible content has a chance to be laid
                // out before its height is read.
                content.Dispatcher.BeginInvoke(new Action(() =>
                {
                    try
                    {
                        bool reduce = GetReduceMotion();
                        double speed = GetSpeed();

                        // Passing null removes any running MaxHeight or Opacity animation, for
                        // example a collapse still in progress, so the new one starts cleanly.
                        content.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                        content.BeginAnimation(UIElement.OpacityProperty, null);

                        content.Visibility = Visibility.Visible;

                        double target = GetFinalHeight(exp, content);
                        if (reduce)
                        {
                            content.Opacity = 1;
                            // With reduced motion the content is shown at full opacity with no
                            // height limit at once.
                            content.ClearValue(FrameworkElement.MaxHeightProperty);
                            content.UpdateLayout();
                            return;
                        }

                        content.Opacity = 0;
                        content.MaxHeight = 0;
                        var previousCache = content.CacheMode;
                        // The content is cached as a bitmap while animating and the previous
                        // CacheMode is restored when the height animation ends.
                        content.CacheMode = new BitmapCache();

                        // Grows MaxHeight from 0 to the measured height; at speed 0.5 this takes
                        // 150 ms while the fade takes 130 ms.
                        var heightAnim = new DoubleAnimation
                        {
                            From = 0,
                            To = Math.Max(0, target),
                            Duration = TimeSpan.FromMilliseconds(300 * speed),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                        };
                        // Removing the animation and MaxHeight afterwards lets the content resize
                        // freely instead of staying capped at the animated height.
                        heightAnim.Completed += (s, args) =>
                        {
                            content.BeginAnimation(FrameworkElement.MaxHeightProperty, null);
                            content.ClearValue(FrameworkElement.MaxHeightProperty);
                            content.CacheMode = previousCache;
                        };

                        var fadeAnim = new DoubleAnimation
                        {
                            From = 0,
                            To = 1,
                            Duration = TimeSpan.FromMilliseconds(260 * speed),
                            EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseOut },
                        };

                        content.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                        content.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
                    }
                    catch { }
                }), DispatcherPriority.Loaded);
            }
            catch { }
        }

        /// <summary>
        /// Animates collapses not started from the header, such as code setting IsExpanded to
        /// false.
        /// </summary>
        private static void OnCollapsed(object sender, RoutedEventArgs e)
        {
            try
            {
                if (!(sender is Expander exp)) return;
                if (SuppressCollapsed.Contains(exp))
                {
                    SuppressCollapsed.Remove(exp);
                    return;
                }

                if (!(exp.Content is FrameworkElement content)) return;

                bool reduce = GetReduceMotion();
                double speed = GetSpeed();

                // If no height is known, falls back to ActualHeight, then RenderSize, then 1, so
                // the animation always has a positive start.
                double start = GetFinalHeight(exp, content);
                if (start < 1)
                {
                    start = content.ActualHeight > 0 ? content.ActualHeight :
                            content.RenderSize.Height > 0 ? content.RenderSize.Height : 1;
                }

                if (reduce)
                {
                    content.ClearValue(FrameworkElement.MaxHeightProperty);
                    content.Opacity = 1;
                    return;
                }

                var previousCache = content.CacheMode;
                content.CacheMode = new BitmapCache();

                var heightAnim = new DoubleAnimation
                {
                    From = start,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(260 * speed),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
                };
                var fadeAnim = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(220 * speed),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
                };

                // Resets MaxHeight and Opacity so the next expand starts from a clean state.
                heightAnim.Completed += (s, args) =>
                {
                    content.ClearValue(FrameworkElement.MaxHeightProperty);
                    content.Opacity = 1;
                    content.CacheMode = previousCache;
                };

                content.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                content.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
            }
            catch { }
        }

        /// <summary>
        /// Plays the collapse first and sets IsExpanded to false only when the height animation
        /// completes.
        /// </summary>
        private static void AnimateCollapseThenToggle(Expander exp)
        {
            try
            {
                // _isAnimating is one static flag, so while any expander is running this collapse,
                // header clicks on every expander are swallowed without effect.
                if (_isAnimating) return;
                if (!(exp.Content is FrameworkElement content))
                {
                    // Content that is not a FrameworkElement cannot be animated, so the expander
                    // simply closes.
                    exp.IsExpanded = false;
                    return;
                }

                double speed = GetSpeed();
                _isAnimating = true;
                var previousCache = content.CacheMode;
                content.CacheMode = new BitmapCache();

                var heightAnim = new DoubleAnimation
                {
                    From = Math.Max(1, GetFinalHeight(exp, content)),
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(260 * speed),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
                };
                var fadeAnim = new DoubleAnimation
                {
                    From = 1,
                    To = 0,
                    Duration = TimeSpan.FromMilliseconds(220 * speed),
                    EasingFunction = new QuadraticEase { EasingMode = EasingMode.EaseIn },
                };

                heightAnim.Completed += (s, e) =>
                {
                    try
                    {
                        content.ClearValue(FrameworkElement.MaxHeightProperty);
                        content.Opacity = 1;
                        // Added before IsExpanded changes so the Collapsed event raised by that
                        // assignment is skipped by OnCollapsed.
                        SuppressCollapsed.Add(exp);
                        exp.IsExpanded = false;
                        content.CacheMode = previousCache;
                    }
                    finally { _isAnimating = false; }
                };

                content.BeginAnimation(FrameworkElement.MaxHeightProperty, heightAnim);
                content.BeginAnimation(UIElement.OpacityProperty, fadeAnim);
            }
            catch { }
        }

        /// <summary>
        /// Returns a cached positive height when present, otherwise ActualHeight, otherwise a
        /// measurement at the available width with unlimited height.
        /// </summary>
        private static double GetFinalHeight(Expander exp, FrameworkElement content)
        {
            try
            {
                if (CachedHeights.TryGetValue(exp, out var cached) && cached > 0) return cached;
                double h = content.ActualHeight;
                if (h <= 0)
                {
                    double available = GetAvailableWidth(exp, content);
                    content.Measure(new Size(available, double.PositiveInfinity));
                    h = content.DesiredSize.Height;
                }
                if (h > 0) CachedHeights[exp] = h;
                // Subscribes the content once to SizeChanged so the cache follows later size
                // changes.
                content.SizeChanged -= Content_SizeChanged;
                content.SizeChanged += Content_SizeChanged;
                return Math.Max(0, h);
            }
            catch { return Math.Max(0, content.ActualHeight); }
        }

        /// <summary>
        /// Tries the content's width, then the expander's, then the nearest ancestor with a width;
        /// with none, it uses 40 percent of the primary screen, 768 for a 1920-wide screen.
        /// </summary>
        private static double GetAvailableWidth(Expander exp, FrameworkElement content)
        {
            if (content.ActualWidth > 0) return content.ActualWidth;
            if (exp.ActualWidth > 0) return exp.ActualWidth;
            FrameworkElement parentFe = VisualTreeHelper.GetParent(exp) as FrameworkElement;
            while (parentFe != null)
            {
                if (parentFe.ActualWidth > 0) return parentFe.ActualWidth;
                parentFe = VisualTreeHelper.GetParent(parentFe) as FrameworkElement;
            }
            return SystemParameters.PrimaryScreenWidth * 0.40;
        }

        /// <summary>
        /// Stores the content's new height under its nearest Expander ancestor; a zero height is
        /// stored but GetFinalHeight skips it.
        /// </summary>
        private static void Content_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            try
            {
                if (sender is FrameworkElement fe)
                {
                    var exp = FindAncestor<Expander>(fe);
                    if (exp != null) CachedHeights[exp] = Math.Max(0, fe.ActualHeight);
                }
            }
            catch { }
        }

        /// <summary>
        /// Reads settings on every call; a multiplier outside the open range 0 to 10 falls back to
        /// 1.0, so 2.0 stretches the 260 ms collapse to 520 ms.
        /// </summary>
        private static double GetSpeed()
        {
            try
            {
                var settings = UserSettings.LoadSettings();
                return (settings.AnimationSpeed > 0 && settings.AnimationSpeed < 10) ? settings.AnimationSpeed : 1.0;
            }
            catch { return 1.0; }
        }

        /// <summary>
        /// If settings cannot be loaded, animations stay on.
        /// </summary>
        private static bool GetReduceMotion()
        {
            try { return UserSettings.LoadSettings().ReduceMotion; }
            catch { return false; }
        }

        /// <summary>
        /// Shared by all expanders; set in AnimateCollapseThenToggle and cleared when its height
        /// animation completes.
        /// </summary>
        private static bool _isAnimating = false;
    }
}
