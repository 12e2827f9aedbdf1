namespace DalvoZa.Windows.Controls
{
    /// <summary>
    /// Decides whether the specified dependency may be removed from the predecessors of its dependent item.
    /// </summary>
    public delegate bool DependencyDeletionValidator(PredecessorItem predecessorItem);
}
