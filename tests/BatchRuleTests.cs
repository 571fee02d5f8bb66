/*
 * Checks the rules that govern batch state changes. These tests read each batch's recorded state
 * history, newest entry first. They cover continuations created after the antecedent has already
 * finished, antecedents created in the same builder action, child batches attached to a running
 * parent, combined continuation options, refusal of missing batches or jobs, a state change with
 * no expected states, and an Attach that adds nothing.
 */
using System;
using System.Linq;
using Hangfire.Batches.States;
using Hangfire.States;
using Xunit;

namespace Hangfire.Batches.Tests
{
    [Collection("Batches")]
    public class BatchRuleTests
    {
        private static readonly TimeSpan Later = TimeSpan.FromDays(1);
        private readonly BatchFixture _fixture;
        private readonly BackgroundJobClient _client;

        public BatchRuleTests(BatchFixture fixture)
        {
            _fixture = fixture;
            _client = new BackgroundJobClient(fixture.Storage);
        }

        /// <summary>
        /// Returns the batch's state names with the newest first, so a batch that went from
        /// Awaiting to Started reads as ["Started", "Awaiting"]. The cast gives access to
        /// GetBatchStates.
        /// </summary>
        private string[] History(string batchId)
        {
            using (var connection = _fixture.Storage.GetConnection())
            {
                return ((Hangfire.Storage.JobStorageConnection)connection).GetBatchStates(batchId).Select(x => x.Name).ToArray();
            }
        }

        [Fact]
        public void ContinuationOfAFinishedBatch_RecordsTheAwaitingStateItPassedThrough()
        {
            var antecedent = BatchJob.StartNew(x => x.Enqueue(() => BatchFixture.Work()));
            _fixture.WaitForBatch(antecedent, "Succeeded");

            // The antecedent has already succeeded, so each continuation passes through Awaiting
            // at once. The first is met and moves to Started, and the OnlyOnDeletedState one is
            // not met and moves to Deleted.
            var next = BatchJob.ContinueBatchWith(antecedent, x => x.Schedule(() => BatchFixture.Work(), Later));
            var skipped = BatchJob.ContinueBatchWith(
                antecedent, x => x.Enqueue(() => BatchFixture.Work()), options: BatchContinuationOptions.OnlyOnDeletedState);

            Assert.Equal(new[] { "Started", "Awaiting" }, History(next));
            Assert.Equal(new[] { "Deleted", "Awaiting" }, History(skipped));
        }

        [Fact]
        public void ContinuationsInsideOneAction_FindAntecedentsCreatedInIt()
        {
            string first = null, afterBatch = null, afterJob = null, job = null, jobAfterJob = null;
            var parent = BatchJob.StartNew(x =>
            {
                // Inside one action, the continuations find a batch and a job that were created
                // earlier in that same action, before anything is committed.
                first = x.StartNew(y => job = y.Enqueue(() => BatchFixture.Work()));
                afterBatch = x.ContinueBatchWith(first, y => y.Enqueue(() => BatchFixture.Work()));
                afterJob = x.ContinueJobWith(job, y => y.Enqueue(() => BatchFixture.Work()));
                jobAfterJob = x.ContinueJobWith(job, () => BatchFixture.Work());
            });

            _fixture.WaitForBatch(afterBatch, "Succeeded");
            _fixture.WaitForBatch(afterJob, "Succeeded");
            _fixture.WaitForJob(jobAfterJob, SucceededState.StateName);
            _fixture.WaitForBatch(parent, "Succeeded");
            // The first batch was never held, so its history is just Started and then Succeeded,
            // with no Awaiting.
            Assert.Equal(new[] { "Succeeded", "Started" }, History(first));
        }

        [Fact]
        public void AttachedChildBatch_GetsItsStateOnceFromItsParent()
        {
            string scheduled = null, child = null;
            var parent = BatchJob.StartNew(x => scheduled = x.Schedule(() => BatchFixture.Work(), Later));

            // A child batch attached to a started parent takes its state from the parent only
            // once, so its history holds exactly one Started.
            Assert.True(BatchJob.Attach(parent, x => child = x.StartNew(y => y.Enqueue(() => BatchFixture.Work()))));

            _fixture.WaitForBatch(child, "Succeeded");
            Assert.Equal(new[] { "Succeeded", "Started" }, History(child));
            // The child has succeeded, but the parent stays Started until its own scheduled job
            // runs.
            Assert.Equal("Started", _fixture.BatchState(parent).Name);
            _client.Requeue(scheduled);
            _fixture.WaitForBatch(parent, "Succeeded");
        }

