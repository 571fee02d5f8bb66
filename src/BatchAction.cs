/*
 * Builds a batch in memory before anything is committed: each job is created in storage through
 * the factory, tagged with the batch id, and queued in BatchedJobs together with its requested
 * state instead of being moved into that state. Nested batches get their own BatchAction, which
 * shares this instance's storage and factory and is queued in ChildClients once its callback has
 * run. State changes, attaching and cancelling throw NotSupportedException while a batch is being
 * built.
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
using Hangfire.Storage;

namespace Hangfire
{
    internal class BatchAction : IBatchAction, IBackgroundJobClient, IBatchJobClient, IBackgroundJobClientV2
    {
        private readonly IBackgroundJobFactory _factory;

        public BatchAction([NotNull] string batchId, [CanBeNull] IReadOnlyDictionary<string, string> batch, [CanBeNull] IBatchState initialState, [NotNull] JobStorage storage, [NotNull] IBackgroundJobFactory factory)
        {
            BatchId = batchId ?? throw new ArgumentNullException(nameof(batchId));
            Storage = storage ?? throw new ArgumentNullException(nameof(storage));
            _factory = factory ?? throw new ArgumentNullException(nameof(factory));
            Batch = batch;
            InitialState = initialState;
            // Concurrent queues let several threads call Create on the same action while jobs and
            // child batches are collected.
            BatchedJobs = new ConcurrentQueue<BatchedJob>();
            ChildClients = new ConcurrentQueue<BatchAction>();
        }

        [NotNull]
        public string BatchId { get; }
        [NotNull]
        public JobStorage Storage { get; }

        [CanBeNull]
        public IReadOnlyDictionary<string, string> Batch { get; }
        [CanBeNull]
        public IBatchState InitialState { get; }

        [NotNull]
        public ConcurrentQueue<BatchedJob> BatchedJobs { get; }
        [NotNull]
        public ConcurrentQueue<BatchAction> ChildClients { get; }

        public string Create(Job job, IState state)
        {
            return Create(job, state, null);
        }

        public string Create(Job job, IState state, IDictionary<string, object> parameters)
        {
            if (job == null) throw new ArgumentNullException(nameof(job));
            if (state == null) throw new ArgumentNullException(nameof(state));

            using (var connection = Storage.GetConnection())
            {
                // The initial state is passed as null, so the factory creates the job without
                // applying the requested state; that state is only recorded alongside the job.
                var context = new CreateContext(Storage, connection, job, null, parameters);
                // The batch id is added before the factory runs, so the job is created already
                // carrying its batch.
                context.Parameters.Add("BatchId", BatchId);

                var backgroundJob = _factory.Create(context);

                if (backgroundJob == null)
                {
                    throw new InvalidOperationException(
                        $"Can not create a background job for batch '{BatchId}', creation process returned `null`.");
                }

                // Jobs are kept in creation order, each paired with the state it should enter
                // later.
                BatchedJobs.Enqueue(new BatchedJob(backgroundJob, state));
                return backgroundJob.Id;
            }
        }

        public bool ChangeState(string jobId, IState state, string fromState)
        {
            throw new NotSupportedException("State change is not supported while creating a batch.");
        }

        public string Create(Action<IBatchAction> createAction, IBatchState state, string description)
        {
            var id = Guid.NewGuid().ToString();
            // CreatedAt is stamped in UTC when the child batch is defined, not when it is
            // committed.
            var dictionary = new Dictionary<string, string>
            {
                {"CreatedAt", JobHelper.SerializeDateTime(DateTime.UtcNow)}
            };

            if (!string.IsNullOrWhiteSpace(description))
            {
                dictionary.Add("Description", description);
            }

            // The constructor guarantees a non-null BatchId, but an empty or whitespace id still
            // produces a child without ParentId.
            if (!string.IsNullOrWhiteSpace(BatchId))
            {
                dictionary.Add("ParentId", BatchId);
            }

            var client = new BatchAction(id, dictionary, state, Storage, _factory);

            // The child is queued only after the callback returns, so a callback that throws
            // leaves no child in ChildClients.
            createAction(client);
            ChildClients.Enqueue(client);

            return id;
        }

        public bool Attach(string batchId, Action<IBatchAction> attachAction)
        {
            throw new NotSupportedException("You can't attach background jobs or child batches, while creating a batch.");
        }

        public bool Cancel(string batchId)
        {
            throw new NotSupportedException("Batch cancelling is not supported while creating a batch.");
        }
    }
}
