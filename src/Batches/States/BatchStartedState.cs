/*
 * A non-final batch state whose action is to start created jobs. Its filter adds the batch to the
 * started sorted set, scored by the current UTC timestamp, when it enters the state, and removes
 * it when it leaves. Because of the else, a Started-to-Started transition only adds the batch
 * again.
 */
using System;

using Hangfire.Common;

using Newtonsoft.Json;

namespace Hangfire.Batches.States
{
    public sealed class BatchStartedState : IBatchState
    {
        /// <summary>
        /// For internal use only.
        /// </summary>
        public static readonly string StateName = "Started";

        [JsonIgnore]
        public string Name => StateName;

        public string Reason { get; set; }

        [JsonIgnore]
        public CreatedJobAction Action => CreatedJobAction.Start;

        [JsonIgnore]
        public bool IsFinal => false;

        public DateTime CreatedAt { get; set; }

        internal class Filter : IApplyBatchStateFilter
        {
            public void OnStateApplied(ApplyBatchStateContext context)
            {
                if (context.NewState is BatchStartedState)
                {
                    context.Transaction.AddToSet("batches:started", context.BatchId, JobHelper.ToTimestamp(DateTime.UtcNow));
                }
                else if (context.OldState is BatchStartedState)
                {
                    context.Transaction.RemoveFromSet("batches:started", context.BatchId);
                }
            }

        }
    }
}
