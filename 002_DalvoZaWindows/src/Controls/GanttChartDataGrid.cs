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
using System.Windows.Media.Imaging;
using System.Windows.Documents;
using System.Xml.Linq;
using System.Xml.XPath;
using System.Resources;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Provides the visual elements and logic to display and edit the items of the specified gantt chart, similarly to the Microsoft Project application.
    /// </summary>
    public partial class GanttChartDataGrid : System.Windows.Controls.DataGrid, IGanttChartView
    {
        #region Value converters
        private class VisibilityItemsConverter : System.Windows.Data.IValueConverter
        {
            private GanttChartItemCollection items;
            private ObservableCollection<GanttChartItem> visibleItems;

            public object Convert(object value, System.Type targetType, object parameter, CultureInfo culture)
            {
                // Each Convert call subscribes to the source collection's events and replaces the
                // visible list kept in this instance. Earlier subscriptions are never removed.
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
