/*
 * A filter collection that returns itself from GetFilters, so anything added to it becomes a
 * provided filter.
 */
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace Hangfire.Batches
{
    internal sealed class BatchFilterCollection : Collection<object>, IBatchFilterProvider
    {
        public ICollection<object> GetFilters()
        {
            return this;
        }
    }
}
