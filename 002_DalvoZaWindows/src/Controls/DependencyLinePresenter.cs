/*
 * Shows one dependency line between Gantt items and lets the user delete it from a context menu on
 * its content. OnApplyTemplate wires the menu's Opened event and the delete item's Click event.
 * When the menu opens, the delete item is enabled only if the chart's DependencyDeletionValidator
 * allows it. A click then removes the PredecessorItem from its dependent item's Predecessors.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace DalvoZa.Windows.Controls
{
	public class DependencyLinePresenter : Control
	{
		static DependencyLinePresenter()
		{
			DefaultStyleKeyProperty.OverrideMetadata(typeof(DependencyLinePresenter), new FrameworkPropertyMetadata(typeof(DependencyLinePresenter)));
		}

		internal FrameworkElement Root { get; private set; }
		internal ContentControl ContentControl { get; private set; }
		internal MenuItem DeleteContextMenuItem { get; private set; }

		public override void OnApplyTemplate()
		{
			// Handlers are detached from the previous template's parts first, so reapplying a
			// template leaves no duplicate subscriptions.
			if (DeleteContextMenuItem != null)
				DeleteContextMenuItem.Click -= DeleteContextMenuItem_Click;
			if (ContentControl != null && ContentControl.ContextMenu != null)
				ContentControl.ContextMenu.Opened -= ContextMenu_Opened;

			base.OnApplyTemplate();

			Root = GetTemplateChild("Root") as FrameworkElement;
			ContentControl = GetTemplateChild("ContentControl") as ContentControl;
			if (ContentControl != null && ContentControl.ContextMenu != null)
			{
				ContentControl.ContextMenu.Opened += ContextMenu_Opened;
				// Cast requires every entry in the context menu to be a MenuItem, and the delete
				// entry is found by its Name.
				DeleteContextMenuItem = ContentControl.ContextMenu.Items.Cast<MenuItem>().FirstOrDefault(i => i.Name == "DeleteContextMenuItem");
				if (DeleteContextMenuItem != null)
					DeleteContextMenuItem.Click += DeleteContextMenuItem_Click;
			}
		}

		void ContextMenu_Opened(object sender, System.EventArgs e)
		{
			var predecessorItem = DataContext as PredecessorItem;
			if (predecessorItem == null)
				return;

			var ganttChartView = predecessorItem.GanttChartView;
			DeleteContextMenuItem.IsEnabled = ganttChartView == null || ganttChartView.DependencyDeletionValidator == null || ganttChartView.DependencyDeletionValidator(predecessorItem);
		}

		void DeleteContextMenuItem_Click(object sender, RoutedEventArgs e)
		{
			var predecessorItem = (sender as FrameworkElement)?.DataContext as PredecessorItem;
			if (predecessorItem == null)
				return;

			Delete(predecessorItem);
		}

		/// <summary>
		/// With no argument, the line's own DataContext is used. The validator is checked again
		/// here because this internal method can be reached without going through the menu.
		/// </summary>
		internal void Delete(PredecessorItem predecessorItem = null)
		{
			if (predecessorItem == null)
				predecessorItem = DataContext as PredecessorItem;

			var ganttChartView = predecessorItem.GanttChartView;
			if (ganttChartView != null && ganttChartView.DependencyDeletionValidator != null && !ganttChartView.DependencyDeletionValidator(predecessorItem))
				return;

			var dependentItem = predecessorItem.DependentItem;
			if (dependentItem == null)
				return;

			dependentItem.Predecessors.Remove(predecessorItem);
		}
	}
}