        [Fact]
        public void CombinedOptions_StartTheContinuationOnACompletedBatch()
        {
            string deleted = null;
            var antecedent = BatchJob.StartNew(x => deleted = x.Schedule(() => BatchFixture.Work(), Later));
            // The options are combined flags. Deleting the only job makes the antecedent
            // Completed, and OnlyOnCompletedState accepts that.
            var onCompletedOrDeleted = BatchJob.ContinueBatchWith(antecedent, x => x.Enqueue(() => BatchFixture.Work()),
                options: BatchContinuationOptions.OnlyOnCompletedState | BatchContinuationOptions.OnlyOnDeletedState);
            // A job continuation with default options needs the batch to succeed, so a Completed
            // antecedent moves it to Deleted.
            var jobOnSucceeded = _client.ContinueBatchWith(antecedent, () => BatchFixture.Work());
            var jobOnCompleted = _client.ContinueBatchWith(antecedent, () => BatchFixture.Work(),
                options: BatchContinuationOptions.OnlyOnCompletedState | BatchContinuationOptions.OnlyOnDeletedState);

            _client.Delete(deleted);

            _fixture.WaitForBatch(antecedent, "Completed");
            _fixture.WaitForBatch(onCompletedOrDeleted, "Succeeded");
            _fixture.WaitForJob(jobOnSucceeded, DeletedState.StateName);
            _fixture.WaitForJob(jobOnCompleted, SucceededState.StateName);
        }

        [Fact]
        public void JobContinuationOfAFinishedBatch_MovesAtOnce()
        {
            var batchId = BatchJob.StartNew(x => x.Enqueue(() => BatchFixture.Work()));
            _fixture.WaitForBatch(batchId, "Succeeded");

            // The antecedent has already finished, so the job skips AwaitingBatch and goes
            // straight to the given next state, here Scheduled.
            var jobId = _client.ContinueBatchWith(batchId, () => BatchFixture.Work(), new ScheduledState(Later));

            Assert.Equal(ScheduledState.StateName, _fixture.JobState(jobId));
        }

        [Fact]
        public void MissingBatchOrAntecedent_IsRefused()
        {
            // A fresh GUID matches no stored batch.
            var missing = Guid.NewGuid().ToString();

            // Attach and Cancel report a missing batch by returning false. Creating a batch
            // continuation throws CreateBatchFailedException, and the client's job continuation
            // throws BackgroundJobClientException.
            Assert.False(BatchJob.Attach(missing, x => x.Enqueue(() => BatchFixture.Work())));
            Assert.False(BatchJob.Cancel(missing));
            Assert.Throws<CreateBatchFailedException>(
                () => BatchJob.ContinueBatchWith(missing, x => x.Enqueue(() => BatchFixture.Work())));
            Assert.Throws<CreateBatchFailedException>(
                () => BatchJob.ContinueJobWith("missing-job", x => x.Enqueue(() => BatchFixture.Work())));
            Assert.Throws<BackgroundJobClientException>(
                () => _client.ContinueBatchWith(missing, () => BatchFixture.Work()));
        }

        [Fact]
        public void StateChangeWithNullExpectedStates_IsNotRestricted()
        {
            var antecedent = BatchJob.StartNew(x => x.Schedule(() => BatchFixture.Work(), Later));
            var next = BatchJob.ContinueBatchWith(antecedent, x => x.Enqueue(() => BatchFixture.Work()));

            using (var connection = _fixture.Storage.GetConnection())
            {
                // The state changer is called directly, and the last argument, the expected
                // states, is null. With null there is no check of the current state, so the
                // Awaiting batch is moved to Started anyway.
                var state = new BatchStateChanger().ChangeState(new BatchStateChangeContext(
                    _fixture.Storage, (Hangfire.Storage.JobStorageConnection)connection, next, new BatchStartedState(), null));
                Assert.IsType<BatchStartedState>(state);
            }

            _fixture.WaitForBatch(next, "Succeeded");
        }

        [Fact]
        public void AttachWithNothing_LeavesTheBatchAlone()
        {
            var batchId = BatchJob.StartNew(x => x.Enqueue(() => BatchFixture.Work()));
            _fixture.WaitForBatch(batchId, "Succeeded");

            // An empty action adds nothing, so Attach returns false and the succeeded batch is not
            // restarted.
            Assert.False(BatchJob.Attach(batchId, x => { }));
            Assert.Equal("Succeeded", _fixture.BatchState(batchId).Name);
        }
    }
}
