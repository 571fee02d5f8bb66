using System;
using Hangfire.Annotations;

using Hangfire.Common;

using Newtonsoft.Json;

namespace Hangfire.Batches.States
{
    /// <summary>
    /// Represents a state of a batch that awaits for its parent. The batch itself should be attached to a batch.
    /// </summary>
    public sealed class BatchAwaitingState : IBatchState
    {
        /// <summary>
        /// For internal use only.
        /// </summary>
        public static readonly string StateName = "Awaiting";

        /// <summary>
        /// For internal use only.
        /// </summary>
        public BatchAwaitingState([NotNull] string parentBatchId, BatchContinuationOptions options)
        {
            ParentBatchId = parentBatchId ?? throw new ArgumentNullException(nameof(parentBatchId));
            Options = options;
        }

        /// <summary>
        /// The id of the batch this batch is waiting for.
        /// </summary>
        [NotNull]
        public string ParentBatchId { get; }

        /// <summary>
        /// Conditions used to determine whether this job state should proceed.
        /// </summary>
        public BatchContinuationOptions Options { get; }

        /// <summary>
        /// The name is not serialized; it always comes from the type.
        /// </summary>
        [JsonIgnore]
        public string Name => StateName;

        public string Reason { get; set; }

        /// <summary>
        /// Created jobs are left as they are while the batch waits for its parent.
        /// </summary>
        [JsonIgnore]
        public CreatedJobAction Action => CreatedJobAction.None;

        [JsonIgnore]
        public bool IsFinal => false;

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Keeps the "batches:awaiting" set in step with batches that are in this state.
        /// </summary>
        internal class Filter : IApplyBatchStateFilter
        {
            public void OnStateApplied(ApplyBatchStateContext context)
            {
                if (context.NewState is BatchAwaitingState)
                {
                    // The score is the time the batch entered the state, in timestamp units.
                    context.Transaction.AddToSet("batches:awaiting", context.BatchId, JobHelper.ToTimestamp(DateTime.UtcNow));
                }
                else if (context.OldState is BatchAwaitingState)
                {
                    context.Transaction.RemoveFromSet("batches:awaiting", context.BatchId);
                }
            }
        }
    }
}
