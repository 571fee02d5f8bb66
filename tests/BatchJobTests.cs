/*
 * Exercises the public batch API against the fixture's storage: creating batches, nesting,
 * continuations of batches and jobs, attaching, cancelling, a builder action that throws, and
 * calls made before initialization. Most tests schedule a job a day ahead so that its batch stays
 * unfinished. The test then moves that job on with the client's Requeue or Delete and polls the
 * fixture until the batch or job reaches the expected state name. Batch states are compared by
 * name, as in "Started", "Succeeded", "Completed", "Awaiting" and "Deleted", and job states by the
 * standard state-name constants.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.Loader;
using Hangfire.Batches.States;
using Hangfire.Dashboard;
using Hangfire.States;
using Newtonsoft.Json;
using Xunit;

namespace Hangfire.Batches.Tests
{
    /// <summary>
    /// Classes in the "Batches" collection don't run in parallel with one another, because they
    /// share global filters, state handlers, dashboard routes and one storage.
    /// </summary>
    [Collection("Batches")]
    public class BatchJobTests
    {
        /// <summary>
        /// A day ahead is far enough that a scheduled job never runs during a test, so its batch
        /// stays open until the test requeues or deletes the job.
        /// </summary>
        private static readonly TimeSpan Later = TimeSpan.FromDays(1);
        private readonly BatchFixture _fixture;
        private readonly BackgroundJobClient _client;

        public BatchJobTests(BatchFixture fixture)
        {
            _fixture = fixture;
            // The client uses the fixture's storage, so Delete and Requeue act on the same jobs
            // that the batches track.
            _client = new BackgroundJobClient(fixture.Storage);
        }

        [Fact]
        public void UseBatches_RegistersFiltersHandlerAndRoutes_AndRefusesExpirationUnderOneMinute()
        {
            // Assumes UseBatches has already run in this process. The last assertion shows that an
            // expiration of 59 seconds is refused.
            Assert.Contains(GlobalJobFilters.Filters, x => x.Instance is BatchJobSupportAttribute);
            Assert.Contains(GlobalStateHandlers.Handlers, x => x.StateName == AwaitingBatchState.StateName);
            Assert.NotNull(DashboardRoutes.Routes.FindDispatcher("/batches/started"));
            Assert.Throws<ArgumentOutOfRangeException>(
                () => GlobalConfiguration.Configuration.UseBatches(TimeSpan.FromSeconds(59)));
        }

        [Fact]
        public void StartNew_SucceedsWhenAllJobsSucceed()
        {
            var jobIds = new List<string>();
            // The builder action creates the member jobs, and the ids it returns are collected
            // here. The second argument is the batch's description.
            var batchId = BatchJob.StartNew(x =>
            {
                jobIds.Add(x.Enqueue(() => BatchFixture.Work()));
                jobIds.Add(x.Enqueue(() => BatchFixture.Work()));
            }, "two jobs");

            _fixture.WaitForBatch(batchId, "Succeeded");
            Assert.All(jobIds, x => Assert.Equal(SucceededState.StateName, _fixture.JobState(x)));
        }

        [Fact]
        public void Create_CompletesWhenAJobIsDeleted()
        {
            string later = null;
            // The instance client with explicit storage creates batches the same way as the static
            // BatchJob helpers.
            var batchId = new BatchJobClient(_fixture.Storage).StartNew(x =>
            {
                x.Enqueue(() => BatchFixture.Work());
                later = x.Schedule(() => BatchFixture.Work(), Later);
            });
            // One member is still scheduled, so the new batch is Started.
            Assert.Equal("Started", _fixture.BatchState(batchId).Name);

            // One job succeeds and the other is deleted, so the batch finishes as Completed
            // instead of Succeeded.
            _client.Delete(later);

            _fixture.WaitForBatch(batchId, "Completed");
        }

        [Fact]
        public void NestedBatch_HoldsItsParentStartedUntilItFinishes()
        {
            string parentJob = null, childJob = null, child = null;
            var parent = BatchJob.StartNew(x =>
            {
                parentJob = x.Enqueue(() => BatchFixture.Work());
                // StartNew on the builder creates a child batch inside the parent batch.
                child = x.StartNew(y => childJob = y.Schedule(() => BatchFixture.Work(), Later));
            });

            _fixture.WaitForJob(parentJob, SucceededState.StateName);
            // The parent's own job has succeeded, but the parent stays Started because its child
            // batch is still open.
            Assert.Equal("Started", _fixture.BatchState(parent).Name);
            Assert.Equal("Started", _fixture.BatchState(child).Name);

            _client.Requeue(childJob);

            _fixture.WaitForBatch(child, "Succeeded");
            // The child finishes first, and the parent can only succeed after it.
            _fixture.WaitForBatch(parent, "Succeeded");
        }

        [Fact]
        public void ContinueBatchWith_StartsOnSuccess_AndIsDeletedWhenTheOptionIsNotMet()
        {
            string antecedentJob = null;
            var antecedent = BatchJob.StartNew(x => antecedentJob = x.Schedule(() => BatchFixture.Work(), Later));
            // With no options the continuation waits for success. The second continuation asks for
            // the deleted state, which this antecedent never reaches.
            var next = BatchJob.ContinueBatchWith(antecedent, x => x.Enqueue(() => BatchFixture.Work()));
            var onDeleted = BatchJob.ContinueBatchWith(
                antecedent, x => x.Enqueue(() => BatchFixture.Work()), options: BatchContinuationOptions.OnlyOnDeletedState);
            Assert.Equal("Awaiting", _fixture.BatchState(next).Name);

            _client.Requeue(antecedentJob);

            _fixture.WaitForBatch(next, "Succeeded");
            // The antecedent succeeded, so the OnlyOnDeletedState continuation can never run and
            // is itself moved to Deleted.
            _fixture.WaitForBatch(onDeleted, "Deleted");
        }

        [Fact]
        public void ContinueJobWith_WaitsForTheJob()
        {
            var jobId = _client.Schedule(() => BatchFixture.Work(), Later);
            var batchId = BatchJob.ContinueJobWith(jobId, x => x.Enqueue(() => BatchFixture.Work()));
            // A batch continuation of a plain job waits in the AwaitingJob state until that job
            // finishes.
            Assert.Equal("AwaitingJob", _fixture.BatchState(batchId).Name);

            _client.Requeue(jobId);

            _fixture.WaitForBatch(batchId, "Succeeded");
        }

        [Fact]
        public void ClientContinueBatchWith_HoldsTheJobInAwaitingBatchUntilTheBatchFinishes()
        {
            string scheduled = null;
            var batchId = BatchJob.StartNew(x => scheduled = x.Schedule(() => BatchFixture.Work(), Later));
            // A single job continuing a batch is held in AwaitingBatchState. Its state data keeps
            // the state it will move to later under "NextState".
            var jobId = _client.ContinueBatchWith(batchId, () => BatchFixture.Work());
            Assert.Equal(AwaitingBatchState.StateName, _fixture.JobState(jobId));
            using (var connection = _fixture.Storage.GetConnection())
            {
                // The stored JSON carries type names, and TypeNameHandling.Objects lets Json.NET
                // rebuild the concrete state behind the IState interface. By default that state is
                // Enqueued on the default queue.
                var nextState = JsonConvert.DeserializeObject<IState>(
                    connection.GetStateData(jobId).Data["NextState"],
                    new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Objects });
                Assert.Equal(EnqueuedState.DefaultQueue, Assert.IsType<EnqueuedState>(nextState).Queue);
            }

            _client.Requeue(scheduled);

            _fixture.WaitForJob(jobId, SucceededState.StateName);
        }

        [Fact]
        public void Attach_RestartsASucceededBatch()
        {
            var batchId = BatchJob.StartNew(x => x.Enqueue(() => BatchFixture.Work()));
            _fixture.WaitForBatch(batchId, "Succeeded");

            string attached = null;
            // Attach returns true when it adds jobs. Adding a scheduled job moves the succeeded
            // batch back to Started.
            Assert.True(BatchJob.Attach(batchId, x => attached = x.Schedule(() => BatchFixture.Work(), Later)));
            Assert.Equal("Started", _fixture.BatchState(batchId).Name);

            _client.Requeue(attached);
            _fixture.WaitForBatch(batchId, "Succeeded");
        }

        [Fact]
        public void Cancel_DeletesTheBatchAndItsWaitingJobs()
        {
            var antecedent = BatchJob.StartNew(x => x.Schedule(() => BatchFixture.Work(), Later));
            string waiting = null;
            var awaiting = BatchJob.ContinueBatchWith(antecedent, x => waiting = x.Enqueue(() => BatchFixture.Work()));
            string due = null;
            var started = BatchJob.StartNew(x => due = x.Schedule(() => BatchFixture.Work(), Later));

            // Cancel works on a batch that is awaiting an antecedent and on one that has started.
            Assert.True(BatchJob.Cancel(awaiting));
            Assert.True(BatchJob.Cancel(started));

            Assert.Equal("Deleted", _fixture.BatchState(awaiting).Name);
            // Cancelling an awaiting batch also deletes the jobs it is holding.
            Assert.Equal(DeletedState.StateName, _fixture.JobState(waiting));
            Assert.Equal("Deleted", _fixture.BatchState(started).Name);
            _client.Requeue(due);
            // Even after Requeue, the job of the cancelled batch ends Deleted and not Succeeded.
            _fixture.WaitForJob(due, DeletedState.StateName);
        }

        [Fact]
        public void ThrowingAction_StoresNoBatch()
        {
            string jobId = null;
            // An exception from the builder action is wrapped in CreateBatchFailedException, and
            // the original exception is the inner one.
            var ex = Assert.Throws<CreateBatchFailedException>(() => BatchJob.StartNew(x =>
            {
                jobId = x.Enqueue(() => BatchFixture.Work());
                throw new InvalidOperationException("boom");
            }));

            Assert.Equal("boom", ex.InnerException.Message);
            using (var connection = _fixture.Storage.GetConnection())
            {
                // The job record and its BatchId parameter exist. The parameter value is stored as
                // a JSON string, so its quotes are trimmed off.
                var batchId = connection.GetJobParameter(jobId, "BatchId").Trim('"');
                Assert.Null(connection.GetBatch(batchId));
                // Neither the batch nor a state for the job was saved.
                Assert.Null(connection.GetStateData(jobId));
            }
        }

        [Fact]
        public void CallBeforeUseBatches_Throws()
        {
            // A fresh copy of the library has not seen UseBatches.
            var context = new AssemblyLoadContext("not-initialized", true);
            // Loading the assembly again into a separate collectible context gives a copy with its
            // own static state, and that copy never saw UseBatches. Reflection is needed because
            // its types are distinct from the ones compiled against.
            var batchJob = context.LoadFromAssemblyPath(typeof(BatchJob).Assembly.Location).GetType("Hangfire.BatchJob");

            // Invoking a method through reflection wraps the exception it throws in
            // TargetInvocationException.
            var ex = Assert.Throws<TargetInvocationException>(
                () => batchJob.GetMethod("Cancel").Invoke(null, new object[] { "id" }));

            Assert.Contains("Batches are not initialized", ex.InnerException.Message);
            // Unloading is possible only because the context was created as collectible, which is
            // the true argument.
            context.Unload();
        }
    }
}
