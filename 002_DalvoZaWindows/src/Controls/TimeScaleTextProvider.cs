using System;

namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Represents the method that provides the time scale text representation, based on the scale interval start and finish.
    /// </summary>
    public delegate string TimeScaleTextProvider(DateTime start, DateTime finish);
}
