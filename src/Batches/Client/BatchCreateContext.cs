/*
 * Bundles what a batch factory needs to write one batch in a single pass: the storage, the open
 * connection and transaction, the batch id and hash entries, its jobs and nested batches, and the
 * initial state. The constructor throws on null for every argument except the two collections,
 * which may be null when a batch has no jobs or no nested batches. JobStates and BatchStates hold
 * states staged in the transaction that are not yet committed; BatchFactory hands both to a
 * CachedStateConnection.
 */
using System;
using System.Collections.Generic;
using Hangfire.Annotations;
using Hangfire.Batches.States;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.Batches.Client
{
    /// <summary>
    /// Everything needed to write a new batch, with its jobs and nested batches, in one
    /// transaction.
    /// </summary>
    public sealed class BatchCreateContext
    {
        /// <summary>
        /// Only references are stored, so the dictionaries are not copied. Later writes to
        /// jobStates or batchStates are seen by everyone holding this context.
        /// </summary>
        public BatchCreateContext(
            [NotNull] JobStorage storage,
            [NotNull] JobStorageConnection connection,
            [NotNull] JobStorageTransaction transaction,
            [NotNull] string batchId,
            [NotNull] IReadOnlyDictionary<string, string> batch,
            [CanBeNull] IReadOnlyCollection<BatchedJob> batchedJobs,
            [CanBeNull] IReadOnlyCollection<BatchedBatch> batchedBatches,
            [NotNull] IBatchState initialState,
            [NotNull] IDictionary<string, IState> jobStates,
            [NotNull] IDictionary<string, IBatchState> batchStates)
        {
            Storage = storage ?? throw new ArgumentNullException(nameof(storage));
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            Transaction = transaction ?? throw new ArgumentNullException(nameof(transaction));
            BatchId = batchId ?? throw new ArgumentNullException(nameof(batchId));
            Batch = batch ?? throw new ArgumentNullException(nameof(batch));
            // Kept as given, null included. BatchFactory.WriteBatch returns early when
            // BatchedBatches is null.
            BatchedJobs = batchedJobs;
            BatchedBatches = batchedBatches;
            InitialState = initialState ?? throw new ArgumentNullException(nameof(initialState));
            JobStates = jobStates ?? throw new ArgumentNullException(nameof(jobStates));
            BatchStates = batchStates ?? throw new ArgumentNullException(nameof(batchStates));
        }

        [NotNull]
        public JobStorage Storage { get; }

        [NotNull]
        public JobStorageConnection Connection { get; }

        [NotNull]
        public JobStorageTransaction Transaction { get; }

        [NotNull]
        public string BatchId { get; }

        /// <summary>
        /// The entries of the batch's hash.
        /// </summary>
        [NotNull]
        public IReadOnlyDictionary<string, string> Batch { get; }

        [CanBeNull]
        public IReadOnlyCollection<BatchedJob> BatchedJobs { get; }

        [CanBeNull]
        public IReadOnlyCollection<BatchedBatch> BatchedBatches { get; }

        /// <summary>
        /// BatchFactory applies a state only when the Batch entries have no ParentId key.
        /// </summary>
        [NotNull]
        public IBatchState InitialState { get; }

        /// <summary>
        /// Job states staged in this transaction, shared with the caching connection.
        /// </summary>
        [NotNull]
        public IDictionary<string, IState> JobStates { get; }

        /// <summary>
        /// Batch states staged in this transaction, shared with the caching connection.
        /// </summary>
        [NotNull]
        public IDictionary<string, IBatchState> BatchStates { get; }
    }
}
