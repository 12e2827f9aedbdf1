using System;
using System.ComponentModel;
using System.Windows.Media;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents a dependency of an item on a predecessor item. The link belongs to the
    /// predecessor collection of its dependent item, where its incoming dependency line is drawn.
    /// </summary>
    public class PredecessorItem : IPredecessorItem, INotifyPropertyChanged
    {
        private GanttChartItem item;
        /// <summary>
        /// Gets or sets the predecessor item.
        /// </summary>
        public GanttChartItem Item
        {
            get { return item; }
            set
            {
                if (value == item)
                    return;
                // An attached link is listed by its predecessor as one of its successor links, so
                // that moving the predecessor redraws this line.
                if (DependentItem != null)
                {
                    if (item != null)
                        item.SuccessorPredecessorItems.Remove(this);
                    if (value != null)
                        value.SuccessorPredecessorItems.Add(this);
                }
                item = value;
                OnPropertyChanged("Item");
                OnLinkChanged();
            }
        }
        IGanttChartItem IPredecessorItem.Item { get { return Item; } }

        private DependencyType dependencyType;
        /// <summary>
        /// Gets or sets the type of the dependency; the default is finish-to-start.
        /// </summary>
        public DependencyType DependencyType
        {
            get { return dependencyType; }
            set
            {
                if (value == dependencyType)
                    return;
                dependencyType = value;
                OnPropertyChanged("DependencyType");
                OnLinkChanged();
            }
        }

        private TimeSpan lag;
        /// <summary>
        /// Gets or sets the working time added to the predecessor's start or finish before the
        /// dependency binds the dependent item; a negative value is a lead.
        /// </summary>
        public TimeSpan Lag
        {
            get { return lag; }
            set
            {
                if (value == lag)
                    return;
                lag = value;
                OnPropertyChanged("Lag");
                OnLinkChanged();
            }
        }

        /// <summary>
        /// Gets or sets an object associated with the dependency, such as its source data.
        /// </summary>
        public object Tag { get; set; }

        /// <summary>
        /// Gets the item whose predecessor collection holds this dependency.
        /// </summary>
        public GanttChartItem DependentItem { get; internal set; }

        /// <summary>
        /// Gets the chart that shows the dependent item.
        /// </summary>
        public GanttChartView GanttChartView { get { return DependentItem == null ? null : DependentItem.GetChartView(); } }

        private Geometry computedLineGeometry;
        /// <summary>
        /// Gets the dependency line with its arrow, relative to the dependent item's bar origin (its
        /// ComputedBarLeft and ComputedItemTop); null while the line is not shown.
        /// </summary>
        public Geometry ComputedLineGeometry
        {
            get { return computedLineGeometry; }
            internal set
            {
                computedLineGeometry = value;
                OnPropertyChanged("ComputedLineGeometry");
            }
        }

        private void OnLinkChanged()
        {
            if (DependentItem != null)
                DependentItem.OnPredecessorsChanged();
        }

        public event PropertyChangedEventHandler PropertyChanged;
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
