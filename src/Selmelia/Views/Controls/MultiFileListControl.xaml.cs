/*
 * Wraps an inner ListView (lvFiles) and mirrors its ItemsSource, SelectedItem and SelectedIndex
 * through dependency properties, so a binding on this control drives the list and the list's
 * selection flows back to the binding. The three selection paths (both property callbacks and the
 * list's SelectionChanged handler) share the _isUpdatingSelection flag, so a change made on one
 * side is not echoed back. Column widths are recomputed on load, on resize and when new items
 * arrive: the second column is fixed and the first fills the rest.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;

using Selmelia.Views.Controls;

namespace Selmelia.Views.Controls
{
    public partial class MultiFileListControl : UserControl
    {
        public static readonly DependencyProperty ItemsSourceProperty =
            DependencyProperty.Register(nameof(ItemsSource), typeof(IEnumerable), typeof(MultiFileListControl),
                new PropertyMetadata(null, OnItemsSourceChanged));

        /// <summary>
        /// Registered as two-way by default, so a plain binding receives selections the user makes
        /// in the list without needing Mode=TwoWay.
        /// </summary>
        public static readonly DependencyProperty SelectedItemProperty =
            DependencyProperty.Register(nameof(SelectedItem), typeof(object), typeof(MultiFileListControl),
                new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, 
                    OnSelectedItemChanged));

        public static readonly DependencyProperty SelectedIndexProperty =
            DependencyProperty.Register(nameof(SelectedIndex), typeof(int), typeof(MultiFileListControl),
                new FrameworkPropertyMetadata(-1, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault,
                    OnSelectedIndexChanged));

        public IEnumerable? ItemsSource
        {
            get => (IEnumerable?)GetValue(ItemsSourceProperty);
            set => SetValue(ItemsSourceProperty, value);
        }

        public object? SelectedItem
        {
            get => GetValue(SelectedItemProperty);
            set => SetValue(SelectedItemProperty, value);
        }

        public int SelectedIndex
        {
            get => (int)GetValue(SelectedIndexProperty);
            set => SetValue(SelectedIndexProperty, value);
        }

        public event SelectionChangedEventHandler? SelectionChanged;

        /// <summary>
        /// Re-entrancy guard for selection syncing. While it is true, the property callbacks skip
        /// syncing and the list handler only forwards its event, which stops an
        /// item-to-index-to-item loop.
        /// </summary>
        private bool _isUpdatingSelection = false;

        public MultiFileListControl()
        {
            InitializeComponent();
        }

        private static void OnItemsSourceChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MultiFileListControl control)
            {
                control.lvFiles.ItemsSource = e.NewValue as IEnumerable;
                // Columns are resized because a new source can arrive before or after layout has
                // set ActualWidth.
                control.ResizeColumns();
            }
        }

        private static void OnSelectedItemChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MultiFileListControl control && !control._isUpdatingSelection)
            {
                control._isUpdatingSelection = true;
                // Setting the list's selection raises lvFiles_SelectionChanged synchronously; the
                // flag makes that handler only forward the event. Reading the index back keeps
                // SelectedIndex in step with the item.
                control.lvFiles.SelectedItem = e.NewValue;
                control.SelectedIndex = control.lvFiles.SelectedIndex;
                control._isUpdatingSelection = false;
            }
        }

        private static void OnSelectedIndexChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            if (d is MultiFileListControl control && !control._isUpdatingSelection)
            {
                control._isUpdatingSelection = true;
                // An index of -1 clears the list's selection, which then clears SelectedItem as
                // well.
                control.lvFiles.SelectedIndex = (int)e.NewValue;
                control.SelectedItem = control.lvFiles.SelectedItem;
                control._isUpdatingSelection = false;
            }
        }

        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            ResizeColumns();
        }

        private void UserControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            ResizeColumns();
        }

        private void lvFiles_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_isUpdatingSelection)
            {
                _isUpdatingSelection = true;
                SelectedItem = lvFiles.SelectedItem;
                SelectedIndex = lvFiles.SelectedIndex;
                _isUpdatingSelection = false;
            }

            // Forwarded on every list change, including ones caused by the property callbacks.
            SelectionChanged?.Invoke(this, e);
        }

        public void ResizeColumns()
        {
            // Get the GridView and resize columns based on ActualWidth
            if (lvFiles.View is GridView gridView && gridView.Columns.Count >= 2)
            {
                double sizeColWidth = 75; // Fixed width for file size
                gridView.Columns[1].Width = sizeColWidth; // xaml defines Size as Column 2 (Index 1)
                
                // Falls back to 300 before the first layout pass, when ActualWidth is still 0.
                // With that fallback the name column gets 300 - 75 - 10 = 215.
                double totalWidth = ActualWidth > 0 ? ActualWidth : 300;
                double padding = 10; // Scrollbar and border padding
                double nameColWidth = totalWidth - sizeColWidth - padding;
                
                // For example, a width of 400 gives 400 - 75 - 10 = 315. Any total of 135 or less
                // gives 50 or less, and column 0 then keeps its previous width.
                if (nameColWidth > 50)
                {
                    gridView.Columns[0].Width = nameColWidth; // FileName (Column 1 / Index 0)
                }
            }
        }

        /// <summary>
        /// Gives callers direct access to the inner list for anything the mirrored properties do
        /// not cover.
        /// </summary>
        public ListView InternalListView => lvFiles;
    }
}
