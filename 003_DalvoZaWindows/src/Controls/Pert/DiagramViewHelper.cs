namespace DalvoZa.Windows.Controls.Pert
{
    using System;
    using System.Collections.ObjectModel;
    using System.Collections.Specialized;
    using System.Windows;
    using System.Windows.Controls;
    using System.Windows.Documents;
    using System.Windows.Media;
    using System.Windows.Media.Imaging;
    using System.Windows.Threading;

    /// <summary>
    /// Does for <see cref="PertChartView"/> and <see cref="NetworkDiagramView"/> what they do alike: keeps the managed items in step with
    /// the view's Items, presents them in the template (in background when asynchronous presentation is enabled), sizes the chart content,
    /// scrolls, exports and prints it.
    /// </summary>
    /// <remarks>
    /// The view's template holds a ScrollViewer named "ScrollViewer" whose content is the exported element, named "ContentElement"; in it,
    /// an ItemsControl named "DependencyLinesControl" draws the links of the managed items and an ItemsControl named "ItemsControl" places the
    /// items on a Canvas. The chart margin is the padding of the content element.
    /// </remarks>
    internal class DiagramViewHelper<TItem> where TItem : class
    {
        /// <param name="view">The view.</param>
        /// <param name="managedItems">The view's managed items.</param>
        /// <param name="setView">Sets (true) or clears (false) the view of an item.</param>
        /// <param name="updatePosition">Notifies an item's computed position after the view's sizes change.</param>
        /// <param name="getBounds">Gets the place of an item in the chart, the chart margin aside.</param>
        internal DiagramViewHelper(Control view, ObservableCollection<TItem> managedItems, Action<TItem, bool> setView, Action<TItem> updatePosition, Func<TItem, Rect> getBounds)
        {
            this.view = view;
            this.managedItems = managedItems;
            this.setView = setView;
            this.updatePosition = updatePosition;
            this.getBounds = getBounds;
            managedItems.CollectionChanged += delegate { UpdateContentSize(); };
        }

        private readonly Control view;
        private readonly ObservableCollection<TItem> managedItems;
        private readonly Action<TItem, bool> setView;
        private readonly Action<TItem> updatePosition;
        private readonly Func<TItem, Rect> getBounds;
        private FrameworkElement contentElement;
        private ItemsControl dependencyLinesControl, itemsControl;
        private int zIndex;

        internal ScrollViewer ScrollViewer { get; private set; }

        internal ScrollContentPresenter ScrollContentPresenter
        {
            get { return ScrollViewer != null && ScrollViewer.Template != null ? ScrollViewer.Template.FindName("PART_ScrollContentPresenter", ScrollViewer) as ScrollContentPresenter : null; }
        }

        /// <summary>Gets a Z-index above those given before, for bringing a dragged item to the top.</summary>
        internal int GetNextZIndex()
        {
            return ++zIndex;
        }

        /// <summary>Takes the template parts of the view and presents the managed items in them.</summary>
        internal void ApplyTemplate(ScrollViewer scrollViewer, FrameworkElement contentElement, ItemsControl dependencyLinesControl, ItemsControl itemsControl, bool isAsyncPresentationEnabled)
        {
            ScrollViewer = scrollViewer;
            this.contentElement = contentElement;
            this.dependencyLinesControl = dependencyLinesControl;
            this.itemsControl = itemsControl;
            UpdateContentSize();
            Present(isAsyncPresentationEnabled);
        }

        /// <summary>
        /// Replaces the managed items with the new Items of the view, following their later changes instead of the old ones'.
        /// </summary>
        internal void SetItems(ObservableCollection<TItem> oldItems, ObservableCollection<TItem> newItems, bool isAsyncPresentationEnabled)
        {
            if (oldItems != null)
                oldItems.CollectionChanged -= Items_CollectionChanged;
            // The items are presented again once all are managed, rather than one by one.
            if (itemsControl != null && dependencyLinesControl != null)
            {
                dependencyLinesControl.ItemsSource = null;
                itemsControl.ItemsSource = null;
            }
            ResetManagedItems(newItems);
            if (newItems != null)
                newItems.CollectionChanged += Items_CollectionChanged;
            Present(isAsyncPresentationEnabled);
        }

        private void Items_CollectionChanged(object sender, NotifyCollectionChangedEventArgs e)
        {
            switch (e.Action)
            {
                case NotifyCollectionChangedAction.Add:
                    var index = e.NewStartingIndex;
                    foreach (TItem item in e.NewItems)
                    {
                        // The view is set first, so that the item's lines are drawn as soon as it is managed.
                        setView(item, true);
                        managedItems.Insert(index++, item);
                    }
                    break;
                case NotifyCollectionChangedAction.Remove:
                    foreach (TItem item in e.OldItems)
                    {
                        managedItems.Remove(item);
                        setView(item, false);
                    }
                    break;
                default:
                    ResetManagedItems((ObservableCollection<TItem>)sender);
                    break;
            }
        }

        private void ResetManagedItems(ObservableCollection<TItem> items)
        {
            foreach (var item in managedItems)
                setView(item, false);
            managedItems.Clear();
            if (items == null)
                return;
            foreach (var item in items)
            {
                setView(item, true);
                managedItems.Add(item);
            }
        }

        private void Present(bool isAsyncPresentationEnabled)
        {
            if (itemsControl == null || dependencyLinesControl == null)
                return;
            if (isAsyncPresentationEnabled)
                view.Dispatcher.BeginInvoke(DispatcherPriority.Background, (Action)PresentManagedItems);
            else
                PresentManagedItems();
        }

        private void PresentManagedItems()
        {
            dependencyLinesControl.ItemsSource = managedItems;
            itemsControl.ItemsSource = managedItems;
        }

        /// <summary>Notifies the computed positions of all items, after a size of the view that they depend on changed.</summary>
        internal void UpdateItemPositions()
        {
            foreach (var item in managedItems)
                updatePosition(item);
        }

        /// <summary>Resizes the chart content when an item moved.</summary>
        internal void OnItemPropertyChanged(string propertyName)
        {
            if (propertyName == "ComputedItemLeft" || propertyName == "ComputedItemTop")
                UpdateContentSize();
        }

        private void UpdateContentSize()
        {
            if (itemsControl == null)
                return;
            var size = GetContentSize();
            itemsControl.Width = size.Width;
            itemsControl.Height = size.Height;
        }

        private Size GetContentSize()
        {
            double width = 0, height = 0;
            foreach (var item in managedItems)
            {
                var bounds = getBounds(item);
                width = Math.Max(width, bounds.Right);
                height = Math.Max(height, bounds.Bottom);
            }
            return new Size(width, height);
        }

        /// <summary>Gets the size of the chart with its margin.</summary>
        internal Size GetExportSize(Thickness margin)
        {
            var size = GetContentSize();
            return new Size(size.Width + margin.Left + margin.Right, size.Height + margin.Top + margin.Bottom);
        }

        /// <summary>Scrolls the item to the middle of the viewport, as far as the chart allows.</summary>
        internal void ScrollTo(TItem item, Thickness margin)
        {
            if (ScrollViewer == null)
                return;
            var bounds = getBounds(item);
            ScrollViewer.ScrollToHorizontalOffset(margin.Left + bounds.Left + (bounds.Width - ScrollViewer.ViewportWidth) / 2);
            ScrollViewer.ScrollToVerticalOffset(margin.Top + bounds.Top + (bounds.Height - ScrollViewer.ViewportHeight) / 2);
        }

        /// <summary>Renders the whole chart content, with its margin, at 96 DPI.</summary>
        internal BitmapSource GetExportBitmapSource(Size exportSize)
        {
            view.ApplyTemplate();
            view.UpdateLayout();
            var visual = new DrawingVisual();
            using (var context = visual.RenderOpen())
            {
                if (contentElement != null)
                    context.DrawRectangle(new VisualBrush(contentElement) { Stretch = Stretch.None, ViewboxUnits = BrushMappingMode.Absolute, Viewbox = new Rect(exportSize) }, null, new Rect(exportSize));
            }
            var bitmap = new RenderTargetBitmap(Math.Max(1, (int)Math.Ceiling(exportSize.Width)), Math.Max(1, (int)Math.Ceiling(exportSize.Height)), 96, 96, PixelFormats.Pbgra32);
            bitmap.Render(visual);
            return bitmap;
        }

        /// <summary>
        /// Cuts the rendered chart into pages of the given size: the first index is the vertical page, the second the horizontal one; the last
        /// pages of a row or column hold what is left.
        /// </summary>
        internal BitmapSource[,] GetExportBitmapSources(Size exportSize, Size pageSize)
        {
            var bitmap = GetExportBitmapSource(exportSize);
            int pageWidth = Math.Max(1, (int)pageSize.Width), pageHeight = Math.Max(1, (int)pageSize.Height);
            var pages = new BitmapSource[(bitmap.PixelHeight + pageHeight - 1) / pageHeight, (bitmap.PixelWidth + pageWidth - 1) / pageWidth];
            for (var vertical = 0; vertical < pages.GetLength(0); vertical++)
                for (var horizontal = 0; horizontal < pages.GetLength(1); horizontal++)
                {
                    int left = horizontal * pageWidth, top = vertical * pageHeight;
                    pages[vertical, horizontal] = new CroppedBitmap(bitmap, new Int32Rect(left, top, Math.Min(pageWidth, bitmap.PixelWidth - left), Math.Min(pageHeight, bitmap.PixelHeight - top)));
                }
            return pages;
        }

        /// <summary>
        /// Runs the action once the view has presented its items and laid them out, so that the export members called from it give the
        /// whole chart.
        /// </summary>
        internal void Export(Delegate action)
        {
            view.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, action);
        }

        /// <summary>Asks for a printer and prints the chart on as many pages of its printable area as it takes.</summary>
        internal void Print(Size exportSize, string documentName)
        {
            var printDialog = new PrintDialog();
            if (printDialog.ShowDialog() != true)
                return;
            var pageSize = new Size(printDialog.PrintableAreaWidth, printDialog.PrintableAreaHeight);
            var document = new FixedDocument();
            document.DocumentPaginator.PageSize = pageSize;
            foreach (var bitmap in GetExportBitmapSources(exportSize, pageSize))
            {
                var page = new FixedPage { Width = pageSize.Width, Height = pageSize.Height };
                page.Children.Add(new Image { Source = bitmap, Stretch = Stretch.None });
                document.Pages.Add(new PageContent { Child = page });
            }
            printDialog.PrintDocument(document.DocumentPaginator, documentName);
        }
    }
}
