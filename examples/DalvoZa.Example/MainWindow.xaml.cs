using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Media;
using DalvoZa.Windows.Controls;

namespace DalvoZa.Example
{
    /// <summary>
    /// Shows a small project in a GanttChartDataGrid and, in tabs, the schedule, load, PERT and network diagram views of its tasks,
    /// and a DataTreeGrid of plain objects.
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();

            // Monday of this week, at the start of the default working day (08:00 to 16:00, Monday to Friday).
            var monday = DateTime.Today.AddDays(-(((int)DateTime.Today.DayOfWeek + 6) % 7)).AddHours(8);
            var design = new GanttChartItem { Content = "Design", Indentation = 1, Start = monday, Finish = monday.AddDays(1).AddHours(8), AssignmentsContent = "Ana" };
            design.CompletedFinish = design.Finish;
            var build = new GanttChartItem { Content = "Build", Indentation = 1, Start = monday.AddDays(2), Finish = monday.AddDays(4).AddHours(8), AssignmentsContent = "Ben, Ana [50%]" };
            build.Predecessors.Add(new PredecessorItem { Item = design });
            var test = new GanttChartItem { Content = "Test", Indentation = 1, Start = monday.AddDays(7), Finish = monday.AddDays(8).AddHours(8), AssignmentsContent = "Cleo" };
            test.Predecessors.Add(new PredecessorItem { Item = build });
            var release = new GanttChartItem { Content = "Release", Indentation = 1, Start = monday.AddDays(9), IsMilestone = true };
            release.Predecessors.Add(new PredecessorItem { Item = test });
            // The first item has children (the items of higher indentation below it), so it is their summary.
            TaskGrid.Items = new ObservableCollection<GanttChartItem> { new GanttChartItem { Content = "Version 1" }, design, build, test, release };

            // Scales start empty: each chart gets a weeks header above a days header, with a line between days.
            AddScales(TaskGrid.GanttChartView);
            AddScales(ScheduleChart);
            AddScales(LoadChart);

            // The chart manages its items once its template is applied, so the other views take theirs when the window is loaded.
            Loaded += MainWindow_Loaded;

            NodeGrid.DataContext = new List<Node>
            {
                new Node { Name = "Company", Level = 0, Owner = "Ana" },
                new Node { Name = "Development", Level = 1, Owner = "Ben" },
                new Node { Name = "Quality", Level = 2, Owner = "Cleo" },
                new Node { Name = "Sales", Level = 1, Owner = "Dan" }
            };
        }

        private static void AddScales(GanttChartView view)
        {
            view.Scales.Add(new Scale { ScaleType = ScaleType.Weeks, HeaderBorderBrush = Brushes.Silver, HeaderBorderThickness = new Thickness(0, 0, 1, 1) });
            view.Scales.Add(new Scale { ScaleType = ScaleType.Days, HeaderContentFormat = TimeScaleTextFormat.Day, HeaderBorderBrush = Brushes.Silver, HeaderBorderThickness = new Thickness(0, 0, 1, 0), BorderBrush = Brushes.WhiteSmoke, BorderThickness = new Thickness(0, 0, 1, 0) });
        }

        private void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            var chart = TaskGrid.GanttChartView;
            ScheduleChart.Items = chart.GetScheduleChartItems();
            LoadChart.Items = chart.GetLoadChartItems();
            PertChart.Items = chart.GetPertChartItems();
            NetworkDiagram.Items = chart.GetNetworkDiagramItems();
        }
    }

    /// <summary>
    /// A plain object shown as a row of the tree grid: its level is its indentation.
    /// </summary>
    public class Node
    {
        public string Name { get; set; }
        public int Level { get; set; }
        public string Owner { get; set; }
    }
}
