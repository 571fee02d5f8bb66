using System;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using Hangfire.Batches;
using Hangfire.Batches.States;
using Hangfire.InMemory;
using Xunit;

namespace Hangfire.Batches.Tests
{
    /// <summary>
    /// One process-wide configuration, as UseBatches runs once: in-memory storage, batches and a
    /// background job server that processes what the tests enqueue.
    /// </summary>
    public sealed class BatchFixture : IDisposable
    {
        private readonly BackgroundJobServer _server;

        public BatchFixture()
        {
            GlobalConfiguration.Configuration.UseInMemoryStorage().UseBatches();
            Storage = JobStorage.Current;
            _server = new BackgroundJobServer(new BackgroundJobServerOptions { WorkerCount = 2 }, Storage);
        }

        public JobStorage Storage { get; }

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
                return connection.GetStateData(jobId)?.Name;
            }
        }

        public void WaitForBatch(string batchId, string stateName)
        {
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
                if (sw.Elapsed > TimeSpan.FromSeconds(30)) Assert.Fail("Timed out waiting for " + what);
                Thread.Sleep(50);
            }
        }

        public void Dispose()
        {
            _server.Dispose();
        }

        public static void Work()
        {
        }
    }

    [CollectionDefinition("Batches")]
    public class BatchCollection : ICollectionFixture<BatchFixture>
    {
    }
}
