/*
 * Builds a batch and its nested batches in memory while it is being created. Create(Job, IState)
 * makes each job through the factory right away, tagged with this batch's id, and records it with
 * its intended state in BatchedJobs. Create(Action, IBatchState, string) makes a child client with
 * a fresh id, runs the caller's action against it, and then adds it to ChildClients, so the
 * clients form a tree that mirrors the nesting. ChangeState, Mutate and Cancel throw
 * NotSupportedException whenever they are called.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using Hangfire.Annotations;
using Hangfire.Batches;
using Hangfire.Batches.States;
using Hangfire.Client;
using Hangfire.Common;
using Hangfire.States;

namespace Hangfire
{
    internal class BackgroundAndBatchJobClient : IBackgroundAndBatchJobClient
    {
        /// <summary>
        /// Written as the "BatchId" parameter on every job this client creates, and as "ParentId"
        /// on its child batches.
        /// </summary>
        private readonly string _batchId;
        private readonly JobStorage _storage;
        private readonly IBackgroundJobFactory _factory;

        public BackgroundAndBatchJobClient(
            [NotNull] string batchId,
            [CanBeNull] IReadOnlyDictionary<string, string> batch,
            [CanBeNull] IBatchState initialState,
            [NotNull] JobStorage storage,
            [NotNull] IBackgroundJobFactory factory)
        {
            if (batchId == null) throw new ArgumentNullException("batchId");
            if (storage == null) throw new ArgumentNullException("storage");
            if (factory == null) throw new ArgumentNullException("factory");

            _batchId = batchId;
            _storage = storage;
            _factory = factory;

            Batch = batch;
            InitialState = initialState;
            // ConcurrentBag allows concurrent Add calls, but it does not keep insertion order, so
            // readers cannot rely on the order jobs or children were added.
            BatchedJobs = new ConcurrentBag<BatchedJob>();
            ChildClients = new ConcurrentBag<BackgroundAndBatchJobClient>();
        }

        [NotNull]
        public string BatchId
        {
            get { return _batchId; }
        }

        [CanBeNull]
        public IReadOnlyDictionary<string, string> Batch { get; }

        [CanBeNull]
        public IBatchState InitialState { get; }

        [NotNull]
        public ConcurrentBag<BatchedJob> BatchedJobs { get; }

        [NotNull]
        public ConcurrentBag<BackgroundAndBatchJobClient> ChildClients { get; }

        public string Create(Job job, IState state)
        {
            if (job == null) throw new ArgumentNullException("job");
            if (state == null)
            {
                throw new ArgumentNullException("state");
            }

            // Each call opens its own connection and disposes it before returning. The job is
            // created now, but the given state is only recorded in BatchedJobs and is not applied
            // here.
            using (var connection = _storage.GetConnection())
            {
                var context = new CreateContext(_storage, connection, job, null);
                context.Parameters.Add("BatchId", _batchId);

                var backgroundJob = _factory.Create(context);

                // A null result means no job exists, so the method throws instead of recording an
                // entry without an id.
                if (backgroundJob == null)
                {
                    throw new InvalidOperationException(string.Format(
                        "Can not create a background job for batch '{0}', creation process returned `null`.",
                        _batchId));
                }

                BatchedJobs.Add(new BatchedJob(backgroundJob, state));

                return backgroundJob.Id;
            }
        }

        public bool ChangeState(string jobId, IState state, string fromState)
        {
            throw new NotSupportedException(
                "State change is not supported while creating a batch.");
        }

        public string Create(
            Action<IBackgroundAndBatchJobClient> createAction,
            IBatchState state,
            string description)
        {
            // Parameters hold the creation time in UTC and, when they are not blank, the
            // description and this client's id as ParentId. A client whose BatchId is whitespace
            // therefore produces a child with no ParentId.
            var batchId = Guid.NewGuid().ToString();

            var parameters = new Dictionary<string, string>
            {
                { "CreatedAt", JobHelper.SerializeDateTime(DateTime.UtcNow) }
            };
            if (!String.IsNullOrWhiteSpace(description))
            {
                parameters.Add("Description", description);
            }
            if (!String.IsNullOrWhiteSpace(BatchId))
            {
                parameters.Add("ParentId", BatchId);
            }

            var client = new BackgroundAndBatchJobClient(batchId, parameters, state, _storage, _factory);
            // The child is added to ChildClients only after createAction returns. If the action
            // throws, the child is never added, and jobs it already made through the factory are
            // not undone here.
            createAction(client);

            ChildClients.Add(client);

            return batchId;
        }

        public bool Mutate(string batchId, Action<IBackgroundAndBatchJobClient> mutateAction)
        {
            throw new NotSupportedException(
                "Mutation is not supported while creating a batch.");
        }

        public bool Cancel(string batchId)
        {
            throw new NotSupportedException(
                "Batch cancelling is not supported while creating a batch.");
        }
    }
}
