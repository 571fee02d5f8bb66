/*
 * Changes a batch's state, or attaches new jobs and child batches to an existing batch, each under
 * a per-batch distributed lock. Both paths read the batch hash and its current state and stop
 * early if the hash is missing. They refuse to act on a final batch whose TTL is under one minute,
 * unless the TTL is -1 seconds. They then run the batch state machine inside one write
 * transaction, which is committed at the end. The state machine sees a CachedStateConnection built
 * over fresh job-state and batch-state dictionaries. In Attach, the factory fills those same
 * dictionaries while creating child batches, before the state is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Annotations;
using Hangfire.Batches.Client;
using Hangfire.States;
using Hangfire.Storage;
// ReSharper disable StringLiteralTypo

namespace Hangfire.Batches.States
{
    public sealed class BatchStateChanger : IBatchStateChanger
    {
        /// <summary>
        /// A final batch with less TTL than this left is treated as about to expire.
        /// </summary>
        private static readonly TimeSpan MinimumBatchExpirationTime = TimeSpan.FromMinutes(1);
        /// <summary>
        /// Lock timeout passed to AcquireDistributedBatchLock in both operations.
        /// </summary>
        private static readonly TimeSpan ChangeBatchStateLockTimeout = TimeSpan.FromMinutes(30);

        private readonly IBatchStateMachine _stateMachine;
        private readonly IBatchFactory _factory;

        /// <summary>
        /// Builds two separate BatchStateMachine instances, one for this changer and one inside the
        /// factory, both over the global batch and job filters.
        /// </summary>
        public BatchStateChanger()
            : this(
                new BatchStateMachine(
                    GlobalBatchFilters.BatchFilters,
                    new StateMachine(GlobalBatchFilters.JobFilters)),
                new BatchFactory(
                    new BatchStateMachine(
                        GlobalBatchFilters.BatchFilters,
                        new StateMachine(GlobalBatchFilters.JobFilters))))
        {
        }

        internal BatchStateChanger(
            [NotNull] IBatchStateMachine stateMachine,
            [NotNull] IBatchFactory factory)
        {
            _stateMachine = stateMachine ?? throw new ArgumentNullException(nameof(stateMachine));
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
        }

        public IBatchState ChangeState(BatchStateChangeContext context)
        {
            if (context == null) throw new ArgumentNullException(nameof(context));

            // Held until the transaction commits, so the reads below and the writes cannot
            // interleave with another caller that takes this lock for the same batch.
            using (context.Connection.AcquireDistributedBatchLock(context.BatchId, ChangeBatchStateLockTimeout))
            {
                var data = context.Connection.GetAllEntriesFromHash($"batch:{context.BatchId}");
                // An absent or empty batch hash means there is no batch to change, so nothing is
                // written.
                if (data == null || data.Count == 0) return null;

                var currentState = context.Connection.GetBatchState(context.BatchId);

                if (currentState != null && currentState.Name == context.NewState.Name)
                {
                    // State is not changed.
                    return currentState;
                }

                // Comparison ignores case. For example, with expected states {"Started"} and a
                // current state named "Succeeded", the current state is returned unchanged. A
                // batch with no current state skips this check.
                if (context.ExpectedStates != null &&
                    context.ExpectedStates.Length > 0 &&
                    currentState != null &&
                    !context.ExpectedStates.Contains(currentState.Name, StringComparer.OrdinalIgnoreCase))
                {
                    return currentState;
                }

                var batchTtl = context.Connection.GetBatchTtl(context.BatchId);

                // For example, a final batch with a 30-second TTL returns null here. A TTL of -1
                // seconds is excluded from this check.
                if (currentState != null &&
                    currentState.IsFinal &&
                    batchTtl != TimeSpan.FromSeconds(-1) &&
                    batchTtl < MinimumBatchExpirationTime)
                {
                    // Abort batch expiration or deletion if it is about to expire.
                    return null;
                }

                using (var transaction = context.Connection.CreateWriteTransaction().AsJobStorageTransaction())
                {
                    var jobStates = new Dictionary<string, IState>();
                    var batchStates = new Dictionary<string, IBatchState>();

                    var state = _stateMachine.ApplyState(
                        new ApplyBatchStateContext(
                            context,
                            new CachedStateConnection(context.Connection, jobStates, batchStates),
                            transaction,
                            data,
                            currentState));

                    // Reached only if ApplyState returns normally; if it throws, the transaction
                    // is disposed without being committed.
                    transaction.Commit();

                    return state;
                }
            }
        }

        /// <summary>
        /// Returns false when the batch hash or its current state is missing, and true once the
        /// attach is committed.
        /// </summary>
        public bool Attach(BatchAttachContext context)
        {
            using (context.Connection.AcquireDistributedBatchLock(context.BatchId, ChangeBatchStateLockTimeout))
            {
                var data = context.Connection.GetAllEntriesFromHash($"batch:{context.BatchId}");
                if (data == null || data.Count == 0) return false;

                var currentState = context.Connection.GetBatchState(context.BatchId);
                // Unlike ChangeState, a batch with no current state cannot be attached to.
                if (currentState == null) return false;

                var batchTtl = context.Connection.GetBatchTtl(context.BatchId);

                if (currentState.IsFinal &&
                    batchTtl != TimeSpan.FromSeconds(-1) &&
                    batchTtl < MinimumBatchExpirationTime)
                {
                    // Throws here, where ChangeState returns null for the same condition.
                    throw new InvalidOperationException(
                        "Can't attach background jobs or child batches a batch, that is about to expire.");
                }

                using (var transaction = context.Connection.CreateWriteTransaction().AsJobStorageTransaction())
                {
                    var jobStates = new Dictionary<string, IState>();
                    var batchStates = new Dictionary<string, IBatchState>();

                    // Child batches are created first in the same transaction, sharing jobStates
                    // and batchStates, so the state machine below reads their states from the
                    // cache.
                    foreach (var batch in context.BatchedBatches)
                    {
                        _factory.Create(
                            new BatchCreateContext(
                                context.Storage,
                                context.Connection,
                                transaction,
                                batch.BatchId,
                                batch.Batch,
                                batch.BatchedJobs,
                                batch.BatchedBatches,
                                batch.InitialState,
                                jobStates,
                                batchStates));
                    }

                    _stateMachine.ApplyState(
                        new ApplyBatchStateContext(
                            context.Storage,
                            new CachedStateConnection(context.Connection, jobStates, batchStates),
                            transaction,
                            context.BatchId,
                            data,
                            currentState,
                            currentState.IsFinal && currentState.Action != CreatedJobAction.Expire
                                ? new BatchStartedState { Reason = $"Attached {context.BatchedJobs.Count + context.BatchedBatches.Count} new item(s)" }
                                : currentState,
                            context.BatchedJobs,
                            context.BatchedBatches));

                    transaction.Commit();

                    return true;
                }
            }
        }
    }
}
