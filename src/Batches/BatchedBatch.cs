/*
 * Describes one batch as a tree: its id, its field hash, its initial state, the jobs it contains
 * and its nested child batches, each of which is a BatchedBatch itself.
 */
using System;
using System.Collections.Generic;
using Hangfire.Batches.States;

namespace Hangfire.Batches
{
    public class BatchedBatch
    {
        public BatchedBatch(string batchId, IReadOnlyDictionary<string, string> batch, IBatchState initialState, IReadOnlyCollection<BatchedJob> batchedJobs, IReadOnlyCollection<BatchedBatch> batchedBatches)
        {
            BatchId = batchId ?? throw new ArgumentNullException(nameof(batchId));
            Batch = batch ?? throw new ArgumentNullException(nameof(batch));
            InitialState = initialState ?? throw new ArgumentNullException(nameof(initialState));
            // The child collections are not checked and may be null, unlike the three values
            // above.
            BatchedJobs = batchedJobs;
            BatchedBatches = batchedBatches;
        }

        public string BatchId { get; }
        public IReadOnlyDictionary<string, string> Batch { get; }
        public IBatchState InitialState { get; }
        public IReadOnlyCollection<BatchedJob> BatchedJobs { get; }
        public IReadOnlyCollection<BatchedBatch> BatchedBatches { get; }
    }
}
