using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Resources;
using DalvoZa.Windows.Data;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Provides the visual elements and logic to display and edit the items of the specified gantt chart, similarly to the Microsoft Project application.
    /// </summary>
    [TemplatePart(Name = "GanttChartViewContainer", Type = typeof(Decorator))]
    public partial class GanttChartDataGrid : System.Windows.Controls.DataGrid, IGanttChartView
    {
        #region Construction and template
        private ScrollViewer scrollViewer;
        private Decorator ganttChartViewContainer;
        private readonly RowHeightConverter rowHeightConverter = new RowHeightConverter();
        private readonly BoldConverter boldConverter = new BoldConverter();
        private readonly BooleanPrintingConverter booleanPrintingConverter = new BooleanPrintingConverter();

        static GanttChartDataGrid()
        {
            DefaultStyleKeyProperty.OverrideMetadata(typeof(GanttChartDataGrid), new FrameworkPropertyMetadata(typeof(GanttChartDataGrid)));
        }

        /// <summary>
        /// Initializes the grid with its embedded chart, whose items this grid manages, and with the default columns: the content indented
        /// with an expand/collapse toggle (the content cell of DataTreeGrid), start, finish, milestone, completion and assignments. The rows
        /// are the visible items of the chart, in the chart's order, so each row stands beside its bar.
        /// </summary>
        public GanttChartDataGrid()
        {
            // The main view is set before any item is managed, so that the items take this grid as their view.
            GanttChartView = new GanttChartView { MainGanttChartView = this };
            // The attached GanttChartView.Scales of the grid is the chart's own collection, so scales declared on the grid reach the chart.
            GanttChartView.SetScales(this, GanttChartView.Scales);
            GanttChartView.SetBinding(GanttChartView.IsReadOnlyProperty, new Binding("IsReadOnly") { Source = this });
            // Rows are added, removed and ordered only through Items, which the chart shows in the same order.
            AutoGenerateColumns = false;
            CanUserAddRows = false;
            CanUserDeleteRows = false;
            CanUserSortColumns = false;
            SetBinding(ItemsSourceProperty, new Binding("ItemsSource") { Source = GanttChartView, Converter = new VisibilityItemsConverter() });
            SetBinding(ColumnHeaderHeightProperty, new Binding("HeaderHeight") { Source = GanttChartView });
            Columns.Add(new DataGridTemplateColumn
            {
                Header = "Task",
                CellTemplate = (DataTemplate)FindResource(new ComponentResourceKey(typeof(DataTreeGrid), "ContentCellTemplate")),
                CellEditingTemplate = (DataTemplate)FindResource(new ComponentResourceKey(typeof(GanttChartDataGrid), "ContentEditingTemplate")),
                ClipboardContentBinding = new Binding("Content")
            });
            Columns.Add(new DataGridTextColumn { Header = "Start", Binding = new Binding("Start") { StringFormat = "g" } });
            Columns.Add(new DataGridTextColumn { Header = "Finish", Binding = new Binding("Finish") { StringFormat = "g" } });
            Columns.Add(new DataGridCheckBoxColumn { Header = "Milestone", Binding = new Binding("IsMilestone") });
            Columns.Add(new DataGridTextColumn { Header = "Completed", Binding = new Binding("Completion") { Mode = BindingMode.OneWay, StringFormat = "P0" }, IsReadOnly = true });
            Columns.Add(new DataGridTextColumn { Header = "Assignments", Binding = new Binding("AssignmentsContent") });
            // The grid's and the chart's scroll viewers both raise ScrollChanged up to this control.
            AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler(OnScrollChanged), true);
        }

        /// <summary>
        /// Finds the grid's scroll viewer and puts the embedded chart into the GanttChartViewContainer template part.
        /// </summary>
        public override void OnApplyTemplate()
        {
            // An element has one parent only, so the chart leaves the container of a previous template first.
            if (ganttChartViewContainer != null)
                ganttChartViewContainer.Child = null;
            base.OnApplyTemplate();
            scrollViewer = GetTemplateChild("DG_ScrollViewer") as ScrollViewer;
            ganttChartViewContainer = GetTemplateChild("GanttChartViewContainer") as Decorator;
            if (ganttChartViewContainer != null)
                ganttChartViewContainer.Child = GanttChartView;
        }

        /// <summary>
        /// Keeps the rows beside their bars: a vertical scroll of the grid scrolls the chart to the same offset, and the other way round.
        /// The grid scrolls by pixels (see the style), as the chart does.
        /// </summary>
        private void OnScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            if (e.VerticalChange == 0 || scrollViewer == null)
                return;
            if (e.OriginalSource == scrollViewer)
                GanttChartView.ScrollToVerticalOffset(e.VerticalOffset);
            else if (e.OriginalSource == GanttChartView.ScrollViewer)
                scrollViewer.ScrollToVerticalOffset(e.VerticalOffset);
        }

        /// <summary>
        /// Gives the row of an item the height of its chart row (RowHeightConverter) and makes summary rows bold (BoldConverter).
        /// </summary>
        protected override void PrepareContainerForItemOverride(DependencyObject element, object item)
        {
            base.PrepareContainerForItemOverride(element, item);
            var height = new MultiBinding { Converter = rowHeightConverter };
            height.Bindings.Add(new Binding("AreIndividualItemHeightsApplied") { Source = GanttChartView });
            height.Bindings.Add(new Binding("ItemHeight") { Source = item });
            height.Bindings.Add(new Binding("ItemHeight") { Source = GanttChartView });
            BindingOperations.SetBinding(element, HeightProperty, height);
            BindingOperations.SetBinding(element, FontWeightProperty, new Binding("HasChildren") { Source = item, Converter = boldConverter });
        }
        #endregion

        #region Items and chart
        /// <summary>
        /// Gets the Gantt chart shown beside the grid rows. It shows the same items, whose view is this grid.
        /// </summary>
        public GanttChartView GanttChartView { get; }

        public static readonly DependencyProperty ItemsProperty = DependencyProperty.Register("Items", typeof(ObservableCollection<GanttChartItem>), typeof(GanttChartDataGrid), new PropertyMetadata(null, OnItemsChanged));
        /// <summary>
        /// Gets or sets the items shown as grid rows and as chart bars; they are the Items of the embedded chart.
        /// </summary>
        public new ObservableCollection<GanttChartItem> Items { get { return (ObservableCollection<GanttChartItem>)GetValue(ItemsProperty); } set { SetValue(ItemsProperty, value); } }
        private static void OnItemsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var dataGrid = d as GanttChartDataGrid;
            if (dataGrid == null)
                return;
            dataGrid.GanttChartView.Items = dataGrid.Items;
        }

        /// <summary>
        /// Gets the managed items of the embedded chart.
        /// </summary>
        public GanttChartItemCollection ManagedItems { get { return GanttChartView.ManagedItems; } }

        // The members below are those of the embedded chart.
        public DayOfWeek VisibleWeekStart { get { return GanttChartView.VisibleWeekStart; } set { GanttChartView.VisibleWeekStart = value; } }
        public DayOfWeek VisibleWeekFinish { get { return GanttChartView.VisibleWeekFinish; } set { GanttChartView.VisibleWeekFinish = value; } }
        public DayOfWeek WorkingWeekStart { get { return GanttChartView.WorkingWeekStart; } set { GanttChartView.WorkingWeekStart = value; } }
        public DayOfWeek WorkingWeekFinish { get { return GanttChartView.WorkingWeekFinish; } set { GanttChartView.WorkingWeekFinish = value; } }
        public TimeOfDay VisibleDayStart { get { return GanttChartView.VisibleDayStart; } set { GanttChartView.VisibleDayStart = value; } }
        public TimeOfDay VisibleDayFinish { get { return GanttChartView.VisibleDayFinish; } set { GanttChartView.VisibleDayFinish = value; } }
        public TimeOfDay WorkingDayStart { get { return GanttChartView.WorkingDayStart; } set { GanttChartView.WorkingDayStart = value; } }
        public TimeOfDay WorkingDayFinish { get { return GanttChartView.WorkingDayFinish; } set { GanttChartView.WorkingDayFinish = value; } }
        public double ItemHeight { get { return GanttChartView.ItemHeight; } set { GanttChartView.ItemHeight = value; } }
        public double HeaderHeight { get { return GanttChartView.HeaderHeight; } set { GanttChartView.HeaderHeight = value; } }
        public bool AreIndividualItemHeightsApplied { get { return GanttChartView.AreIndividualItemHeightsApplied; } set { GanttChartView.AreIndividualItemHeightsApplied = value; } }
        public bool AreHierarchyConstraintsEnabled { get { return GanttChartView.AreHierarchyConstraintsEnabled; } set { GanttChartView.AreHierarchyConstraintsEnabled = value; } }
        public object UnassignedScheduleChartItemContent { get { return GanttChartView.UnassignedScheduleChartItemContent; } set { GanttChartView.UnassignedScheduleChartItemContent = value; } }
        public DataTemplate PrintingTemplate { get { return GanttChartView.PrintingTemplate; } set { GanttChartView.PrintingTemplate = value; } }
        public TimeSpan GetEffort(DateTime start, DateTime finish) { return GanttChartView.GetEffort(start, finish); }
        public DateTime GetFinish(DateTime start, TimeSpan effort) { return GanttChartView.GetFinish(start, effort); }
        public DateTime GetProjectStart() { return GanttChartView.GetProjectStart(); }
        public void SetTimelinePage(DateTime start, DateTime finish) { GanttChartView.SetTimelinePage(start, finish); }
        public void ScrollTo(DateTime dateTime) { GanttChartView.ScrollTo(dateTime); }
        #endregion

        #region Copying
        // The rows copied while the column headers row was copied, by item; set only during a copy operation.
        private Dictionary<object, DataGridRowClipboardEventArgs> copiedRows;

        /// <summary>
        /// Occurs for each row copied to the clipboard. The extra values that a handler sets are copied after the row's values, and the extra
        /// header values after the column headers.
        /// </summary>
        public event EventHandler<CopyingEventArguments> Copying;

        /// <summary>
        /// Raises the Copying event.
        /// </summary>
        protected virtual void OnCopying(CopyingEventArguments e)
        {
            if (Copying != null)
                Copying(this, e);
        }

        /// <summary>
        /// Copies a row through the Copying event. The column headers row is copied before the rows, so the rows are copied with it, and
        /// the first extra header values that their Copying handlers set are added to it.
        /// </summary>
        protected override void OnCopyingRowClipboardContent(DataGridRowClipboardEventArgs args)
        {
            if (!args.IsColumnHeadersRow)
            {
                DataGridRowClipboardEventArgs copiedRow;
                if (copiedRows != null && copiedRows.TryGetValue(args.Item, out copiedRow))
                    args.ClipboardRowContent.AddRange(copiedRow.ClipboardRowContent);
                else
                    CopyRow(args);
                return;
            }
            base.OnCopyingRowClipboardContent(args);
            copiedRows = new Dictionary<object, DataGridRowClipboardEventArgs>();
            string[] extraHeaderValues = null;
            var rows = ((ItemsControl)this).Items;
            foreach (var item in SelectedCells.Select(c => c.Item).Distinct().OrderBy(i => rows.IndexOf(i)))
            {
                var row = new DataGridRowClipboardEventArgs(item, args.StartColumnDisplayIndex, args.EndColumnDisplayIndex, false);
                extraHeaderValues = extraHeaderValues ?? CopyRow(row).ExtraTabSeparatedHeaderValues;
                copiedRows[item] = row;
            }
            if (extraHeaderValues != null)
                foreach (var value in extraHeaderValues)
                    args.ClipboardRowContent.Add(new DataGridClipboardCellContent(null, null, value));
        }

        /// <summary>
        /// Fills the row's clipboard cells, raises Copying with their headers and values, and adds the extra values to the cells.
        /// </summary>
        private CopyingEventArguments CopyRow(DataGridRowClipboardEventArgs args)
        {
            base.OnCopyingRowClipboardContent(args);
            var cells = args.ClipboardRowContent.ToArray();
            var e = new CopyingEventArguments
            {
                Item = args.Item as GanttChartItem,
                CommonTabSeparatedHeaderValues = cells.Select(c => c.Column != null ? Convert.ToString(c.Column.Header, CultureInfo.CurrentCulture) : null).ToArray(),
                CommonTabSeparatedValues = cells.Select(c => Convert.ToString(c.Content, CultureInfo.CurrentCulture)).ToArray()
            };
            OnCopying(e);
            if (e.ExtraTabSeparatedValues != null)
                foreach (var value in e.ExtraTabSeparatedValues)
                    args.ClipboardRowContent.Add(new DataGridClipboardCellContent(args.Item, null, value));
            return e;
        }

        /// <summary>
        /// Copies the selected cells; the rows copied with the column headers row are dropped afterwards.
        /// </summary>
        protected override void OnExecutedCopy(ExecutedRoutedEventArgs args)
        {
            try
            {
                base.OnExecutedCopy(args);
            }
            finally
            {
                copiedRows = null;
            }
        }
        #endregion

        #region Exporting
        /// <summary>
        /// Gets the number of parts of the specified size (a header band of HeaderHeight above whole rows) needed to export all rows,
        /// which are those of the chart.
        /// </summary>
        public int GetExportVerticalLength(Size size)
        {
            return GanttChartView.GetExportVerticalLength(size);
        }

        /// <summary>
        /// Gets the number of parts of the specified size needed to export the visible columns followed by the whole timeline of the chart.
        /// </summary>
        public int GetExportHorizontalLength(Size size)
        {
            return Math.Max(1, (int)Math.Ceiling((GetExportColumns().Sum(c => c.ActualWidth) + GanttChartView.ComputedWidth) / size.Width));
        }

        /// <summary>
        /// Renders the part at the specified vertical and horizontal part indexes (zero-based) of the visible columns followed by the chart
        /// as a bitmap of the specified size at the specified resolution: the column headers and scale headers on top, then the rows of that
        /// part. The chart is drawn from its own export parts, moved right by the width of the columns.
        /// </summary>
        public BitmapSource GetExportBitmapSource(Size size, int vertical, int horizontal, double dpi)
        {
            var columns = GetExportColumns();
            var columnsWidth = columns.Sum(c => c.ActualWidth);
            var rowsHeight = Math.Max(1, size.Height - HeaderHeight);
            var left = horizontal * size.Width;
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                context.DrawRectangle(Brushes.White, null, new Rect(size));
                if (left < columnsWidth)
                {
                    var width = Math.Min(size.Width, columnsWidth - left);
                    var columnsElement = CreateExportElement(columns, vertical * rowsHeight, rowsHeight);
                    context.DrawRectangle(new VisualBrush(columnsElement) { ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(left, 0, width, size.Height) }, null, new Rect(0, 0, width, size.Height));
                }
                // Chart part n starts at columnsWidth + n * size.Width; the parts that overlap this one are drawn, cut to it.
                context.PushClip(new RectangleGeometry(new Rect(size)));
                var chartLength = GanttChartView.GetExportHorizontalLength(size);
                for (var part = (int)Math.Max(0, Math.Floor((left - columnsWidth) / size.Width)); part < chartLength && columnsWidth + part * size.Width < left + size.Width; part++)
                    context.DrawImage(GanttChartView.GetExportBitmapSource(size, vertical, part, dpi), new Rect(columnsWidth + part * size.Width - left, 0, size.Width, size.Height));
                context.Pop();
            }
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(size.Width * dpi / 96)), Math.Max(1, (int)Math.Ceiling(size.Height * dpi / 96)), dpi, dpi, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            bitmap.Freeze();
            return bitmap;
        }

        private DataGridColumn[] GetExportColumns()
        {
            return Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToArray();
        }

        /// <summary>
        /// Lays out the columns for an export: the column headers on top, then the cells of the rows that lie between top and top + height
        /// of the rows area, with the rows' heights (RowHeightConverter), summary rows bold (BoldConverter) and check marks for check box
        /// columns (BooleanPrintingConverter).
        /// </summary>
        private FrameworkElement CreateExportElement(DataGridColumn[] columns, double top, double height)
        {
            var culture = CultureInfo.CurrentCulture;
            var element = new Canvas { Width = columns.Sum(c => c.ActualWidth), Height = HeaderHeight + height, ClipToBounds = true };
            double rowTop = 0, left;
            foreach (var item in ((ItemsControl)this).Items.OfType<GanttChartItem>())
            {
                var rowHeight = (double)rowHeightConverter.Convert(new object[] { AreIndividualItemHeightsApplied, item.ItemHeight, ItemHeight }, typeof(double), null, culture);
                if (rowTop + rowHeight > top && rowTop < top + height)
                {
                    left = 0;
                    foreach (var column in columns)
                    {
                        AddExportCell(element, CreateExportCellContent(column, item, culture), left, HeaderHeight + rowTop - top, column.ActualWidth, rowHeight);
                        left += column.ActualWidth;
                    }
                }
                rowTop += rowHeight;
            }
            // The headers are added last, over a row that begins in the previous part.
            left = 0;
            foreach (var column in columns)
            {
                AddExportCell(element, new TextBlock { Text = Convert.ToString(column.Header, culture) }, left, 0, column.ActualWidth, HeaderHeight);
                left += column.ActualWidth;
            }
            element.Measure(new Size(element.Width, element.Height));
            element.Arrange(new Rect(0, 0, element.Width, element.Height));
            element.UpdateLayout();
            return element;
        }

        /// <summary>
        /// A template column shows its cell template; another column shows its copied value as text, or a check mark for a check box column.
        /// </summary>
        private FrameworkElement CreateExportCellContent(DataGridColumn column, GanttChartItem item, CultureInfo culture)
        {
            FrameworkElement content;
            var templateColumn = column as DataGridTemplateColumn;
            if (templateColumn != null)
                content = new ContentPresenter { Content = item, ContentTemplate = templateColumn.CellTemplate };
            else
            {
                var value = column.OnCopyingCellClipboardContent(item);
                content = new TextBlock { Text = column is DataGridCheckBoxColumn ? (string)booleanPrintingConverter.Convert(value, typeof(string), null, culture) : Convert.ToString(value, culture) };
            }
            TextElement.SetFontWeight(content, (FontWeight)boldConverter.Convert(item.HasChildren, typeof(FontWeight), null, culture));
            return content;
        }

        private void AddExportCell(Canvas element, FrameworkElement content, double left, double top, double width, double height)
        {
            content.VerticalAlignment = System.Windows.VerticalAlignment.Center;
            var cell = new Border { Width = width, Height = height, Background = Brushes.White, BorderBrush = HorizontalGridLinesBrush, BorderThickness = new Thickness(0, 0, 1, 1), Padding = new Thickness(2, 0, 2, 0), Child = content };
            Canvas.SetLeft(cell, left);
            Canvas.SetTop(cell, top);
            element.Children.Add(cell);
        }
        #endregion

        #region Value converters
        private class VisibilityItemsConverter : System.Windows.Data.IValueConverter
        {
            private GanttChartItemCollection items;
            private ObservableCollection<GanttChartItem> visibleItems;

            public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                // Each Convert call moves the subscriptions from the previous source collection to
                // the new one and replaces the visible list kept in this instance.
                if (items != null)
                {
                    items.CollectionChanged -= Items_CollectionChangedInternal;
                    items.ItemPropertyChanged -= Items_ItemPropertyChangedInternal;
                }
                items = value as GanttChartItemCollection;
                if (items == null)
                    return null;
                // A snapshot of the items that are visible right now. From here on it is kept in
                // sync incrementally by the handlers below.
                visibleItems = new ObservableCollection<GanttChartItem>(items.Where(i => i.IsVisible));
                items.CollectionChanged += Items_CollectionChangedInternal;
                items.ItemPropertyChanged += Items_ItemPropertyChangedInternal;
                return visibleItems;
            }

            private void Items_CollectionChangedInternal(object sender, NotifyCollectionChangedEventArgs e)
            {
                switch (e.Action)
                {
                    case NotifyCollectionChangedAction.Add:
                        if (e.NewItems == null)
                            return;
                        // NewStartingIndex is a source index. AddVisibleItem maps it to a position
                        // in the visible list through the nearest preceding visible item.
                        int index = e.NewStartingIndex;
                        foreach (GanttChartItem item in e.NewItems.Cast<GanttChartItem>().Where(i => i.IsVisible))
                        {
                            AddVisibleItem(item, index);
                            index++;
                        }
                        break;
                    case NotifyCollectionChangedAction.Remove:
                        if (e.OldItems == null)
                            return;
                        foreach (GanttChartItem item in e.OldItems)
                            visibleItems.Remove(item);
                        break;
                    // Replace, Move and Reset are not tracked incrementally. The visible list is
                    // rebuilt from the source so its order always matches.
                    case NotifyCollectionChangedAction.Replace:
                    case NotifyCollectionChangedAction.Move:
                    case NotifyCollectionChangedAction.Reset:
                        if (items == null)
                            return;
                        visibleItems.Clear();
                        foreach (GanttChartItem item in items.Where(i => i.IsVisible))
                            visibleItems.Add(item);
                        break;
                }
            }

            private void Items_ItemPropertyChangedInternal(object sender, PropertyChangedEventArgs e)
            {
                // Only changes to IsVisible affect membership. Other property changes are ignored
                // here.
                if (e.PropertyName == "IsVisible")
                {
                    GanttChartItem item = sender as GanttChartItem;
                    if (item == null)
                        return;
                    if (item.IsVisible)
                    {
                        // An item that no longer belongs to the source collection is not shown,
                        // even if it reports being visible.
                        int i = items.IndexOf(item);
                        if (i < 0)
                            return;
                        AddVisibleItem(item, i);
                    }
                    else if (!item.IsVisible)
                        visibleItems.Remove(item);
                }
            }

            /// <summary>
            /// Inserts an item that has become visible so the visible list keeps the same relative
            /// order as the source collection. The item is placed right after the nearest earlier
            /// visible item. If there is none, it goes at index 0.
            /// </summary>
            private void AddVisibleItem(GanttChartItem item, int i)
            {
                // When the item is at or past the last source position, nothing can follow it, so
                // appending keeps the order. For example, with 5 items and i = 4, it is appended.
                if (i + 1 >= items.Count)
                {
                    visibleItems.Add(item);
                    return;
                }
                // Steps back from the item's own position to the closest preceding visible item.
                // The do-while skips the item itself before testing visibility.
                do
                    i--;
                while (i >= 0 && !items[i].IsVisible);
                GanttChartItem referenceItem = i >= 0 ? items[i] : null;
                // A reference item missing from the visible list gives -1, so the new item is
                // inserted at the front.
                i = referenceItem != null ? visibleItems.IndexOf(referenceItem) : -1;
                visibleItems.Insert(i + 1, item);
            }

            public object ConvertBack(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        private class RowHeightConverter : System.Windows.Data.IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                // Expects the bindings in this order: the flag, the item height, then the default
                // height. A NaN item height means none was set, so the default height is used.
                bool areIndividualItemHeightsApplied = (bool)values[0];
                double height = (double)values[1];
                double defaultHeight = (double)values[2];
                return areIndividualItemHeightsApplied ? (!double.IsNaN(height) ? height : defaultHeight) : defaultHeight;
            }
            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
            {
                throw new NotSupportedException();
            }
        }

        private class BoldConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                // A null value, as from an unset binding, shows as normal weight instead of
                // failing the cast to bool.
                if (value == null)
                    return FontWeights.Normal;
                bool isBold = (bool)value;
                return isBold ? FontWeights.Bold : FontWeights.Normal;
            }
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new System.NotSupportedException();
            }
        }
        #endregion

        #region Copying events support
        /// <summary>
        /// Provides event arguments for the <see cref="GanttChartDataGrid.Copying" /> event.
        /// </summary>
        public class CopyingEventArguments : System.EventArgs
        {
            /// <summary>
            /// Gets the item corresponding to the row to be copied.
            /// </summary>
            public GanttChartItem Item { get; set; }
            /// <summary>
            /// Gets the list of common column header tab separated values for pasting actions (read only).
            /// </summary>
            public string[] CommonTabSeparatedHeaderValues { get; internal set; }
            /// <summary>
            /// Gets the list of common column tab separated values for pasting actions (read only).
            /// </summary>
            public string[] CommonTabSeparatedValues { get; internal set; }
            /// <summary>
            /// Gets or sets the list of extra column header tab separated values corresponding to the items being copied.
            /// </summary>
            /// <remarks>
            /// Use this property when pasting in external data sources like spreadsheet documents.
            /// </remarks>
            public string[] ExtraTabSeparatedHeaderValues { get; set; }
            /// <summary>
            /// Gets the list of extra column tab separated values for pasting actions.
            /// </summary>
            public string[] ExtraTabSeparatedValues { get; set; }
        }
        #endregion

        #region Exporting and printing support
        internal class BooleanPrintingConverter : System.Windows.Data.IValueConverter
        {
            public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                // Both null and empty strings print as blank before conversion is attempted. Any
                // other value goes through Convert.ToBoolean, and only true prints a check mark.
                return value != null && (value as string) != string.Empty && System.Convert.ToBoolean(value) ? "✓" : string.Empty;
            }
            public object ConvertBack(object value, System.Type targetType, object parameter, System.Globalization.CultureInfo culture)
            {
                throw new System.NotSupportedException();
            }
        }

        /// <summary>
        /// Provides information about the current page to be exported or printed.
        /// </summary>
        public class PrintingPage
        {
            /// <summary>
            /// Gets the owner control.
            /// </summary>
            public FrameworkElement Owner { get; internal set; }
            /// <summary>
            /// Gets the data context.
            /// </summary>
            public object DataContext { get; internal set; }
            /// <summary>
            /// Gets the content. This usually corresponds to a part of the owner control representing a portion of the displayed items.
            /// </summary>
            public FrameworkElement Content { get; internal set; }
            /// <summary>
            /// Gets the page index.
            /// </summary>
            public int PageIndex { get; internal set; }
            /// <summary>
            /// Gets the page count.
            /// </summary>
            public int PageCount { get; internal set; }
            /// <summary>
            /// Gets the horizontal page index.
            /// </summary>
            public int HorizontalPageIndex { get; internal set; }
            /// <summary>
            /// Gets the horizontal page count, e.g. 1 if the entire content fits on a single page or 2, 3, 4, if it spans on multiple pages side by side.
            /// </summary>
            public int HorizontalPageCount { get; internal set; }
            /// <summary>
            /// Gets the vertical page index.
            /// </summary>
            public int VerticalPageIndex { get; internal set; }
            /// <summary>
            /// Gets the vertical page count, e.g. 1 if the entire content fits on a single page or 2, 3, 4, if it spans on multiple pages one above the other.
            /// </summary>
            public int VerticalPageCount { get; internal set; }
        }

        /// <summary>
        /// Provides a document paginator implementation with logic to split the document across multiple pages of the specified size.
        /// </summary>
        public class DocumentPaginator : System.Windows.Documents.DocumentPaginator
        {
            private GanttChartDataGrid control;
            
            /// <summary>
            /// Creates a new instance of the class for the specified control.
            /// </summary>
            public DocumentPaginator(GanttChartDataGrid control)
            {
                this.control = control;
            }

            /// <summary>
            /// Gets the owner control.
            /// </summary>
            public GanttChartDataGrid Control
            {
                get { return control; }
            }
            /// <summary>
            /// Gets or sets the page size.
            /// </summary>
            public override Size PageSize { get; set; }
            /// <summary>
            /// Gets the page count.
            /// </summary>
            public override int PageCount
            {
                get
                {
                    // Lays out the printing template around an empty border, invisible and not
                    // hit-testable, to learn how much room the template leaves for the actual
                    // content. That measured size, not PageSize, is what gets split into parts.
                    Size pageSize = PageSize;
                    Border temporaryContent = new Border();
                    ContentPresenter temporaryContentPresenter = new ContentPresenter { Content = new PrintingPage { Owner = Control, DataContext = Control.DataContext, Content = temporaryContent }, ContentTemplate = Control.PrintingTemplate, Width = PageSize.Width, Height = PageSize.Height, Opacity = 0, IsHitTestVisible = false };
                    temporaryContentPresenter.Measure(PageSize);
                    temporaryContentPresenter.Arrange(new Rect(PageSize));
                    temporaryContentPresenter.UpdateLayout();
                    pageSize = temporaryContent.RenderSize;
                    // Trims the usable page height so the rows below the header fill it with whole
                    // rows. For example, a 500 height minus a 30 header leaves 470. With a 25 item
                    // height, IEEERemainder gives -5 (470 / 25 rounds to 19). Adding 25 makes it
                    // 20, and 480 remains for 18 rows. With individual heights no trimming is
                    // done.
                    double remainderHeight = !Control.AreIndividualItemHeightsApplied ?
                        System.Math.IEEERemainder(pageSize.Height - control.HeaderHeight, control.ItemHeight) : 0;
                    // IEEERemainder rounds the quotient to the nearest integer, so its result can
                    // be negative. Adding one item height brings it into the range [0,
                    // ItemHeight).
                    if (remainderHeight < 0)
                        remainderHeight += control.ItemHeight;
                    double verticalLength = pageSize.Height - remainderHeight;
                    // Both sizes are clamped to at least 1 so the export length calculations never
                    // receive a zero or negative part size.
                    Size part = new Size(System.Math.Max(1, pageSize.Width), System.Math.Max(1, verticalLength));
                    // The total is vertical parts times horizontal parts. It is recomputed on
                    // every access, so it tracks the current control size and template.
                    return control.GetExportVerticalLength(part) * control.GetExportHorizontalLength(part);
                }
            }
            /// <summary>
            /// Gets the document page for the specified page number.
            /// </summary>
            public override DocumentPage GetPage(int pageNumber)
            {
                // Repeats the same template measurement and row-height trimming as PageCount, so
                // page numbers map onto the same grid of parts.
                Size pageSize = PageSize;
                Border temporaryContent = new Border();
                ContentPresenter temporaryContentPresenter = new ContentPresenter { Content = new PrintingPage { Owner = Control, DataContext = Control.DataContext, Content = temporaryContent }, ContentTemplate = Control.PrintingTemplate, Width = PageSize.Width, Height = PageSize.Height, Opacity = 0, IsHitTestVisible = false };
                temporaryContentPresenter.Measure(PageSize);
                temporaryContentPresenter.Arrange(new Rect(PageSize));
                temporaryContentPresenter.UpdateLayout();
                pageSize = temporaryContent.RenderSize;
                if (pageNumber < 0)
                    return DocumentPage.Missing;
                double remainderHeight = !Control.AreIndividualItemHeightsApplied ?
                    System.Math.IEEERemainder(pageSize.Height - control.HeaderHeight, control.ItemHeight) : 0;
                if (remainderHeight < 0)
                    remainderHeight += control.ItemHeight;
                double verticalLength = pageSize.Height - remainderHeight;
                Size part = new Size(System.Math.Max(1, pageSize.Width), System.Math.Max(1, verticalLength));
                int verticalPageCount = control.GetExportVerticalLength(part);
                int horizontalPageCount = control.GetExportHorizontalLength(part);
                // Pages are numbered row by row: all horizontal parts of a vertical strip come
                // before the next strip. For example, with 3 horizontal parts, page 4 is vertical
                // index 1 and horizontal index 1.
                int verticalIndex = pageNumber / horizontalPageCount;
                int horizontalIndex = pageNumber % horizontalPageCount;
                // Page numbers beyond the part grid yield a missing page rather than an exception.
                if (verticalIndex >= verticalPageCount || horizontalIndex >= horizontalPageCount)
                    return DocumentPage.Missing;
                // The part is rendered at 192 DPI, twice the 96 DPI device-independent unit, for
                // sharper printed output.
                BitmapSource bitmapSource = control.GetExportBitmapSource(part, verticalIndex, horizontalIndex, 192);
                PrintingPage printingPage = new PrintingPage
                {
                    Owner = Control,
                    DataContext = Control.DataContext,
                    Content = new Border { Child = new Image { Source = bitmapSource, VerticalAlignment = System.Windows.VerticalAlignment.Top } },
                    PageIndex = pageNumber + 1,
                    PageCount = verticalPageCount * horizontalPageCount,
                    HorizontalPageIndex = horizontalIndex + 1,
                    HorizontalPageCount = horizontalPageCount,
                    VerticalPageIndex = verticalIndex + 1,
                    VerticalPageCount = verticalPageCount
                };
                // The rendered bitmap is placed into the printing template again, so headers or
                // footers defined there surround each page.
                FrameworkElement element = new ContentPresenter { ContentTemplate = Control.PrintingTemplate, Content = printingPage, HorizontalAlignment = System.Windows.HorizontalAlignment.Left };
                element.Measure(PageSize);
                element.Arrange(new Rect(PageSize));
                element.UpdateLayout();
                return new DocumentPage(element, PageSize, new Rect(element.RenderSize), new Rect(element.RenderSize));
            }
            /// <summary>
            /// Gets a value that indicates whether the page count is valid.
            /// </summary>
            public override bool IsPageCountValid { get { return true; } }
            /// <summary>
            /// Gets the document paginator's source, if any.
            /// </summary>
            public override IDocumentPaginatorSource Source { get { return null; } }
        }
        #endregion

        #region Serialization support
        /// <summary>
        /// Provides XML serialization and deserialization mechanism for the gantt chart project data information.
        /// </summary>
        public class ProjectXmlSerializer : GanttChartView.ProjectXmlSerializer
        {
            /// <summary>
            /// Creates a new instance of the ProjectXmlSerializer class that can be used for the specific control.
            /// </summary>
            public ProjectXmlSerializer(GanttChartDataGrid control)
                : base(control, null)
            {
            }
            /// <summary>
            /// Creates a new instance of the ProjectXmlSerializer class that can be used for the specific control and that uses the specified available resources list.
            /// </summary>
            public ProjectXmlSerializer(GanttChartDataGrid control, IList<string> assignableResources)
                : base(control, assignableResources)
            {
            }
        }
        #endregion
    }
}
