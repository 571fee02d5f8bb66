/*
 * A final batch state with no action on created jobs. Its filter keeps a capped list of completed
 * batch ids and a running total: the batch is removed from both when it leaves the state and added
 * when it enters.
 */
using System;

using Hangfire.Common;

using Newtonsoft.Json;

namespace Hangfire.Batches.States
{
    internal sealed class BatchCompletedState : IBatchState
    {
        /// <summary>
        /// For internal use only.
        /// </summary>
        public static readonly string StateName = "Completed";

        [JsonIgnore]
        public string Name => StateName;

        public string Reason { get; set; }

        [JsonIgnore]
        public CreatedJobAction Action => CreatedJobAction.None;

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
                // Removal runs first, so a Completed-to-Completed transition leaves one list entry
                // and an unchanged counter.
                if (context.OldState is BatchCompletedState)
                {
                    context.Transaction.RemoveFromList("batches:completed", context.BatchId);
                    context.Transaction.DecrementCounter("batches:total:completed");
                }

                if (context.NewState is BatchCompletedState)
                {
                    context.Transaction.InsertToList("batches:completed", context.BatchId);
                    // Keeps indexes 0 to max minus 1; with maxListEntries of 100, the list keeps
                    // the 100 entries nearest its head.
                    context.Transaction.TrimList("batches:completed", 0, _maxListEntries - 1);
                    context.Transaction.IncrementCounter("batches:total:completed");
                }
            }
        }
    }
}
