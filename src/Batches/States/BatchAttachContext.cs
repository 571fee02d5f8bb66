using System;
using System.Collections.Generic;

using Hangfire.Annotations;
using Hangfire.Batches.Client;
using Hangfire.Storage;

namespace Hangfire.Batches.States
{
    /// <summary>
    /// Represents the context that contains a batch which jobs and batches should be attached to.
    /// </summary>
    public sealed class BatchAttachContext
    {
        /// <summary>
        /// Every argument is required, and the collections may be empty but never null.
        /// </summary>
        public BatchAttachContext([NotNull] JobStorage storage, [NotNull] JobStorageConnection connection, [NotNull] string batchId, [NotNull] IReadOnlyCollection<BatchedJob> batchedJobs, [NotNull] IReadOnlyCollection<BatchedBatch> batchedBatches)
        {
            Storage = storage ?? throw new ArgumentNullException(nameof(storage));
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            BatchId = batchId ?? throw new ArgumentNullException(nameof(batchId));
            BatchedJobs = batchedJobs ?? throw new ArgumentNullException(nameof(batchedJobs));
            BatchedBatches = batchedBatches ?? throw new ArgumentNullException(nameof(batchedBatches));
        }

        /// <summary>
        /// Storage the batch and the attached members belong to.
        /// </summary>
        [NotNull]
        public JobStorage Storage { get; }

        [NotNull]
        public JobStorageConnection Connection { get; }

        /// <summary>
        /// Batch id that should become a parent of new jobs and batches.
        /// </summary>
        [NotNull]
        public string BatchId { get; }

        /// <summary>
        /// Gets jobs that are set to be created and belong to this batch.
        /// </summary>
        [NotNull]
        public IReadOnlyCollection<BatchedJob> BatchedJobs { get; }

        /// <summary>
        /// Gets batches that are set to be created and belong to this batch.
        /// </summary>
        [NotNull]
        public IReadOnlyCollection<BatchedBatch> BatchedBatches { get; }
    }
}
