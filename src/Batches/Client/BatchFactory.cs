/*
 * Stores a batch's hash under a batch:{id} key in the context's transaction, then does the same
 * recursively for each nested batch. After that, it runs the state machine for top-level batches
 * only. The state machine reads storage through a CachedStateConnection built over the context's
 * staged job and batch states.
 */
using System;
using System.Collections.Generic;
using Hangfire.Annotations;
using Hangfire.Batches.States;
using Hangfire.Storage;

namespace Hangfire.Batches.Client
{
    /// <summary>
    /// Writes a batch and its nested batches into the context's transaction and applies the
    /// batch's initial state.
    /// </summary>
    public class BatchFactory : IBatchFactory
    {
        private readonly IBatchStateMachine _stateMachine;

        public BatchFactory()
            : this(new BatchStateMachine())
        {
        }

        public BatchFactory([NotNull] IBatchStateMachine stateMachine)
        {
            _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
        }

        public void Create(BatchCreateContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            WriteBatch(context.Transaction, context.BatchId, context.Batch, context.BatchedBatches);

            // A child batch gets its state from its parent's state machine, once.
            if (context.Batch.ContainsKey("ParentId")) return;

            // The caching connection lets the state machine read states already staged in this
            // transaction before it commits.
            _stateMachine.ApplyState(new ApplyBatchStateContext(
                context,
                new CachedStateConnection(context.Connection, context.JobStates, context.BatchStates)));
        }

        private static void WriteBatch(
            JobStorageTransaction transaction,
            string batchId,
            IReadOnlyDictionary<string, string> batch,
            IReadOnlyCollection<BatchedBatch> batchedBatches)
        {
            transaction.SetRangeInHash($"batch:{batchId}", batch);

            if (batchedBatches == null) return;

            // Child batches are written depth-first: each parent's hash goes in before its
            // children's, and their nested batches follow in turn.
            foreach (var child in batchedBatches)
            {
                WriteBatch(transaction, child.BatchId, child.Batch, child.BatchedBatches);
            }
        }
    }
}
