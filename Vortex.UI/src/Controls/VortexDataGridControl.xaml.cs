/*
 * Extends the WPF DataGrid with per-column header filters, sort arrows, a row count sized to fit
 * the control's height, and copy and column-visibility menus. Filter text and filter modes are
 * kept in two dictionaries keyed by column header text. Header elements named SearchBox,
 * FilterModeToggle and FilterDropdown write into those dictionaries when the user edits them, and
 * they are loaded back from the dictionaries when they appear or when the DataContext changes. A
 * filter change is either raised through FiltersChanged, when it has a subscriber, or applied
 * through a predicate on the default collection view. Sorting only sets header arrows and raises
 * SortingChanged, so whatever subscribes to that event has to reorder the rows.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Collections;
using System.Data;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Data;
using VortexMFT.Util;

namespace Vortex.UI.Controls
{
    public partial class VortexDataGridControl : DataGrid
    {
        /// <summary>
        /// Header text of the column that holds file paths. When it is null or empty, the "Go to
        /// File" menu item is hidden and GoToFile_Click does nothing.
        /// </summary>
        public static readonly DependencyProperty FilePathColumnHeaderProperty =
            DependencyProperty.Register("FilePathColumnHeader", typeof(string), typeof(VortexDataGridControl),
                new PropertyMetadata(null, OnFilePathColumnHeaderChanged));

        /// <summary>
        /// Header text of the column that gets a sort arrow when the control loads. Setting it only
        /// draws the arrow; no rows are sorted.
        /// </summary>
        public static readonly DependencyProperty DefaultSortColumnProperty =
            DependencyProperty.Register("DefaultSortColumn", typeof(string), typeof(VortexDataGridControl), new PropertyMetadata(null));

        /// <summary>
        /// Direction of that initial arrow. It defaults to true, so the default column starts out
        /// shown as descending.
        /// </summary>
        public static readonly DependencyProperty DefaultSortDescendingProperty =
            DependencyProperty.Register("DefaultSortDescending", typeof(bool), typeof(VortexDataGridControl), new PropertyMetadata(true));

        /// <summary>
        /// Chooses how UpdatePageSize turns the available height into a row count: false rounds to
        /// the nearest whole row, true keeps only rows that fit completely.
        /// </summary>
        public static readonly DependencyProperty ExactRowPaginationProperty =
            DependencyProperty.Register("ExactRowPagination", typeof(bool), typeof(VortexDataGridControl), new PropertyMetadata(false));
            
        /// <summary>
        /// Attached property set on a column. It holds a comma-separated list of choices that fills
        /// that column's FilterDropdown in the header.
        /// </summary>
        public static readonly DependencyProperty DropdownItemsSourceProperty =
            DependencyProperty.RegisterAttached("DropdownItemsSource", typeof(string), typeof(VortexDataGridControl), new PropertyMetadata(null));

        /// <summary>
        /// The column whose arrow was set last, by a user sort or by the default sort. OnSorting
        /// uses it to decide the next direction, and OnItemsSourceChanged puts its arrow back.
        /// </summary>
        private DataGridColumn _lastSortedColumn;
        /// <summary>
        /// Direction paired with _lastSortedColumn. It stays null until the first sort, user or
        /// default.
        /// </summary>
        private ListSortDirection? _lastSortDirection;
        /// <summary>
        /// Makes sure the header presenter's SizeChanged handler is attached at most once for the
        /// life of this instance.
        /// </summary>
        private bool _presenterHooked;

        /// <summary>
        /// These class handlers fire for every TextBox, ToggleButton and ComboBox loaded anywhere
        /// in the application, including events already marked handled. OnAnyElementLoaded then
        /// narrows them down by element name and by whether the element sits inside one of these
        /// grids.
        /// </summary>
        static VortexDataGridControl()
        {
            // The final true means the handler also runs when another handler has already marked
            // Loaded as handled.
            EventManager.RegisterClassHandler(typeof(TextBox), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnAnyElementLoaded), true);
            EventManager.RegisterClassHandler(typeof(ToggleButton), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnAnyElementLoaded), true);
            EventManager.RegisterClassHandler(typeof(ComboBox), FrameworkElement.LoadedEvent,
                new RoutedEventHandler(OnAnyElementLoaded), true);
        }

        /// <summary>
        /// Loaded can fire more than once for the same element, for example when it is removed from
        /// the tree and added back. Removing the handler before adding it keeps exactly one
        /// DataContextChanged subscription per element.
        /// </summary>
        private static void OnAnyElementLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is FrameworkElement fe)
            {
                // Prevent double binding
                fe.DataContextChanged -= Element_DataContextChanged;
                fe.DataContextChanged += Element_DataContextChanged;
            }

            // Elements whose names don't match, or that have no VortexDataGridControl among their
            // visual ancestors, get no further work. GetGridParent returns null for them and the
            // null-conditional call is skipped.
            if (sender is TextBox tb && tb.Name == "SearchBox")
            {
                var grid = GetGridParent<VortexDataGridControl>(tb);
                grid?.HandleElementLoaded(tb);
            }
            else if (sender is ToggleButton tgb && tgb.Name == "FilterModeToggle")
            {
                var grid = GetGridParent<VortexDataGridControl>(tgb);
                grid?.HandleElementLoaded(tgb);
            }
            else if (sender is ComboBox cmb && cmb.Name == "FilterDropdown")
            {
                var grid = GetGridParent<VortexDataGridControl>(cmb);
                grid?.HandleElementLoaded(cmb);
            }
        }

        /// <summary>
        /// Header templates can be reused with a new DataContext without raising Loaded again.
        /// Running the same routing here makes the element show the filter state for its column
        /// again.
        /// </summary>
        private static void Element_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (sender is TextBox tb && tb.Name == "SearchBox")
            {
                var grid = GetGridParent<VortexDataGridControl>(tb);
                grid?.HandleElementLoaded(tb);
            }
            else if (sender is ToggleButton tgb && tgb.Name == "FilterModeToggle")
            {
                var grid = GetGridParent<VortexDataGridControl>(tgb);
                grid?.HandleElementLoaded(tgb);
            }
            else if (sender is ComboBox cmb && cmb.Name == "FilterDropdown")
            {
                var grid = GetGridParent<VortexDataGridControl>(cmb);
                grid?.HandleElementLoaded(cmb);
            }
        }

        /// <summary>
        /// Walks up the visual tree, starting at the element's parent rather than the element
        /// itself, and returns the nearest ancestor of type T. It returns null when the root is
        /// reached without a match.
        /// </summary>
        private static T GetGridParent<T>(DependencyObject child) where T : DependencyObject
        {
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && !(parent is T))
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }

        /// <summary>
        /// Wrapper for FilePathColumnHeaderProperty. The Go to File handlers read it each time they
        /// run.
        /// </summary>
        public string FilePathColumnHeader
        {
            get { return (string)GetValue(FilePathColumnHeaderProperty); }
            set { SetValue(FilePathColumnHeaderProperty, value); }
        }

        private static void OnFilePathColumnHeaderChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
        }

        /// <summary>
        /// Read only in the Loaded handler, so a change made after loading has no effect until the
        /// control is loaded again.
        /// </summary>
        public string DefaultSortColumn
        {
            get { return (string)GetValue(DefaultSortColumnProperty); }
            set { SetValue(DefaultSortColumnProperty, value); }
        }

        public bool DefaultSortDescending
        {
            get { return (bool)GetValue(DefaultSortDescendingProperty); }
            set { SetValue(DefaultSortDescendingProperty, value); }
        }

        /// <summary>
        /// Wrapper for ExactRowPaginationProperty. It is read on every UpdatePageSize call.
        /// </summary>
        public bool ExactRowPagination
        {
            get { return (bool)GetValue(ExactRowPaginationProperty); }
            set { SetValue(ExactRowPaginationProperty, value); }
        }

        /// <summary>
        /// Attached-property setter, meant to be called on DataGridColumn objects.
        /// ConfigureDropdownColumns and HandleElementLoaded read the value back from the column.
        /// </summary>
        public static void SetDropdownItemsSource(DependencyObject obj, string value)
        {
            obj.SetValue(DropdownItemsSourceProperty, value);
        }

        public static string GetDropdownItemsSource(DependencyObject obj)
        {
            return (string)obj.GetValue(DropdownItemsSourceProperty);
        }

        /// <summary>
        /// Shows the "Go to File" item only when FilePathColumnHeader is set. The match uses
        /// Header.Equals, so only a header that is exactly that string is found, and only the first
        /// such item is changed.
        /// </summary>
        private void ContextMenu_Opened(object sender, RoutedEventArgs e)
        {
            if (sender is ContextMenu menu)
            {
                // Find the MenuItem inside ContextMenu by header
                foreach (var item in menu.Items)
                {
                    if (item is MenuItem mi && mi.Header != null && mi.Header.Equals("Go to File"))
                    {
                        if ((string.IsNullOrEmpty(FilePathColumnHeader)))
                        {
                            mi.Visibility = System.Windows.Visibility.Collapsed;
                        }
                        else
                        {
                            mi.Visibility = System.Windows.Visibility.Visible;
                        }
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// When this event has a subscriber, filtering is done outside the control: RefreshFilter
        /// raises it with every active text filter and skips refreshing the view. SetupFilter
        /// checks for a subscriber when ItemsSource changes, so a handler has to subscribe before
        /// ItemsSource is set for the built-in predicate to be left out.
        /// </summary>
        public event EventHandler<List<ColumnFilterInfo>> FiltersChanged;
        /// <summary>
        /// Raised after each header click with the header text and the new direction. The grid
        /// never reorders rows itself, so a handler has to do the actual sort.
        /// </summary>
        public event EventHandler<SortingChangedEventArgs> SortingChanged;

        /// <summary>
        /// Filter text per column header, trimmed. A column has an entry only while its filter is
        /// non-blank or a dropdown value is chosen, and only columns with an entry take part in
        /// filtering.
        /// </summary>
        private readonly Dictionary<string, string> _columnFilters = new Dictionary<string, string>();
        /// <summary>
        /// Filter mode per column header. An entry can exist without a matching text entry, for
        /// example after the user toggles the mode with an empty search box; such a mode has no
        /// effect until text is entered.
        /// </summary>
        private readonly Dictionary<string, int> _columnFilterMode = new Dictionary<string, int>(); // 0 = contains, 1 = doesn't contain

        /// <summary>
        /// Wires the handlers that drive column freezing, dropdown filtering, filter state reload
        /// and row-count sizing. The events are handled at the grid, so they cover every column
        /// header.
        /// </summary>
        public VortexDataGridControl()
        {
            InitializeComponent();

            // Handle header column resize events so auto-sized columns become fixed
            AddHandler(System.Windows.Controls.Primitives.Thumb.DragStartedEvent, new DragStartedEventHandler(this.HeaderThumb_DragStarted), true);
            // SelectionChanged bubbles up from the header ComboBoxes. The grid's own selection
            // changes also reach this handler, but their OriginalSource is not a ComboBox, so the
            // handler ignores them.
            AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(this.HeaderDropdown_SelectionChanged));

            // Each new DataContext reloads the filter dictionaries and recomputes the page size
            // for that context.
            DataContextChanged += VortexDataGridControl_DataContextChanged;
            Loaded += VortexDataGridControl_Loaded;
            this.SizeChanged += VortexDataGridControl_SizeChanged;
        }

        private void VortexDataGridControl_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            UpdatePageSize(e.NewSize.Height);
        }

        /// <summary>
        /// Computes how many whole rows fit under the column header and writes that count into a
        /// writable int PageSize property on the DataContext, if it has one. Leftover pixels are
        /// moved into the bottom margin so the grid ends exactly at the last row. Because the
        /// margin is added back into the available height, the result stays the same after the
        /// margin changes. Example: height 500, margin 0, header 28 and border 2 leave 470 px,
        /// which is 17.4 rows, so 17 rows. The assigned height is 28 + 459 + 2 = 489, leaving 11 px
        /// of margin. The next resize sees 489 + 11 = 500 again and settles.
        /// </summary>
        private void UpdatePageSize(double newHeight)
        {
            // Nothing is done without a DataContext to receive PageSize, or before the control has
            // any height.
            if (DataContext == null || newHeight <= 0) return;
            
            // Available space for rows is the total container height plus the current bottom margin
            double availableHeight = newHeight + this.Margin.Bottom;
            
            // Used as the header height until the header presenter has been measured.
            double columnHeaderHeight = 28.0;
            // The presenter's height can change after this runs, for example when header filter
            // boxes appear. Its SizeChanged is hooked once so the count is recomputed from the
            // control's current ActualHeight.
            var presenter = FindVisualChild<DataGridColumnHeadersPresenter>(this);
            if (presenter != null)
            {
                if (presenter.ActualHeight > 0) columnHeaderHeight = presenter.ActualHeight;
                if (!_presenterHooked)
                {
                    _presenterHooked = true;
                    presenter.SizeChanged += (s, ev) => UpdatePageSize(ActualHeight);
                }
            }
            
            // Account for outer border
            double borderHeight = BorderThickness.Top + BorderThickness.Bottom;
            
            // This is the height left for rows only. The header and the border are not counted
            // toward any row.
            double rowsTotalHeight = availableHeight - columnHeaderHeight - borderHeight;
            
            // Check if horizontal scrollbar is occupying space
            var viewer = FindVisualChild<ScrollViewer>(this);
            // A visible horizontal scrollbar takes height from the rows, so it is subtracted here
            // and added back to assignedHeight below.
            if (viewer != null && viewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
            {
                rowsTotalHeight -= SystemParameters.HorizontalScrollBarHeight;
            }
            
            // Fixed row height that the count assumes. Rows actually drawn at a different height
            // would make the count wrong.
            double rowHeight = 27.0;
            if (rowsTotalHeight < rowHeight) rowsTotalHeight = rowHeight;
            
                   // Example with 480 px of row space, which is 17.78 rows: exact mode floors to
                   // 17. The default rounds to 18, which needs more height than there is, so the
                   // remainder below becomes negative and is clamped to 0.
                   int rowsPerPage;
            if (ExactRowPagination) {
                rowsPerPage = (int)Math.Floor(rowsTotalHeight / rowHeight);
            } else {
                rowsPerPage = (int)Math.Round(rowsTotalHeight / rowHeight, MidpointRounding.AwayFromZero);
            }
            // At least one row is always requested, even when the control is shorter than a single
            // row.
            if (rowsPerPage < 1) rowsPerPage = 1;
            
            // Rebuilds the height the chosen number of rows will take, so the rest can go into the
            // margin.
            double assignedHeight = columnHeaderHeight + (rowsPerPage * rowHeight) + borderHeight;
            if (viewer != null && viewer.ComputedHorizontalScrollBarVisibility == Visibility.Visible)
            {
                assignedHeight += SystemParameters.HorizontalScrollBarHeight;
            }

            // Space left below the last row. A negative value, which only occurs when rounding
            // went up, is clamped to zero.
            double remainder = availableHeight - assignedHeight;
            if (remainder < 0) remainder = 0;

            // The 0.5 px tolerance stops tiny floating-point differences from setting the margin
            // over and over. Each new margin resizes the control and calls this method again.
            if (Math.Abs(this.Margin.Bottom - remainder) > 0.5)
            {
                // The margin is set later, at Loaded priority, instead of inside the SizeChanged
                // handling that is already running.
                Dispatcher.BeginInvoke(new Action(() => 
                {
                    this.Margin = new Thickness(this.Margin.Left, this.Margin.Top, this.Margin.Right, remainder);
                }), System.Windows.Threading.DispatcherPriority.Loaded);
            }

            // The DataContext is reached by reflection, so any view model with a public writable
            // PageSize works. A PageSize that is not an int is never written.
            PropertyInfo pageSizeProp = DataContext.GetType().GetProperty("PageSize");
            if (pageSizeProp != null && pageSizeProp.CanWrite)
            {
                var val = pageSizeProp.GetValue(DataContext);
                // Writing only on a change avoids needless setter calls, and whatever work they
                // start, on every resize.
                if (val is int oldRows && oldRows != rowsPerPage)
                {
                    pageSizeProp.SetValue(DataContext, rowsPerPage);
                }
            }
        }

        /// <summary>
        /// Depth-first search that returns the first descendant of type T. Each child is tested
        /// before its subtree is searched, and null is returned when nothing matches.
        /// </summary>
        private static T FindVisualChild<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T target) return target;
                T childResult = FindVisualChild<T>(child);
                if (childResult != null) return childResult;
            }
            return null;
        }

        /// <summary>
        /// Depth-first search for the first descendant of type T whose Name equals the given name
        /// exactly. It returns null when there is none.
        /// </summary>
        private static T FindVisualChildByName<T>(DependencyObject parent, string name) where T : FrameworkElement
        {
            if (parent == null) return null;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T target && target.Name == name) return target;
                
                T result = FindVisualChildByName<T>(child, name);
                if (result != null) return result;
            }
            return null;
        }

        /// <summary>
        /// Lazily yields every descendant of type T in depth-first order, including matches nested
        /// inside other matches. Callers that change the tree while looping could affect what is
        /// visited.
        /// </summary>
        private static System.Collections.Generic.IEnumerable<T> FindAllVisualChildren<T>(DependencyObject parent) where T : DependencyObject
        {
            if (parent == null) yield break;
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
            {
                var child = VisualTreeHelper.GetChild(parent, i);
                if (child is T target) yield return target;
                foreach (var result in FindAllVisualChildren<T>(child))
                    yield return result;
            }
        }

        /// <summary>
        /// Draws the default sort arrow. Dropdown setup waits for Render priority, after header
        /// templates have produced their ComboBoxes.
        /// </summary>
        private void VortexDataGridControl_Loaded(object sender, RoutedEventArgs e)
        {
            if (!string.IsNullOrEmpty(DefaultSortColumn))
            {
                ApplyDefaultSortIndicator(DefaultSortColumn, DefaultSortDescending);
            }
            // Deferred because header containers and their FilterDropdown elements may not be in
            // the visual tree yet when Loaded fires.
            Dispatcher.BeginInvoke(new Action(ConfigureDropdownColumns), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// A null context, as happens during teardown, leaves the current filters alone. Any other
        /// context replaces them completely with the filters it carries.
        /// </summary>
        private void VortexDataGridControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (e.NewValue == null) return;

            // Cleared first so filters from the previous DataContext can't leak in. A context that
            // doesn't implement IClearableFilters starts with no filters.
            _columnFilters.Clear();
            _columnFilterMode.Clear();

            // A saved filter with empty SearchText keeps only its mode. It then does not affect
            // rows, because filtering uses only _columnFilters.
            if (e.NewValue is IClearableFilters cache && cache.CurrentFilters != null)
            {
                foreach (var filter in cache.CurrentFilters)
                {
                    if (!string.IsNullOrEmpty(filter.SearchText))
                    {
                        _columnFilters[filter.ColumnName] = filter.SearchText;
                    }
                    _columnFilterMode[filter.ColumnName] = filter.Mode;
                }
            }
            
            // A new context may expose a PageSize, so the row count is pushed to it right away.
            UpdatePageSize(ActualHeight);
            // Both UI refreshes are queued at Render priority so they run after the header
            // templates have been laid out.
            Dispatcher.BeginInvoke(new Action(ConfigureDropdownColumns), System.Windows.Threading.DispatcherPriority.Render);
            Dispatcher.BeginInvoke(new Action(RefreshFilterHeaderElements), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Copies the dictionaries back into every SearchBox and FilterModeToggle inside the grid,
        /// keyed by the column header each one belongs to. Setting Text here does not filter again,
        /// because HeaderSearchBox_TextChanged ignores boxes without focus.
        /// </summary>
        private void RefreshFilterHeaderElements()
        {
            foreach (var tb in FindAllVisualChildren<TextBox>(this))
            {
                if (tb.Name != "SearchBox") continue;
                string header = GetParentColumnHeaderString(tb);
                if (string.IsNullOrEmpty(header)) continue;
                tb.Text = _columnFilters.ContainsKey(header) ? _columnFilters[header] : string.Empty;
            }
            
            foreach (var tgb in FindAllVisualChildren<ToggleButton>(this))
            {
                if (tgb.Name != "FilterModeToggle") continue;
                string header = GetParentColumnHeaderString(tgb);
                if (string.IsNullOrEmpty(header)) continue;
                
                // A toggle whose column has no mode yet gets the plain text mode, so
                // UpdateToggleButtonVisual, which returns early without an entry, always has a
                // mode to draw.
                if (!_columnFilterMode.ContainsKey(header)) _columnFilterMode[header] = ColumnFilter.FilterMode.Text;
                UpdateToggleButtonVisual(tgb, header);
            }
        }

        /// <summary>
        /// Public entry point that repaints the header filter controls after the dictionaries or
        /// the header visuals have changed. The work runs later at Render priority.
        /// </summary>
        public void RestoreFilterUi()
        {
            Dispatcher.BeginInvoke(new Action(RefreshFilterHeaderElements), System.Windows.Threading.DispatcherPriority.Render);
        }

        /// <summary>
        /// Fills every column that has DropdownItemsSource, makes its FilterDropdown visible, and
        /// selects the value already stored for that column or the first choice. The choice is made
        /// in code, so HeaderDropdown_SelectionChanged ignores it unless the pointer or keyboard
        /// focus is on the ComboBox.
        /// </summary>
        private void ConfigureDropdownColumns()
        {
            foreach (var column in Columns)
            {
                string source = GetDropdownItemsSource(column);
                if (string.IsNullOrEmpty(source)) continue;

                string header = column.Header?.ToString();
                if (string.IsNullOrEmpty(header)) continue;

                var columnHeader = FindAllVisualChildren<DataGridColumnHeader>(this).FirstOrDefault(h => h.Column == column);
                if (columnHeader != null)
                {
                    var dropdown = FindVisualChildByName<ComboBox>(columnHeader, "FilterDropdown");
                    if (dropdown != null)
                    {
                        // Example: "A, B,,C" gives A, B and C. Spaces are trimmed and empty
                        // entries are dropped, so a string of only commas gives an empty list and
                        // a null selection.
                        var items = source.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                        dropdown.ItemsSource = items;
                        dropdown.Visibility = Visibility.Visible;
                        // A stored filter wins over the default. With no stored filter the first
                        // choice is shown, but nothing is written to _columnFilters.
                        dropdown.SelectedItem = _columnFilters.ContainsKey(header) ? _columnFilters[header] : (items.Count > 0 ? items[0] : null);
                    }
                }
            }
        }

        /// <summary>
        /// Each new ItemsSource gets a new view, so the predicate is installed again. The
        /// remembered arrow is then put back on its column, after the base handling has run.
        /// </summary>
        protected override void OnItemsSourceChanged(IEnumerable oldValue, IEnumerable newValue)
        {
            base.OnItemsSourceChanged(oldValue, newValue);
            SetupFilter();
            
            // The arrow is restored only when a sort has happened; before the first sort both
            // fields are unset.
            if (_lastSortedColumn != null && _lastSortDirection.HasValue)
            {
                _lastSortedColumn.SortDirection = _lastSortDirection;
            }
        }

        /// <summary>
        /// Marking the event handled stops the DataGrid from sorting its view; only the header
        /// arrows change here. A new column always starts ascending. The same column goes from
        /// ascending to descending, and from descending back to ascending. After a default
        /// descending indicator, the first click on that column gives ascending.
        /// </summary>
        protected override void OnSorting(DataGridSortingEventArgs e)
        {
            e.Handled = true;

            ListSortDirection newDirection;
            // Only the previous direction of this same column matters. A column that was sorted
            // earlier and then replaced by another starts ascending again.
            if (_lastSortedColumn == e.Column && _lastSortDirection == ListSortDirection.Ascending)
            {
                newDirection = ListSortDirection.Descending;
            }
            else
            {
                newDirection = ListSortDirection.Ascending;
            }

            // Clearing every arrow first leaves at most one column showing a sort direction.
            foreach (var col in Columns) col.SortDirection = null;

            _lastSortedColumn = e.Column;
            _lastSortDirection = newDirection;
            e.Column.SortDirection = newDirection;

            // ColumnName is the header text and may be null for a header with no content.
            SortingChanged?.Invoke(this, new SortingChangedEventArgs { 
                ColumnName = e.Column.Header?.ToString(), 
                Ascending = newDirection == ListSortDirection.Ascending 
            });
        }

        /// <summary>
        /// Installs FilterItem as the view's predicate, unless FiltersChanged already has a
        /// subscriber or the view can't filter.
        /// </summary>
        private void SetupFilter()
        {
            if (ItemsSource != null)
            {
                // Defer to external provider if one exists
                if (FiltersChanged != null) return;

                // GetDefaultView returns the view shared by everything bound to this same
                // collection, so the predicate applies there too.
                var view = System.Windows.Data.CollectionViewSource.GetDefaultView(ItemsSource);
                if (view != null && view.CanFilter)
                {
                    view.Filter = new Predicate<object>(FilterItem);
                }
            }
        }


        protected override void OnAutoGeneratingColumn(DataGridAutoGeneratingColumnEventArgs e)
        {
            base.OnAutoGeneratingColumn(e);
            
            var style = (Style)FindResource("SearchableColumnHeaderStyle");
            e.Column.HeaderStyle = style;

            if (e.PropertyType == typeof(DateTime) || e.PropertyType == typeof(DateTime?))
            {
                if (e.Column is DataGridTextColumn textCol)
                {
                    // This display format is the same one MatchesFilter uses for dates, so typed
                    // filter text matches what the cells show.
                    textCol.Binding.StringFormat = "yyyy-MM-dd HH:mm:ss";
                }
            }
            else if (e.PropertyType == typeof(bool) || e.PropertyType == typeof(bool?))
            {
                // Columns of a bool property that were not generated as a DataGridCheckBoxColumn
                // are replaced by one bound to the same property, keeping the generated header.
                if (!(e.Column is DataGridCheckBoxColumn))
                {
                    var checkCol = new DataGridCheckBoxColumn
                    {
                        Header = e.Column.Header,
                        Binding = new Binding(e.PropertyName)
                    };
                    e.Column = checkCol;
                }
            }
        }

        // Context Menu Handlers
        private void CopyValue_Click(object sender, RoutedEventArgs e)
        {
            // Copies the displayed text of the first selected cell. Only TextBlock and CheckBox
            // content is read; for any other content, or an empty result, the clipboard is left as
            // it was.
            if (SelectedCells.Count > 0)
            {
                var cell = SelectedCells[0];
                var content = cell.Column.GetCellContent(cell.Item);
                string textToCopy = "";
                if (content is TextBlock tb)
                {
                    textToCopy = tb.Text;
                }
                else if (content is CheckBox cb)
                {
                    textToCopy = cb.IsChecked?.ToString() ?? "False";
                }

                if (!string.IsNullOrEmpty(textToCopy))
                {
                    Clipboard.SetText(textToCopy);
                }
            }
        }

        /// <summary>
        /// Builds one tab-separated line from the selected item, in the order of the Columns
        /// collection. A cell whose content is neither a TextBlock nor a CheckBox adds nothing, not
        /// even a tab, so later values move left. Only the trailing tab is trimmed.
        /// </summary>
        private void CopyRow_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem != null)
            {
                string rowText = "";
                foreach (var column in Columns)
                {
                    var cellContent = column.GetCellContent(SelectedItem);
                    if (cellContent is TextBlock tb)
                    {
                        rowText += tb.Text + "\t";
                    }
                    else if (cellContent is CheckBox cb)
                    {
                        rowText += (cb.IsChecked?.ToString() ?? "False") + "\t";
                    }
                }
                // Copies nothing when no column produced a readable cell.
                if (!string.IsNullOrEmpty(rowText))
                {
                    Clipboard.SetText(rowText.TrimEnd('\t'));
                }
            }
        }

        /// <summary>
        /// Opens the folder that contains the path shown in the FilePathColumnHeader column for the
        /// selected row. The path is read from the cell's displayed text, not from the data item.
        /// </summary>
        private void GoToFile_Click(object sender, RoutedEventArgs e)
        {
            if (SelectedItem != null && !string.IsNullOrEmpty(FilePathColumnHeader))
            {
                // Found by comparing header text with FilePathColumnHeader, so renaming the header
                // breaks the link unless the property is changed too.
                var path = Columns.FirstOrDefault(c => c.Header?.ToString() == FilePathColumnHeader);
                if (path != null)
                {
                    var content = path.GetCellContent(SelectedItem);
                    string filePath = "";
                    if (content is TextBlock tb)
                    {
                        filePath = tb.Text;
                    }
                    else if (content is CheckBox cb)
                    {
                        filePath = cb.IsChecked?.ToString() ?? "";
                    }

                    if (!string.IsNullOrEmpty(filePath))
                    {
                        try
                        {
                            // A path with no directory part, or a folder that doesn't exist, opens
                            // nothing. Exceptions from parsing the path or starting the process
                            // are caught and ignored.
                            string dir = System.IO.Path.GetDirectoryName(filePath);
                            if (!string.IsNullOrEmpty(dir) && System.IO.Directory.Exists(dir))
                            {
                                // UseShellExecute with a directory as FileName hands it to the
                                // shell, which opens the folder.
                                Process.Start(new ProcessStartInfo { FileName = dir, UseShellExecute = true });
                            }
                        }
                        catch (Exception) { }
                    }
                }
            }
        }

        /// <summary>
        /// Sets only the arrow and the sort-tracking fields. No SortingChanged event is raised, so
        /// the data is expected to arrive already in that order. An unknown header does nothing.
        /// </summary>
        private void ApplyDefaultSortIndicator(string columnHeader, bool descending)
        {
            var targetColumn = Columns.FirstOrDefault(c => c.Header?.ToString() == columnHeader);
            if (targetColumn == null) return;

            foreach (var col in Columns) col.SortDirection = null;

            var dir = descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
            targetColumn.SortDirection = dir;
            _lastSortedColumn = targetColumn;
            _lastSortDirection = dir;
        }

        /// <summary>
        /// Brings a header filter element that just loaded or changed DataContext in line with the
        /// stored filter state. The work runs later at Loaded priority so the element's template
        /// and column header binding are in place. The TextBox branch doesn't check the name, so
        /// callers pass only elements named SearchBox.
        /// </summary>
        internal void HandleElementLoaded(FrameworkElement fe)
        {
            // Queued on the element's own Dispatcher, so the call can be made as the element
            // loads.
            fe.Dispatcher.BeginInvoke(new Action(() => 
            {
                if (fe is ToggleButton toggleButton)
                {
                    string columnHeader = GetParentColumnHeaderString(toggleButton);
                    if (!string.IsNullOrEmpty(columnHeader))
                    {
                        if (!_columnFilterMode.ContainsKey(columnHeader))
                        {
                            _columnFilterMode[columnHeader] = ColumnFilter.FilterMode.Text;
                        }
                        UpdateToggleButtonVisual(toggleButton, columnHeader);
                    }
                }
                else if (fe is TextBox tb)
                {
                    string columnHeader = GetParentColumnHeaderString(tb);
                    if (!string.IsNullOrEmpty(columnHeader))
                    {
                        tb.Text = _columnFilters.ContainsKey(columnHeader) ? _columnFilters[columnHeader] : string.Empty;
                    }
                }
                else if (fe is ComboBox cb && cb.Name == "FilterDropdown")
                {
                    string columnHeader = GetParentColumnHeaderString(cb);
                    if (string.IsNullOrEmpty(columnHeader)) return;
                    
                    var column = Columns.FirstOrDefault(c => c.Header?.ToString() == columnHeader);
                    if (column == null) return;

                    string source = GetDropdownItemsSource(column);
                    if (string.IsNullOrEmpty(source)) return;

                    var items = source.Split(',').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
                    cb.ItemsSource = items;
                    cb.Visibility = Visibility.Visible;
                    cb.SelectedItem = _columnFilters.ContainsKey(columnHeader) ? _columnFilters[columnHeader] : (items.Count > 0 ? items[0] : null);
                }
            }), System.Windows.Threading.DispatcherPriority.Loaded);
        }

        /// <summary>
        /// When a column header's resize gripper starts dragging, every Auto or Star column is
        /// fixed at its current pixel width. Resizing one column then leaves the others at their
        /// present sizes. Thumbs outside a column header, such as a scrollbar's, have no header
        /// ancestor and are ignored.
        /// </summary>
        private void HeaderThumb_DragStarted(object sender, DragStartedEventArgs e)
        {
            if (e.OriginalSource is Thumb thumb)
            {
                var header = this.FindParent<DataGridColumnHeader>(thumb);
                if (header != null)
                {
                    foreach (var col in Columns)
                    {
                        // Columns that already have a pixel width keep it; only Auto and Star
                        // widths are converted.
                        if (col.Width.IsAuto || col.Width.IsStar)
                        {
                            col.Width = new DataGridLength(col.ActualWidth, DataGridLengthUnitType.Pixel);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Moves a column's filter mode to its next value when its FilterModeToggle is clicked.
        /// Which modes are offered depends on whether the column's data is numeric.
        /// </summary>
        private void HeaderFilterMode_Click(object sender, RoutedEventArgs e)
        {
            if (e.OriginalSource is ToggleButton toggleButton && toggleButton.Name == "FilterModeToggle")
            {
                // Acts only while the toggle has keyboard focus or the pointer, so only the user's
                // own interaction changes the mode.
                if (!toggleButton.IsKeyboardFocusWithin && !toggleButton.IsMouseOver) return;

                // Find the column header
                string columnHeader = GetParentColumnHeaderString(toggleButton);
                if (string.IsNullOrEmpty(columnHeader)) return;

                // A column with no stored mode is treated as being in plain text mode before it
                // moves on.
                int currentMode = _columnFilterMode.ContainsKey(columnHeader) ? _columnFilterMode[columnHeader] : ColumnFilter.FilterMode.Text;
                
                // Numeric columns step through the six mode values in numeric order and wrap back
                // to zero after the last one.
                if (IsColumnNumeric(columnHeader))
                {
                    // Cycle modes 0-5: Contains (Green), Not Contains (Red), Greater Than (Right), Less Than (Left), Range (~), Equals (=)
                    _columnFilterMode[columnHeader] = (currentMode + 1) % 6;
                }
                else
                {
                    // Toggle between Contains (0), Not Contains (1), and Equals (5) for non-numeric
                    if (currentMode == ColumnFilter.FilterMode.Text)
                    {
                        // Text columns cycle plain, negated, exact and back to plain. Any other
                        // mode, such as a numeric mode left over from earlier, goes back to plain
                        // text.
                        _columnFilterMode[columnHeader] = ColumnFilter.FilterMode.Negated;
                    }
                    else if (currentMode == ColumnFilter.FilterMode.Negated)
                    {
                        _columnFilterMode[columnHeader] = ColumnFilter.FilterMode.ExactMatch;
                    }
                    else
                    {
                        _columnFilterMode[columnHeader] = ColumnFilter.FilterMode.Text;
                    }
                }

                UpdateToggleButtonVisual(toggleButton, columnHeader);

                // A mode only changes the result when the column has filter text, so without text
                // nothing is refreshed.
                if (_columnFilters.ContainsKey(columnHeader))
                {
                    RefreshFilter();
                }
            }
        }

        /// <summary>
        /// Updates the stored filter text for the column as the user types. Changes to Text made in
        /// code, on a box without focus, are ignored, so restoring boxes from the dictionaries
        /// doesn't filter again.
        /// </summary>
        private void HeaderSearchBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            if (e.OriginalSource is TextBox tb && tb.Name == "SearchBox")
            {
                if (!tb.IsKeyboardFocusWithin && !tb.IsFocused) return;

                string columnHeader = GetParentColumnHeaderString(tb);
                if (string.IsNullOrEmpty(columnHeader)) return;

                // Text is trimmed before it is stored, so " abc " filters as "abc". Blank text
                // removes the column's filter but keeps its mode.
                string searchTerm = tb.Text?.Trim();
                if (string.IsNullOrWhiteSpace(searchTerm))
                {
                    _columnFilters.Remove(columnHeader);
                }
                else
                {
                    _columnFilters[columnHeader] = searchTerm;
                }

                RefreshFilter();
            }
        }

        /// <summary>
        /// Turns a FilterDropdown choice into an exact-match filter. The focus and pointer check
        /// drops the SelectionChanged raised when the selection is set in code.
        /// </summary>
        private void HeaderDropdown_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.OriginalSource is ComboBox cb && cb.Name == "FilterDropdown")
            {
                if (!cb.IsKeyboardFocusWithin && !cb.IsMouseOver) return;
                string columnHeader = GetParentColumnHeaderString(cb);
                if (string.IsNullOrEmpty(columnHeader)) return;

                string selectedValue = cb.SelectedItem?.ToString();
                // The choice "All Results", or no selection, removes both the text and the mode
                // for the column, so the column stops filtering.
                if (string.IsNullOrEmpty(selectedValue) || selectedValue == "All Results")
                {
                    _columnFilters.Remove(columnHeader);
                    _columnFilterMode.Remove(columnHeader);
                }
                else
                {
                    _columnFilters[columnHeader] = selectedValue;
                    _columnFilterMode[columnHeader] = ColumnFilter.FilterMode.ExactMatch;
                }
                
                RefreshFilter();
            }
        }

        /// <summary>
        /// Replaces a column header's context menu with one checkable item per titled column;
        /// checking or unchecking an item shows or hides that column. The menu is rebuilt every
        /// time it opens, so it never holds stale or duplicate items.
        /// </summary>
        private void InternalDataGrid_ContextMenuOpening(object sender, ContextMenuEventArgs e)
        {
            if (e.OriginalSource is FrameworkElement fe)
            {
                var dataGridColumnHeader = this.FindParent<DataGridColumnHeader>(fe);
                if (dataGridColumnHeader != null)
                {
                    var contextMenu = dataGridColumnHeader.ContextMenu;
                    // When the header has no menu of its own, the menu set on the root of its
                    // template is used.
                    if (contextMenu == null && VisualTreeHelper.GetChildrenCount(dataGridColumnHeader) > 0)
                    {
                        // If header has a Template, the root element might be the ContextMenu's PlacementTarget
                        var rootElement = VisualTreeHelper.GetChild(dataGridColumnHeader, 0) as FrameworkElement;
                        if (rootElement != null)
                        {
                            contextMenu = rootElement.ContextMenu;
                        }
                    }

                    if (contextMenu != null)
                    {
                        // Clearing before adding keeps exactly one item per titled column. Columns
                        // with empty headers get no item and can't be shown again from this menu.
                        contextMenu.Items.Clear();
                        foreach (var column in Columns)
                        {
                            string header = column.Header?.ToString();
                            if (!string.IsNullOrEmpty(header))
                            {
                                var menuItem = new MenuItem
                                {
                                    Header = header,
                                    IsCheckable = true,
                                    IsChecked = column.Visibility == Visibility.Visible,
                                    Tag = column,
                                    StaysOpenOnClick = true // Keeps menu open when toggling so they can configure multiple columns
                                };
                                var style = this.FindResource("ColumnVisibilityMenuItemStyle") as System.Windows.Style;
                                if (style != null)
                                {
                                    menuItem.Style = style;
                                }
                                
                                // Each item finds its column through Tag rather than a captured
                                // loop variable, so the handlers stay tied to their own column.
                                menuItem.Checked += (s, args) => {
                                    if (s is MenuItem m && m.Tag is DataGridColumn col) col.Visibility = Visibility.Visible;
                                };
                                menuItem.Unchecked += (s, args) => {
                                    if (s is MenuItem m && m.Tag is DataGridColumn col) col.Visibility = Visibility.Collapsed;
                                };
                                contextMenu.Items.Add(menuItem);
                            }
                        }
                        // Do not cancel (e.Handled = true), so the context menu opens normally!
                    }
                }
            }
        }

        /// <summary>
        /// Collects every column that has filter text, paired with its mode or plain text when it
        /// has none. Modes of columns without text are not sent. With an external subscriber the
        /// list is handed over and the view is not touched; otherwise the default view is refreshed
        /// so FilterItem runs again on every item.
        /// </summary>
        private void RefreshFilter()
        {
            var changedInfos = new List<ColumnFilterInfo>();
            foreach (var kv in _columnFilters)
            {
                changedInfos.Add(new ColumnFilterInfo 
                { 
                    ColumnName = kv.Key, 
                    SearchText = kv.Value, 
                    Mode = _columnFilterMode.ContainsKey(kv.Key) ? _columnFilterMode[kv.Key] : ColumnFilter.FilterMode.Text
                });
            }

            // An empty list is still raised when the last filter is cleared, so the subscriber can
            // drop its filtering.
            if (FiltersChanged != null)
            {
                FiltersChanged(this, changedInfos);
                return;
            }

            if (ItemsSource != null)
            {
                System.Windows.Data.CollectionViewSource.GetDefaultView(ItemsSource)?.Refresh();
            }
        }

        /// <summary>
        /// Finds the column key for a header filter element. A non-empty Tag comes first, then the
        /// header text of the column the element's DataGridColumnHeader belongs to, then that
        /// header's Content when it has no column. The key has to equal a column's
        /// Header.ToString() for FilterItem and IsColumnNumeric to find the column.
        /// </summary>
        private string GetParentColumnHeaderString(DependencyObject child)
        {
            var fe = child as FrameworkElement;
            if (fe != null && fe.Tag != null)
            {
                string fromTag = fe.Tag.ToString();
                if (!string.IsNullOrEmpty(fromTag)) return fromTag;
            }

            // Returns null when the element is not inside a column header, and callers then skip
            // the element.
            var parent = this.FindParent<DataGridColumnHeader>(child);
            if (parent?.Column != null)
            {
                return parent.Column.Header?.ToString();
            }
            else if (parent != null)
            {
                return parent.Content?.ToString();
            }
            return null;
        }

        /// <summary>
        /// Instance wrapper around GetGridParent, so it also searches from the element's parent
        /// upward.
        /// </summary>
        private T FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            return GetGridParent<T>(child);
        }

        /// <summary>
        /// Draws a column's mode as a symbol and color inside the toggle's template. Only the
        /// negated mode sets IsChecked to true; every other mode clears it. A mode value that
        /// matches no case leaves the symbol as it was.
        /// </summary>
        private void UpdateToggleButtonVisual(ToggleButton toggleButton, string columnHeader)
        {
            // A column with no stored mode is left unchanged, which is why callers store the plain
            // text mode first.
            if (!_columnFilterMode.ContainsKey(columnHeader)) return;
            int mode = _columnFilterMode[columnHeader];

            // Ensure Template is applied so visual tree is fully populated
            toggleButton.ApplyTemplate();

            // The DirectionIndicator Border is the first child of FilterModeToggle ControlTemplate
            var border = VisualTreeHelper.GetChild(toggleButton, 0) as Border;
            if (border == null) return;

            var modeSymbol = VisualTreeHelper.GetChild(border, 0) as TextBlock;
            if (modeSymbol == null) return;

            // The TextBlock lookups above depend on the template shape: a Border first, with the
            // symbol TextBlock as its first child. When those children are not a Border or a
            // TextBlock, nothing is drawn.
            switch (mode)
            {
                case ColumnFilter.FilterMode.Text: // Default: Contains - Shows Green dot
                    modeSymbol.Text = "●";
                    modeSymbol.FontSize = 14;
                    modeSymbol.FontWeight = System.Windows.FontWeights.Normal;
                    modeSymbol.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0, 255, 0)); // Bright Green dot
                    toggleButton.IsChecked = false; // Gray background
                    break;
                case ColumnFilter.FilterMode.Negated: // Inverted: Not Contains - Shows Red dot
                    modeSymbol.Text = "●";
                    modeSymbol.FontSize = 14;
                    modeSymbol.FontWeight = System.Windows.FontWeights.Normal;
                    modeSymbol.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(255, 0, 0)); // Bright Red dot
                    toggleButton.IsChecked = true; // Red background
                    break;
                case ColumnFilter.FilterMode.GreaterThan: // Greater Than (>)
                    modeSymbol.Text = "▶";
                    modeSymbol.FontSize = 10;
                    modeSymbol.FontWeight = System.Windows.FontWeights.Normal;
                    modeSymbol.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    toggleButton.IsChecked = false; // Gray background
                    break;
                case ColumnFilter.FilterMode.LessThan: // Less Than (<)
                    modeSymbol.Text = "◀";
                    modeSymbol.FontSize = 10;
                    modeSymbol.FontWeight = System.Windows.FontWeights.Normal;
                    modeSymbol.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    toggleButton.IsChecked = false; // Gray background
                    break;
                case ColumnFilter.FilterMode.InRange: // Range (~ / between operator)
                    modeSymbol.Text = "~";
                    modeSymbol.FontSize = 14;
                    modeSymbol.FontWeight = System.Windows.FontWeights.Bold;
                    modeSymbol.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    toggleButton.IsChecked = false; // Gray background
                    break;
                case ColumnFilter.FilterMode.ExactMatch: // Equals
                    modeSymbol.Text = "=";
                    modeSymbol.FontSize = 14;
                    modeSymbol.FontWeight = System.Windows.FontWeights.Bold;
                    modeSymbol.Foreground = new SolidColorBrush(System.Windows.Media.Colors.White);
                    toggleButton.IsChecked = false; // Gray background
                    break;
            }
        }

        // Handle filtering
        private bool FilterItem(object item)
        {
            // View predicate. An item is kept only when it passes the filter of every filtered
            // column that can still be found by header text. With no filters, or for a null item,
            // everything is kept.
            if (_columnFilters.Count == 0 || item == null) return true;

            foreach (var kvp in _columnFilters)
            {
                string columnHeader = kvp.Key;
                string searchText = kvp.Value;

                // A filter whose header no longer matches any column is skipped, not treated as a
                // failure.
                var column = Columns.FirstOrDefault(c => c.Header?.ToString() == columnHeader);
                if (column != null)
                {
                    // The property name comes from the clipboard binding path, then the column's
                    // own binding path, then the header text itself. Only simple Binding paths are
                    // read.
                    string propertyName = (column.ClipboardContentBinding as System.Windows.Data.Binding)?.Path?.Path;
                    if (string.IsNullOrEmpty(propertyName) && column is DataGridBoundColumn boundCol)
                    {
                        propertyName = (boundCol.Binding as System.Windows.Data.Binding)?.Path?.Path;
                    }
                    // Falling back to the header text lets columns whose header equals the
                    // property name filter without any binding.
                    if (string.IsNullOrEmpty(propertyName)) propertyName = columnHeader;

                    object rawVal = null;
                    Type propType = typeof(string);

                    // Three item shapes are supported: DataRowView, whose column type comes from
                    // the table and where DBNull becomes null; string-keyed dictionaries, whose
                    // type comes from the stored value; and plain objects, read by reflection. A
                    // missing field leaves the value null and the type string.
                    if (item is DataRowView drv)
                    {
                        if (drv.Row.Table.Columns.Contains(propertyName))
                        {
                            rawVal = drv[propertyName];
                            propType = drv.Row.Table.Columns[propertyName].DataType;
                            if (rawVal == DBNull.Value) rawVal = null;
                        }
                    }
                    else if (item is System.Collections.Generic.IDictionary<string, object> dict)
                    {
                        // A dictionary entry holding null is treated as a string column, so its
                        // text filter fails.
                        if (dict.ContainsKey(propertyName))
                        {
                            rawVal = dict[propertyName];
                            propType = rawVal?.GetType() ?? typeof(string);
                        }
                    }
                    else
                    {
                        // Only public instance properties with exactly this name are found, since
                        // GetProperty is called without binding flags.
                        var prop = item.GetType().GetProperty(propertyName);
                        if (prop != null)
                        {
                            rawVal = prop.GetValue(item);
                            propType = prop.PropertyType;
                        }
                    }
                    // The filters are combined with AND, and the first failing column rejects the
                    // item without checking the rest.
                    if (!MatchesFilter(rawVal, propType, columnHeader, searchText))
                    {
                        return false; 
                    }
                }
            }

            return true; 
        }

        /// <summary>
        /// Decides whether one cell value passes one column filter. Exact mode compares the whole
        /// text ignoring case. Otherwise the property type picks the comparison: bools by value or
        /// prefix, numbers by value or range, dates by formatted substring, anything else by
        /// case-insensitive substring. Negation is applied last. A null value fails every mode
        /// except negated, which keeps it.
        /// </summary>
        private bool MatchesFilter(object value, Type propertyType, string columnHeader, string searchText)
        {
            // Blank filter text lets everything through; RefreshFilter normally never stores such
            // text.
            if (string.IsNullOrWhiteSpace(searchText)) return true;

            int mode = _columnFilterMode.ContainsKey(columnHeader) ? _columnFilterMode[columnHeader] : ColumnFilter.FilterMode.Text;

            // For dates, exact mode compares with the same formatted string the column shows, so a
            // filter copied from a cell matches. Example: searching for "abc" matches "ABC" but
            // not "abcd".
            if (mode == ColumnFilter.FilterMode.ExactMatch) // Equals
            {
                if (value == null) return false;

                if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
                {
                    if (value is DateTime dtEquals)
                    {
                        string cellDateString = dtEquals.ToString("yyyy-MM-dd HH:mm:ss");
                        return string.Equals(cellDateString, searchText, StringComparison.OrdinalIgnoreCase);
                    }
                    return false;
                }
                
                // Other types compare their ToString text, so numbers must be typed as their
                // default formatting prints them.
                return string.Equals(value.ToString(), searchText, StringComparison.OrdinalIgnoreCase);
            }

            bool rawContainsMatch = false;

            if (value == null)
            {
                rawContainsMatch = false;
            }
            else if (propertyType == typeof(bool) || propertyType == typeof(bool?))
            {
                // Full "true" or "false", in any case, compares by value. Partial input is matched
                // as a prefix: "t" or "tr" keep true rows and "f" keeps false rows. Other text
                // matches nothing.
                bool cellBool = (bool)value;
                if (bool.TryParse(searchText, out bool searchBool))
                {
                    rawContainsMatch = (cellBool == searchBool);
                }
                else if ("true".StartsWith(searchText.ToLower()) && searchText.Length > 0)
                {
                    rawContainsMatch = cellBool;
                }
                else if ("false".StartsWith(searchText.ToLower()) && searchText.Length > 0)
                {
                    rawContainsMatch = !cellBool;
                }
            }
            else if (propertyType == typeof(int) || propertyType == typeof(long) || propertyType == typeof(double) || propertyType == typeof(float) || propertyType == typeof(decimal) || 
                     propertyType == typeof(int?) || propertyType == typeof(long?) || propertyType == typeof(double?) || propertyType == typeof(float?) || propertyType == typeof(decimal?))
            {
                // Check mode for Range ("5-3")
                if (mode == ColumnFilter.FilterMode.InRange && searchText.Contains("-"))
                {
                    // Example: "3-5" gives min 3 and max 5 and keeps values from 3 to 5 inclusive.
                    // The split is on every '-', so a negative bound such as "-2-5" gives three
                    // parts and matches nothing. Commas are read as decimal points, so "1,5" is
                    // 1.5.
                    string[] parts = searchText.Split('-');
                    if (parts.Length == 2 && 
                        double.TryParse(parts[0].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double min) &&
                        double.TryParse(parts[1].Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double max))
                    {
                        double cellVal = Convert.ToDouble(value);
                        rawContainsMatch = (cellVal >= min && cellVal <= max);
                    }
                    else
                    {
                        rawContainsMatch = false;
                    }
                }
                else if (double.TryParse(searchText.Replace(',', '.'), System.Globalization.NumberStyles.Any, System.Globalization.CultureInfo.InvariantCulture, out double numSearch))
                {
                    // Greater-than and less-than are strict. Example: with "10", greater-than
                    // keeps 11 but not 10.
                    double cellVal = Convert.ToDouble(value);
                    if (mode == ColumnFilter.FilterMode.GreaterThan) // Greater Than
                    {
                        rawContainsMatch = cellVal > numSearch;
                    }
                    else if (mode == ColumnFilter.FilterMode.LessThan) // Less Than
                    {
                        rawContainsMatch = cellVal < numSearch;
                    }
                    else // Standard fallback (mode 0 or 1)
                    {
                        // Plain, negated and range mode without a '-' fall back to an ordinal
                        // substring test on the raw text. Example: "12" matches 112 and 1200.
                        rawContainsMatch = value.ToString().Contains(searchText);
                    }
                }
                else
                {
                    // Filter text that is not a number is matched as a case-insensitive substring
                    // of the value's text, whatever the mode.
                    rawContainsMatch = value.ToString().IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            else if (propertyType == typeof(DateTime) || propertyType == typeof(DateTime?))
            {
                // Dates are matched as a substring of the displayed format, so a year or a time
                // fragment is enough.
                if (value is DateTime dt)
                {
                    string cellDateString = dt.ToString("yyyy-MM-dd HH:mm:ss");
                    rawContainsMatch = cellDateString.IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
                }
            }
            else
            {
                // Default Text matching
                rawContainsMatch = value.ToString().IndexOf(searchText, StringComparison.OrdinalIgnoreCase) >= 0;
            }

            // Negation flips the final result of whichever comparison ran, including the null
            // case, so rows with no value pass a negated filter.
            if (mode == ColumnFilter.FilterMode.Negated) // Invert logic (Doesn't Contain)
            {
                return !rawContainsMatch;
            }

            return rawContainsMatch;
        }

        /// <summary>
        /// Reports whether a column's data is numeric, finding the property the same way FilterItem
        /// does. Only the first item of ItemsSource is inspected. An empty or null source, an
        /// unknown column, or a first item with null there counts as non-numeric.
        /// </summary>
        private bool IsColumnNumeric(string columnHeader)
        {
            var column = Columns.FirstOrDefault(c => c.Header?.ToString() == columnHeader);
            if (column == null) return false;

            string propertyName = (column.ClipboardContentBinding as System.Windows.Data.Binding)?.Path?.Path;
            if (string.IsNullOrEmpty(propertyName) && column is DataGridBoundColumn boundCol)
            {
                propertyName = (boundCol.Binding as System.Windows.Data.Binding)?.Path?.Path;
            }
            if (string.IsNullOrEmpty(propertyName)) propertyName = columnHeader;

            // Check if the underlying source ItemsSource has the property and get its type
            if (ItemsSource != null)
            {
                // The type is taken from a single sample item, so a list whose first item is null
                // or of another shape decides the result for the whole column.
                var enumerator = ItemsSource.GetEnumerator();
                if (enumerator.MoveNext() && enumerator.Current != null)
                {
                    Type propType = typeof(string);
                    object item = enumerator.Current;
                    if (item is DataRowView drv)
                    {
                        if (drv.Row.Table.Columns.Contains(propertyName))
                        {
                            propType = drv.Row.Table.Columns[propertyName].DataType;
                        }
                    }
                    else if (item is System.Collections.Generic.IDictionary<string, object> dict)
                    {
                        if (dict.TryGetValue(propertyName, out object val) && val != null)
                        {
                            propType = val.GetType();
                        }
                    }
                    else
                    {
                        var prop = item.GetType().GetProperty(propertyName);
                        if (prop != null)
                        {
                            propType = prop.PropertyType;
                        }
                    }

                    // The numeric set is the same as the one in MatchesFilter, so a column offered
                    // the numeric modes also gets numeric comparison.
                    return (propType == typeof(int) || propType == typeof(long) || propType == typeof(double) || propType == typeof(float) || propType == typeof(decimal) || 
                            propType == typeof(int?) || propType == typeof(long?) || propType == typeof(double?) || propType == typeof(float?) || propType == typeof(decimal?));
                }
            }
            return false;
        }
    }
}
