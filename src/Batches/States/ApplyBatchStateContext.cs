/*
 * Carries what a batch state filter sees during one transition: storage, the caching connection,
 * the write transaction, batch data, old and new states, and, for a newly created batch, the jobs
 * and batches being attached. One internal constructor builds it for batch creation, with no old
 * state, and another for a state change, with no batched jobs or batches. Both route through the
 * validating constructor. ExpirationTimeout starts at the default and can be changed by filters.
 */
using System;
using System.Collections.Generic;

using Hangfire.Annotations;
using Hangfire.Batches.Client;
using Hangfire.Storage;

namespace Hangfire.Batches.States
{
    /// <summary>
    /// Encapsulates context for applying state prior to committing the transaction.
    /// </summary>
    public sealed class ApplyBatchStateContext
    {
        /// <summary>
        /// The old state is null here, which filters use to tell creation from a change; the new
        /// state is the batch's initial state.
        /// </summary>
        internal ApplyBatchStateContext([NotNull] BatchCreateContext context, [NotNull] CachedStateConnection connection)
            : this(context.Storage, connection, context.Transaction, context.BatchId, context.Batch, null, context.InitialState, context.BatchedJobs, context.BatchedBatches)
        {
        }

        /// <summary>
        /// The batched job and batch collections are null on this path.
        /// </summary>
        internal ApplyBatchStateContext([NotNull] BatchStateChangeContext context, [NotNull] CachedStateConnection connection, [NotNull] JobStorageTransaction transaction, [NotNull] IReadOnlyDictionary<string, string> batch, [NotNull] IBatchState currentState)
            : this(context.Storage, connection, transaction, context.BatchId, batch, currentState, context.NewState, null, null)
        {
        }

        internal ApplyBatchStateContext(
            [NotNull] JobStorage storage,
            [NotNull] CachedStateConnection connection,
            [NotNull] JobStorageTransaction transaction,
            [NotNull] string batchId,
            [NotNull] IReadOnlyDictionary<string,string> batch,
            [CanBeNull] IBatchState oldState,
            [NotNull] IBatchState newState,
            [CanBeNull] IReadOnlyCollection<BatchedJob> batchedJobs,
            [CanBeNull] IReadOnlyCollection<BatchedBatch> batchedBatches)
        {
            Storage = storage ?? throw new ArgumentNullException(nameof(storage));
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            Transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
            BatchId = batchId ?? throw new ArgumentNullException(nameof(batchId));
            Batch = batch ?? throw new ArgumentNullException(nameof(batch));
            OldState = oldState;
            NewState = newState ?? throw new ArgumentNullException(nameof(newState));
            // Seven days unless a filter assigns another value.
            ExpirationTimeout = DefaultBatchExpirationTime;
            BatchedJobs = batchedJobs;
            BatchedBatches = batchedBatches;
        }

        /// <summary>
        /// Gets the storage object.
        /// </summary>
        [NotNull]
        public JobStorage Storage { get; }

        /// <summary>
        /// Typed as the caching connection so filters read job and batch states through its
        /// dictionaries, not only from storage.
        /// </summary>
        [NotNull]
        internal CachedStateConnection Connection { get; }

        /// <summary>
        /// Gets the transaction object.
        /// </summary>
        [NotNull]
        public JobStorageTransaction Transaction { get; }

        /// <summary>
        /// A unique batch identifier.
        /// </summary>
        [NotNull]
        public string BatchId { get; }

        /// <summary>
        /// Contains a batch data.
        /// </summary>
        [NotNull]
        public IReadOnlyDictionary<string, string> Batch { get; }

        /// <summary>
        /// Gets the old state.
        /// </summary>
        [CanBeNull]
        public IBatchState OldState { get; }

        /// <summary>
        /// Gets the new state.
        /// </summary>
        [NotNull]
        public IBatchState NewState { get; }

        /// <summary>
        /// Gets or sets the job expiration timeout.
        /// </summary>
        public TimeSpan ExpirationTimeout { get; set; }

        /// <summary>
        /// Null when the context comes from a state change rather than from batch creation.
        /// </summary>
        [CanBeNull]
        public IReadOnlyCollection<BatchedJob> BatchedJobs { get; }

        [CanBeNull]
        public IReadOnlyCollection<BatchedBatch> BatchedBatches { get; }

        /// <summary>
        /// Seven days; also used for batch member jobs and for expiring a parent's child sets.
        /// </summary>
        internal static TimeSpan DefaultBatchExpirationTime = TimeSpan.FromDays(7);
    }
}
