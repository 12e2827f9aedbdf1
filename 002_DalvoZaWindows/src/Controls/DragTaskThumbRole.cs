namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines what a <see cref="DragTaskThumb"/> changes when it is dragged.
    /// </summary>
    public enum DragTaskThumbRole
    {
        /// <summary>Moves the bar: the start changes and the effort and the completed effort are kept.</summary>
        Move,
        /// <summary>Moves only the start of the bar; the finish is kept.</summary>
        Start,
        /// <summary>Moves only the finish of the bar.</summary>
        Finish,
        /// <summary>Moves the completed finish of the bar.</summary>
        Completion,
        /// <summary>Draws a dependency line from the finish of the bar onto another bar, which gets the new predecessor.</summary>
        FinishDependency,
        /// <summary>Draws a dependency line from the start of the bar onto another bar, which gets the new predecessor.</summary>
        StartDependency
    }
}
