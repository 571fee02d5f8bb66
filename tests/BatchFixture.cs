/*
 * Builds shared test infrastructure: global in-memory storage with batches, a two-worker job
 * server, and a test-server dashboard that authorizes every request and skips antiforgery checks.
 * Tests read batch and job states through fresh connections. They poll with WaitForBatch and
 * WaitForJob until the state is reached or thirty seconds pass. Dispose stops the server, then the
 * HTTP client, then the host.
 */
using System;
using System.Diagnostics;
using System.Net.Http;
using System.Threading;
using Hangfire.Dashboard;
using Hangfire.Batches;
using Hangfire.Batches.States;
using Hangfire.InMemory;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.TestHost;
using Xunit;

namespace Hangfire.Batches.Tests
{
    /// <summary>
    /// One process-wide configuration, as UseBatches runs once: in-memory storage, batches and a
    /// background job server that processes what the tests enqueue, and a dashboard host open to
    /// the tests' requests.
    /// </summary>
    public sealed class BatchFixture : IDisposable
    {
        private readonly BackgroundJobServer _server;
        private readonly WebApplication _app;

        public BatchFixture()
        {
            GlobalConfiguration.Configuration.UseInMemoryStorage().UseBatches();
            // JobStorage.Current is the storage that UseInMemoryStorage has just set globally. The
            // server and the dashboard both get this instance, so they see the same data.
            Storage = JobStorage.Current;
            _server = new BackgroundJobServer(new BackgroundJobServerOptions { WorkerCount = 2 }, Storage);

            var builder = WebApplication.CreateBuilder();
            builder.WebHost.UseTestServer();
            // The empty configuration only registers Hangfire's services for the host; the
            // dashboard gets its storage passed explicitly below.
            builder.Services.AddHangfire(_ => { });
            _app = builder.Build();
            _app.UseHangfireDashboard("/hangfire", new DashboardOptions
            {
                Authorization = new[] { new AllowAll() },
                IgnoreAntiforgeryToken = true
            }, Storage);
            _app.StartAsync().Wait();
            Dashboard = _app.GetTestClient();
        }

        public JobStorage Storage { get; }

        public HttpClient Dashboard { get; }

        public IBatchState BatchState(string batchId)
        {
            using (var connection = Storage.GetConnection())
            {
                return connection.GetBatchState(batchId);
            }
        }

        public string JobState(string jobId)
        {
            using (var connection = Storage.GetConnection())
            {
                // Null when the job has no state data.
                return connection.GetStateData(jobId)?.Name;
            }
        }

        public void WaitForBatch(string batchId, string stateName)
        {
            // The failure message is built once, when WaitFor is called. It therefore reports the
            // state before waiting, not the last state seen.
            WaitFor(() => BatchState(batchId)?.Name == stateName, $"batch {batchId} in {stateName}, is {BatchState(batchId)?.Name}");
        }

        public void WaitForJob(string jobId, string stateName)
        {
            WaitFor(() => JobState(jobId) == stateName, $"job {jobId} in {stateName}, is {JobState(jobId)}");
        }

        private static void WaitFor(Func<bool> condition, string what)
        {
            var sw = Stopwatch.StartNew();
            while (!condition())
            {
                // With 50 ms sleeps, a wait gives up after 30 seconds, roughly 600 checks.
                if (sw.Elapsed > TimeSpan.FromSeconds(30)) Assert.Fail("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            _server.Dispose();
            Dashboard.Dispose();
            _app.DisposeAsync().AsTask().Wait();
        }

        public static void Work()
        {
        }
    }

    internal sealed class AllowAll : IDashboardAuthorizationFilter
    {
        public bool Authorize(DashboardContext context) => true;
    }

    [CollectionDefinition("Batches")]
    public class BatchCollection : ICollectionFixture<BatchFixture>
    {
    }
}
