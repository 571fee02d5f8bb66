/*
 * A final batch state that leaves children untouched (Action None), plus an apply filter that
 * keeps a capped list of succeeded batch ids and a running total.
 */
using System;
using Hangfire.Common;
using Hangfire.Storage;
using Newtonsoft.Json;

namespace Hangfire.Batches.States
{
    internal sealed class BatchSucceededState : IBatchState
    {
        public static readonly string StateName = "Succeeded";

        [JsonIgnore]
        public string Name => StateName;
        public string Reason { get; set; }
        [JsonIgnore]
        public CreatedJobAction Action => CreatedJobAction.None;
        [JsonIgnore]
        public bool IsFinal => true;
        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Keeps the batches:succeeded list and the batches:total:succeeded counter in step with
        /// transitions into and out of this state. A maxListEntries below 1 is rejected.
        /// </summary>
        internal class Filter : IApplyBatchStateFilter
        {
            private readonly int _maxListEntries;

            public Filter(int maxListEntries)
            {
                if (maxListEntries < 1)
                {
                    throw new ArgumentOutOfRangeException(
                        nameof(maxListEntries),
                        "The number of maximum entries should be greater or equal to 1.");
                }

                _maxListEntries = maxListEntries;
            }

            public void OnStateApplied(ApplyBatchStateContext context)
            {
                // Leaving Succeeded removes the id and decrements first. A Succeeded-to-Succeeded
                // change with a new state object therefore nets zero on the counter and leaves a
                // single list entry.
                if (context.OldState is BatchSucceededState)
                {
                    context.Transaction.RemoveFromList("batches:succeeded", context.BatchId);
                    context.Transaction.DecrementCounter("batches:total:succeeded");
                }

                if (context.NewState is BatchSucceededState)
                {
                    context.Transaction.InsertToList("batches:succeeded", context.BatchId);
                    // The trim keeps indexes 0 through maxListEntries - 1; with 100, the list
                    // holds at most 100 ids.
                    context.Transaction.TrimList("batches:succeeded", 0, _maxListEntries - 1);
                    context.Transaction.IncrementCounter("batches:total:succeeded");
                }
            }
        }
    }
}
