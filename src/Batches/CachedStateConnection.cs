/*
 * Wraps a storage connection so that job and batch states held in two dictionaries are read in
 * place of the stored ones. Every other call, including writes, locks and transactions, passes
 * straight to the inner connection. GetStateData answers from the job dictionary,
 * GetAllEntriesFromHash answers batch state hash lookups from the batch dictionary as JSON, and
 * ParentId reads on batch hashes are memoised for the connection's lifetime. The dictionaries are
 * held by reference and exposed, so callers that update them change what later reads return.
 */
using System;
using System.Collections.Generic;
using System.Threading;

using Hangfire.Batches.States;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;

using Newtonsoft.Json;

namespace Hangfire.Batches
{
    // ReSharper disable PossibleMultipleEnumeration
    // ReSharper disable UnusedMember.Global
    // ReSharper disable UnusedAutoPropertyAccessor.Global
    // ReSharper disable MemberCanBeProtected.Global
    internal class CachedStateConnection : JobStorageConnection
    {
        /// <summary>
        /// Owned by this wrapper: Dispose disposes it.
        /// </summary>
        private readonly JobStorageConnection _innerConnection;
        /// <summary>
        /// Maps a job id to its state; an id present with a null value reads as no state at all,
        /// not as a fall back to storage.
        /// </summary>
        private readonly IDictionary<string, IState> _jobStates;
        /// <summary>
        /// Maps a batch id to its state under the same null rule; keys must match the id text
        /// exactly as it appears in the hash key.
        /// </summary>
        private readonly IDictionary<string, IBatchState> _batchStates;

        /// <summary>
        /// Caches ParentId per batch id, including null answers, so each batch's parent is read
        /// from storage once.
        /// </summary>
        private readonly IDictionary<string, string> _parentIds = new Dictionary<string, string>();

        public CachedStateConnection(JobStorageConnection innerConnection, IDictionary<string, IState> jobStates, IDictionary<string, IBatchState> batchStates)
        {
            _innerConnection = innerConnection ?? throw new ArgumentNullException(nameof(innerConnection));
            _jobStates = jobStates ?? throw new ArgumentNullException(nameof(jobStates));
            _batchStates = batchStates ?? throw new ArgumentNullException(nameof(batchStates));
        }

        /// <summary>
        /// Returns the same dictionary instances given to the constructor, not copies.
        /// </summary>
        public IDictionary<string, IState> JobStates => _jobStates;
        public IDictionary<string, IBatchState> BatchStates => _batchStates;

        /// <summary>
        /// Writes bypass the dictionaries, so a state committed here stays hidden for any id
        /// already held in them until they are updated.
        /// </summary>
        public override IWriteOnlyTransaction CreateWriteTransaction()
        {
            return _innerConnection.CreateWriteTransaction();
        }

        public override IDisposable AcquireDistributedLock(string resource, TimeSpan timeout)
        {
            return _innerConnection.AcquireDistributedLock(resource, timeout);
        }

        public override string CreateExpiredJob(Common.Job job, IDictionary<string, string> parameters, DateTime createdAt, TimeSpan expireIn)
        {
            return _innerConnection.CreateExpiredJob(job, parameters, createdAt, expireIn);
        }

        public override IFetchedJob FetchNextJob(string[] queues, CancellationToken cancellationToken)
        {
            return _innerConnection.FetchNextJob(queues, cancellationToken);
        }

        public override void SetJobParameter(string id, string name, string value)
        {
            _innerConnection.SetJobParameter(id, name, value);
        }

        public override string GetJobParameter(string id, string name)
        {
            return _innerConnection.GetJobParameter(id, name);
        }

        public override JobData GetJobData(string jobId)
        {
            return _innerConnection.GetJobData(jobId);
        }

        public override StateData GetStateData(string jobId)
        {
            // A cached entry takes precedence over storage; the StateData is rebuilt from the
            // state's Name, Reason and serialized data on each call.
            if (_jobStates.TryGetValue(jobId, out var state))
            {
                if (state == null)
                {
                    return null;
                }

                return new StateData
                {
                    Data = state.SerializeData(),
                    Name = state.Name,
                    Reason = state.Reason
                };
            }

            return _innerConnection.GetStateData(jobId);
        }

        public override void AnnounceServer(string serverId, ServerContext context)
        {
            _innerConnection.AnnounceServer(serverId, context);
        }

        public override void RemoveServer(string serverId)
        {
            _innerConnection.RemoveServer(serverId);
        }

        public override void Heartbeat(string serverId)
        {
            _innerConnection.Heartbeat(serverId);
        }

        public override int RemoveTimedOutServers(TimeSpan timeOut)
        {
            return _innerConnection.RemoveTimedOutServers(timeOut);
        }

