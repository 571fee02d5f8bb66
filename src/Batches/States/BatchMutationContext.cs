/*
 * Immutable holder that passes the storage, an open connection, the batch id, and the batch's jobs
 * and nested batches to code that changes a batch's state. The constructor rejects a null for any
 * argument, so every property is non-null. The collections are read-only views, and the context
 * neither opens nor disposes the connection it is given.
 */
using System;
using System.Collections.Generic;
using Hangfire.Annotations;
using Hangfire.Storage;

namespace Hangfire.Batches.States
{
    public sealed class BatchMutationContext
    {
        public BatchMutationContext(
            [NotNull] JobStorage storage,
            [NotNull] JobStorageConnection connection,
            [NotNull] string batchId,
            [NotNull] IReadOnlyCollection<BatchedJob> batchedJobs,
            [NotNull] IReadOnlyCollection<BatchedBatch> batchedBatches)
        {
            if (storage == null) throw new ArgumentNullException("storage");
            if (connection == null) throw new ArgumentNullException("connection");
            if (batchId == null) throw new ArgumentNullException("batchId");
            if (batchedJobs == null) throw new ArgumentNullException("batchedJobs");
            if (batchedBatches == null) throw new ArgumentNullException("batchedBatches");

            Storage = storage;
            Connection = connection;
            BatchId = batchId;
            BatchedJobs = batchedJobs;
            BatchedBatches = batchedBatches;
        }

        [NotNull]
        public JobStorage Storage { get; }

        [NotNull]
        public JobStorageConnection Connection { get; }

        [NotNull]
        public string BatchId { get; }

        [NotNull]
        public IReadOnlyCollection<BatchedJob> BatchedJobs { get; }

        [NotNull]
        public IReadOnlyCollection<BatchedBatch> BatchedBatches { get; }
    }
}
