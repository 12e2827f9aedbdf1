/*
 * Exercises the activity network from the Part003 assembly. ActivityNetwork.Read maps a private
 * Task graph of parents, indentation and predecessors into Activity objects. Select then cuts the
 * hierarchy at a depth and orders the result so each activity follows its predecessors.
 * LongestPaths is checked directly on a small string-keyed graph, and Schedule runs on Select
 * output.
 */
extern alias Part003;
using System;
using System.Collections.Generic;
using System.Linq;
using Part003::DalvoZa.Windows.Controls.Pert;
using Xunit;

namespace DalvoZa.Tests
{
    public class ActivityNetworkTests
    {
        /// <summary>
        /// Fields are read only through the lambdas in Read; Indentation and Parent describe the
        /// same hierarchy twice, so tests set both consistently.
        /// </summary>
        private class Task
        {
            public string Name;
            public int Indentation;
            public Task Parent;
            public List<Task> Predecessors = new List<Task>();
            public DateTime Start;
            public TimeSpan Effort;
        }

        private static List<Activity> Read(params Task[] tasks)
        {
            // Source points each Activity back at its task, and Content carries the name that
            // Names prints.
            return ActivityNetwork.Read(tasks, t => new Activity { Source = t, Content = t.Name, Indentation = t.Indentation, Start = t.Start, Effort = t.Effort }, t => t.Parent, t => t.Predecessors);
        }

        private static string Names(IEnumerable<Activity> activities)
        {
            return string.Join(",", activities.Select(a => a.Content));
        }

        [Fact]
        public void SelectCutsTheHierarchyAndOrdersActivitiesAfterTheirPredecessors()
        {
            var p = new Task { Name = "P" };
            var a = new Task { Name = "A", Indentation = 1, Parent = p };
            var b = new Task { Name = "B", Indentation = 1, Parent = p, Predecessors = { a } };
            var q = new Task { Name = "Q", Predecessors = { p } };
            var c = new Task { Name = "C", Indentation = 1, Parent = q };
            var d = new Task { Name = "D", Predecessors = { c } };

            // D is passed first, so the order P,Q,D comes from Select's ordering, not input order;
            // at depth 0 children fold into their summaries, turning D's dependency on C into one
            // on Q.
            var summaries = ActivityNetwork.Select(Read(d, p, a, b, q, c), 0);
            Assert.Equal("P,Q,D", Names(summaries));
            Assert.Equal("", Names(summaries[0].Predecessors));
            Assert.Equal("P", Names(summaries[1].Predecessors));
            Assert.Equal("Q", Names(summaries[2].Predecessors));

            // With every level kept only leaves remain, and C inherits Q's dependency on P as a
            // dependency on P's leaves A and B.
            var leaves = ActivityNetwork.Select(Read(d, p, a, b, q, c), int.MaxValue);
            Assert.Equal("A,B,C,D", Names(leaves));
            Assert.Equal("A,B", Names(leaves[2].Predecessors));
            Assert.Equal("C", Names(leaves[3].Predecessors));
        }

        [Fact]
        public void SelectLeavesOutTheDependencyThatClosesACycle()
        {
            var a = new Task { Name = "A" };
            var b = new Task { Name = "B", Predecessors = { a } };
            a.Predecessors.Add(b);

            // A and B name each other, so one link must go; here B's dependency on A is left out,
            // putting B first.
            var activities = ActivityNetwork.Select(Read(a, b), 0);
            Assert.Equal("B,A", Names(activities));
            Assert.Equal("", Names(activities[0].Predecessors));
            Assert.Equal("B", Names(activities[1].Predecessors));
        }

        [Fact]
        public void LongestPathsFindTheCriticalNodesAndLinks()
        {
            var links = new Dictionary<string, KeyValuePair<string, TimeSpan>[]>
            {
                { "start", new KeyValuePair<string, TimeSpan>[0] },
                { "e1", new[] { new KeyValuePair<string, TimeSpan>("start", TimeSpan.FromDays(3)) } },
                { "e2", new[] { new KeyValuePair<string, TimeSpan>("start", TimeSpan.FromDays(1)) } },
                { "e3", new[] { new KeyValuePair<string, TimeSpan>("e2", TimeSpan.FromDays(1)) } },
                { "finish", new[] { new KeyValuePair<string, TimeSpan>("e1", TimeSpan.Zero), new KeyValuePair<string, TimeSpan>("e3", TimeSpan.Zero) } },
            };
            // Nodes are listed finish-first and the third selector returns zero for every node, so
            // lengths come from link lags: start to e1 is 3 days, start through e2 and e3 only 2.
            var paths = new LongestPaths<string>(links.Keys.Reverse(), n => links[n], n => TimeSpan.Zero);

            Assert.Equal(new[] { "start", "e1", "finish" }, links.Keys.Where(paths.IsCritical));
            Assert.True(paths.IsCritical("start", TimeSpan.FromDays(3), "e1"));
            Assert.False(paths.IsCritical("start", TimeSpan.FromDays(1), "e2"));
            Assert.False(paths.IsCritical("e3", TimeSpan.Zero, "finish"));
        }

        [Fact]
        public void ScheduleComputesEarlyAndLateDatesAndSlack()
        {
            var t0 = new DateTime(2026, 3, 2);
            var a = new Task { Name = "A", Start = t0, Effort = TimeSpan.FromDays(2) };
            var b = new Task { Name = "B", Start = t0, Effort = TimeSpan.FromDays(1) };
            var c = new Task { Name = "C", Start = t0, Effort = TimeSpan.FromDays(1), Predecessors = { a, b } };
            var activities = ActivityNetwork.Select(Read(a, b, c), int.MaxValue);

            DateTime start, finish;
            // Identity conversions keep plain DateTime arithmetic, so C waits for A's 2 days, the
            // project ends at t0 plus 3, and B has one day of slack.
            ActivityNetwork.Schedule(activities, t => t, t => t, (s, e) => s + e, (s, f) => f - s, out start, out finish);

            Assert.Equal(t0, start);
            Assert.Equal(t0.AddDays(3), finish);
            Assert.Equal(TimeSpan.Zero, activities[0].Slack);
            Assert.Equal(TimeSpan.FromDays(1), activities[1].Slack);
            Assert.Equal(t0.AddDays(1), activities[1].LateStart);
            Assert.Equal(t0.AddDays(2), activities[1].LateFinish);
            Assert.Equal(t0.AddDays(2), activities[2].EarlyStart);
            Assert.Equal(t0.AddDays(3), activities[2].LateFinish);
        }
    }
}
