/*
 * Links batches to background jobs, so that a batch waits for a job and then starts or is deleted
 * once the job finishes. During batch state election, a batch that is entering
 * BatchAwaitingJobState is recorded under the antecedent job's continuation keys, and the
 * antecedent's state is checked while the job lock is held. If the job is already finished, the
 * candidate state is replaced at once. When a job's new state is applied and it is final, every
 * recorded batch is moved on through the state changer and the keys are set to expire. If the job
 * leaves a state that may have been final, those expirations are removed again.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Annotations;
using Hangfire.Batches.States;
using Hangfire.Logging;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire.Batches
{
    internal sealed class BatchContinuationsForJobSupportAttribute : IElectBatchStateFilter, IApplyStateFilter
    {
        private readonly ILog _logger = LogProvider.GetLogger(typeof(BatchContinuationsForJobSupportAttribute));

        private readonly IBatchStateChanger _stateChanger;
        /// <summary>
        /// State names that count as final for the antecedent job; the default constructor uses
        /// Deleted and Succeeded. They decide whether a continuation is resolved at registration
        /// and, for options 0, whether it starts.
        /// </summary>
        private readonly HashSet<string> _knownFinalStates;

        public BatchContinuationsForJobSupportAttribute()
            : this(new HashSet<string> { DeletedState.StateName, SucceededState.StateName }, new BatchStateChanger())
        {
        }

        public BatchContinuationsForJobSupportAttribute(
            [NotNull] HashSet<string> knownFinalStates,
            [NotNull] IBatchStateChanger stateChanger)
        {
            _stateChanger = stateChanger ?? throw new ArgumentNullException(nameof(stateChanger));
            _knownFinalStates = knownFinalStates ?? throw new ArgumentNullException(nameof(knownFinalStates));
        }

        public void OnStateElection(ElectBatchStateContext context)
        {
            // Only batches being elected into the awaiting-job state register a continuation;
            // every other candidate state passes through unchanged.
            if (context.CandidateState is BatchAwaitingJobState awaitingState)
            {
                AddContinuation(context, awaitingState);
            }
        }

        public void OnStateApplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
            // This cast runs before either branch, so any job state change throws
            // NotSupportedException unless the transaction is a JobStorageTransaction.
            var jobTransaction = context.Transaction.AsJobStorageTransaction();

            // On a final state the recorded continuations are resolved now. The three continuation
            // keys then take the same expiration timeout as the job itself.
            if (context.NewState.IsFinal)
            {
                ExecuteContinuationsIfExist(context);

                jobTransaction.ExpireSet($"job:{context.BackgroundJob.Id}:continuations:batch:succeeded", context.JobExpirationTimeout);
                jobTransaction.ExpireSet($"job:{context.BackgroundJob.Id}:continuations:batch:finished", context.JobExpirationTimeout);
                jobTransaction.ExpireHash($"job:{context.BackgroundJob.Id}:continuations:batch", context.JobExpirationTimeout);
            }
            else if (!string.IsNullOrWhiteSpace(context.OldStateName) && !IsKnownNonFinalState(context.OldStateName))
            {
                // Reached when the job leaves a state that is neither empty nor a known non-final
                // one, for example Succeeded back to Enqueued. The keys lose any earlier
                // expiration, so continuations kept there stay until the job finishes again.
                jobTransaction.PersistSet($"job:{context.BackgroundJob.Id}:continuations:batch:succeeded");
                jobTransaction.PersistSet($"job:{context.BackgroundJob.Id}:continuations:batch:finished");
                jobTransaction.PersistHash($"job:{context.BackgroundJob.Id}:continuations:batch");
            }
        }

        /// <summary>
        /// Lists the built-in states a job passes through before finishing; any other old state
        /// name, including a custom one, is treated as possibly final.
        /// </summary>
        private static bool IsKnownNonFinalState(string stateName)
        {
            return
                stateName == EnqueuedState.StateName || stateName == ScheduledState.StateName || stateName == AwaitingState.StateName || stateName == AwaitingBatchState.StateName || stateName == ProcessingState.StateName;
        }

        private void AddContinuation(ElectBatchStateContext context, BatchAwaitingJobState awaitingState)
        {
            var antecedentId = awaitingState.AntecedentId;

            // Registering the continuation and reading the antecedent's state both happen under
            // the job's distributed lock. This keeps the check-and-register step from interleaving
            // with other holders of that lock; waiting longer than AddContinuationLockTimeout
            // fails the election.
            using (context.Connection.AcquireDistributedJobLock(antecedentId, AddContinuationLockTimeout))
            {
                using (var writeTransaction = context.Connection.CreateWriteTransaction())
                {
                    string continuationSet = null;
                    string continuationHash = null;

                    // Options 0 go to the finished set and OnlyOnSucceededState to the succeeded
                    // set. Any other value, such as a combination that includes
                    // OnlyOnDeletedState, goes into a hash keyed by batch id, with the numeric
                    // string from ToString("D") that ExecuteContinuationsIfExist parses back.
                    if (awaitingState.Options == JobContinuationOptions.OnlyOnSucceededState || awaitingState.Options == 0)
                    {
                        continuationSet = awaitingState.Options == JobContinuationOptions.OnlyOnSucceededState ? $"job:{antecedentId}:continuations:batch:succeeded" : $"job:{antecedentId}:continuations:batch:finished";

                        writeTransaction.AddToSet(continuationSet, context.BatchId);
                    }
                    else
                    {
                        continuationHash = $"job:{antecedentId}:continuations:batch";

                        writeTransaction.SetRangeInHash(continuationHash, new Dictionary<string, string>
                        {
                            {context.BatchId, awaitingState.Options.ToString("D")}
                        });
                    }

                    // The registration is only queued at this point; if the job is missing, the
                    // exception leaves Commit uncalled.
                    var antecedentJob = context.Connection.GetJobData(antecedentId);

                    if (antecedentJob == null)
                    {
                        throw new InvalidOperationException($"Can not find antecedent job '{antecedentId}' to create a continuation.");
                    }

                    var antecedentState = context.Connection.GetStateData(antecedentId);

                    // A null state, or a state outside the known final set, leaves the candidate
                    // as awaiting, so the continuation waits for OnStateApplied on the antecedent.
                    if (antecedentState != null && _knownFinalStates.Contains(antecedentState.Name))
                    {
                        if (ShouldStartContinuation(antecedentState.Name, awaitingState.Options))
                        {
                            context.CandidateState = new BatchStartedState { Reason = "Antecedent job was already finished" };
                        }
                        else
                        {
                            context.CandidateState = new BatchDeletedState { Reason = "Continuation condition was not satisfied" };
                        }

                        // The entry is still committed, but with the default batch expiration,
                        // because the candidate state chosen above already settles this
                        // continuation.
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
        /// Gathers continuations from the hash, then the finished set, then the succeeded set, and
        /// moves each batch out of the awaiting-job state. A null result from the state changer is
        /// only logged, and the loop goes on with the rest.
        /// </summary>
        private void ExecuteContinuationsIfExist(ApplyStateContext context)
        {
            var continuations = new List<Tuple<string, JobContinuationOptions>>();

            var batchContinuationsMap = context.Connection.GetAllEntriesFromHash($"job:{context.BackgroundJob.Id}:continuations:batch");
            // Hash values are numeric options strings that Enum.Parse accepts; a null hash adds
            // nothing.
            continuations.AddRange(batchContinuationsMap?.Select(x => Tuple.Create(x.Key, (JobContinuationOptions)Enum.Parse(typeof(JobContinuationOptions), x.Value))) ?? Enumerable.Empty<Tuple<string, JobContinuationOptions>>());

            var batchFinishedContinuations = context.Connection.GetAllItemsFromSet($"job:{context.BackgroundJob.Id}:continuations:batch:finished");
            // Finished-set members were written for options 0 and are read back as
            // OnAnyFinishedState.
            continuations.AddRange(batchFinishedContinuations.Select(x => Tuple.Create(x, JobContinuationOptions.OnAnyFinishedState)));

            var batchSucceededContinuations = context.Connection.GetAllItemsFromSet($"job:{context.BackgroundJob.Id}:continuations:batch:succeeded");
            continuations.AddRange(batchSucceededContinuations.Select(x => Tuple.Create(x, JobContinuationOptions.OnlyOnSucceededState)));

            foreach (var continuation in continuations)
            {
                // Decided from the antecedent's new state name. For example, Deleted with
                // OnlyOnSucceededState gives BatchDeletedState, while Deleted with options 0 gives
                // BatchStartedState because Deleted is a known final state.
                IBatchState continuationState = ShouldStartContinuation(context.NewState.Name, continuation.Item2) ? new BatchStartedState { Reason = "Antecedent job has finished" } : (IBatchState)new BatchDeletedState { Reason = "Continuation condition was not satisfied" };

                if (_stateChanger.ChangeState(new BatchStateChangeContext(context.Storage, context.Connection.AsJobStorageConnection(), continuation.Item1, continuationState, BatchAwaitingJobState.StateName))
                    == null)
                {
                    _logger.Warn($"Could not start a continuation batch '{continuation.Item1}' for job '{context.BackgroundJob.Id}': it does not exist or about to expire");
                }
            }
        }

        /// <summary>
        /// Options 0 start on any known final state. Otherwise the flags are compared with
        /// Succeeded and Deleted, ignoring case, so OnlyOnSucceededState combined with
        /// OnlyOnDeletedState starts on either one; every other state returns false.
        /// </summary>
        private bool ShouldStartContinuation(string antecedentStateName, JobContinuationOptions options)
        {
            if (options == 0)
            {
                return _knownFinalStates.Contains(antecedentStateName);
            }

            if (options.HasFlag(JobContinuationOptions.OnlyOnSucceededState)
                && SucceededState.StateName.Equals(antecedentStateName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            if (options.HasFlag(JobContinuationOptions.OnlyOnDeletedState)
                && DeletedState.StateName.Equals(antecedentStateName, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Longest wait for the antecedent's job lock in AddContinuation.
        /// </summary>
        private static readonly TimeSpan AddContinuationLockTimeout = TimeSpan.FromMinutes(1);

        /// <summary>
        /// Nothing is undone when a job state is unapplied.
        /// </summary>
        public void OnStateUnapplied(ApplyStateContext context, IWriteOnlyTransaction transaction)
        {
        }
    }
}
