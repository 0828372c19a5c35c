/*
 * Keeps an editable ComboBox from showing its text as selected when it loads, gets focus, changes
 * item, or opens and closes its drop-down, while keeping any selection the user makes by clicking
 * into the text. Setting SuppressAutoHighlight to true hooks six ComboBox events and, once the
 * template is found, the SelectionChanged event of the inner PART_EditableTextBox; setting it
 * false unhooks them. State for each combo lives in private attached properties: a flag that
 * blocks double hooking, the cached text box, and WasTextClick, which PreviewMouseDown sets and
 * DropDownClosed resets. Every clearing path collapses the selection to a caret after the last
 * character.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace Selmelia.Utilities
{
    /// <summary>
    /// Provides attached properties to control text highlighting behavior in ComboBox controls.
    /// Removes the default select-all-on-click behavior in editable ComboBoxes.
    /// </summary>
    public static class ComboBoxHighlightBehavior
    {
        /// <summary>
        /// Identifies the SuppressAutoHighlight attached property.
        /// </summary>
        public static readonly DependencyProperty SuppressAutoHighlightProperty =
            DependencyProperty.RegisterAttached(
                "SuppressAutoHighlight",
                typeof(bool),
                typeof(ComboBoxHighlightBehavior),
                new PropertyMetadata(false, OnSuppressAutoHighlightChanged));

        /// <summary>
        /// Cache of the template's text box, so handlers skip a fresh template lookup and its
        /// SelectionChanged is subscribed once.
        /// </summary>
        private static readonly DependencyProperty EditableTextBoxProperty =
            DependencyProperty.RegisterAttached(
                "EditableTextBox",
                typeof(TextBox),
                typeof(ComboBoxHighlightBehavior));

        /// <summary>
        /// True while the latest mouse-down landed inside the text box; handlers that check it
        /// leave the user's selection alone, and DropDownClosed resets it.
        /// </summary>
        private static readonly DependencyProperty WasTextClickProperty =
            DependencyProperty.RegisterAttached(
                "WasTextClick",
                typeof(bool),
                typeof(ComboBoxHighlightBehavior),
                new PropertyMetadata(false));

        /// <summary>
        /// Guards Attach and Detach, so repeated true or false values never subscribe twice or
        /// unsubscribe twice.
        /// </summary>
        private static readonly DependencyProperty IsAttachedProperty =
            DependencyProperty.RegisterAttached(
                "IsAttached",
                typeof(bool),
                typeof(ComboBoxHighlightBehavior),
                new PropertyMetadata(false));

        /// <summary>
        /// Gets the SuppressAutoHighlight value of the attached property.
        /// </summary>
        public static bool GetSuppressAutoHighlight(DependencyObject obj)
        {
            return (bool)obj.GetValue(SuppressAutoHighlightProperty);
        }

        /// <summary>
        /// Sets the SuppressAutoHighlight value of the attached property.
        /// </summary>
        public static void SetSuppressAutoHighlight(DependencyObject obj, bool value)
        {
            obj.SetValue(SuppressAutoHighlightProperty, value);
        }

        private static TextBox GetEditableTextBox(DependencyObject obj)
        {
            return (TextBox)obj.GetValue(EditableTextBoxProperty);
        }

        /// <summary>
        /// Null clears the local value instead of storing null, which returns the property to its
        /// default.
        /// </summary>
        private static void SetEditableTextBox(DependencyObject obj, TextBox value)
        {
            if (value == null)
                obj.ClearValue(EditableTextBoxProperty);
            else
                obj.SetValue(EditableTextBoxProperty, value);
        }

        private static bool GetWasTextClick(DependencyObject obj)
        {
            return (bool)obj.GetValue(WasTextClickProperty);
        }

        private static void SetWasTextClick(DependencyObject obj, bool value)
        {
            obj.SetValue(WasTextClickProperty, value);
        }

        private static bool GetIsAttached(DependencyObject obj)
        {
            return (bool)obj.GetValue(IsAttachedProperty);
        }

        private static void SetIsAttached(DependencyObject obj, bool value)
        {
            obj.SetValue(IsAttachedProperty, value);
        }

        private static void OnSuppressAutoHighlightChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            // Targets that are not ComboBoxes accept the property but get no behavior.
            if (!(d is ComboBox combo))
                return;

            if ((bool)e.NewValue)
                Attach(combo);
            else
                Detach(combo);
        }

        private static void Attach(ComboBox combo)
        {
            if (GetIsAttached(combo))
                return;

            // The text box is not looked up here; Loaded or the first clearing call finds it
            // through the template.
            combo.Loaded += Combo_Loaded;
            combo.DropDownOpened += Combo_DropDownOpened;
            combo.DropDownClosed += Combo_DropDownClosed;
            combo.SelectionChanged += Combo_SelectionChanged;
            combo.PreviewMouseDown += Combo_PreviewMouseDown;
            combo.GotKeyboardFocus += Combo_GotKeyboardFocus;

            SetIsAttached(combo, true);
        }

        private static void Detach(ComboBox combo)
        {
            if (!GetIsAttached(combo))
                return;

            combo.Loaded -= Combo_Loaded;
            combo.DropDownOpened -= Combo_DropDownOpened;
            combo.DropDownClosed -= Combo_DropDownClosed;
            combo.SelectionChanged -= Combo_SelectionChanged;
            combo.PreviewMouseDown -= Combo_PreviewMouseDown;
            combo.GotKeyboardFocus -= Combo_GotKeyboardFocus;

            // The text box handler is removed and the cache cleared, so a later lookup subscribes
            // again instead of finding a stale cache.
            var textBox = GetEditableTextBox(combo);
            if (textBox != null)
            {
                textBox.SelectionChanged -= TextBox_SelectionChanged;
            }
            SetEditableTextBox(combo, null);

            SetIsAttached(combo, false);
        }

        private static void Combo_Loaded(object sender, RoutedEventArgs e)
        {
            if (sender is ComboBox combo)
            {
                // Loaded finds and hooks the text box, then schedules a clear for the text the
                // combo starts with.
                EnsureEditableTextBox(combo);
                ClearSelection(combo);
            }
        }

        private static void Combo_DropDownOpened(object sender, EventArgs e)
        {
            if (sender is ComboBox combo && combo.IsEditable)
            {
                if (!GetWasTextClick(combo))
                    ClearSelectionImmediate(combo);
            }
        }

        private static void Combo_DropDownClosed(object sender, EventArgs e)
        {
            if (sender is ComboBox combo && combo.IsEditable)
            {
                // Closing the drop-down ends any text-click session, so the flag is reset before
                // the forced clear and later events clear again.
                SetWasTextClick(combo, false);
                ClearSelectionImmediate(combo);
            }
        }

        private static void Combo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.IsEditable)
            {
                if (!GetWasTextClick(combo))
                    ClearSelectionImmediate(combo);
            }
        }

        private static void Combo_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (sender is not ComboBox combo || !combo.IsEditable)
                return;

            // OriginalSource is the element actually hit, which may lie deep inside the template;
            // clicks on the toggle button or elsewhere count as non-text.
            bool clickedText = IsWithinEditableTextBox(combo, e.OriginalSource as DependencyObject);
            SetWasTextClick(combo, clickedText);

            // A click outside the text schedules a deferred clear that runs after the click's own
            // handling.
            if (!clickedText)
                ClearSelection(combo);
        }

        private static void Combo_GotKeyboardFocus(object sender, System.Windows.Input.KeyboardFocusChangedEventArgs e)
        {
            if (sender is ComboBox combo && combo.IsEditable)
            {
                if (!GetWasTextClick(combo))
                    ClearSelection(combo);
            }
        }

        private static void EnsureEditableTextBox(ComboBox combo)
        {
            if (!combo.IsEditable)
                return;

            if (GetEditableTextBox(combo) != null)
                return;

            // ApplyTemplate builds the template's visual tree if it is not built yet, so FindName
            // can locate the named part.
            combo.ApplyTemplate();

            // FindName resolves names in the template's namescope, so the combo is passed as the
            // templated parent.
            if (combo.Template?.FindName("PART_EditableTextBox", combo) is TextBox textBox)
            {
                textBox.SelectionChanged += TextBox_SelectionChanged;
                SetEditableTextBox(combo, textBox);
            }
        }

        private static void TextBox_SelectionChanged(object sender, RoutedEventArgs e)
        {
            if (sender is not TextBox textBox)
                return;

            // The sender is the text box, so the owning combo is found by walking up the visual
            // tree.
            var combo = FindParentComboBox(textBox);
            // Acts only while the owning combo still has the behavior turned on.
            if (combo != null && GetSuppressAutoHighlight(combo))
            {
                // If the user clicked on the text, respect their selection
                if (GetWasTextClick(combo))
                    return;

                // If there's a selection and user didn't click on text, clear it
                if (textBox.SelectionLength > 0)
                {
                    // Setting SelectionLength here raises SelectionChanged again, but then the
                    // length is 0, so nothing more happens. Example: "Apple" fully selected
                    // becomes a caret at index 5.
                    textBox.SelectionLength = 0;
                    textBox.SelectionStart = textBox.Text?.Length ?? 0;
                }
            }
        }

        private static ComboBox FindParentComboBox(DependencyObject child)
        {
            // Starts at the child itself, so a ComboBox passed in is returned directly; returns
            // null when no ancestor is a ComboBox.
            var current = child;
            while (current != null)
            {
                if (current is ComboBox combo)
                    return combo;
                current = VisualTreeHelper.GetParent(current);
            }
            return null;
        }

        private static bool IsWithinEditableTextBox(ComboBox combo, DependencyObject source)
        {
            // If nothing is cached yet, falls back to a template lookup, which also caches and
            // hooks the text box.
            var textBox = GetEditableTextBox(combo) ?? FindEditableTextBox(combo);
            if (textBox == null || source == null)
                return false;

            DependencyObject? current = source;
            while (current != null)
            {
                // Compares by reference: the source counts only if it is the text box itself or
                // one of its visual descendants.
                if (ReferenceEquals(current, textBox))
                    return true;

                current = VisualTreeHelper.GetParent(current);
            }

            return false;
        }

        private static TextBox? FindEditableTextBox(ComboBox combo)
        {
            combo.ApplyTemplate();
            if (combo.Template?.FindName("PART_EditableTextBox", combo) is not TextBox textBox)
                return null;

            // Subscribes only when nothing was cached, so repeated lookups never add a second
            // handler.
            if (GetEditableTextBox(combo) == null)
                textBox.SelectionChanged += TextBox_SelectionChanged;

            SetEditableTextBox(combo, textBox);
            return textBox;
        }

        private static void ClearSelection(ComboBox combo)
        {
            if (!combo.IsEditable)
                return;

            var textBox = GetEditableTextBox(combo) ?? FindEditableTextBox(combo);
            // The clear is posted at Background priority, which runs after input and render work,
            // so it lands after any selection the control applies itself.
            if (textBox != null)
            {
                // Clear selection after a brief delay to override any default behavior
                combo.Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
                {
                    // Moves the caret to the end of the text; with "Apple", SelectionStart becomes
                    // 5 and nothing is selected.
                    textBox.SelectionStart = textBox.Text?.Length ?? 0;
                    textBox.SelectionLength = 0;
                }));
            }
        }

        private static void ClearSelectionImmediate(ComboBox combo)
        {
            if (!combo.IsEditable)
                return;

            var textBox = GetEditableTextBox(combo) ?? FindEditableTextBox(combo);
            if (textBox != null)
            {
                // Clears at once, then again at Input priority to catch a selection applied later
                // in the same event sequence.
                textBox.SelectionLength = 0;
                textBox.SelectionStart = textBox.Text?.Length ?? 0;
                // Also clear after dispatcher to catch any delayed selection
                combo.Dispatcher.BeginInvoke(DispatcherPriority.Input, new Action(() =>
                {
                    // The deferred pass reads the flag again, so a text click that arrives before
                    // it runs keeps its selection.
                    if (!GetWasTextClick(combo))
                    {
                        textBox.SelectionLength = 0;
                        textBox.SelectionStart = textBox.Text?.Length ?? 0;
                    }
                }));
            }
        }
    }
}
