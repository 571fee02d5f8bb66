/*
 * Hosts Hangfire with in-memory storage, batches and a dashboard. Once the app has started, it
 * creates a batch of three jobs and a continuation batch that waits for that batch.
 */
using Hangfire;

var builder = WebApplication.CreateBuilder(args);

builder.Services.AddHangfire(configuration => configuration.UseInMemoryStorage().UseBatches());
builder.Services.AddHangfireServer();

var app = builder.Build();

app.UseHangfireDashboard("/hangfire");

// Batches are created once the server has started and Hangfire is configured.
app.Lifetime.ApplicationStarted.Register(() =>
{
    var batchId = BatchJob.StartNew(x =>
    {
        for (var item = 1; item <= 3; item++)
        {
            var value = item;
            x.Enqueue(() => ExampleJobs.Process(value));
        }
    }, "Example batch");

    // ContinueBatchWith needs the antecedent's id, so it can only run after StartNew has returned
    // it.
    var continuationId = BatchJob.ContinueBatchWith(
        batchId,
        x => x.Enqueue(() => ExampleJobs.Process(0)),
        "Example continuation");

    Console.WriteLine($"Started batch {batchId}; continuation batch {continuationId}. Dashboard: /hangfire/batches/started");
});

app.Run();

public static class ExampleJobs
{
    public static void Process(int item)
    {
        Console.WriteLine($"Processing item {item}");
    }
}
