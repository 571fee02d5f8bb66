using System.Collections.Generic;

namespace Hangfire.Batches
{
    /// <summary>
    /// Supplies the filters that the batch state machine runs.
    /// </summary>
    public interface IBatchFilterProvider
    {
        ICollection<object> GetFilters();
    }
}
