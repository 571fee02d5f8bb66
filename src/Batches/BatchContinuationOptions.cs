using System;

namespace Hangfire.Batches
{
    /// <summary>
    /// Antecedent batch states in which a continuation starts; it is deleted otherwise.
    /// </summary>
    [Flags]
    public enum BatchContinuationOptions
    {
        OnAnyFinishedState = 0,
        OnlyOnSucceededState = 1,
        OnlyOnCompletedState = 2,
        OnlyOnDeletedState = 4
    }
}
