namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Defines the type of a dependency between a predecessor item and its dependent item.
    /// </summary>
    public enum DependencyType
    {
        /// <summary>The dependent item starts after the predecessor finishes.</summary>
        FinishStart = 0,
        /// <summary>The dependent item starts after the predecessor starts.</summary>
        StartStart,
        /// <summary>The dependent item finishes after the predecessor finishes.</summary>
        FinishFinish,
        /// <summary>The dependent item finishes after the predecessor starts.</summary>
        StartFinish,
        /// <summary>A type that could not be read; no constraint applies.</summary>
        Unknown,
        /// <summary>The default type, the same value as <see cref="FinishStart"/>.</summary>
        Default = FinishStart
    }
}
