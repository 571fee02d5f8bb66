/*
 * Registers batch support with Hangfire once per process: it wires batch-aware job filters, batch
 * filters and a state handler, then adds dashboard pages, commands, menu items, assets, a history
 * renderer and two job-details widgets. The public UseBatches overloads funnel into the
 * four-argument version, which guards everything behind a lock and a static flag. The private
 * route helpers and renderers are only reached from that one initialization path. The widgets and
 * metric open their own read-only storage connections each time the dashboard renders them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Text;
using Hangfire.Annotations;
using Hangfire.Batches;
using Hangfire.Batches.Dashboard;
using Hangfire.Batches.States;
using Hangfire.Common;
using Hangfire.Dashboard;
using Hangfire.Server;
using Hangfire.States;
using Hangfire.Storage;

namespace Hangfire
{
    public static class BatchConfigurationExtensions
    {
        /// <summary>
        /// Lock object and flag shared by every overload, so concurrent or repeated UseBatches
        /// calls register filters, routes and menu items only once.
        /// </summary>
        private static readonly object SyncRoot = new object();
        private static bool _initialized;

        public static IGlobalConfiguration UseBatches(
            [NotNull] this IGlobalConfiguration configuration)
        {
            // Uses the current default expiration and the global filter provider, then delegates
            // down the overload chain.
            return UseBatches(
                configuration,
                ApplyBatchStateContext.DefaultBatchExpirationTime,
                JobFilterProviders.Providers);
        }

        public static IGlobalConfiguration UseBatches(
            [NotNull] this IGlobalConfiguration configuration,
            TimeSpan expirationTime)
        {
            return UseBatches(
                configuration,
                expirationTime,
                JobFilterProviders.Providers);
        }

        public static IGlobalConfiguration UseBatches(
            [NotNull] this IGlobalConfiguration configuration,
            TimeSpan expirationTime,
            [NotNull] IJobFilterProvider filterProvider)
        {
            // Supplies 100 as maxListEntries, which is passed unchanged to
            // GlobalBatchFilters.Initialize.
            return UseBatches(
                configuration,
                expirationTime,
                100,
                filterProvider);
        }

        public static IGlobalConfiguration UseBatches(
            [NotNull] this IGlobalConfiguration configuration,
            TimeSpan expirationTime,
            int maxListEntries,
            [NotNull] IJobFilterProvider filterProvider)
        {
            if (configuration == null) throw new ArgumentNullException(nameof(configuration));
            // The check uses TotalMinutes, so 30 seconds (0.5) is rejected while exactly 60
            // seconds (1.0) passes.
            if (expirationTime.TotalMinutes < 1) throw new ArgumentOutOfRangeException(nameof(expirationTime), "Batch expiration time should be at least 1 minute.");
            if (filterProvider == null) throw new ArgumentNullException(nameof(filterProvider));

            lock (SyncRoot)
            {
                // Once set, later calls return the configuration untouched, even if they pass a
                // different expiration time, list size or filter provider.
                if (_initialized) return configuration;
                _initialized = true;

                // Set before any filter or handler is added, so every registration below sees the
                // configured expiration.
                ApplyBatchStateContext.DefaultBatchExpirationTime = expirationTime;

                // Runs before the lines below read GlobalBatchFilters.BatchFilters and
                // GlobalBatchFilters.JobFilters.
                GlobalBatchFilters.Initialize(filterProvider, maxListEntries);

                // batch job filters
                GlobalJobFilters.Filters.Add(new BatchJobSupportAttribute());
                GlobalJobFilters.Filters.Add(new BatchContinuationsForJobSupportAttribute());

                // batch filters
                GlobalBatchFilters.BatchFilters.Add(new BatchJobSupportAttribute());
                // Each collection gets its own AwaitingBatchContinuationSupport instance, each
                // with a separate state changer built over GlobalBatchFilters.JobFilters.
                GlobalBatchFilters.BatchFilters.Add(new AwaitingBatchContinuationSupport(new BackgroundJobStateChanger(GlobalBatchFilters.JobFilters)));

                // job filters
                GlobalJobFilters.Filters.Add(new AwaitingBatchContinuationSupport(new BackgroundJobStateChanger(GlobalBatchFilters.JobFilters)));

                // Add global state handler
                GlobalStateHandlers.Handlers.Add(new AwaitingBatchState.Handler());

                // Add batches to dashboard
                AddBatchRoutes(DashboardRoutes.Routes);

                // Add awaiting batch state to dashboard
                AddAwaitingBatchRoutes(DashboardRoutes.Routes);

                // Add stylesheet
                var assemblyType = typeof(BatchesSidebarMenu).GetTypeInfo();
                // The CSS and JS are embedded resources named from the namespace of
                // BatchesSidebarMenu, so they must stay in that assembly under a Content folder.
                DashboardRoutes.AddStylesheet(assemblyType.Assembly,
                    $"{assemblyType.Namespace}.Content.batches.v2.css");
                DashboardRoutes.AddJavaScript(assemblyType.Assembly,
                    $"{assemblyType.Namespace}.Content.batches.v2.js");

                // Add batch details rendering
                return configuration
                    .UseJobDetailsRenderer(0, ParentBatchDetailsWidget)
                    .UseJobDetailsRenderer(1, BatchContinuationsWidget);
            }
        }

        /// <summary>
        /// Inserted at index 2 of the main navigation, which places it third; it is marked active
        /// for any path starting with /batches, ignoring case.
        /// </summary>
        private static void AddBatchRoutes(this RouteCollection routes)
        {
            // Add batches menu item
            NavigationMenu.Items.Insert(2,
                page => new MenuItem("Batches", page.Url.To("/batches/started"))
                {
                    Active = page.RequestPath.StartsWith("/batches", StringComparison.OrdinalIgnoreCase),
                    Metric = BatchesSidebarMenu.BatchesStarted
                });

            // Add batch pages
            routes.AddRazorPage("/batches/started", x => new StartedBatchesPage());
            // Each list page is built fresh per request by its factory lambda.
            routes.AddRazorPage("/batches/completed", x => new CompletedBatchesPage());
            routes.AddRazorPage("/batches/succeeded", x => new SucceededBatchesPage());
            routes.AddRazorPage("/batches/awaiting-batch", x => new AwaitingBatchesPage());
            routes.AddRazorPage("/batches/awaiting-job", x => new AwaitingJobBatchesPage());
            routes.AddRazorPage("/batches/deleted", x => new DeletedBatchesPage());

            // Add batch commands
            routes.AddClientBatchCommand(
                "/batches/requeue",
                (client, batchId) =>
                {
                    // The same EnqueuedState instance is reused for both attempts below.
                    var enqueuedState = CreateEnqueuedState();

                    // The change is first tried against ExpectedFinishedState; only when that
                    // returns true is a second attempt made against ExpectedDeletedState.
                    var @continue = client.ChangeState(batchId, enqueuedState, BackgroundJobState.ExpectedFinishedState);

                    if (@continue)
                    {
                        client.ChangeState(batchId, enqueuedState, BackgroundJobState.ExpectedDeletedState);
                    }
                });

            routes.AddClientBatchCommand(
                "/batches/delete",
                (client, batchId) =>
                {
                    // Same two-step pattern as requeue, with one shared DeletedState.
                    var deletedState = CreateDeletedState();

                    var @continue = client.ChangeState(batchId, deletedState, BackgroundJobState.ExpectedFinishedState);

                    if (@continue)
                    {
                        client.ChangeState(batchId, deletedState, BackgroundJobState.ExpectedDeletedState);
                    }
                });

            routes.AddCommand(
                "/batches/actions/cancel/(?<BatchId>.+)",
                context =>
                {
                    // The batch id is taken from the named regex group of the URL, and the
                    // command's success is whatever Cancel returns.
                    var client = new BatchJobClient(context.Storage);
                    return client.Cancel(context.UriMatch.Groups["BatchId"].Value);
                });

            // Add batch page
            routes.AddRazorPage(
                "/batches/(?<BatchId>.+)/created", 
                x => new CreatedJobsPage(x.Groups["BatchId"].Value));
            // These sub-page patterns are added before the catch-all details route, because its
            // greedy .+ would also match paths like /batches/abc/pending.
            routes.AddRazorPage(
                "/batches/(?<BatchId>.+)/pending",
                x => new PendingJobsPage(x.Groups["BatchId"].Value));
            routes.AddRazorPage(
                "/batches/(?<BatchId>.+)/processing",
                x => new ProcessingJobsPage(x.Groups["BatchId"].Value));
            routes.AddRazorPage(
                "/batches/(?<BatchId>.+)/succeeded",
                x => new SucceededJobsPage(x.Groups["BatchId"].Value));
            routes.AddRazorPage(
                "/batches/(?<BatchId>.+)/finished",
                x => new FinishedJobsPage(x.Groups["BatchId"].Value));

            // Registered last, after every more specific /batches path.
            routes.AddRazorPage(
                "/batches/(?<BatchId>.+)", 
                x => new BatchDetailsPage(x.Groups["BatchId"].Value));
        }
        
        /// <summary>
        /// Hooks the AwaitingBatch job state into the dashboard: history styling and rendering, a
        /// jobs sidebar entry with a count, a list page and two bulk commands.
        /// </summary>
        private static void AddAwaitingBatchRoutes(this RouteCollection routes)
        {
            // Gives the AwaitingBatch state the "info" CSS suffix in job history, next to the
            // custom renderer registered below.
            JobHistoryRenderer.AddStateCssSuffix(AwaitingBatchState.StateName, "info");
            JobHistoryRenderer.Register(
                AwaitingBatchState.StateName,
                AwaitingBatchRenderer);

            // Add menu item
            JobsSidebarMenu.Items.Add(page => new MenuItem(
                "Awaiting Batch",
                page.Url.To("/jobs/awaitin-batch"))
            {
                Active = page.RequestPath.StartsWith(
                    "/jobs/awaitin-batch",
                    StringComparison.OrdinalIgnoreCase),
                Metric = AwaitingBatchCount
            });

            // Add jobs pages
            routes.AddRazorPage("/jobs/awaitin-batch", x => new AwaitingBatchJobsPage());

            // Add custom commands
            routes.AddClientBatchCommand(
                "/jobs/awaiting-batch/enqueue",
                (client, jobId) => client.ChangeState(jobId, CreateEnqueuedState(), AwaitingBatchState.StateName));

            // Both awaiting-batch commands pass AwaitingBatchState.StateName as the expected
            // current state.
            routes.AddClientBatchCommand(
                "/jobs/awaiting-batch/delete",
                (client, jobId) => client.ChangeState(jobId, CreateDeletedState(), AwaitingBatchState.StateName));

        }

        /// <summary>
        /// Returns a new instance on every call, so separate commands never share one state object.
        /// </summary>
        private static DeletedState CreateDeletedState()
        {
            return new DeletedState { Reason = "Triggered via Dashboard UI" };
        }

        private static EnqueuedState CreateEnqueuedState()
        {
            return new EnqueuedState { Reason = "Triggered via Dashboard UI" };
        }

        /// <summary>
        /// Builds a definition list from the state data; a missing BatchId or Options key just
        /// drops that row, so empty state data yields an empty list.
        /// </summary>
        private static NonEscapedString AwaitingBatchRenderer(HtmlHelper helper, IDictionary<string, string> stateData)
        {
            var result = new StringBuilder();
            result.Append("<dl class=\"dl-horizontal\">");

            if (stateData.TryGetValue("BatchId", out var batchId))
            {
                result.Append(
                    $"<dt>Antecedent</dt><dd>{helper.BatchIdLink(batchId)}</dd>");
            }

            if (stateData.TryGetValue("Options", out var options))
            {
                // Options is HTML-encoded before insertion, because the result is wrapped in
                // NonEscapedString and emitted as is.
                result.Append("<dt>Options</dt><dd><code>" + helper.HtmlEncode(options) + "</code></dd>");
            }

            result.Append("</dl>");

            return new NonEscapedString(result.ToString());
        }

        /// <summary>
        /// Gathers batch ids that continue after this job from one hash and two sets, then renders
        /// a row per id with that batch's current state and description.
        /// </summary>
        private static NonEscapedString BatchContinuationsWidget(JobDetailsRendererDto arg)
        {
            var continuations = new List<Tuple<string, JobContinuationOptions>>();

            // A single connection serves all three lookups; each batch row below opens its own
            // connection.
            using (var connection = arg.Page.Storage.GetReadOnlyConnection().AsJobStorageConnection())
            {
                // The hash maps batch id to an enum name, so an entry "b1" → "OnAnyFinishedState"
                // becomes (b1, OnAnyFinishedState); a null hash is treated as empty, and a value
                // that is not an enum name makes Enum.Parse throw.
                continuations.AddRange((connection
                    .GetAllEntriesFromHash("job:" + arg.JobId + ":continuations:batch") ?? Enumerable.Empty<KeyValuePair<string, string>>())
                    .Select(x => Tuple.Create(x.Key, (JobContinuationOptions)Enum.Parse(typeof(JobContinuationOptions), x.Value))));
                
                // Set members carry no options, so the condition is implied by the set: finished
                // maps to OnAnyFinishedState, succeeded to OnlyOnSucceededState.
                continuations.AddRange(connection
                    .GetAllItemsFromSet("job:" + arg.JobId + ":continuations:batch:finished")
                    .Select(x => Tuple.Create(x, JobContinuationOptions.OnAnyFinishedState)));
                
                continuations.AddRange(connection
                    .GetAllItemsFromSet("job:" + arg.JobId + ":continuations:batch:succeeded")
                    .Select(x => Tuple.Create(x, JobContinuationOptions.OnlyOnSucceededState)));
            }

            // Returning null renders no widget when the job has no batch continuations.
            if (continuations.Count == 0) return null;
            
            var widget = new StringBuilder();
            widget.AppendLine("<h3>Batch Continuations</h3>");
            widget.AppendLine("<table class=\"table\"><thead><tr><th class=\"min-width\">Id</th><th class=\"min-width\">Condition</th><th class=\"min-width\">State</th><th>Description</th></tr></thead><tbody>");
            
            // Rows keep collection order (hash, then finished set, then succeeded set), and an id
            // found in more than one source appears more than once.
            foreach (var tuple in continuations)
            {
                var batchId = tuple.Item1;
                var condition = tuple.Item2;

                IDictionary<string, string> batch;
                IBatchState batchState;

                using (var connection = arg.Page.Storage.GetReadOnlyConnection())
                {
                    batch = connection.GetAllEntriesFromHash("batch:" + batchId);
                    batchState = connection.GetBatchState(batchId);
                }

                widget.AppendLine("<tr>");

                // A missing batch hash is shown as expired in one row spanning all four columns.
                if (batch == null)
                {
                    widget.AppendLine("<td colspan=\"4\"><em>Batch \"" + arg.Page.Html.HtmlEncode(batchId) + "\" has already expired.</em></td>");
                }
                else
                {
                    widget.AppendLine(
                        $"<td class=\"min-width\"><a href=\"{arg.Page.Url.BatchDetails(batchId)}\">{arg.Page.Html.BatchId(batchId, true)}</a></td>");

                    // The "G" format prints the enum member name, e.g. OnlyOnSucceededState.
                    widget.AppendLine($"<td class=\"min-width\"><code>{condition:G}</code></td>");

                    // The label class comes from the batch state's name, so the badge colour
                    // follows the state.
                    var labelCssClass = BatchStateRenderers.GetStateLabelCssClass(arg.Page.Html, batchState.Name);
                    widget.AppendLine("<td class=\"min-width\"><span class=\"label label-default " + labelCssClass + "\">" + arg.Page.Html.HtmlEncode(batchState.Name) + "</span></td>");

                    widget.Append("<td>");

                    if (batch.TryGetValue("Description", out var description) && !string.IsNullOrWhiteSpace(description))
                    {
                        widget.Append(arg.Page.Html.HtmlEncode(description));
                    }
                    else
                    {
                        widget.Append("<em>No description</em>");
                    }

                    widget.AppendLine("</td>");
                }

                widget.AppendLine("</tr>");
            }

            widget.AppendLine("</tbody></table>");

            return new NonEscapedString(widget.ToString());
        }

        /// <summary>
        /// Shows the batch this job belongs to, taken from its "BatchId" job property; a job
        /// without that property gets no widget.
        /// </summary>
        private static NonEscapedString ParentBatchDetailsWidget(JobDetailsRendererDto arg)
        {
            if (arg.JobDetails.Properties.TryGetValue("BatchId", out var batchIdProperty))
            {
                // The property holds a serialized value, so it is deserialized with the User
                // option to recover the plain id string.
                var batchId = SerializationHelper.Deserialize<string>(batchIdProperty, SerializationOption.User);

                var widget = new StringBuilder();
                widget.AppendLine("<h3>Parent Batch</h3>");
                widget.AppendLine("<table class=\"table\"><thead><tr><th class=\"min-width\">Id</th><th class=\"min-width\">State</th><th>Description</th><th class=\"align-right min-width\">Created</th></tr></thead><tbody>");

                IReadOnlyDictionary<string, string> batch;
                IBatchState batchState;

                using (var connection = arg.Page.Storage.GetReadOnlyConnection()
                    .AsJobStorageConnection())
                {
                    batch = connection.GetBatch(batchId);
                    batchState = connection.GetBatchState(batchId);
                }

                // Worked out before the null check; when the batch or its CreatedAt entry is
                // missing, null is passed and createdAt has no value.
                var createdAt = JobHelper.DeserializeNullableDateTime(batch != null && batch.TryGetValue("CreatedAt", out var createdAtValue) ? createdAtValue : null);
                
                if (batch == null)
                {
                    widget.AppendLine("<td colspan=\"4\"><em>Batch '" + arg.Page.Html.HtmlEncode(batchId) + "' has already expired.</em></td>");
                }
                else
                {
                    widget.AppendLine(
                        $"<td class=\"min-width\"><a href=\"{arg.Page.Url.BatchDetails(batchId)}\">{arg.Page.Html.BatchId(batchId)}</a></td>");

                    var stateCssClass = BatchStateRenderers.GetStateLabelCssClass(arg.Page.Html, batchState.Name);
                    widget.AppendLine("<td class=\"min-width\"><span class=\"label label-default " + stateCssClass + "\">" + arg.Page.Html.HtmlEncode(batchState.Name) + "</span></td>");

                    widget.Append("<td>");

                    if (batch.TryGetValue("Description", out var description) && !string.IsNullOrWhiteSpace(description))
                    {
                        widget.Append(arg.Page.Html.HtmlEncode(description));
                    }
                    else
                    {
                        widget.Append("<em>No description</em>");
                    }

                    widget.AppendLine("</td>");

                    // A batch without a CreatedAt value shows "n/a" in place of a relative time.
                    widget.AppendLine(createdAt.HasValue
                        ? $"<td class=\"min-width align-right\">{arg.Page.Html.RelativeTime(createdAt.Value)}</td>"
                        : "<td class=\"min-width align-right\">n/a</td>");
                }

                widget.AppendLine("</tbody></table>");

                return new NonEscapedString(widget.ToString());
            }

            return null;
        }

        /// <summary>
        /// Sidebar counter for jobs awaiting a batch, read from the "awaiting-batch" set.
        /// </summary>
        private static readonly DashboardMetric AwaitingBatchCount = new DashboardMetric(
            "awaiting-batch:count", "Awaiting Batch",
            page =>
            {
                // Stays -1 when the connection is not a JobStorageConnection, so the menu then
                // shows "-1".
                long count = -1;

                using (var connection = page.Storage.GetReadOnlyConnection())
                {
                    if (connection is JobStorageConnection jobStorageConnection)
                    {
                        count = jobStorageConnection.GetSetCount("awaiting-batch");
                    }
                }

                // "N0" with the current culture adds group separators, e.g. 1234 → "1,234" under
                // en-US; only positive counts get the Info style, so 0 and -1 use Default.
                return new Metric(count.ToString("N0", CultureInfo.CurrentCulture))
                {
                    Style = count > 0 ? MetricStyle.Info : MetricStyle.Default
                };
            });
    }
}
