/*
 * Makes background jobs wait for a batch and releases them once the batch reaches a final state.
 * When a job is elected into AwaitingBatchState, OnStateElection records the job's next state
 * under the batch in one of three storage hashes, chosen by the continuation options. If the batch
 * is already final at that point, the job is moved on at once instead. When a final batch state is
 * later applied, OnStateApplied reads all three hashes and moves each waiting job either to its
 * stored next state or to DeletedState. The hashes are then set to expire, or made persistent when
 * a non-final state is applied.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Annotations;
using Hangfire.Batches.States;
using Hangfire.States;
using Hangfire.Storage;
using Newtonsoft.Json;

namespace Hangfire.Batches
{
    internal class AwaitingBatchContinuationSupport : IElectStateFilter, IApplyBatchStateFilter
    {
        private readonly IBackgroundJobStateChanger _stateChanger;

        public AwaitingBatchContinuationSupport([NotNull] IBackgroundJobStateChanger stateChanger)
        {
            _stateChanger = stateChanger ?? throw new ArgumentNullException(nameof(stateChanger));
        }

        public void OnStateApplied(ApplyBatchStateContext context)
        {
            if (context.NewState.IsFinal)
            {
                // batch:batch-id:continunations:finished:jobs contain (old) continuations which does 
                // not depend anything on the state

                var finishedContinuations = context.Connection.AsJobStorageConnection().GetAllEntriesFromHash(
                    $"batch:{context.BatchId}:continunations:finished:jobs")
                    ?? Enumerable.Empty<KeyValuePair<string, string>>();
                // Entries from the finished hash get OnAnyFinishedState and entries from the
                // succeeded hash get OnlyOnSucceededState. Entries from the third hash get null
                // options, which marks a value that is a serialized Continuation carrying its own
                // options.
                var combined = finishedContinuations.ToDictionary(
                    x => x.Key,
                    x => Tuple.Create(x.Value, (BatchContinuationOptions?)BatchContinuationOptions.OnAnyFinishedState));

                // try to start continuation jobs which depends on batch success
                var batchSuccesses = context.Connection.AsJobStorageConnection().GetAllEntriesFromHash(
                    $"batch:{context.BatchId}:continunations:succeeded:jobs");
                if (batchSuccesses != null)
                {
                    foreach (var item in batchSuccesses)
                    {
                         combined.Add(item.Key, Tuple.Create(item.Value, (BatchContinuationOptions?) BatchContinuationOptions.OnlyOnSucceededState));
                    }
                }

                // try to start continuation jobs, which contain continuation options
                var batchContinuationJobs = context.Connection.AsJobStorageConnection().GetAllEntriesFromHash(
                    $"batch:{context.BatchId}:continunations:jobs");
                if (batchContinuationJobs != null)
                {
                    foreach (var item in batchContinuationJobs)
                    {
                         combined.Add(item.Key, Tuple.Create(item.Value, (BatchContinuationOptions?)null));
                    }
                }

                if (combined.Count == 0)
                {
                    // Returning here also skips the ExpireHash calls further down.
                    return;
                }

                foreach (var item in combined)
                {
                    IState nextState;

                    try
                    {
                        Continuation continuation = null;

                        var options = item.Value.Item2;
                        // With null options, the value is Continuation JSON written with
                        // TypeNameHandling.Auto, and its int Options field is cast back to the
                        // enum.
                        if (!options.HasValue)
                        {
                            continuation = JsonConvert.DeserializeObject<Continuation>(
                                item.Value.Item1,
                                new JsonSerializerSettings
                                {
                                    TypeNameHandling = TypeNameHandling.Auto
                                });

                            options = (BatchContinuationOptions) continuation.Options;
                        }

                        // For example, a job in the succeeded hash of a batch that ends in
                        // BatchDeletedState gets DeletedState. The same job in the finished hash
                        // would get its stored next state, since any final state satisfies
                        // OnAnyFinishedState.
                        if (ShouldStartContinuation(context.NewState, options.Value))
                        {
                            // Values from the first two hashes are bare IState JSON, read with
                            // TypeNameHandling.Objects to match how OnStateElection wrote them.
                            nextState = continuation != null
                                ? continuation.NextState
                                : JsonConvert.DeserializeObject<IState>(
                                    item.Value.Item1,
                                    new JsonSerializerSettings {TypeNameHandling = TypeNameHandling.Objects});
                        }
                        else
                        {
                            nextState = new DeletedState {Reason = "Continuation condition was not satisfied"};
                        }
                    }
                    catch (Exception ex)
                    {
                        // A deserialization error marks only this job as failed, and the loop goes
                        // on with the remaining continuations.
                        nextState = new FailedState(ex)
                        {
                            Reason = "An error occurred while deserializing the continuation"
                        };
                    }

                    // Passing AwaitingBatch as the expected state means the change applies only if
                    // the job is still awaiting, so a job that has moved elsewhere meanwhile is
                    // left alone.
                    _stateChanger.ChangeState(new StateChangeContext(
                        context.Storage,
                        context.Connection, item.Key, nextState,
                        new[] { AwaitingBatchState.StateName }));
                }
            }

            if (context.NewState.IsFinal)
            {
                // If new state is final, set own continuations to expire
                context.Transaction.ExpireHash(
                    $"batch:{context.BatchId}:continunations:succeeded:jobs", context.ExpirationTimeout);
                context.Transaction.ExpireHash(
                    $"batch:{context.BatchId}:continunations:finished:jobs", context.ExpirationTimeout);
                context.Transaction.ExpireHash(
                    $"batch:{context.BatchId}:continunations:jobs", context.ExpirationTimeout);
            }
            else
            {
                // or persist otherwise (for example, when requeueing)
                context.Transaction.PersistHash($"batch:{context.BatchId}:continunations:succeeded:jobs");
                context.Transaction.PersistHash($"batch:{context.BatchId}:continunations:finished:jobs");
                context.Transaction.PersistHash($"batch:{context.BatchId}:continunations:jobs");
            }
        }

        public void OnStateElection(ElectStateContext context)
        {
            // Only jobs entering AwaitingBatchState are handled; any other candidate state passes
            // through untouched.
            var state = context.CandidateState as AwaitingBatchState;
            if (state == null)
            {
                return;
            }

            // The lock covers both reading the batch state and writing the continuation entry, so
            // both happen under one lock on that batch ID.
            using (context.Connection.AcquireDistributedBatchLock(state.BatchId, TimeSpan.FromMinutes(1)))
            {
                var expireContinuation = false;
                var currentBatchState = context.Connection.GetBatchState(state.BatchId);
                if (currentBatchState == null)
                {
                    // A missing batch aborts the election with an exception instead of leaving the
                    // job waiting on nothing.
                    throw new InvalidOperationException(
                        $"Can't create a continuation for batch '{state.BatchId}', because it doesn't exist!");
                }

                if (currentBatchState.IsFinal)
                {
                    // Already completed, continue immediately
                    expireContinuation = true;
                    // When the batch is already final, the candidate state is replaced and the job
                    // never enters AwaitingBatch. For example, an OnlyOnSucceededState
                    // continuation on a BatchDeletedState batch becomes DeletedState.
                    context.CandidateState = ShouldStartContinuation(currentBatchState, state.Options)
                        ? state.NextState
                        : new DeletedState { Reason = "Continuation condition was not satisfied" };
                }

                using (var transaction = context.Connection.CreateWriteTransaction())
                {
                    string key;
                    // here should be stored only state in JSON format, because it is deserialized as is in 
                    // AwaitingBatchContinuationSupport.OnStateApplied
                    if (state.Options <= BatchContinuationOptions.OnlyOnSucceededState)
                    {
                        // Options equal to OnlyOnSucceededState go to the succeeded hash. Any
                        // other value that passes the <= check goes to the finished hash, which
                        // OnStateApplied reads as OnAnyFinishedState. Larger values use the
                        // Continuation format, which keeps the exact options.
                        key = state.Options == BatchContinuationOptions.OnlyOnSucceededState
                            ? $"batch:{state.BatchId}:continunations:succeeded:jobs"
                            : $"batch:{state.BatchId}:continunations:finished:jobs";

                        transaction.SetRangeInHash(key, new[]
                        {
                            new KeyValuePair<string, string>(
                                context.BackgroundJob.Id,
                                JsonConvert.SerializeObject(
                                    state.NextState,
                                    Formatting.None,
                                    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects }))
                        });
                    }
                    else
                    {
                        key = $"batch:{state.BatchId}:continunations:jobs";

                        // The options are stored as an int under the JSON name o, next to the next
                        // state under ns.
                        var continuation = new Continuation
                        {
                            Options = (int) state.Options, NextState = state.NextState
                        };

                        transaction.SetRangeInHash(key, new Dictionary<string, string>
                        {
                            {
                                context.BackgroundJob.Id,
                                JsonConvert.SerializeObject(
                                    continuation, 
                                    Formatting.None, 
                                    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto })
                            }
                        });
                    }
                    
                    // For a batch that is already final, the entry is still written but is given
                    // DefaultBatchExpirationTime, so it does not stay in storage with no expiry.
                    if (expireContinuation)
                    {
                        transaction.AsJobStorageTransaction()
                            .ExpireHash(key, ApplyBatchStateContext.DefaultBatchExpirationTime);
                    }

                    transaction.Commit();
                }
            }
        }

        /// <summary>
        /// OnAnyFinishedState is compared for equality first and matches any final state. Otherwise
        /// each set flag is tested against its own state type, so OnlyOnSucceededState combined
        /// with OnlyOnDeletedState starts after either a succeeded or a deleted batch.
        /// </summary>
        private static bool ShouldStartContinuation(IBatchState antecedentState, BatchContinuationOptions options)
        {
            if (options == BatchContinuationOptions.OnAnyFinishedState)
            {
                return antecedentState.IsFinal;
            }

            if (options.HasFlag(BatchContinuationOptions.OnlyOnSucceededState) &&
                antecedentState is BatchSucceededState)
            {
                return true;
            }

            if (options.HasFlag(BatchContinuationOptions.OnlyOnCompletedState) &&
                antecedentState is BatchCompletedState)
            {
                return true;
            }

            if (options.HasFlag(BatchContinuationOptions.OnlyOnDeletedState) &&
                antecedentState is BatchDeletedState)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Stored shape of the values in the continuations:jobs hash. The JSON names ns and o must
        /// stay unchanged for entries already in storage to deserialize.
        /// </summary>
        internal class Continuation
        {
            [JsonProperty(PropertyName = "ns")]
            public IState NextState { get; set; }

            [JsonProperty(PropertyName = "o")]
            public int Options { get; set; }
        }
    }
}
