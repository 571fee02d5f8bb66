/*
 * Keeps batch bookkeeping in step with job and child-batch state changes. During state election, a
 * job about to start processing is switched to deleted when its batch is in the deleted state.
 * After a job or child batch changes state, a distributed lock on the parent batch is taken. The
 * child id is then moved into one of the parent's pending, processing, succeeded or finished sets,
 * in a transaction committed straight away. A final child may then finish the parent through the
 * state changer, and a non-final child may restart it. The nested BatchFilter expires or persists
 * a batch's result sets as the batch enters or leaves a final state.
 */
using System;
using System.Collections.Generic;

using Hangfire.Annotations;
using Hangfire.Batches.States;
using Hangfire.Common;
using Hangfire.Logging;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.Batches
{
    /// <summary>
    /// Provides support for batch-related state transitions.
    /// </summary>
    public sealed class BatchJobSupportAttribute : JobFilterAttribute, IApplyStateFilter, IApplyBatchStateFilter, IElectStateFilter
    {
        /// <summary>
        /// Performs the parent batch transitions for TryFinishBatch and TryRestartBatch; the public
        /// constructor supplies a BatchStateChanger, and the internal one lets another
        /// implementation be given.
        /// </summary>
        private readonly IBatchStateChanger _stateChanger;

        /// <summary>
        /// Initializes a new instance of the <see cref="BatchJobSupportAttribute"/> class.
        /// </summary>
        public BatchJobSupportAttribute()
            : this(new BatchStateChanger())
        {
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="BatchJobSupportAttribute"/> class.
        /// </summary>
        /// <param name="stateChanger">State change procedure that should be used.</param>
        internal BatchJobSupportAttribute([NotNull] IBatchStateChanger stateChanger)
        {
            _stateChanger = stateChanger ?? throw new ArgumentNullException(nameof(stateChanger));

            // We want to apply our filter last, when all jobs are being updated inside a single transaction.
            // This gives us the ability to see job states inside that transaction.
            Order = 950;
        }

        /// <summary>
        /// Used only for the warnings written when the state changer returns no state for a parent
        /// batch.
        /// </summary>
        private readonly ILog _logger = LogProvider.GetLogger(typeof(BatchJobSupportAttribute));

        /// <summary>
        /// Called during a job's creation.
        /// </summary>
        /// <param name="context">Element state election context.</param>
        public void OnStateElection(ElectStateContext context)
        {
            // Only a move into processing is intercepted, so jobs already running or in other
            // states are left alone when their batch is deleted.
            if (context.CandidateState is ProcessingState)
            {
                // Jobs with no BatchId parameter, or a blank one, are not batch members and keep
                // their candidate state.
                var batchId = context.GetJobParameter<string>("BatchId", true);
                if (String.IsNullOrWhiteSpace(batchId))
                {
                    return;
                }

                // A missing batch state leaves the job's election unchanged.
                var batchState = context.Connection.AsJobStorageConnection().GetBatchState(batchId);
                if (batchState == null)
                {
                    return;
                }

                if (batchState is BatchDeletedState)
                {
                    // Replacing the candidate keeps the job from running; any other batch state,
                    // final or not, lets it proceed.
                    context.CandidateState = new DeletedState { Reason = "Batch was canceled" };
                }
            }
        }

        /// <summary>
        /// Called when a state transition has occurred.
        /// </summary>
        /// <param name="context">State application context for this filter.</param>
        /// <param name="outerTransaction">Write-only transaction that is committed after all job updates happen.</param>
        public void OnStateApplied([NotNull] ApplyStateContext context, [NotNull] IWriteOnlyTransaction outerTransaction)
        {
            // With no old state name this is the job's first state, so it is not moved between the
            // batch sets here.
            if (String.IsNullOrWhiteSpace(context.OldStateName))
            {
                return;
            }

            var batchId = context.GetJobParameter<string>("BatchId", true);
            if (String.IsNullOrWhiteSpace(batchId))
            {
                return;
            }

            // Batch member jobs get the batch expiration period of seven days instead of the
            // timeout otherwise in force.
            context.JobExpirationTimeout = ApplyBatchStateContext.DefaultBatchExpirationTime;

            // The parent's lock serialises set moves and the finish or restart steps across all
            // children of that batch; waiting for it is bounded at five minutes.
            using (context.Connection.AcquireDistributedBatchLock(batchId, TimeSpan.FromMinutes(5)))
            {
                string setWithJob;

                using (var transaction = context.Connection.CreateWriteTransaction())
                {
                    // The target set is chosen by successive overrides, so later checks win: a
                    // non-final state stays pending, a final state goes to finished, processing
                    // goes to processing, and succeeded, which is also final, ends in succeeded.
                    // For example, a job going from Processing to Succeeded lands in the succeeded
                    // set and is removed from the other three.
                    setWithJob = BatchHelper.GetPendingJobsSetKey(batchId);

                    if (context.NewState.IsFinal)
                    {
                        setWithJob = BatchHelper.GetFinishedJobsSetKey(batchId);
                    }

                    if (context.NewState is ProcessingState)
                    {
                        setWithJob = BatchHelper.GetProcessingJobsSetKey(batchId);
                    }

                    if (context.NewState is SucceededState)
                    {
                        setWithJob = BatchHelper.GetSucceededJobsSetKey(batchId);
                    }

                    // Removing the child from every other set keeps it in one set at a time,
                    // whatever set held it before; the target is dropped from this list so it is
                    // not removed and then re-added.
                    var removeFrom = new HashSet<string>
                    {
                        BatchHelper.GetPendingJobsSetKey(batchId),
                        BatchHelper.GetProcessingJobsSetKey(batchId),
                        BatchHelper.GetSucceededJobsSetKey(batchId),
                        BatchHelper.GetFinishedJobsSetKey(batchId)
                    };
                    removeFrom.Remove(setWithJob);

                    foreach (var remove in removeFrom)
                    {
                        transaction.RemoveFromSet(remove, context.BackgroundJob.Id);
                    }

                    transaction.AddToSet(setWithJob, context.BackgroundJob.Id);

                    // Committed at once rather than with the outer transaction, so later reads
                    // through the connection in this method already see the child in its new set.
                    transaction.Commit();
                }

                var connection = context.Connection.AsJobStorageConnection();

                // A child leaving a final state may reopen its parent, while a final child may
                // complete it.
                if (!context.NewState.IsFinal)
                {
                    TryRestartBatch(context.BackgroundJob.Id, context.Storage, connection, batchId);

                    return;
                }

                // The set that now holds the child is passed on so it can be given an expiration
                // once the parent is final.
                TryFinishBatch(
                    context.BackgroundJob.Id,
                    context.Storage,
                    connection,
                    context.Transaction.AsJobStorageTransaction(),
                    batchId,
                    setWithJob);
            }
        }

        /// <summary>
        /// Called when a batch state transition has occurred.
        /// </summary>
        /// <param name="context">Apply batch state context.</param>
        public void OnStateApplied(ApplyBatchStateContext context)
        {
            // A batch's first state, applied on creation, has no old state and does not move the
            // batch within its parent.
            if (context.OldState == null)
            {
                return;
            }

            // Only batches nested in a parent carry ParentId; top-level batches stop here.
            if (!context.Batch.ContainsKey("ParentId"))
            {
                return;
            }

            var batchId = context.Batch["ParentId"];
            if (String.IsNullOrWhiteSpace(batchId))
            {
                return;
            }

            // Same lock as the job path, so job moves and child-batch moves within one parent are
            // serialised together.
            using (context.Connection.AcquireDistributedBatchLock(batchId, TimeSpan.FromMinutes(5)))
            {
                string setWithBatch;

                using (var transaction = context.Connection.CreateWriteTransaction())
                {
                    // The overrides mirror the job case: non-final stays pending, final goes to
                    // finished, succeeded goes to succeeded, and started goes to processing.
                    setWithBatch = BatchHelper.GetPendingBatchesSetKey(batchId);

                    if (context.NewState.IsFinal)
                    {
                        setWithBatch = BatchHelper.GetFinishedBatchesSetKey(batchId);
                    }

                    if (context.NewState is BatchSucceededState)
                    {
                        setWithBatch = BatchHelper.GetSucceededBatchesSetKey(batchId);
                    }

                    if (context.NewState is BatchStartedState)
                    {
                        setWithBatch = BatchHelper.GetProcessingBatchesSetKey(batchId);
                    }

                    var removeFrom = new HashSet<string>
                    {
                        BatchHelper.GetPendingBatchesSetKey(batchId),
                        BatchHelper.GetProcessingBatchesSetKey(batchId),
                        BatchHelper.GetSucceededBatchesSetKey(batchId),
                        BatchHelper.GetFinishedBatchesSetKey(batchId)
                    };
                    removeFrom.Remove(setWithBatch);

                    foreach (var remove in removeFrom)
                    {
                        transaction.RemoveFromSet(remove, context.BatchId);
                    }

                    transaction.AddToSet(setWithBatch, context.BatchId);

                    transaction.Commit();
                }

                // The batch context's own connection and transaction are passed straight through,
                // as they are already the storage-level types.
                if (!context.NewState.IsFinal)
                {
                    TryRestartBatch(context.BatchId, context.Storage, context.Connection, batchId);
                }
                else
                {
                    TryFinishBatch(context.BatchId, context.Storage, context.Connection, context.Transaction, batchId, setWithBatch);
                }
            }
        }

        /// <summary>
        /// Called when a state has been unapplied.
        /// </summary>
        /// <param name="context">State application context for this filter.</param>
        /// <param name="transaction">Write-only transaction that is committed after all job updates happen.</param>
        public void OnStateUnapplied([NotNull] ApplyStateContext context, [NotNull] IWriteOnlyTransaction transaction)
        {
        }

        /// <summary>
        /// Recomputes the parent's state and, when that result is final, asks the state changer to
        /// apply it; setToExpire is the parent's set that now holds the child.
        /// </summary>
        private void TryFinishBatch([NotNull] string childId, [NotNull] JobStorage storage, [NotNull] JobStorageConnection connection, [NotNull] JobStorageTransaction transaction, [NotNull] string batchId, [NotNull] string setToExpire)
        {
            // Only a final computed state leads to a change; otherwise the parent is left as it
            // is.
            var parentState = BatchStateMachine.GetActualBatchState(storage, connection, batchId, null, true, 0, 0, 0, 0);
            if (!parentState.IsFinal)
            {
                return;
            }

            var result = _stateChanger.ChangeState(new BatchStateChangeContext(storage, connection, batchId, parentState, BatchStartedState.StateName));
            if (result == null)
            {
                // A batch does not exist or it's about to expire, we needn't proceed - it's not linked to children jobs.
                _logger.Warn($"Could not move a parent batch '{batchId}' for '{childId}' to a final state: it does not exist or about to expire");

                // The set still gets the batch expiration, so the child's entry is not kept
                // indefinitely.
                transaction.ExpireSet(setToExpire, ApplyBatchStateContext.DefaultBatchExpirationTime);

                return;
            }

            // Once the parent is final, the set holding the child expires after the batch
            // expiration period.
            if (result.IsFinal)
            {
                transaction.ExpireSet(setToExpire, ApplyBatchStateContext.DefaultBatchExpirationTime);

                return;
            }

            // When the change leaves the parent awaiting instead, the child is dropped from the
            // parent's created-jobs set.
            if (result is BatchAwaitingState || result is BatchAwaitingJobState)
            {
                transaction.RemoveFromSet(BatchHelper.GetCreatedJobsSetKey(batchId), childId);
            }
        }

        /// <summary>
        /// Passes a new started state together with the completed and succeeded state names for a
        /// parent whose child returned to a non-final state; a null result is only logged.
        /// </summary>
        private void TryRestartBatch([NotNull] string childId, [NotNull] JobStorage storage, [NotNull] JobStorageConnection connection, string batchId)
        {
            var result = _stateChanger.ChangeState(new BatchStateChangeContext(
                storage,
                connection,
                batchId,
                new BatchStartedState(),
                BatchCompletedState.StateName,
                BatchSucceededState.StateName));

            if (result == null)
            {
                // A batch does not exist or it's about to expire, we needn't proceed - it's not linked to children jobs.
                _logger.Warn($"Could not restart the parent batch '{batchId}' for '{childId}': it does not exist or about to expire");
            }
        }

        /// <summary>
        /// Expires a batch's succeeded and finished sets, for both jobs and child batches, using
        /// the context's expiration timeout when the batch becomes final. It makes them persistent
        /// again when the batch leaves a final state. Pending and processing sets are not touched.
        /// </summary>
        internal class BatchFilter : IApplyBatchStateFilter
        {
            public void OnStateApplied(ApplyBatchStateContext context)
            {
                var transaction = context.Transaction;

                // Entering a final state from a non-final one or from no state, such as Started to
                // Succeeded, sets the expiration; Succeeded to Deleted is final to final, matches
                // neither branch and keeps the existing expiration.
                if (context.NewState.IsFinal && (context.OldState == null || !context.OldState.IsFinal))
                {
                    transaction.ExpireSet(BatchHelper.GetSucceededJobsSetKey(context.BatchId), context.ExpirationTimeout);
                    transaction.ExpireSet(BatchHelper.GetFinishedJobsSetKey(context.BatchId), context.ExpirationTimeout);
                    transaction.ExpireSet(BatchHelper.GetSucceededBatchesSetKey(context.BatchId), context.ExpirationTimeout);
                    transaction.ExpireSet(BatchHelper.GetFinishedBatchesSetKey(context.BatchId), context.ExpirationTimeout);

                    return;
                }

                // Leaving a final state, such as Succeeded back to Started, removes the expiration
                // so the result sets are kept while the batch runs again.
                if (!context.NewState.IsFinal && context.OldState != null && context.OldState.IsFinal)
                {
                    transaction.PersistSet(BatchHelper.GetSucceededJobsSetKey(context.BatchId));
                    transaction.PersistSet(BatchHelper.GetFinishedJobsSetKey(context.BatchId));
                    transaction.PersistSet(BatchHelper.GetSucceededBatchesSetKey(context.BatchId));
                    transaction.PersistSet(BatchHelper.GetFinishedBatchesSetKey(context.BatchId));
                }
            }
        }
    }
}
