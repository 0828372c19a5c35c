using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Data;
using System.Windows.Markup;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Each use creates its own TranslationSource, so the returned text follows language changes
    /// and the font-shrink state belongs to that one element.
    /// </summary>
    [MarkupExtensionReturnType(typeof(object))]
    public class TranslateExtension : MarkupExtension
    {
        public string Key { get; set; }

        public TranslateExtension()
        {
        }

        public TranslateExtension(string key)
        {
            Key = key;
        }

        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            // An empty key yields a fixed placeholder with no binding, so that text never changes
            // with the language.
            if (string.IsNullOrEmpty(Key))
            {
                return "[Missing Key]";
            }

            // Try to get the target element for font shrink support
            System.Windows.FrameworkElement targetElement = null;
            if (serviceProvider.GetService(typeof(IProvideValueTarget)) is IProvideValueTarget provideValueTarget)
            {
                // When the target is not a FrameworkElement, the source gets no element and only
                // supplies text, with no font shrinking.
                targetElement = provideValueTarget.TargetObject as System.Windows.FrameworkElement;
            }

            var binding = new Binding
            {
                // Bind to the singleton, but use an intermediary object to trigger updates locally
                Source = new TranslationSource(Key, targetElement), 
                Path = new PropertyPath("TranslatedText"),
                Mode = BindingMode.OneWay
            };

            return binding.ProvideValue(serviceProvider);
        }
    }

    /// <summary>
    /// Helper class to enable trigger updates for specific instances within the centralized LocalizationManager
    /// </summary>
    public class TranslationSource : INotifyPropertyChanged
    {
        private readonly string _key;
        /// <summary>
        /// Held weakly so this source keeps no strong reference to the element; every use checks
        /// TryGetTarget first.
        /// </summary>
        private readonly System.WeakReference<System.Windows.FrameworkElement> _targetElement;
        private bool _isShrunk = false;
        private bool _originalWasLocal = false;
        /// <summary>
        /// A size of zero or less means nothing has been captured, and the shrink step is skipped.
        /// </summary>
        private double _baseFontSize = -1; // -1 = not yet captured

        public TranslationSource(string key, System.Windows.FrameworkElement target = null)
        {
            _key = key;
            if (target != null)
            {
                _targetElement = new System.WeakReference<System.Windows.FrameworkElement>(target);
                target.Loaded += OnTargetLoaded;
                target.Unloaded += OnTargetUnloaded;
            }
            LocalizationManager.LanguageChanged += OnLanguageChanged;
        }

        private void OnTargetLoaded(object sender, System.Windows.RoutedEventArgs e)
        {
            if (sender is System.Windows.FrameworkElement element)
            {
                UpdateFontSize(element);
            }
        }

        private void OnTargetUnloaded(object sender, System.Windows.RoutedEventArgs e)
        {
            // Restore original font size when element is removed from visual tree
            if (sender is System.Windows.FrameworkElement element && _isShrunk)
            {
                RestoreOriginalSize(element);
            }
            // Reset state so next Loaded picks up the correct translated text
            _baseFontSize = -1;
            _isShrunk = false;
            _originalWasLocal = false;
        }

        public string TranslatedText
        {
            get 
            { 
                // Reading the text also re-runs font sizing when the element is loaded, so every
                // binding refresh re-checks the fit.
                var text = LocalizationManager.Instance.Translate(_key);
                if (_targetElement != null && _targetElement.TryGetTarget(out var element) && element.IsLoaded)
                {
                    UpdateFontSize(element);
                }
                return text;
            }
        }

        private void OnLanguageChanged()
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(TranslatedText)));
            
            if (_targetElement != null && _targetElement.TryGetTarget(out var element) && element.IsLoaded)
            {
                UpdateFontSize(element);
            }
        }

        private void UpdateFontSize(System.Windows.FrameworkElement element)
        {
            // For English, always restore original font size
            var currentLang = LocalizationManager.Instance.GetCurrentLanguage();
            // Any "en" prefix, such as "en-US", counts as English; a null language goes through
            // the width check.
            if (currentLang != null && currentLang.StartsWith("en", StringComparison.OrdinalIgnoreCase))
            {
                if (_isShrunk) RestoreOriginalSize(element);
                return;
            }

            var translated = LocalizationManager.Instance.Translate(_key);
            // The width check compares against the key's length, so the ratio depends on how the
            // key is spelled.
            var english = _key; // English word = the key itself
            // An empty key returns here, which also keeps the ratio below from dividing by zero.
            if (string.IsNullOrEmpty(translated) || string.IsNullOrEmpty(english)) return;

            // Capture base font size only on first call or after restore.
            // Once shrunk, we keep recalculating from the SAME base to avoid
            // compounding shrink (e.g. 14→9→6.9→...→min).
            if (!_isShrunk)
            {
                // Only read while not shrunk; after a shrink, the local value is this class's own
                // and would hide the original.
                var localValue = element.ReadLocalValue(System.Windows.Documents.TextElement.FontSizeProperty);
                _originalWasLocal = localValue != System.Windows.DependencyProperty.UnsetValue;

                var currentVal = element.GetValue(System.Windows.Documents.TextElement.FontSizeProperty);
                if (currentVal is double currentSize && !double.IsNaN(currentSize))
                {
                    _baseFontSize = currentSize;
                }
            }

            if (_baseFontSize <= 0) return;

            // Calculate how much wider the translation is
            double ratio = (double)translated.Length / english.Length;

            // Only shrink if the translation is significantly wider:
            // - Ratio > 1.25 (25% wider) AND
            // - At least 5 characters longer (avoid false positives on short words)
            if (ratio > 1.25 && (translated.Length - english.Length) > 5)
            {
                // Scale factor: how much smaller to make the text
                // Inverse ratio * slight boost, clamped to 0.6x minimum (~60% size)
                double scale = english.Length * 1.25 / translated.Length;
                scale = Math.Max(0.6, scale);

                double newSize = _baseFontSize * scale;
                // Floor at 10px for readability (never shrink below this)
                newSize = Math.Max(newSize, 10);
                // Ceiling: never enlarge beyond original
                newSize = Math.Min(newSize, _baseFontSize);

                element.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, newSize);
                _isShrunk = true;
            }
            else if (_isShrunk)
            {
                RestoreOriginalSize(element);
            }
        }

        private void RestoreOriginalSize(System.Windows.FrameworkElement element)
        {
            // A size that was set locally is written back as it was; otherwise the local value is
            // cleared so the style or inherited size applies again.
            if (_originalWasLocal)
            {
                element.SetValue(System.Windows.Documents.TextElement.FontSizeProperty, _baseFontSize);
            }
            else
            {
                element.ClearValue(System.Windows.Documents.TextElement.FontSizeProperty);
            }
            _isShrunk = false;
        }

        public event PropertyChangedEventHandler PropertyChanged;

        ~TranslationSource()
        {
            LocalizationManager.LanguageChanged -= OnLanguageChanged;
        }
    }
}
