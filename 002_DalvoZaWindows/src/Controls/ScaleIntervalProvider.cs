using System;
using System.Collections.Generic;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents the method that provides the scale intervals of a custom time scale between a start and a finish.
    /// </summary>
    public delegate IEnumerable<ScaleInterval> ScaleIntervalProvider(DateTime start, DateTime finish);
}
