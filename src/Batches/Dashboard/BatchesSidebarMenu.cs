/*
 * Builds the batch section of the dashboard sidebar from six storage-backed metrics and six
 * menu-item factories that link to the batch list pages. A static constructor creates each metric,
 * registers all of them with DashboardMetrics, then fills Items with factories. A page calls a
 * factory to get a MenuItem carrying its URL, its active flag and its metric. The constructor runs
 * once, before the first use of any member, so registration happens at that point. Each metric
 * opens its own read-only connection whenever it is evaluated.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Hangfire.Dashboard;
using Hangfire.Storage;

namespace Hangfire.Batches.Dashboard
{
    internal class BatchesSidebarMenu
    {
        /// <summary>
        /// Factories rather than finished items, because the URL and the active flag depend on the
        /// page being rendered; each takes the current RazorPage.
        /// </summary>
        public static readonly List<Func<RazorPage, MenuItem>> Items;

        /// <summary>
        /// Assigned once in the static constructor. The started, awaiting and awaiting-job metrics
        /// read set sizes, while succeeded, completed and deleted read counters.
        /// </summary>
        public static readonly DashboardMetric BatchesStarted;
        public static readonly DashboardMetric BatchesSucceeded;
        public static readonly DashboardMetric BatchesCompleted;
        public static readonly DashboardMetric BatchesAwaiting;
        public static readonly DashboardMetric BatchesAwaitingJob;
        public static readonly DashboardMetric BatchesDeleted;

        static BatchesSidebarMenu()
        {
            Items = new List<Func<RazorPage, MenuItem>>();

            #region Metrics

            BatchesStarted = new DashboardMetric("batches:started", page =>
            {
                // -1 is the value shown when the connection is not a JobStorageConnection, since
                // the set count is only read after the cast succeeds.
                long startedCount = -1;
                using (var connection = page.Storage.GetReadOnlyConnection())
                {
                    // The as cast yields null instead of throwing for storages whose connection
                    // does not derive from JobStorageConnection.
                    var jobStorageConnection = connection as JobStorageConnection;
                    if (jobStorageConnection != null)
                    {
                        startedCount = jobStorageConnection.GetSetCount("batches:started");
                    }
                }

                // N0 applies the current culture's digit grouping, e.g. 1234 renders as "1,234"
                // under en-US. Info style is chosen only for a positive count, so both 0 and the
                // -1 fallback get Default.
                return new Metric(startedCount.ToString("N0", CultureInfo.CurrentCulture))
                {
                    Style = startedCount > 0 ? MetricStyle.Info : MetricStyle.Default,
                };
            });
            
            BatchesSucceeded = new DashboardMetric("batches:succeeded", page =>
            {
                long succeededCount = -1;
                using (var connection = page.Storage.GetReadOnlyConnection())
                {
                    var jobStorageConnection = connection as JobStorageConnection;
                    if (jobStorageConnection != null)
                    {
                        // Reads a counter rather than a set size, unlike the started metric.
                        succeededCount = jobStorageConnection.GetCounter("batches:total:succeeded");
                    }
                }

                // Unlike the started metric, no Style is chosen from the count here.
                return new Metric(succeededCount.ToString("N0", CultureInfo.CurrentCulture));
            });
            
            BatchesCompleted = new DashboardMetric("batches:completed", page =>
            {
                long completedCount = -1;
                using (var connection = page.Storage.GetReadOnlyConnection())
                {
                    var jobStorageConnection = connection as JobStorageConnection;
                    if (jobStorageConnection != null)
                    {
                        completedCount = jobStorageConnection.GetCounter("batches:total:completed");
                    }
                }

                return new Metric(completedCount.ToString("N0", CultureInfo.CurrentCulture));
            });
            
            // Same shape as the started metric, over the awaiting set, with the same Info style
            // for a positive count.
            BatchesAwaiting = new DashboardMetric("batches:awaiting", page =>
            {
                long awaitingCount = -1;
                using (var connection = page.Storage.GetReadOnlyConnection())
                {
                    var jobStorageConnection = connection as JobStorageConnection;
                    if (jobStorageConnection != null)
                    {
                        awaitingCount = jobStorageConnection.GetSetCount("batches:awaiting");
                    }
                }
                    
                    
                return new Metric(awaitingCount.ToString("N0", CultureInfo.CurrentCulture))
                {
                    Style = awaitingCount > 0 ? MetricStyle.Info : MetricStyle.Default,
                };
            });

            // Same pattern as the awaiting metric but over the awaiting-job set; it backs the
            // "Awaiting Job" menu item below.
            BatchesAwaitingJob = new DashboardMetric("batches:awaiting-job", page =>
            {
                long awaitingCount = -1;
                using (var connection = page.Storage.GetReadOnlyConnection())
                {
                    var jobStorageConnection = connection as JobStorageConnection;
                    if (jobStorageConnection != null)
                    {
                        awaitingCount = jobStorageConnection.GetSetCount("batches:awaiting-job");
                    }
                }
                    
                    
                return new Metric(awaitingCount.ToString("N0", CultureInfo.CurrentCulture))
                {
                    Style = awaitingCount > 0 ? MetricStyle.Info : MetricStyle.Default,
                };
            });
            
            BatchesDeleted = new DashboardMetric("batches:deleted", page =>
            {
                long deletedCount = -1;
                using (var connection = page.Storage.GetReadOnlyConnection())
                {
                    var jobStorageConnection = connection as JobStorageConnection;
                    if (jobStorageConnection != null)
                    {
                        deletedCount = jobStorageConnection.GetCounter("batches:total:deleted");
                    }
                }

                return new Metric(deletedCount.ToString("N0", CultureInfo.CurrentCulture));
            });

            // All six metrics are registered inside the static constructor, so registration occurs
            // once, the first time this class is touched.
            DashboardMetrics.AddMetric(BatchesStarted);
            DashboardMetrics.AddMetric(BatchesSucceeded);
            DashboardMetrics.AddMetric(BatchesCompleted);
            DashboardMetrics.AddMetric(BatchesAwaiting);
            DashboardMetrics.AddMetric(BatchesAwaitingJob);
            DashboardMetrics.AddMetric(BatchesDeleted);

            #endregion


            // Active is a case-insensitive prefix test, so a request path of "/Batches/Started/2"
            // marks this item active. The metric field is read only when a page invokes the
            // factory, after the constructor has finished.
            Items.Add(page => new MenuItem("Started", page.Url.To("/batches/started"))
            {
                Active = page.RequestPath.StartsWith("/batches/started", StringComparison.OrdinalIgnoreCase),
                Metric = BatchesStarted
            });

            Items.Add(page => new MenuItem("Succeeded", page.Url.To("/batches/succeeded"))
            {
                Active = page.RequestPath.StartsWith("/batches/succeeded", StringComparison.OrdinalIgnoreCase),
                Metric = BatchesSucceeded
            });

            Items.Add(page => new MenuItem("Completed", page.Url.To("/batches/completed"))
            {
                Active = page.RequestPath.StartsWith("/batches/completed", StringComparison.OrdinalIgnoreCase),
                Metric = BatchesCompleted
            });

            // The full "/batches/awaiting-batch" prefix is matched, so this item does not also
            // turn active on "/batches/awaiting-job".
            Items.Add(page => new MenuItem("Awaiting Batch", page.Url.To("/batches/awaiting-batch"))
            {
                Active = page.RequestPath.StartsWith("/batches/awaiting-batch", StringComparison.OrdinalIgnoreCase),
                Metric = BatchesAwaiting
            });

            Items.Add(page => new MenuItem("Awaiting Job", page.Url.To("/batches/awaiting-job"))
            {
                Active = page.RequestPath.StartsWith("/batches/awaiting-job", StringComparison.OrdinalIgnoreCase),
                Metric = BatchesAwaitingJob
            });

            // Items are added in this order, which is the order the factories appear in the list.
            Items.Add(page => new MenuItem("Deleted", page.Url.To("/batches/deleted"))
            {
                Active = page.RequestPath.StartsWith("/batches/deleted", StringComparison.OrdinalIgnoreCase),
                Metric = BatchesDeleted
            });
        }
    }
}