        public override HashSet<string> GetAllItemsFromSet(string key)
        {
            return _innerConnection.GetAllItemsFromSet(key);
        }

        public override string GetFirstByLowestScoreFromSet(string key, double fromScore, double toScore)
        {
            return _innerConnection.GetFirstByLowestScoreFromSet(key, fromScore, toScore);
        }

        public override void SetRangeInHash(string key, IEnumerable<KeyValuePair<string, string>> keyValuePairs)
        {
            _innerConnection.SetRangeInHash(key, keyValuePairs);
        }

        public override Dictionary<string, string> GetAllEntriesFromHash(string key)
        {
            if (!String.IsNullOrWhiteSpace(key))
            {
                var parts = key.Split(':');

                // Matches only keys with exactly three colon-separated parts, "batch", a
                // Guid-parsable id and "state", with the words compared case-insensitively, and
                // only when that id is cached; a key such as batch:{id}:state:x has four parts and
                // goes to storage.
                if (parts.Length == 3 && parts[0].Equals("batch", StringComparison.OrdinalIgnoreCase) && Guid.TryParse(parts[1], out _) && parts[2].Equals("state", StringComparison.OrdinalIgnoreCase) && _batchStates.TryGetValue(parts[1], out var state))
                {
                    if (state == null)
                    {
                        return null;
                    }

                    // Only the Data entry is produced, serialized with the shared batch serializer
                    // settings.
                    return new Dictionary<string, string>
                        {
                            { "Data", JsonConvert.SerializeObject(state, BatchJobStorageExtensions.SerializerSettings) }
                        };
                }
            }

            return _innerConnection.GetAllEntriesFromHash(key);
        }

        public override void Dispose()
        {
            // The inner connection is disposed first, then the base.
            _innerConnection.Dispose();

            base.Dispose();
        }

        /// <summary>
        /// Equality and hashing are those of the inner connection, so a wrapper compares equal to
        /// itself and to the connection it wraps.
        /// </summary>
        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || _innerConnection.Equals(obj);
        }

        public override List<string> GetAllItemsFromList(string key)
        {
            return _innerConnection.GetAllItemsFromList(key);
        }

        public override long GetCounter(string key)
        {
            return _innerConnection.GetCounter(key);
        }

        public override int GetHashCode()
        {
            return _innerConnection.GetHashCode();
        }

        public override long GetHashCount(string key)
        {
            return _innerConnection.GetHashCount(key);
        }

        public override TimeSpan GetHashTtl(string key)
        {
            return _innerConnection.GetHashTtl(key);
        }

        public override long GetListCount(string key)
        {
            return _innerConnection.GetListCount(key);
        }

        public override TimeSpan GetListTtl(string key)
        {
            return _innerConnection.GetListTtl(key);
        }

        public override List<string> GetRangeFromList(string key, int startingFrom, int endingAt)
        {
            return _innerConnection.GetRangeFromList(key, startingFrom, endingAt);
        }

        public override List<string> GetRangeFromSet(string key, int startingFrom, int endingAt)
        {
            return _innerConnection.GetRangeFromSet(key, startingFrom, endingAt);
        }

        public override List<string> GetFirstByLowestScoreFromSet(string key, double fromScore, double toScore, int count)
        {
            return _innerConnection.GetFirstByLowestScoreFromSet(key, fromScore, toScore, count);
        }

        public override long GetSetCount(string key)
        {
            return _innerConnection.GetSetCount(key);
        }

        public override long GetSetCount(IEnumerable<string> keys, int limit)
        {
            return _innerConnection.GetSetCount(keys, limit);
        }

        public override bool GetSetContains(string key, string value)
        {
            return _innerConnection.GetSetContains(key, value);
        }

        public override TimeSpan GetSetTtl(string key)
        {
            return _innerConnection.GetSetTtl(key);
        }

        public override string GetValueFromHash(string key, string name)
        {
            // Only ParentId on keys starting with "batch:" is memoised; both the name check and
            // the prefix check ignore case.
            if ("ParentId".Equals(name, StringComparison.OrdinalIgnoreCase) && key != null && key.StartsWith("batch:", StringComparison.OrdinalIgnoreCase))
            {
                // Six is the length of "batch:"; the rest must parse as a Guid, so keys with
                // further segments after the id fall through to storage.
                var id = key.Substring(6);
                if (Guid.TryParse(id, out _))
                {
                    // The default Dictionary comparer makes this lookup case-sensitive on the id
                    // text.
                    if (!_parentIds.TryGetValue(id, out var parentId))
                    {
                        parentId = _innerConnection.GetValueFromHash(key, name);
                        // The value is stored even when it is null, so a batch with no parent is
                        // also remembered.
                        _parentIds.Add(id, parentId);
                    }

                    return parentId;
                }
            }

            return _innerConnection.GetValueFromHash(key, name);
        }
    }
}
