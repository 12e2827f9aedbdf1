using System.Collections.Generic;

namespace DalvoZa.Windows.Data
{
    /// <summary>
    /// Defines the signature of a method that provides the non-working intervals of a specific date.
    /// </summary>
    public delegate IEnumerable<DayTimeInterval> NonworkingDayIntervalProvider(Date date);
}
