/*
 * Builds batches in storage from a callback that records jobs and nested batches into a
 * BatchAction, and attaches more work to existing batches or cancels them. Each operation first
 * runs the caller's callback without any storage connection and collects the recorded jobs and the
 * tree of child batches. Only then does it open a connection and hand the collected work to the
 * batch factory or the state changer. Create and Attach wrap any failure after their argument
 * checks in CreateBatchFailedException, while Cancel lets exceptions pass through unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Annotations;
using Hangfire.Batches;
using Hangfire.Batches.Client;
using Hangfire.Batches.States;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire
{
    public sealed class BatchJobClient : IBatchJobClient
    {
        /// <summary>
        /// Timeout Create passes when taking the distributed lock on the new batch ID.
        /// </summary>
        private static readonly TimeSpan CreateBatchLockTimeout = TimeSpan.FromSeconds(30);

        private readonly JobStorage _storage;
        private readonly IBatchFactory _batchFactory;
        private readonly IBatchStateChanger _batchChanger;
        private readonly IBackgroundJobFactory _jobFactory;

        public BatchJobClient()
            : this(JobStorage.Current)
        {
        }

        /// <summary>
        /// Uses the job filters registered by GlobalBatchFilters.Initialize, so this constructor
        /// and the parameterless one throw InvalidOperationException until batches are initialized.
        /// </summary>
        public BatchJobClient([NotNull] JobStorage storage)
            : this(storage, new BatchFactory(), new BackgroundJobFactory(GlobalBatchFilters.JobFilters))
        {
        }

        public BatchJobClient(
            [NotNull] JobStorage storage, [NotNull] IBatchFactory batchFactory, [NotNull] IBackgroundJobFactory jobFactory)
            : this(storage, batchFactory, jobFactory, new BatchStateChanger())
        {
        }

        internal BatchJobClient(
            [NotNull] JobStorage storage,
            [NotNull] IBatchFactory batchFactory,
            [NotNull] IBackgroundJobFactory jobFactory,
            [NotNull] IBatchStateChanger batchChanger)
        {
            _storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _batchFactory = batchFactory ?? throw new ArgumentNullException(nameof(batchFactory));
            _jobFactory = jobFactory ?? throw new ArgumentNullException(nameof(jobFactory));
            _batchChanger = batchChanger ?? throw new ArgumentNullException(nameof(batchChanger));
        }

        public string Create(
            [NotNull] Action<IBatchAction> createAction, [NotNull] IBatchState state, [CanBeNull] string description)
        {
            if (createAction == null) throw new ArgumentNullException(nameof(createAction));
            if (state == null) throw new ArgumentNullException(nameof(state));

            try
            {
                // The batch ID is generated here rather than by storage, so the BatchAction
                // receives it before the callback records any jobs.
                var batchId = Guid.NewGuid().ToString();
                var batch = new Dictionary<string, string>
                {
                    {"CreatedAt", JobHelper.SerializeDateTime(DateTime.UtcNow)}
                };

                // A null or whitespace-only description is left out of the stored batch data
                // instead of being saved empty.
                if (!String.IsNullOrWhiteSpace(description))
                {
                    batch.Add("Description", description);
                }

                var client = new BatchAction(
                    batchId, batch, state, _storage, _jobFactory);
                // User code runs before any connection is opened, and an exception it throws is
                // wrapped by the catch below.
                createAction.Invoke(client);

                var jobs = client.BatchedJobs.ToList();
                // Child batches created inside the callback become a tree of BatchedBatch records.
                // For example, a batch with two nested batches, one of which nests another, yields
                // two entries, with the deeper batch held inside its parent.
                var batches = GetNestedBatches(client);

                using (var connection = _storage.GetConnection())
                {
                    using (connection.AcquireDistributedBatchLock(batchId, CreateBatchLockTimeout))
                    {
                        using (var transaction = connection.CreateWriteTransaction())
                        {
                            // Both dictionaries start empty and go to the batch factory together
                            // with the connection and transaction, so the factory's writes share
                            // this one transaction.
                            var jobContinuations = new Dictionary<string, IState>();
                            var batchContinuations = new Dictionary<string, IBatchState>();

                            _batchFactory.Create(new BatchCreateContext(
                                _storage, 
                                connection.AsJobStorageConnection(), 
                                transaction.AsJobStorageTransaction(), 
                                batchId, 
                                batch, 
                                jobs, 
                                batches, 
                                state, 
                                jobContinuations, 
                                batchContinuations));

                            // The commit runs while the distributed batch lock is still held,
                            // because the transaction's using block sits inside the lock's.
                            transaction.Commit();
                        }
                    }
                }

                return batchId;
            }
            catch (Exception ex)
            {
                throw new CreateBatchFailedException(
                    "An exception occurred while creating the batch. See the inner exception for details.", ex);
            }
        }

        public bool Attach([NotNull] string batchId, [NotNull] Action<IBatchAction> attachAction)
        {
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));
            if (attachAction == null) throw new ArgumentNullException(nameof(attachAction));

            try
            {
                // Only the existing batch ID is supplied; batch data and initial state are null
                // here, unlike in Create.
                var client = new BatchAction(batchId, null, null, _storage, _jobFactory);
                attachAction.Invoke(client);

                var jobs = client.BatchedJobs.ToList();
                var batches = GetNestedBatches(client);

                // When the callback recorded zero jobs and zero nested batches, this returns false
                // without opening a connection; otherwise the result comes from the state changer.
                if (jobs.Count + batches.Count == 0)
                {
                    return false;
                }

                using (var connection = _storage.GetConnection())
                {
                    return _batchChanger.Attach(new BatchAttachContext(
                        _storage, 
                        connection.AsJobStorageConnection(),
                        batchId, 
                        jobs, 
                        batches));
                }
            }
            catch (Exception ex)
            {
                throw new CreateBatchFailedException(
                    "Failed to attach new work to the batch '" + batchId + "'. Please see inner exception for details.", ex);
            }
        }

        public bool Cancel([NotNull] string batchId)
        {
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            using (var connection = _storage.GetConnection())
            {
                // Returns true only when the state that the changer hands back is a
                // BatchDeletedState; any other result, including null, yields false.
                return _batchChanger.ChangeState(new BatchStateChangeContext(
                    _storage, 
                    connection.AsJobStorageConnection(), 
                    batchId, 
                    new BatchDeletedState
                    {
                        Reason = "Batch cancellation requested"
                    })) is BatchDeletedState;
            }
        }

        /// <summary>
        /// Recurses through ChildClients and snapshots each child's jobs with ToList, so the
        /// recursion depth equals the nesting depth of the batches created in the callbacks.
        /// </summary>
        private static IReadOnlyCollection<BatchedBatch> GetNestedBatches(BatchAction client)
        {
            return client
                .ChildClients
                .Select(x => new BatchedBatch(
                    x.BatchId, x.Batch, x.InitialState, x.BatchedJobs.ToList(), GetNestedBatches(x)))
                .ToList();
        }
    }
}
