using System;
using Hangfire.Annotations;

using Hangfire.Common;

using Newtonsoft.Json;

namespace Hangfire.Batches.States
{
    /// <summary>
    /// Represents a state of a batch that awaits for its antecedent job. The batch itself should be attached to a batch.
    /// </summary>
    public sealed class BatchAwaitingJobState : IBatchState
    {
        /// <summary>
        /// For internal use only.
        /// </summary>
        public static readonly string StateName = "AwaitingJob";

        /// <summary>
        /// Used by Json.NET to restore the antecedent id and options from stored state data.
        /// </summary>
        [JsonConstructor]
        public BatchAwaitingJobState([NotNull] string antecedentId, JobContinuationOptions options)
        {
            AntecedentId = antecedentId ?? throw new ArgumentNullException(nameof(antecedentId));
            Options = options;
        }

        /// <summary>
        /// The id of the job this batch is waiting for.
        /// </summary>
        [NotNull]
        public string AntecedentId { get; }

        /// <summary>
        /// Conditions used to determine whether this job state should proceed.
        /// </summary>
        public JobContinuationOptions Options { get; }

        [JsonIgnore]
        public string Name => StateName;

        public string Reason { get; set; }

        /// <summary>
        /// Entering this state takes no action on the jobs created in the batch.
        /// </summary>
        [JsonIgnore]
        public CreatedJobAction Action => CreatedJobAction.None;

        [JsonIgnore]
        public bool IsFinal => false;

        public DateTime CreatedAt { get; set; }

        /// <summary>
        /// Tracks batches waiting on a job in a set scored by the entry time, so they can be found
        /// and ordered later.
        /// </summary>
        internal class Filter : IApplyBatchStateFilter
        {
            public void OnStateApplied(ApplyBatchStateContext context)
            {
                if (context.NewState is BatchAwaitingJobState)
                {
                    // Re-entering the state re-adds the batch with a fresh timestamp.
                    context.Transaction.AddToSet("batches:awaiting-job", context.BatchId, JobHelper.ToTimestamp(DateTime.UtcNow));
                }
                else if (context.OldState is BatchAwaitingJobState)
                {
                    context.Transaction.RemoveFromSet("batches:awaiting-job", context.BatchId);
                }
            }
        }
    }
}
