using System;

namespace DalvoZa
{
    /// <summary>
    /// Facts about this build of the library; the licence validators compare a licence's
    /// ValidWithBuildsReleasedUntil date with ReleaseDate.
    /// </summary>
    internal static class BuildInfo
    {
        /// <summary>Gets the release date of this build.</summary>
        internal static DateTime ReleaseDate
        {
            get { return new DateTime(2026, 12, 14); }
        }
    }
}
