/*
 * Job state in which a background job waits for a batch, holding the batch ID, the state to move
 * to afterwards and the continuation options. Its Handler keeps the waiting jobs in the
 * awaiting-batch set.
 */
using System;
using System.Collections.Generic;
using Hangfire.Annotations;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;
using Newtonsoft.Json;

namespace Hangfire.Batches
{
    public class AwaitingBatchState : IState
    {
        public static readonly string StateName = "AwaitingBatch";

        /// <summary>
        /// Defaults the options to OnlyOnSucceededState.
        /// </summary>
        public AwaitingBatchState(
            [NotNull] string batchId, [NotNull] IState nextState)
            : this(batchId, nextState, BatchContinuationOptions.OnlyOnSucceededState)
        {

        }

        /// <summary>
        /// The JsonConstructor attribute makes Json.NET rebuild the read-only properties through
        /// this constructor, so deserialized states pass the same validation.
        /// </summary>
        [JsonConstructor]
        public AwaitingBatchState(
            [NotNull] string batchId, [NotNull] IState nextState, BatchContinuationOptions options)
        {
            if (nextState == null) throw new ArgumentNullException(nameof(nextState));
            // Awaiting states are rejected as the next state, so a continuation cannot chain
            // straight into another wait.
            if (nextState is AwaitingBatchState || nextState is AwaitingState)
            {
                throw new ArgumentException(
                    "Neither AwaitingBatchState, nor AwaitingState are supported as a next state for a continuation.",
                    nameof(nextState));
            }

            BatchId = batchId ?? throw new ArgumentNullException(nameof(batchId));
            NextState = nextState;
            Options = options;
        }

        [JsonIgnore]
        public string Name => StateName;

        public string Reason { get; set; }

        [JsonIgnore]
        public bool IsFinal => false;

        [JsonIgnore]
        public bool IgnoreJobLoadException => false;

        [NotNull]
        public string BatchId { get; }

        [NotNull]
        public IState NextState { get; }

        public BatchContinuationOptions Options { get; }

        /// <summary>
        /// Options is written as its numeric value through format D, and NextState as JSON with
        /// type names so its concrete class can be restored.
        /// </summary>
        public Dictionary<string, string> SerializeData()
        {
            return new Dictionary<string, string>
            {
                { "BatchId", BatchId },
                { "NextState", JsonConvert.SerializeObject(NextState, Formatting.None, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects }) },
                { "Options", Options.ToString("D") }
            };
        }

        internal class Handler : IStateHandler
        {
            public void Apply(ApplyStateContext context, IWriteOnlyTransaction transaction)
            {
                // The score is the current UTC time as a timestamp, which orders waiting jobs by
                // when they began waiting; Unapply removes the job when it leaves this state.
                transaction.AddToSet(
                    "awaiting-batch",
                    context.BackgroundJob.Id,
                    JobHelper.ToTimestamp(DateTime.UtcNow));
            }

            public void Unapply(ApplyStateContext context, IWriteOnlyTransaction transaction)
            {
                transaction.RemoveFromSet("awaiting-batch", context.BackgroundJob.Id);
            }

            public string StateName => AwaitingBatchState.StateName;
        }
    }
}
