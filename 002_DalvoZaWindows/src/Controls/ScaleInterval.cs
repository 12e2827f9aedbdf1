using System;
using System.Windows;
using DalvoZa.Windows.Data;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents one interval of a <see cref="Scale"/>: a header cell and its background column on the timeline.
    /// </summary>
    public class ScaleInterval : DependencyObject
    {
        /// <summary>
        /// Initializes a new instance covering the specified time; its position is computed by <see cref="UpdateBar()"/>.
        /// </summary>
        public ScaleInterval(DateTime start, DateTime finish)
        {
            TimeInterval = new TimeInterval(start, finish);
        }

        /// <summary>
        /// Initializes a new instance covering the specified time at positions already computed on the timeline.
        /// </summary>
        public ScaleInterval(DateTime start, DateTime finish, double left, double right) : this(start, finish)
        {
            ComputedBarLeft = left;
            ComputedBarWidth = right - left;
        }

        /// <summary>
        /// Gets the time covered by the interval.
        /// </summary>
        public TimeInterval TimeInterval { get; private set; }

        /// <summary>
        /// Gets the scale that holds the interval.
        /// </summary>
        public Scale Scale { get; internal set; }

        public static readonly DependencyProperty HeaderContentProperty = DependencyProperty.Register("HeaderContent", typeof(object), typeof(ScaleInterval), new PropertyMetadata(null));
        /// <summary>
        /// Gets or sets the content shown in the interval's header cell.
        /// </summary>
        public object HeaderContent { get { return GetValue(HeaderContentProperty); } set { SetValue(HeaderContentProperty, value); } }

        public static readonly DependencyProperty ComputedBarLeftProperty = DependencyProperty.Register("ComputedBarLeft", typeof(double), typeof(ScaleInterval), new PropertyMetadata(0.0));
        /// <summary>
        /// Gets the position of the interval's start on the timeline.
        /// </summary>
        public double ComputedBarLeft { get { return (double)GetValue(ComputedBarLeftProperty); } private set { SetValue(ComputedBarLeftProperty, value); } }

        public static readonly DependencyProperty ComputedBarWidthProperty = DependencyProperty.Register("ComputedBarWidth", typeof(double), typeof(ScaleInterval), new PropertyMetadata(0.0));
        /// <summary>
        /// Gets the width of the interval on the timeline.
        /// </summary>
        public double ComputedBarWidth { get { return (double)GetValue(ComputedBarWidthProperty); } private set { SetValue(ComputedBarWidthProperty, value); } }

        /// <summary>
        /// Computes the interval's position and width from its scale's chart. An interval not yet
        /// attached to a chart keeps its values.
        /// </summary>
        public void UpdateBar()
        {
            var ganttChartView = Scale == null ? null : Scale.GanttChartView;
            if (ganttChartView == null)
                return;
            var left = ganttChartView.GetPosition(TimeInterval.Start);
            ComputedBarLeft = left;
            ComputedBarWidth = Math.Max(0, ganttChartView.GetPosition(TimeInterval.Finish) - left);
        }

        /// <summary>
        /// Rescales the position and width by the ratio of a new hour width to the old one.
        /// </summary>
        public void UpdateBar(double factor)
        {
            ComputedBarLeft *= factor;
            ComputedBarWidth *= factor;
        }
    }
}
