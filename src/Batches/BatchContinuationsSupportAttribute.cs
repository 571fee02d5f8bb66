/*
 * Chains batches to a parent batch, so that a child batch waits and then starts or is deleted
 * depending on how the parent ended. During election, a child entering BatchAwaitingState is
 * recorded under the parent's continuation keys while the parent's hierarchical lock is held. If
 * the parent is already final, the child's candidate state is replaced at once. When a parent
 * moves from a non-final to a final state, its recorded children are moved on through the state
 * changer and the keys are set to expire; moving back out of a final state removes that
 * expiration.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Annotations;
using Hangfire.Batches.States;
using Hangfire.Logging;
using Hangfire.Storage;

namespace Hangfire.Batches
{
    internal sealed class BatchContinuationsSupportAttribute : IElectBatchStateFilter, IApplyBatchStateFilter
    {
        private readonly ILog _logger = LogProvider.GetLogger(typeof(BatchContinuationsSupportAttribute));

        private readonly IBatchStateChanger _stateChanger;

        public BatchContinuationsSupportAttribute() :
            this(new BatchStateChanger())
        {
        }

        public BatchContinuationsSupportAttribute([NotNull] IBatchStateChanger stateChanger)
        {
            _stateChanger = stateChanger ?? throw new ArgumentNullException(nameof(stateChanger));
        }

        public void OnStateElection(ElectBatchStateContext context)
        {
            // Only candidates in BatchAwaitingState register with their parent; the value stored
            // is the child's own BatchId.
            if (context.CandidateState is BatchAwaitingState awaitingState)
            {
                AddContinuation(context, awaitingState);
            }
        }

        public void OnStateApplied(ApplyBatchStateContext context)
        {
            // Continuations run only on a move into a final state, and a null old state counts as
            // non-final. A final-to-final change, such as Succeeded to Deleted, matches neither
            // branch and leaves the keys untouched.
            if (context.NewState.IsFinal && (context.OldState == null || !context.OldState.IsFinal))
            {
                ExecuteContinuationsIfExist(context);

                // After the continuations run, their keys share the batch's expiration timeout.
                context.Transaction.ExpireSet($"batch:{context.BatchId}:continuations:succeeded", context.ExpirationTimeout);
                context.Transaction.ExpireSet($"batch:{context.BatchId}:continuations:finished", context.ExpirationTimeout);
                context.Transaction.ExpireHash($"batch:{context.BatchId}:continuations", context.ExpirationTimeout);
            }
            else if (!context.NewState.IsFinal && context.OldState != null && context.OldState.IsFinal)
            {
                // Leaving a final state removes that expiration, so the keys stay until the batch
                // finishes again.
                context.Transaction.PersistSet($"batch:{context.BatchId}:continuations:succeeded");
                context.Transaction.PersistSet($"batch:{context.BatchId}:continuations:finished");
                context.Transaction.PersistHash($"batch:{context.BatchId}:continuations");
            }
        }

        private static void AddContinuation(ElectBatchStateContext context, BatchAwaitingState awaitingState)
        {
            var parentId = awaitingState.ParentBatchId;

            // Takes locks on the parent and every ancestor above it (see HierarchicalBatchLock),
            // sharing a one-minute budget.
            using (context.Connection.AcquireDistributedBatchLock(parentId, AddContinuationLockTimeout))
            {
                using (var writeTransaction = context.Connection.CreateWriteTransaction())
                {
                    string continuationSet = null;
                    string continuationHash = null;

                    // Options 0 go to the finished set and OnlyOnSucceededState to the succeeded
                    // set. Any other value is written to the hash under the child id as its
                    // numeric string.
                    if (awaitingState.Options == 0 || awaitingState.Options == BatchContinuationOptions.OnlyOnSucceededState)
                    {
                        continuationSet = awaitingState.Options == BatchContinuationOptions.OnlyOnSucceededState ? $"batch:{parentId}:continuations:succeeded" : $"batch:{parentId}:continuations:finished";

                        writeTransaction.AddToSet(continuationSet, context.BatchId);
                    }
                    else
                    {
                        continuationHash = $"batch:{parentId}:continuations";

                        writeTransaction.SetRangeInHash(continuationHash, new Dictionary<string, string>
                        {
                            {context.BatchId, awaitingState.Options.ToString("D")}
                        });
                    }

                    // The parent's current state is read after the registration is queued; a
                    // missing state throws and leaves Commit uncalled.
                    var antecedentBatchState = context.Connection.GetBatchState(parentId);

                    if (antecedentBatchState == null)
                    {
                        throw new InvalidOperationException($"Can not find antecedent batch '{parentId}' to create a continuation.");
                    }

                    // A parent that is already final settles the continuation now; otherwise the
                    // candidate stays awaiting until OnStateApplied fires for the parent.
                    if (antecedentBatchState.IsFinal)
                    {
                        if (ShouldStartContinuation(antecedentBatchState, awaitingState.Options))
                        {
                            context.CandidateState = new BatchStartedState { Reason = "Antecedent batch was already finished" };
                        }
                        else
                        {
                            context.CandidateState = new BatchDeletedState { Reason = "Continuation condition was not satisfied" };
                        }

                        // The entry is still committed, but with the default batch expiration,
                        // because the candidate state above already settles the continuation.
                        if (continuationSet != null)
                        {
                            writeTransaction.AsJobStorageTransaction().ExpireSet(continuationSet, ApplyBatchStateContext.DefaultBatchExpirationTime);
                        }

                        if (continuationHash != null)
                        {
                            writeTransaction.AsJobStorageTransaction().ExpireHash(continuationHash, ApplyBatchStateContext.DefaultBatchExpirationTime);
                        }
                    }

                    writeTransaction.Commit();
                }
            }
        }

        /// <summary>
        /// Matches on the state's runtime type, not its name. Options 0 start on any final state,
        /// and each flag matches its own state type. For example, OnlyOnSucceededState combined
        /// with OnlyOnCompletedState starts on a succeeded or completed parent and deletes the
        /// child on a deleted one.
        /// </summary>
        private static bool ShouldStartContinuation(IBatchState antecedentState, BatchContinuationOptions options)
        {
            if (options == 0)
            {
                return antecedentState.IsFinal;
            }

            if (options.HasFlag(BatchContinuationOptions.OnlyOnSucceededState) && antecedentState is BatchSucceededState)
            {
                return true;
            }

            if (options.HasFlag(BatchContinuationOptions.OnlyOnCompletedState) && antecedentState is BatchCompletedState)
            {
                return true;
            }

            if (options.HasFlag(BatchContinuationOptions.OnlyOnDeletedState) && antecedentState is BatchDeletedState)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Reads the hash, the finished set and the succeeded set in that order, then decides each
        /// child's state from the parent's new state object.
        /// </summary>
        private void ExecuteContinuationsIfExist(ApplyBatchStateContext context)
        {
            var continuations = new List<Tuple<string, BatchContinuationOptions>>();

            var batchContinuationsMap = context.Connection.GetAllEntriesFromHash($"batch:{context.BatchId}:continuations");
            continuations.AddRange(batchContinuationsMap?.Select(x => Tuple.Create(x.Key, (BatchContinuationOptions)Enum.Parse(typeof(BatchContinuationOptions), x.Value))) ?? Enumerable.Empty<Tuple<string, BatchContinuationOptions>>());

            var batchFinishedContinuations = context.Connection.GetAllItemsFromSet($"batch:{context.BatchId}:continuations:finished");
            // Finished-set members were written for options 0 and are read back as
            // OnAnyFinishedState.
            continuations.AddRange(batchFinishedContinuations.Select(x => Tuple.Create(x, BatchContinuationOptions.OnAnyFinishedState)));

            var batchSucceededContinuations = context.Connection.GetAllItemsFromSet($"batch:{context.BatchId}:continuations:succeeded");
            continuations.AddRange(batchSucceededContinuations.Select(x => Tuple.Create(x, BatchContinuationOptions.OnlyOnSucceededState)));

            foreach (var continuation in continuations)
            {
                IBatchState continuationState = ShouldStartContinuation(context.NewState, continuation.Item2) ? new BatchStartedState { Reason = "Antecedent batch has finished" } : (IBatchState)new BatchDeletedState { Reason = "Continuation condition was not satisfied" };

                // Each child is moved from BatchAwaitingState; a null result is only logged, and
                // the remaining children are still processed.
                if (_stateChanger.ChangeState(new BatchStateChangeContext(context.Storage, context.Connection, continuation.Item1, continuationState, BatchAwaitingState.StateName))
                    == null)
                {
                    _logger.Warn($"Could not start a continuation batch '{continuation.Item1}' for batch '{context.BatchId}': it does not exist or about to expire");
                }
            }
        }

        private static readonly TimeSpan AddContinuationLockTimeout = TimeSpan.FromMinutes(1);
    }
}
