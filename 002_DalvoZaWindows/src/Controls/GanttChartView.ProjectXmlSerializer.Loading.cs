/*
 * Loads a Project XML document into the owning Gantt chart control and writes the control's XML
 * out again. Load first reads the project calendar to set the working week and day. It then builds
 * one GanttChartItem per named task with an outline level of 1 or more, collects resources,
 * appends assignment text to items and adds predecessor links. Finally it replaces the control's
 * items and moves the timeline. Tasks and resources must be read before assignments and links,
 * because those later passes find them in dictionaries keyed by UID. Each optional loading handler
 * is raised per element and may change or replace what is loaded.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Controls;
using System.IO;
using System.Xml;
using System.Xml.Linq;
using System.Windows.Markup;

using DalvoZa.Windows.Data;

namespace DalvoZa.Windows.Controls
{
    public partial class GanttChartView : System.Windows.Controls.ItemsControl, IGanttChartView
    {
        #region Xml serialization

        public partial class ProjectXmlSerializer
        {
            /// <summary>
            /// Runs the passes in a fixed order: calendar, tasks, resources, assignments, then task
            /// links. Only after all of them are the items handed to the control and the timeline
            /// repositioned.
            /// </summary>
            public void Load(XDocument projectXmlDocument)
            {
                // result becomes the control's Items at the end. resultByUID lets the assignment
                // and link passes reach items by task UID, so items skipped in the task pass are
                // also skipped there.
                var result = new ObservableCollection<GanttChartItem>();
                var assignableResourcesNames = new ObservableCollection<string>();
                var resultByUID = new Dictionary<string, GanttChartItem>();
                var assignableResourcesNamesByUID = new Dictionary<string, string>();

                // Clearing first means the external resource list holds only this document's
                // resources. When it is null, resource names go only to the local collections.
                if (this.assignableResources != null)
                    this.assignableResources.Clear();
                
                // Every element is looked up in this namespace, so a document whose elements use
                // another namespace yields a null project, and the next access throws a
                // NullReferenceException.
                const string mppNamespace = @"http://schemas.microsoft.com/project";
                
                var project = projectXmlDocument.Element(XName.Get("Project", mppNamespace));

                // Determine working days and hours.
                var calendarId = project.Element(XName.Get("CalendarUID", mppNamespace)) != null ? project.Element(XName.Get("CalendarUID", mppNamespace)).Value : null;
                // These defaults stay in effect when there is no matching calendar: all seven days
                // are working, and the day starts at midnight and lasts a full day.
                var workingWeekStart = DayOfWeek.Sunday;
                var workingWeekFinish = DayOfWeek.Saturday;
                var visibleDayStart = TimeSpan.Zero;
                var visibleDayDuration = TimeSpan.FromDays(1);
                var calendars = project.Element(XName.Get("Calendars", mppNamespace));
                // The calendar is the one whose UID equals the project's CalendarUID. If
                // CalendarUID is missing, calendarId is null and nothing matches. If two calendars
                // share the UID, SingleOrDefault throws.
                var calendar = calendars != null ? calendars.Elements(XName.Get("Calendar", mppNamespace)).Where(c => c.Element(XName.Get("UID", mppNamespace)).Value == calendarId).SingleOrDefault() : null;
                if (calendar != null)
                {
                    var weekDays = calendar.Element(XName.Get("WeekDays", mppNamespace));
                    if (weekDays != null)
                    {
                        // Keeps days marked as working whose DayType is not 0, sorted by DayType.
                        // If no day qualifies, First below throws InvalidOperationException.
                        var workingWeekDays = weekDays.Elements(XName.Get("WeekDay", mppNamespace)).Where(wd => wd.Element(XName.Get("DayWorking", mppNamespace)).Value != "0" && wd.Element(XName.Get("DayType", mppNamespace)).Value != "0").OrderBy(wd => XmlConvert.ToInt32(wd.Element(XName.Get("DayType", mppNamespace)).Value));
                        var workingWeekStartDay = workingWeekDays.First();
                        // DayType runs from 1 for Sunday, so subtracting 1 gives the DayOfWeek
                        // value. For example, working DayTypes 2 through 6 give a working week
                        // from Monday (1) to Friday (5). Only the first and last days are kept, so
                        // a gap inside the week is not represented.
                        workingWeekStart = (DayOfWeek)(XmlConvert.ToInt32(workingWeekStartDay.Element(XName.Get("DayType", mppNamespace)).Value) - 1);
                        var workingWeekFinishDay = workingWeekDays.Last();
                        workingWeekFinish = (DayOfWeek)(XmlConvert.ToInt32(workingWeekFinishDay.Element(XName.Get("DayType", mppNamespace)).Value) - 1);
                        // Working times come from the first working day only and are applied to
                        // the whole week.
                        var workingTimes = workingWeekStartDay.Element(XName.Get("WorkingTimes", mppNamespace)).Elements(XName.Get("WorkingTime", mppNamespace));
                        visibleDayStart = TimeSpan.Parse(workingTimes.First().Element(XName.Get("FromTime", mppNamespace)).Value, CultureInfo.InvariantCulture);
                        // The duration is the sum of the interval lengths, not the span from the
                        // first start to the last end. For 08:00–12:00 plus 13:00–17:00, the sum
                        // is 8 hours, so the day finish set below is 08:00 + 8h = 16:00.
                        visibleDayDuration = TimeSpan.Zero;
                        foreach (var workingTime in workingTimes)
                        {
                            var toTime = TimeSpan.Parse(workingTime.Element(XName.Get("ToTime", mppNamespace)).Value, CultureInfo.InvariantCulture);
                            // A ToTime of 00:00 marks an interval that runs to the end of the day,
                            // so it is replaced by the largest time of day. Without this, the
                            // subtraction would give a negative length.
                            if (toTime == TimeSpan.Zero)
                                toTime = (TimeSpan)TimeOfDay.MaxValue;
                            visibleDayDuration += toTime - TimeSpan.Parse(workingTime.Element(XName.Get("FromTime", mppNamespace)).Value, CultureInfo.InvariantCulture);
                        }
                    }
                }
                // Raised after the calendar has been read, so handler changes to the element
                // cannot alter the working week or day. They can still affect the task, resource
                // and assignment passes, which read the element later.
                if (this.projectInfoLoading != null)
                {
                    var e = new ProjectXmlSerializer.ElementLoadingEventArgs { SourceElement = project };
                    this.projectInfoLoading(this, e);
                }

                // The visible week is always the full week, whatever the calendar says.
                this.control.VisibleWeekStart = DayOfWeek.Sunday;
                this.control.VisibleWeekFinish = DayOfWeek.Saturday;
                this.control.WorkingWeekStart = workingWeekStart;
                this.control.WorkingWeekFinish = workingWeekFinish;
                // The chained assignments give the visible day and the working day the same start
                // and finish.
                this.control.VisibleDayStart = this.control.WorkingDayStart = (TimeOfDay)visibleDayStart;
                this.control.VisibleDayFinish = this.control.WorkingDayFinish = (TimeOfDay)(visibleDayStart + visibleDayDuration);

                // This first pass over tasks only creates items. Links are added in a later pass,
                // so a task may refer to a predecessor that appears after it in the document.
                foreach (var task in project.Element(XName.Get("Tasks", mppNamespace)).Elements(XName.Get("Task", mppNamespace)))
                {
                    if (task.Element(XName.Get("Name", mppNamespace)) != null)
                    {
                        // A task without a Name is skipped. OutlineLevel 0 gives level -1 and is
                        // skipped too. Level 1 becomes Indentation 0. A named task without
                        // OutlineLevel makes Element return null and throws.
                        var level = XmlConvert.ToInt32(task.Element(XName.Get("OutlineLevel", mppNamespace)).Value) - 1;
                        if (level >= 0)
                        {
                            var uid = task.Element(XName.Get("UID", mppNamespace)).Value;
                            var name = task.Element(XName.Get("Name", mppNamespace)).Value;
                            var startElement = task.Element(XName.Get("Start", mppNamespace));
                            var finishElement = task.Element(XName.Get("Finish", mppNamespace));
                            // Local mode converts the XML date and time to local time. A missing
                            // Start or Finish falls back to the current moment.
                            var start = startElement != null ? XmlConvert.ToDateTime(startElement.Value, XmlDateTimeSerializationMode.Local) : DateTime.Now;
                            var finish = finishElement != null ? XmlConvert.ToDateTime(finishElement.Value, XmlDateTimeSerializationMode.Local) : DateTime.Now;
                            var percentCompleteElement = task.Element(XName.Get("PercentComplete", mppNamespace));
                            var percentComplete = percentCompleteElement != null ? XmlConvert.ToInt32(percentCompleteElement.Value) : 0;
                            // The completed part is the task's effort between start and finish,
                            // scaled by the percentage and laid out again from start. For example,
                            // an effort of 10 hours at 30% gives 3 hours, and completedFinish is
                            // GetFinish(start, 3h).
                            var completedFinish = control.GetFinish(start, TimeSpan.FromHours(control.GetEffort(start, finish).TotalHours * percentComplete / 100));
                            var milestoneElement = task.Element(XName.Get("Milestone", mppNamespace));
                            // XmlConvert.ToBoolean accepts "1" or "true" and "0" or "false". Any
                            // other text throws a FormatException.
                            var isMilestone = milestoneElement != null ? XmlConvert.ToBoolean(milestoneElement.Value) : false;
                            var item = new GanttChartItem
                            {
                                Content = name,
                                Indentation = level,
                                IsExpanded = true,
                                Start = start,
                                Finish = finish,
                                CompletedFinish = completedFinish,
                                IsMilestone = isMilestone,
                            };
                            // The handler may change the item or replace it. Whatever it returns
                            // is both added to the result and indexed by UID, so the later passes
                            // update that object.
                            if (this.ganttChartItemLoading != null)
                            {
                                var e = new GanttChartItemLoadingEventArgs { SourceElement = task, GanttChartItem = item };
                                this.ganttChartItemLoading(this, e);
                                item = e.GanttChartItem;
                            }
                            result.Add(item);
                            // Dictionary.Add throws an ArgumentException when two loaded tasks
                            // share a UID.
                            resultByUID.Add(uid, item);
                        }
                    }
                }
                // Resources without a Name are skipped. A document without a Resources element
                // makes Element return null and throws, and the same holds for Tasks and
                // Assignments.
                foreach (var resource in project.Element(XName.Get("Resources", mppNamespace)).Elements(XName.Get("Resource", mppNamespace)))
                {
                    if (resource.Element(XName.Get("Name", mppNamespace)) != null)
                    {
                        var uid = resource.Element(XName.Get("UID", mppNamespace)).Value;
                        var name = resource.Element(XName.Get("Name", mppNamespace)).Value;
                        var assignableResourceName = name; // Default assignable resource name is resource name.
                        // The handler may rename the resource. The returned name is used
                        // everywhere below, including in assignment text.
                        if (this.assignableResourceInfoLoading != null) // Give the chance to update the assignable resource.
                        {
                            var e = new ProjectXmlSerializer.AssignableResourceInfoLoadingEventArgs { SourceElement = resource, Resource = assignableResourceName };
                            this.assignableResourceInfoLoading(this, e);
                            assignableResourceName = e.Resource;
                        }
                        assignableResourcesNames.Add(assignableResourceName);
                        // The UID map lets assignments find the name. Duplicate names are kept in
                        // the lists, but a duplicate UID makes Add throw.
                        assignableResourcesNamesByUID.Add(uid, assignableResourceName);
                        if (this.assignableResources != null)
                            this.assignableResources.Add(assignableResourceName);
                    }
                }
                // An assignment is used only if its task and its resource were both loaded.
                // Assignments to skipped tasks, such as the outline-level-0 summary, or to unnamed
                // resources are ignored.
                foreach (var assignment in project.Element(XName.Get("Assignments", mppNamespace)).Elements(XName.Get("Assignment", mppNamespace)))
                {
                    var taskUID = assignment.Element(XName.Get("TaskUID", mppNamespace)).Value;
                    if (resultByUID.ContainsKey(taskUID))
                    {
                        var item = resultByUID[taskUID];
                        var resourceUID = assignment.Element(XName.Get("ResourceUID", mppNamespace)).Value;
                        if (assignableResourcesNamesByUID.ContainsKey(resourceUID))
                        {
                            var resource = assignableResourcesNamesByUID[resourceUID];
                            var unitsElement = assignment.Element(XName.Get("Units", mppNamespace));
                            // Missing Units means full-time (1). The percentage format multiplies
                            // by 100 under the invariant culture. Units 0.5 give "Designer [50%]",
                            // 0.333 gives "Designer [33.3%]", and exactly 1 gives just "Designer".
                            var allocationUnits = unitsElement != null ? XmlConvert.ToDouble(unitsElement.Value) : 1;
                            var assignmentContent = string.Format("{0}{1}{2}", resource, allocationUnits != 1 ? @" " : string.Empty, allocationUnits != 1 ? string.Format(CultureInfo.InvariantCulture, @"[{0:0.##%}]", allocationUnits) : string.Empty);
                            // The handler may change the resource name and the units, and the text
                            // is rebuilt from them. The GanttChartItem in the arguments is not
                            // read back, so the assignment stays on the item found by UID.
                            if (this.assignmentInfoLoading != null)
                            {
                                var e = new ProjectXmlSerializer.AssignmentInfoLoadingEventArgs { SourceElement = assignment, GanttChartItem = item, Resource = resource, AllocationUnits = allocationUnits };
                                this.assignmentInfoLoading(this, e);
                                resource = e.Resource;
                                allocationUnits = e.AllocationUnits;
                                assignmentContent = string.Format("{0}{1}{2}", resource, allocationUnits != 1 ? @" " : string.Empty, allocationUnits != 1 ? string.Format(CultureInfo.InvariantCulture, @"[{0:0.##%}]", allocationUnits) : string.Empty);
                            }
                            // Several assignments to one task are joined with ", ", for example
                            // "Designer, Tester [50%]". Content that is not a string is treated as
                            // empty and overwritten.
                            if (string.IsNullOrEmpty(item.AssignmentsContent as string))
                                item.AssignmentsContent = assignmentContent;
                            else
                                item.AssignmentsContent = (item.AssignmentsContent as string) + @", " + assignmentContent;
                        }
                    }
                }
                // This second pass over tasks adds dependencies now that every loaded item can be
                // found by UID. Tasks that were skipped, and links to skipped tasks, are ignored.
                foreach (var task in project.Element(XName.Get("Tasks", mppNamespace)).Elements(XName.Get("Task", mppNamespace)))
                {
                    var uid = task.Element(XName.Get("UID", mppNamespace)).Value;
                    if (resultByUID.ContainsKey(uid))
                    {
                        var item = resultByUID[uid];
                        foreach (var predecessorLink in task.Elements(XName.Get("PredecessorLink", mppNamespace)))
                        {
                            var predecessorUID = predecessorLink.Element(XName.Get("PredecessorUID", mppNamespace)).Value;
                            if (resultByUID.ContainsKey(predecessorUID))
                            {
                                var predecessorItem = resultByUID[predecessorUID];
                                // A missing Type element throws. A code outside 0 to 3 produces
                                // DependencyType.Unknown and is still added.
                                int linkType = XmlConvert.ToInt32(predecessorLink.Element(XName.Get("Type", mppNamespace)).Value);
                                DependencyType dependencyType;
                                switch (linkType)
                                {
                                    case 3: // SS.
                                        dependencyType = DependencyType.StartStart;
                                        break;
                                    case 1: // FS.
                                        dependencyType = DependencyType.FinishStart;
                                        break;
                                    case 2: // SF.
                                        dependencyType = DependencyType.StartFinish;
                                        break;
                                    case 0: // FF.
                                        dependencyType = DependencyType.FinishFinish;
                                        break;
                                    default: // Error case.
                                        dependencyType = DependencyType.Unknown;
                                        break;
                                }
                                var lagElement = predecessorLink.Element(XName.Get("LinkLag", mppNamespace));
                                // LinkLag is counted in tenths of a minute, so 4800 becomes 480
                                // minutes, or 8 hours. A missing lag is zero.
                                var lagUnits = lagElement != null ? XmlConvert.ToInt32(lagElement.Value) : 0;
                                var lag = TimeSpan.FromMinutes(lagUnits / 10.0);
                                var predecessor = new PredecessorItem
                                {
                                    Item = predecessorItem,
                                    DependencyType = dependencyType,
                                    Lag = lag,
                                };
                                // The handler may replace both the predecessor and the target
                                // item. Because item is declared outside this inner loop, a
                                // replaced target also receives the task's later links.
                                if (this.predecessorItemLoading != null)
                                {
                                    var e = new ProjectXmlSerializer.PredecessorItemLoadingEventArgs { SourceElement = predecessorLink, GanttChartItem = item, PredecessorItem = predecessor };
                                    this.predecessorItemLoading(this, e);
                                    predecessor = e.PredecessorItem;
                                    item = e.GanttChartItem;
                                }
                                item.Predecessors.Add(predecessor);
                            }
                        }
                    }
                }

                // All items are assigned at once, after every pass has finished with them.
                this.control.Items = result;
                // The reference day is the project start, or today if that is earlier. The
                // timeline page runs from a week before that day to three months and one day after
                // it, and the view scrolls to the day before it.
                var projectStart = control.GetProjectStart();
                if (projectStart >= DateTime.Today)
                    projectStart = DateTime.Today;
                this.control.SetTimelinePage(projectStart.AddDays(-7), projectStart.AddDays(1).AddMonths(3));
                this.control.ScrollTo(projectStart.AddDays(-1));
            }
            /// <summary>
            /// Parses the text and loads it the same way. Malformed XML raises an XmlException
            /// before anything is cleared or loaded.
            /// </summary>
            public void Load(string projectXml)
            {
                Load(XDocument.Parse(projectXml));
            }

            /// <summary>
            /// These events only add or remove handlers on the private delegate fields below. Load
            /// tests those fields for null and invokes them directly.
            /// </summary>
            public event EventHandler<ElementLoadingEventArgs> ProjectInfoLoading { add { projectInfoLoading += value; } remove { projectInfoLoading -= value; } }
            public event EventHandler<GanttChartItemLoadingEventArgs> GanttChartItemLoading { add { ganttChartItemLoading += value; } remove { ganttChartItemLoading -= value; } }
            public event EventHandler<AssignmentInfoLoadingEventArgs> AssignmentInfoLoading { add { assignmentInfoLoading += value; } remove { assignmentInfoLoading -= value; } }
            public event EventHandler<PredecessorItemLoadingEventArgs> PredecessorItemLoading { add { predecessorItemLoading += value; } remove { predecessorItemLoading -= value; } }
            public event EventHandler<AssignableResourceInfoLoadingEventArgs> AssignableResourceInfoLoading { add { assignableResourceInfoLoading += value; } remove { assignableResourceInfoLoading -= value; } }

            /// <summary>
            /// When a field is null, no handler is registered and the matching step keeps its
            /// default values.
            /// </summary>
            private EventHandler<ElementLoadingEventArgs> projectInfoLoading;
            private EventHandler<GanttChartItemLoadingEventArgs> ganttChartItemLoading;
            private EventHandler<AssignmentInfoLoadingEventArgs> assignmentInfoLoading;
            private EventHandler<PredecessorItemLoadingEventArgs> predecessorItemLoading;
            private EventHandler<AssignableResourceInfoLoadingEventArgs> assignableResourceInfoLoading;

            /// <summary>
            /// Writes the text produced by GetXml. Disposing the StreamWriter also closes
            /// projectXmlStream, so the caller cannot use that stream afterwards.
            /// </summary>
            public void Save(Stream projectXmlStream)
            {
                var projectXml = GetXml();
                using (var writer = new StreamWriter(projectXmlStream))
                    writer.Write(projectXml);
            }

            /// <summary>
            /// Provides the element being loaded to a loading handler.
            /// </summary>
            public class ElementLoadingEventArgs : EventArgs
            {
                /// <summary>
                /// Gets or sets the Project XML element that is being loaded.
                /// </summary>
                public XElement SourceElement { get; set; }
            }

            /// <summary>
            /// Provides the element of a task and the item loaded from it, which the handler may change or replace.
            /// </summary>
            public class GanttChartItemLoadingEventArgs : ElementLoadingEventArgs
            {
                /// <summary>
                /// Gets or sets the item that is added to the loaded items.
                /// </summary>
                public GanttChartItem GanttChartItem { get; set; }
            }

            /// <summary>
            /// Provides the element of an assignment, its task item, and the resource and allocation units loaded from it, which the handler may change.
            /// </summary>
            public class AssignmentInfoLoadingEventArgs : ElementLoadingEventArgs
            {
                /// <summary>
                /// Gets or sets the item that the resource is assigned to.
                /// </summary>
                public GanttChartItem GanttChartItem { get; set; }

                /// <summary>
                /// Gets or sets the name of the assigned resource.
                /// </summary>
                public string Resource { get; set; }

                /// <summary>
                /// Gets or sets the allocation units of the assignment (1 for full time).
                /// </summary>
                public double AllocationUnits { get; set; }
            }

            /// <summary>
            /// Provides the element of a dependency link, the dependent item and the predecessor item loaded from it, which the handler may change or replace.
            /// </summary>
            public class PredecessorItemLoadingEventArgs : ElementLoadingEventArgs
            {
                /// <summary>
                /// Gets or sets the item that the predecessor is added to.
                /// </summary>
                public GanttChartItem GanttChartItem { get; set; }

                /// <summary>
                /// Gets or sets the predecessor that is added to the item.
                /// </summary>
                public PredecessorItem PredecessorItem { get; set; }
            }

            /// <summary>
            /// Provides the element of a resource and the assignable resource name loaded from it, which the handler may change.
            /// </summary>
            public class AssignableResourceInfoLoadingEventArgs : ElementLoadingEventArgs
            {
                /// <summary>
                /// Gets or sets the name under which the resource is made assignable.
                /// </summary>
                public string Resource { get; set; }
            }
        }

        #endregion
    }
}
