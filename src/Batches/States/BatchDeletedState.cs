/*
 * A final batch state whose filter works like the completed one, using the deleted list and
 * counter. On leaving the state the id is removed and the total decremented. On entering it the id
 * is inserted, the list trimmed to the cap and the total incremented.
 */
using System;

using Hangfire.Common;

using Newtonsoft.Json;

namespace Hangfire.Batches.States
{
    /// <summary>
    /// A final state; jobs not yet processing are turned into deleted jobs by the election filter
    /// of BatchJobSupportAttribute.
    /// </summary>
    internal class BatchDeletedState : IBatchState
    {
        /// <summary>
        /// For internal use only.
        /// </summary>
        public static readonly string StateName = "Deleted";

        [JsonIgnore]
        public string Name => StateName;

        public string Reason { get; set; }

        /// <summary>
        /// Unlike the completed and started states, this one asks for created jobs to be expired.
        /// </summary>
        [JsonIgnore]
        public CreatedJobAction Action => CreatedJobAction.Expire;

        [JsonIgnore]
        public bool IsFinal => true;

        public DateTime CreatedAt { get; set; }

        internal class Filter : IApplyBatchStateFilter
        {
            private readonly int _maxListEntries;

            public Filter(int maxListEntries)
            {
                if (maxListEntries < 1)
                {
                    throw new ArgumentOutOfRangeException(nameof(maxListEntries), @"The number of maximum entries should be greater or equal to 1.");
                }

                _maxListEntries = maxListEntries;
            }

            public void OnStateApplied(ApplyBatchStateContext context)
            {
                // Removal precedes insertion, so re-entering Deleted keeps one list entry and the
                // same counter.
                if (context.OldState is BatchDeletedState)
                {
                    context.Transaction.RemoveFromList("batches:deleted", context.BatchId);
                    context.Transaction.DecrementCounter("batches:total:deleted");
                }

                if (context.NewState is BatchDeletedState)
                {
                    context.Transaction.InsertToList("batches:deleted", context.BatchId);
                    // The cap is maxListEntries, so 50 keeps indexes 0 to 49; values below 1 are
                    // rejected by the constructor.
                    context.Transaction.TrimList("batches:deleted", 0, _maxListEntries - 1);
                    context.Transaction.IncrementCounter("batches:total:deleted");
                }
            }
        }
    }
}
