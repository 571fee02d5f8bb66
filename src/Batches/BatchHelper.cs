/*
 * Names the storage keys a batch uses and gives extension methods over Hangfire storage
 * connections and transactions to read, write, expire and lock batch data. Each batch keeps a
 * field hash, a current state serialized as JSON in a separate hash, and a history list of states.
 * All of these calls need storage built on JobStorageConnection or JobStorageTransaction and throw
 * NotSupportedException otherwise. The batch lock walks the ParentId chain and locks every
 * ancestor from the root down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using Hangfire.Annotations;
using Hangfire.Batches.States;
using Hangfire.Storage;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Hangfire.Batches
{
    internal static class BatchHelper
    {
        /// <summary>
        /// Job sets and child-batch sets differ only by a ':batches' suffix; for example, batch
        /// 'b1' gives 'batch:b1:created' and 'batch:b1:created:batches'.
        /// </summary>
        public static string GetCreatedJobsSetKey(string batchId)
        {
            return $"batch:{batchId}:created";
        }

        public static string GetPendingJobsSetKey(string batchId)
        {
            return $"batch:{batchId}:pending";
        }

        public static string GetProcessingJobsSetKey(string batchId)
        {
            return $"batch:{batchId}:processing";
        }

        public static string GetSucceededJobsSetKey(string batchId)
        {
            return $"batch:{batchId}:succeeded";
        }

        public static string GetFinishedJobsSetKey(string batchId)
        {
            return $"batch:{batchId}:finished";
        }

        public static string GetCreatedBatchesSetKey(string batchId)
        {
            return $"batch:{batchId}:created:batches";
        }

        public static string GetPendingBatchesSetKey(string batchId)
        {
            return $"batch:{batchId}:pending:batches";
        }

        public static string GetProcessingBatchesSetKey(string batchId)
        {
            return $"batch:{batchId}:processing:batches";
        }

        public static string GetSucceededBatchesSetKey(string batchId)
        {
            return $"batch:{batchId}:succeeded:batches";
        }

        public static string GetFinishedBatchesSetKey(string batchId)
        {
            return $"batch:{batchId}:finished:batches";
        }
    }

    public static class BatchJobStorageExtensions
    {
        /// <summary>
        /// TypeNameHandling.Objects writes a $type into the JSON, so IBatchState comes back as its
        /// concrete class. DefaultValueHandling.Ignore leaves out properties that hold default
        /// values.
        /// </summary>
        internal static readonly JsonSerializerSettings SerializerSettings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Objects,
            DefaultValueHandling = DefaultValueHandling.Ignore
        };

        /// <summary>
        /// Casts rather than wraps, so any connection not derived from JobStorageConnection makes
        /// batch operations throw NotSupportedException.
        /// </summary>
        public static JobStorageConnection AsJobStorageConnection(this IStorageConnection connection)
        {
            if (!(connection is JobStorageConnection jobStorageConnection))
            {
                throw new NotSupportedException("Batches are not supported for your current job storage implementation.");
            }

            return jobStorageConnection;
        }

        public static JobStorageTransaction AsJobStorageTransaction(this IWriteOnlyTransaction transaction)
        {
            if (!(transaction is JobStorageTransaction jobTransaction))
            {
                throw new NotSupportedException("Batches are not supported for your current job storage implementation.");
            }

            return jobTransaction;
        }

        /// <summary>
        /// Returns a lock over the batch and all of its ancestors; disposing it releases all of
        /// them.
        /// </summary>
        public static IDisposable AcquireDistributedBatchLock(
            [NotNull] this IStorageConnection connection,
            [NotNull] string batchId,
            TimeSpan timeout)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            return new HierarchicalBatchLock(connection.AsJobStorageConnection(), batchId, timeout);
        }

        [CanBeNull]
        public static IReadOnlyDictionary<string, string> GetBatch(
            [NotNull] this IStorageConnection connection,
            [NotNull] string batchId)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            // A missing hash and an empty hash both mean there is no batch, so callers get null
            // rather than an empty dictionary.
            var batch = connection.GetAllEntriesFromHash($"batch:{batchId}");

            if (batch == null || batch.Count == 0)
            {
                return null;
            }

            return batch;
        }

        [CanBeNull]
        public static IBatchState GetBatchState(
            [NotNull] this IStorageConnection connection,
            [NotNull] string batchId)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            // The current state is one JSON string in the 'Data' field of 'batch:{id}:state'; a
            // missing hash or a missing field returns null.
            var stateHash = connection.GetAllEntriesFromHash($"batch:{batchId}:state");

            if (stateHash == null || stateHash.Count == 0)
            {
                return null;
            }

            if (!stateHash.TryGetValue("Data", out var serializedState))
            {
                return null;
            }

            return JsonConvert.DeserializeObject<IBatchState>(GetCorrectedSerializedState(serializedState), SerializerSettings);
        }

        public static void SetBatchState(
            [NotNull] this IWriteOnlyTransaction transaction,
            [NotNull] string batchId,
            [NotNull] IBatchState state)
        {
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));
            if (state == null) throw new ArgumentNullException(nameof(state));

            // The passed state object is stamped with the current UTC time before serializing, so
            // the caller's instance changes as well.
            state.CreatedAt = DateTime.UtcNow;

            // Overwrites the current state; the history is kept separately by AddBatchState.
            transaction.SetRangeInHash($"batch:{batchId}:state", new Dictionary<string, string>
            {
                {"Data", JsonConvert.SerializeObject(state, SerializerSettings)}
            });
        }

        public static void AddBatchState(
            [NotNull] this IWriteOnlyTransaction transaction,
            [NotNull] string batchId,
            [NotNull] IBatchState state)
        {
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));
            if (state == null) throw new ArgumentNullException(nameof(state));

            state.CreatedAt = DateTime.UtcNow;

            // Adds the serialized state to the history list that GetBatchStates reads back.
            transaction.InsertToList(
                $"batch:{batchId}:states",
                JsonConvert.SerializeObject(state, SerializerSettings));
        }

        public static List<IBatchState> GetBatchStates([NotNull] this JobStorageConnection connection, [NotNull] string batchId)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            // Each entry goes through the same type-name rewrite and the same settings as the
            // current state.
            return connection.GetAllItemsFromList($"batch:{batchId}:states")
                .Select(x => JsonConvert.DeserializeObject<IBatchState>(GetCorrectedSerializedState(x), SerializerSettings))
                .ToList();
        }

        public static void ExpireBatch(
            [NotNull] this IWriteOnlyTransaction transaction,
            [NotNull] string batchId,
            TimeSpan expireIn)
        {
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            if (!(transaction is JobStorageTransaction jobStorageTransaction))
            {
                throw new NotSupportedException("Batches are not supported for your current job storage implementation.");
            }

            // Only the batch hash, the current state and the history get a TTL; continuation keys
            // are handled by the continuation filters.
            jobStorageTransaction.ExpireHash($"batch:{batchId}", expireIn);
            jobStorageTransaction.ExpireHash($"batch:{batchId}:state", expireIn);
            jobStorageTransaction.ExpireList($"batch:{batchId}:states", expireIn);
        }

        public static void PersistBatch(
            [NotNull] this IWriteOnlyTransaction transaction,
            [NotNull] string batchId)
        {
            if (transaction == null) throw new ArgumentNullException(nameof(transaction));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            if (!(transaction is JobStorageTransaction jobStorageTransaction))
            {
                throw new NotSupportedException("Batches are not supported for your current job storage implementation.");
            }

            // Removes the TTL from the same three keys that ExpireBatch sets.
            jobStorageTransaction.PersistHash($"batch:{batchId}");
            jobStorageTransaction.PersistHash($"batch:{batchId}:state");
            jobStorageTransaction.PersistList($"batch:{batchId}:states");
        }

        public static TimeSpan GetBatchTtl(
            [NotNull] this JobStorageConnection connection, [NotNull] string batchId)
        {
            if (connection == null) throw new ArgumentNullException(nameof(connection));
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            // The TTL of the main batch hash stands for the whole batch, since ExpireBatch sets
            // all three keys together.
            return connection.GetHashTtl($"batch:{batchId}");
        }

        /// <summary>
        /// Rewrites the assembly-qualified name of BatchAwaitingState from the Hangfire.Batches
        /// namespace to Hangfire.Batches.States. JSON stored with the first name then deserializes
        /// into the type that exists.
        /// </summary>
        private static string GetCorrectedSerializedState(string serializedState)
        {
            return serializedState
                .Replace("\"Hangfire.Batches.BatchAwaitingState, Hangfire.Pro\"", "\"Hangfire.Batches.States.BatchAwaitingState, Hangfire.Pro\"");
        }

        /// <summary>
        /// Holds the distributed locks of a batch and its ancestors in acquisition order, so they
        /// can be released in reverse order.
        /// </summary>
        private class HierarchicalBatchLock : IDisposable
        {
            private readonly Stack<IDisposable> _acquiredLocks = new Stack<IDisposable>();

            public HierarchicalBatchLock(JobStorageConnection connection, string batchId, TimeSpan timeout)
            {
                var parentBatchIds = new Stack<string>();

                var sw = Stopwatch.StartNew();

                // Follows ParentId until it is null or empty. For batch C with parent B and root
                // A, the pushes are C, B, A.
                for (; !string.IsNullOrEmpty(batchId); batchId = connection.GetValueFromHash($"batch:{batchId}", "ParentId"))
                {
                    parentBatchIds.Push(batchId);
                }

                try
                {
                    // A Stack enumerates in reverse push order, so A is locked first and C last.
                    foreach (var parentBatchId in parentBatchIds)
                    {
                        // All locks share one timeout. With 60 seconds, if the first lock took
                        // 59.5 seconds the next gets 0.5; once the budget is spent, each remaining
                        // lock still gets 1 second.
                        var time = timeout - sw.Elapsed;

                        if (time < TimeSpan.Zero)
                        {
                            time = TimeSpan.FromSeconds(1);
                        }

                        var @lock = connection.AcquireDistributedLock($"batch:{parentBatchId}:lock", time);

                        // A null lock is skipped and is therefore never released.
                        if (@lock != null)
                        {
                            _acquiredLocks.Push(@lock);
                        }
                    }
                }
                catch (Exception)
                {
                    // A failure while locking releases the locks already taken before the
                    // exception is rethrown.
                    DisposeAcquiredLocks();
                    throw;
                }
            }

            public void Dispose()
            {
                DisposeAcquiredLocks();
            }

            private void DisposeAcquiredLocks()
            {
                // Releases C's lock first and the root's last, the reverse of acquisition.
                foreach (var @lock in _acquiredLocks)
                {
                    @lock.Dispose();
                }
            }
        }
    }
}
