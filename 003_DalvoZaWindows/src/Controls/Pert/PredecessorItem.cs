using System;
using System.ComponentModel;
using System.Windows;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// Represents a PERT chart activity: the link from its predecessor task event (<see cref="Item"/>) to the item whose
    /// <see cref="PertChartItem.Predecessors"/> collection holds it.
    /// </summary>
    public class PredecessorItem : DependencyObject, IPredecessorItem, INotifyPropertyChanged
    {
        /// <summary>Identifies the Item dependency property.</summary>
        public static readonly DependencyProperty ItemProperty = DependencyProperty.Register("Item", typeof(PertChartItem), typeof(PredecessorItem), new PropertyMetadata(null, OnItemPropertyChanged));
        /// <summary>Gets or sets the predecessor task event.</summary>
        public PertChartItem Item { get { return (PertChartItem)GetValue(ItemProperty); } set { SetValue(ItemProperty, value); } }
        IPertChartItem IPredecessorItem.Item { get { return Item; } }

        /// <summary>Identifies the Content dependency property.</summary>
        public static readonly DependencyProperty ContentProperty = DependencyProperty.Register("Content", typeof(object), typeof(PredecessorItem), new PropertyMetadata(null, OnItemPropertyChanged));
        /// <summary>Gets or sets the content of the activity.</summary>
        public object Content { get { return GetValue(ContentProperty); } set { SetValue(ContentProperty, value); } }

        /// <summary>Identifies the DisplayedText dependency property.</summary>
        public static readonly DependencyProperty DisplayedTextProperty = DependencyProperty.Register("DisplayedText", typeof(string), typeof(PredecessorItem), new PropertyMetadata(null, OnItemPropertyChanged));
        /// <summary>Gets or sets the text displayed for the activity.</summary>
        public string DisplayedText { get { return (string)GetValue(DisplayedTextProperty); } set { SetValue(DisplayedTextProperty, value); } }

        /// <summary>Identifies the Effort dependency property.</summary>
        public static readonly DependencyProperty EffortProperty = DependencyProperty.Register("Effort", typeof(TimeSpan), typeof(PredecessorItem), new PropertyMetadata(TimeSpan.Zero, OnItemPropertyChanged));
        /// <summary>Gets or sets the effort of the activity.</summary>
        public TimeSpan Effort { get { return (TimeSpan)GetValue(EffortProperty); } set { SetValue(EffortProperty, value); } }

        /// <summary>Gets or sets the source object of the link (set by <see cref="TaskEventItemsConverter"/>).</summary>
        public object Tag { get; set; }

        /// <summary>Gets where the dependency line starts in the chart (set by <see cref="PertChartItem.UpdateDependencyLines"/>).</summary>
        public Point ComputedDependencyLineStart
        {
            get { return computedDependencyLineStart; }
            internal set { computedDependencyLineStart = value; OnPropertyChanged("ComputedDependencyLineStart"); }
        }
        private Point computedDependencyLineStart;

        /// <summary>Gets where the dependency line ends in the chart (set by <see cref="PertChartItem.UpdateDependencyLines"/>).</summary>
        public Point ComputedDependencyLineFinish
        {
            get { return computedDependencyLineFinish; }
            internal set { computedDependencyLineFinish = value; OnPropertyChanged("ComputedDependencyLineFinish"); }
        }
        private Point computedDependencyLineFinish;

        private static void OnItemPropertyChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            ((PredecessorItem)d).OnPropertyChanged(e.Property.Name);
        }

        /// <summary>Raises the <see cref="PropertyChanged"/> event.</summary>
        protected virtual void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>Occurs when a property value changes.</summary>
        public event PropertyChangedEventHandler PropertyChanged;
    }
}
