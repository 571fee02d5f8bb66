/*
 * Drives the batch dashboard over HTTP through the fixture's client, with every path under
 * "/hangfire". The tests check the state list pages, the sidebar metrics, a batch's details page
 * and member tabs, the awaiting-batch job list, the extra panels on a job's page, and the bundled
 * stylesheet and script. Get and Post block on the asynchronous calls and throw on any non-success
 * status. Post sends job ids as repeated "jobs[]" form fields, which is how the dashboard's bulk
 * commands receive the selected jobs. Commands are checked through the fixture's view of batch and
 * job states afterwards.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Hangfire.States;
using Xunit;

namespace Hangfire.Batches.Tests
{
    [Collection("Batches")]
    public class DashboardTests
    {
        private static readonly TimeSpan Later = TimeSpan.FromDays(1);
        private readonly BatchFixture _fixture;
        private readonly BackgroundJobClient _client;
        private readonly HttpClient _http;

        public DashboardTests(BatchFixture fixture)
        {
            _fixture = fixture;
            _client = new BackgroundJobClient(fixture.Storage);

            _http = fixture.Dashboard;
        }

        private string Get(string path)
        {
            // Result blocks until the response arrives, and EnsureSuccessStatusCode turns a
            // non-success status into an exception.
            var response = _http.GetAsync("/hangfire" + path).Result;
            response.EnsureSuccessStatusCode();
            return response.Content.ReadAsStringAsync().Result;
        }

        private void Post(string path, params string[] jobIds)
        {
            // Each id becomes its own "jobs[]" pair, so passing no ids posts an empty form.
            var form = new FormUrlEncodedContent(jobIds.Select(x => new KeyValuePair<string, string>("jobs[]", x)));
            var response = _http.PostAsync("/hangfire" + path, form).Result;
            response.EnsureSuccessStatusCode();
        }

        [Fact]
        public void ListPages_ListTheirBatches()
        {
            string scheduled = null, deleted = null;
            // Builds one batch for each list page: started, awaiting a batch, awaiting a job,
            // succeeded, completed through a deleted job, and cancelled.
            var started = BatchJob.StartNew(x => scheduled = x.Schedule(() => BatchFixture.Work(), Later));
            var awaiting = BatchJob.ContinueBatchWith(started, x => x.Enqueue(() => BatchFixture.Work()));
            var awaitingJob = BatchJob.ContinueJobWith(scheduled, x => x.Enqueue(() => BatchFixture.Work()));
            var succeeded = BatchJob.StartNew(x => x.Enqueue(() => BatchFixture.Work()));
            var completed = BatchJob.StartNew(x => deleted = x.Schedule(() => BatchFixture.Work(), Later));
            _client.Delete(deleted);
            var cancelled = BatchJob.StartNew(x => x.Schedule(() => BatchFixture.Work(), Later));
            BatchJob.Cancel(cancelled);
            _fixture.WaitForBatch(succeeded, "Succeeded");

            // The sidebar link labelled Batches points at the started list. A count of 1000 keeps
            // batches left by other tests from pushing these off the first page.
            Assert.Matches("href=\"/hangfire/batches/started\">\\s*Batches", Get("/batches/started"));
            Assert.Contains("/batches/" + started + "\"", Get("/batches/started?count=1000"));
            Assert.Contains("/batches/" + succeeded + "\"", Get("/batches/succeeded?count=1000"));
            Assert.Contains("/batches/" + completed + "\"", Get("/batches/completed?count=1000"));
            Assert.Contains("/batches/" + awaiting + "\"", Get("/batches/awaiting-batch?count=1000"));
            // The awaiting-batch page links both the waiting batch and the started batch it waits
            // on. In the same way, the awaiting-job page links the scheduled job and the batch
            // waiting for it.
            Assert.Contains("/batches/" + started + "\"", Get("/batches/awaiting-batch?count=1000"));
            Assert.Contains("/jobs/details/" + scheduled + "\"", Get("/batches/awaiting-job?count=1000"));
            Assert.Contains("/batches/" + awaitingJob + "\"", Get("/batches/awaiting-job?count=1000"));
            Assert.Contains("/batches/" + cancelled + "\"", Get("/batches/deleted?count=1000"));
        }

        [Fact]
        public async Task SidebarMetrics_AreServedToTheDashboardPoller()
        {
            var page = Get("/batches/started");
            // The page declares the metric key for the dashboard's poller, and posting that key to
            // the stats endpoint returns a value under the same name.
            Assert.Contains("data-metric=\"batches:awaiting-job\"", page);

            var metrics = new FormUrlEncodedContent(new[] { new KeyValuePair<string, string>("metrics[]", "batches:awaiting-job") });
            var stats = await (await _http.PostAsync("/hangfire/stats", metrics)).Content.ReadAsStringAsync();

            Assert.Contains("\"batches:awaiting-job\"", stats);
        }

        [Fact]
        public void DetailsPage_ShowsStatesAndItsCancelButtonCancels()
        {
            var batchId = BatchJob.StartNew(x => x.Schedule(() => BatchFixture.Work(), Later), "to cancel");
            _client.ContinueBatchWith(batchId, () => BatchFixture.Work(),
                options: BatchContinuationOptions.OnlyOnCompletedState | BatchContinuationOptions.OnlyOnDeletedState);

            var page = Get("/batches/" + batchId);

            Assert.Contains("to cancel", page);
            Assert.Contains("Started", page);
            Assert.Contains("Created", page);
            // The details page lists a continuation's combined options as one comma-separated code
            // element.
            Assert.Contains("<code>OnlyOnCompletedState, OnlyOnDeletedState</code>", page);
            // The cancel button posts to the ajax URL given in data-ajax, and posting there
            // directly moves the batch to Deleted.
            Assert.Contains("data-ajax=\"/hangfire/batches/actions/cancel/" + batchId + "\"", page);

            Post("/batches/actions/cancel/" + batchId);

            Assert.Equal("Deleted", _fixture.BatchState(batchId).Name);
        }

        [Fact]
        public void MemberTab_ListsJobsAndItsCommandsMoveSelectedJobs()
        {
            string requeued = null, deleted = null;
            var batchId = BatchJob.StartNew(x =>
            {
                requeued = x.Enqueue(() => BatchFixture.Work());
                deleted = x.Enqueue(() => BatchFixture.Work());
            });
            _fixture.WaitForBatch(batchId, "Succeeded");

            // Each member tab lists the batch's jobs in one state, with the job ids as the
            // selection values that its commands post.
            var page = Get("/batches/" + batchId + "/succeeded");
            Assert.Contains("value=\"" + requeued + "\"", page);
            Assert.Contains("data-url=\"/hangfire/batches/requeue\"", page);

            Post("/batches/delete", deleted);
            Post("/batches/requeue", requeued);

            Assert.Equal(DeletedState.StateName, _fixture.JobState(deleted));
            var history = _fixture.Storage.GetMonitoringApi().JobDetails(requeued).History;
            // The requeue command records an Enqueued state with the reason "Triggered via
            // Dashboard UI".
            Assert.Contains(history, x => x.StateName == EnqueuedState.StateName && x.Reason == "Triggered via Dashboard UI");
        }

        [Fact]
        public void AwaitingBatchJobsPage_ListsAWaitingJobAndItsEnqueueCommandReleasesIt()
        {
            var batchId = BatchJob.StartNew(x => x.Schedule(() => BatchFixture.Work(), Later));
            var jobId = _client.ContinueBatchWith(batchId, () => BatchFixture.Work());

            // The awaiting-batch jobs list shows the held job and offers an enqueue command for
            // it.
            var page = Get("/jobs/awaitin-batch?count=1000");
            Assert.Contains("value=\"" + jobId + "\"", page);
            Assert.Contains("data-url=\"/hangfire/jobs/awaiting-batch/enqueue\"", page);

            Post("/jobs/awaiting-batch/enqueue", jobId);

            // The enqueue command releases the job at once, so it succeeds while its batch is
            // still Started.
            _fixture.WaitForJob(jobId, SucceededState.StateName);
        }

        [Fact]
        public void JobDetailsPage_ShowsParentBatchContinuationsAndAwaitingBatchState()
        {
            string jobId = null;
            var batchId = BatchJob.StartNew(x => jobId = x.Schedule(() => BatchFixture.Work(), Later), "parent");
            BatchJob.ContinueJobWith(jobId, x => x.Enqueue(() => BatchFixture.Work()));
            var waiting = _client.ContinueBatchWith(batchId, () => BatchFixture.Work());

            // A member job's page shows its parent batch and the batches that continue it. A job
            // waiting on the batch shows the AwaitingBatch state.
            var page = Get("/jobs/details/" + jobId);
            Assert.Contains("Parent Batch", page);
            Assert.Contains("Batch Continuations", page);
            Assert.Contains(AwaitingBatchState.StateName, Get("/jobs/details/" + waiting));
        }

        [Fact]
        public void StylesheetAndScript_AreServed()
        {
            var page = Get("/batches/started");
            // Takes the stylesheet and script URLs from the page without the "/hangfire" prefix,
            // because Get adds it back.
            var css = Regex.Match(page, "href=\"/hangfire(/css[^\"]+)\"").Groups[1].Value;
            var js = Regex.Match(page, "src=\"/hangfire(/js[^\"]+)\"").Groups[1].Value;

            Assert.Contains(".progress-bar-finished", Get(css));
            Assert.Contains("batch-progress", Get(js));
        }
    }
}
