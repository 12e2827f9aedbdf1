namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the type of the time scale.
    /// </summary>
    public enum ScaleType
    {
        /// <summary>
        /// Custom timescale.
        /// </summary>
        Custom,

        /// <summary>
        /// Years timescale.
        /// </summary>
        Years,

        /// <summary>
        /// Quarters timescale.
        /// </summary>
        Quarters,

        /// <summary>
        /// Months timescale.
        /// </summary>
        Months,

        /// <summary>
        /// Weeks timescale.
        /// </summary>
        Weeks,

        /// <summary>
        /// Weeks timescale starting on Monday.
        /// </summary>
        WeeksStartingMonday,
        
        /// <summary>
        /// Weeks timescale starting on Saturday.
        /// </summary>
        WeeksStartingSaturday,

        /// <summary>
        /// Days timescale.
        /// </summary>
        Days,
        
        /// <summary>
        /// Hours timescale
        /// </summary>
        Hours,

        /// <summary>
        /// The time scale that represents the non-working time.
        /// </summary>
        NonworkingTime,

        /// <summary>
        /// The time scale that represents the current time.
        /// </summary>
        CurrentTime,

        /// <summary>
        /// The time scale that represents the future time.
        /// </summary>
        FutureTime
    }
}
