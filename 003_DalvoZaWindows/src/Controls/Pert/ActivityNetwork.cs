using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoZa.Windows.Controls.Pert
{
    /// <summary>
    /// A project activity read from the activity items given to <see cref="PertChartView.GetPertChartItems"/>,
    /// <see cref="PertChartView.GetPertCriticalItems"/> and <see cref="NetworkDiagramView.GetNetworkDiagramItems"/>, with the dates that
    /// <see cref="ActivityNetwork.Schedule"/> computes. It needs no WPF type, so the algorithms below run anywhere.
    /// </summary>
    internal class Activity
    {
        /// <summary>Gets or sets the activity item that the activity was read from.</summary>
        public object Source { get; set; }
        public string Content { get; set; }
        public int Indentation { get; set; }
        public DateTime Start { get; set; }
        public DateTime Finish { get; set; }
        public TimeSpan Effort { get; set; }
        public bool IsMilestone { get; set; }
        public string AssignmentsContent { get; set; }

        /// <summary>Gets or sets the parent activity, when it is among the activities read.</summary>
        public Activity Parent { get; set; }

        /// <summary>Gets the predecessors that the activity item names, among the activities read.</summary>
        public List<Activity> ItemPredecessors { get; } = new List<Activity>();

        /// <summary>
        /// Gets the shown activities that this shown activity follows (set by <see cref="ActivityNetwork.Select"/>): each one comes before it
        /// in the list that Select returns.
        /// </summary>
        public List<Activity> Predecessors { get; } = new List<Activity>();

        public DateTime EarlyStart { get; set; }
        public DateTime EarlyFinish { get; set; }
        public DateTime LateStart { get; set; }
        public DateTime LateFinish { get; set; }
        public TimeSpan Slack { get; set; }
    }

    /// <summary>
    /// Turns project activities into the network that the PERT chart and the network diagram show, and schedules it.
    /// </summary>
    internal static class ActivityNetwork
    {
        /// <summary>
        /// Reads the activity items into activities, joining each one to its parent and to its predecessors among the items read.
        /// </summary>
        internal static List<Activity> Read<T>(IEnumerable<T> items, Func<T, Activity> create, Func<T, T> getParent, Func<T, IEnumerable<T>> getPredecessors) where T : class
        {
            var activities = new Dictionary<T, Activity>();
            var result = new List<Activity>();
            foreach (var item in items)
            {
                var activity = create(item);
                activities.Add(item, activity);
                result.Add(activity);
            }
            foreach (var pair in activities)
            {
                Activity activity;
                var parent = getParent(pair.Key);
                if (parent != null && activities.TryGetValue(parent, out activity))
                    pair.Value.Parent = activity;
                // An item may have no predecessor collection at all.
                var predecessors = getPredecessors(pair.Key);
                if (predecessors == null)
                    continue;
                foreach (var predecessor in predecessors)
                    if (activities.TryGetValue(predecessor, out activity))
                        pair.Value.ItemPredecessors.Add(activity);
            }
            return result;
        }

        /// <summary>
        /// Selects the activities shown when the hierarchy is cut at maxIndentation: those within it that have no child within it. A
        /// shown activity stands for the activities below it, and follows what it, its ancestors and the activities it stands for follow; a
        /// predecessor is replaced by the shown activities that stand for it. Returns the shown activities ordered so that each comes after
        /// its predecessors; a dependency that would close a cycle is left out.
        /// </summary>
        internal static List<Activity> Select(IList<Activity> activities, int maxIndentation)
        {
            var children = activities.Where(a => a.Parent != null).ToLookup(a => a.Parent);
            var shownActivities = activities.Where(a => a.Indentation <= maxIndentation && !children[a].Any(c => c.Indentation <= maxIndentation)).ToList();
            foreach (var activity in shownActivities)
            {
                var family = new List<Activity>();
                for (var ancestor = activity; ancestor != null; ancestor = ancestor.Parent)
                    family.Add(ancestor);
                AddDescendants(activity, children, family);
                foreach (var predecessor in family.SelectMany(a => a.ItemPredecessors).SelectMany(p => GetShownActivities(p, maxIndentation, children)).Distinct())
                    if (predecessor != activity)
                        activity.Predecessors.Add(predecessor);
            }
            var order = Sort(shownActivities, a => a.Predecessors);
            var positions = new Dictionary<Activity, int>();
            foreach (var activity in order)
            {
                positions.Add(activity, positions.Count);
                activity.Predecessors.RemoveAll(p => !positions.ContainsKey(p));
            }
            return order;
        }

        private static void AddDescendants(Activity activity, ILookup<Activity, Activity> children, List<Activity> descendants)
        {
            foreach (var child in children[activity])
            {
                descendants.Add(child);
                AddDescendants(child, children, descendants);
            }
        }

        /// <summary>
        /// Gets the shown activities that stand for an activity: its ancestor within maxIndentation, itself, or the shown activities below it.
        /// </summary>
        private static IEnumerable<Activity> GetShownActivities(Activity activity, int maxIndentation, ILookup<Activity, Activity> children)
        {
            while (activity != null && activity.Indentation > maxIndentation)
                activity = activity.Parent;
            if (activity == null)
                return Enumerable.Empty<Activity>();
            var shownChildren = children[activity].Where(c => c.Indentation <= maxIndentation).ToList();
            if (shownChildren.Count == 0)
                return new[] { activity };
            return shownChildren.SelectMany(c => GetShownActivities(c, maxIndentation, children));
        }

        /// <summary>
        /// Orders the nodes, and the predecessors they reach, so that each node comes after its predecessors; within a cycle, the node reached
        /// first comes before the predecessor that closes the cycle.
        /// </summary>
        internal static List<T> Sort<T>(IEnumerable<T> nodes, Func<T, IEnumerable<T>> getPredecessors)
        {
            var order = new List<T>();
            var visitedNodes = new HashSet<T>();
            foreach (var node in nodes)
                Visit(node, getPredecessors, visitedNodes, order);
            return order;
        }

        private static void Visit<T>(T node, Func<T, IEnumerable<T>> getPredecessors, HashSet<T> visitedNodes, List<T> order)
        {
            if (!visitedNodes.Add(node))
                return;
            foreach (var predecessor in getPredecessors(node))
                Visit(predecessor, getPredecessors, visitedNodes, order);
            order.Add(node);
        }

        /// <summary>
        /// Computes the early and late dates and the slack of the activities, ordered as <see cref="Select"/> returns them, in working time:
        /// a forward pass starts each activity at the next working time after its own start and its predecessors' early finishes, and a
        /// backward pass finishes each one at the previous working time before its successors' late starts, or at the project finish.
        /// </summary>
        /// <param name="start">The project start: the next working time after the earliest activity start (today when there is no activity).</param>
        /// <param name="finish">The project finish: the latest early finish.</param>
        internal static void Schedule(IList<Activity> activities, Func<DateTime, DateTime> nextWorkingTime, Func<DateTime, DateTime> previousWorkingTime, Func<DateTime, TimeSpan, DateTime> getFinish, Func<DateTime, DateTime, TimeSpan> getEffort, out DateTime start, out DateTime finish)
        {
            start = activities.Count > 0 ? nextWorkingTime(activities.Min(a => a.Start)) : DateTime.Today;
            finish = start;
            foreach (var activity in activities)
            {
                var earlyStart = activity.Start;
                foreach (var predecessor in activity.Predecessors)
                    if (predecessor.EarlyFinish > earlyStart)
                        earlyStart = predecessor.EarlyFinish;
                activity.EarlyStart = nextWorkingTime(earlyStart);
                activity.EarlyFinish = getFinish(activity.EarlyStart, activity.Effort);
                if (activity.EarlyFinish > finish)
                    finish = activity.EarlyFinish;
            }
            var successors = activities.SelectMany(a => a.Predecessors, (a, p) => new { Predecessor = p, Successor = a }).ToLookup(l => l.Predecessor, l => l.Successor);
            for (var index = activities.Count; index-- > 0; )
            {
                var activity = activities[index];
                var lateFinish = finish;
                foreach (var successor in successors[activity])
                {
                    var successorFinish = previousWorkingTime(successor.LateStart);
                    if (successorFinish < lateFinish)
                        lateFinish = successorFinish;
                }
                activity.LateFinish = lateFinish;
                activity.Slack = getEffort(activity.EarlyFinish, lateFinish);
                // The late start is the early start moved on by the slack, in working time.
                activity.LateStart = nextWorkingTime(getFinish(activity.EarlyStart, activity.Slack));
            }
        }
    }

    /// <summary>
    /// Finds the longest paths through a network whose nodes take a duration and whose links take a lag, from the nodes with no predecessor
    /// to those with no successor. A node or link is critical when it lies on a longest path: nothing on it can take longer without making the
    /// whole network take longer. A link that would close a cycle is left out.
    /// </summary>
    internal class LongestPaths<T>
    {
        internal LongestPaths(IEnumerable<T> nodes, Func<T, IEnumerable<KeyValuePair<T, TimeSpan>>> getPredecessors, Func<T, TimeSpan> getDuration)
        {
            this.getDuration = getDuration;
            var order = ActivityNetwork.Sort(nodes, node => getPredecessors(node).Select(p => p.Key));
            var successors = new Dictionary<T, List<KeyValuePair<T, TimeSpan>>>();
            var length = TimeSpan.Zero;
            foreach (var node in order)
            {
                var earlyStart = TimeSpan.Zero;
                foreach (var predecessor in getPredecessors(node))
                {
                    // A predecessor not yet passed closes a cycle.
                    if (!earlyStarts.ContainsKey(predecessor.Key))
                        continue;
                    var time = earlyStarts[predecessor.Key] + getDuration(predecessor.Key) + predecessor.Value;
                    if (time > earlyStart)
                        earlyStart = time;
                    successors[predecessor.Key].Add(new KeyValuePair<T, TimeSpan>(node, predecessor.Value));
                }
                earlyStarts.Add(node, earlyStart);
                successors.Add(node, new List<KeyValuePair<T, TimeSpan>>());
                if (earlyStart + getDuration(node) > length)
                    length = earlyStart + getDuration(node);
            }
            for (var index = order.Count; index-- > 0; )
            {
                var node = order[index];
                var lateFinish = length;
                foreach (var successor in successors[node])
                    if (lateStarts[successor.Key] - successor.Value < lateFinish)
                        lateFinish = lateStarts[successor.Key] - successor.Value;
                lateStarts.Add(node, lateFinish - getDuration(node));
            }
        }

        private readonly Func<T, TimeSpan> getDuration;
        private readonly Dictionary<T, TimeSpan> earlyStarts = new Dictionary<T, TimeSpan>();
        private readonly Dictionary<T, TimeSpan> lateStarts = new Dictionary<T, TimeSpan>();

        /// <summary>Tells whether the node lies on a longest path.</summary>
        internal bool IsCritical(T node)
        {
            TimeSpan earlyStart;
            return earlyStarts.TryGetValue(node, out earlyStart) && earlyStart == lateStarts[node];
        }

        /// <summary>Tells whether the link from predecessor to node, with its lag, lies on a longest path.</summary>
        internal bool IsCritical(T predecessor, TimeSpan lag, T node)
        {
            TimeSpan lateStart;
            return IsCritical(predecessor) && lateStarts.TryGetValue(node, out lateStart) && earlyStarts[predecessor] + getDuration(predecessor) + lag == lateStart;
        }
    }
}
