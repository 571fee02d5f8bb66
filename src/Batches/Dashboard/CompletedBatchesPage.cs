namespace Hangfire.Batches.Dashboard
{
    using Hangfire.Common;
    using Hangfire.Dashboard;
    using Hangfire.Storage;
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;

    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class CompletedBatchesPage : RazorPage
    {
        public override void Execute()
        {
            WriteLiteral("\r\n");
            Layout = new Hangfire.Dashboard.Pages.LayoutPage("Completed Batches");
            var fromValue = 0; int.TryParse(Query("from"), out fromValue);
            var perPageValue = 0; int.TryParse(Query("count"), out perPageValue);
            List<string> batches;
            Pager pager;
            using (var connection = Storage.GetReadOnlyConnection())
            {
                var jobStorageConnection = connection as JobStorageConnection;
                if (jobStorageConnection == null)
                {
                    throw new NotSupportedException("Batches are not supported for your current job storage implementation.");
                }
                pager = new Pager(fromValue, perPageValue, jobStorageConnection.GetListCount("batches:completed"));
                batches = jobStorageConnection.GetRangeFromList("batches:completed", pager.FromRecord, pager.FromRecord + pager.RecordsPerPage - 1);
            }
            WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"col-md-3\">\r\n        ");
            Write(Html.BatchSidebar());
            WriteLiteral("\r\n    </div>\r\n    <div class=\"col-md-9\">\r\n        <h1 class=\"page-header\">Completed Batches</h1>\r\n\r\n");
            if (batches.Count > 0)
            {
                WriteLiteral("            <div class=\"btn-toolbar btn-toolbar-top\">\r\n                ");
                Write(Html.PerPageSelector(pager));
                WriteLiteral("\r\n            </div>\r\n");
                WriteLiteral("            <table class=\"table table-hover\">\n                <thead>\n                <tr>\n                    <th class=\"min-width\">Id</th>\n                    <th>Description</th>\n                    <th class=\"min-width align-right\">Succeeded</th>\n                    <th class=\"width-30\">Progress</th>\n                    <th class=\"align-right\">Completed</th>\n                </tr>\n                </thead>\n                <tbody>\n");
                foreach (var batchId in batches)
                {
                    long total, succeeded, finished;
                    Dictionary<string, string> batchData;
                    DateTime? completedAt;
                    using (var connection = Storage.GetReadOnlyConnection())
                    {
                        var jobStorageConnection = connection as JobStorageConnection;
                        var created = jobStorageConnection.GetSetCount("batch:" + batchId + ":created") + jobStorageConnection.GetSetCount("batch:" + batchId + ":created:batches");
                        var pending = jobStorageConnection.GetSetCount("batch:" + batchId + ":pending") + jobStorageConnection.GetSetCount("batch:" + batchId + ":pending:batches");
                        var processing = jobStorageConnection.GetSetCount("batch:" + batchId + ":processing") + jobStorageConnection.GetSetCount("batch:" + batchId + ":processing:batches");
                        succeeded = jobStorageConnection.GetSetCount("batch:" + batchId + ":succeeded") + jobStorageConnection.GetSetCount("batch:" + batchId + ":succeeded:batches");
                        finished = jobStorageConnection.GetSetCount("batch:" + batchId + ":finished") + jobStorageConnection.GetSetCount("batch:" + batchId + ":finished:batches");
                        total = created + pending + processing + finished + succeeded;
                        batchData = jobStorageConnection.GetAllEntriesFromHash("batch:" + batchId);
                        completedAt = jobStorageConnection.GetBatchState(batchId)?.CreatedAt;
                    }
                    WriteLiteral("                    <tr>\r\n");
                    if (batchData == null)
                    {
                        WriteLiteral("                            <td colspan=\"5\"><em>Batch \'");
                        Write(batchId);
                        WriteLiteral("\' has already expired.</em></td>\r\n");
                    }
                    else
                    {
                        WriteLiteral("                            <td class=\"min-width\">\r\n                                <a href=\"");
                        Write(Url.BatchDetails(batchId));
                        WriteLiteral("\">");
                        Write(Html.BatchId(batchId));
                        WriteLiteral("</a>\r\n                            </td>\r\n");
                        WriteLiteral("                            <td>\r\n");
                        if (batchData.ContainsKey("Description") && !string.IsNullOrWhiteSpace(batchData["Description"]))
                        {
                            WriteLiteral("                                    ");
                            Write(batchData["Description"]);
                            WriteLiteral("\r\n");
                        }
                        else
                        {
                            WriteLiteral("                                    <em>No description</em>\r\n");
                        }
                        WriteLiteral("                            </td>\r\n");
                        WriteLiteral("                            <td class=\"min-width align-right\">");
                        Write(succeeded);
                        WriteLiteral("/");
                        Write(total);
                        WriteLiteral("</td>\r\n");
                        WriteLiteral("                            <td>\r\n                                <div class=\"progress margin-bottom-0\">\r\n");
                        var succeededPercentageRounded = ((double) succeeded/total*100).ToString(CultureInfo.InvariantCulture);
                        var finishedPercentageRounded = ((double) finished/total*100).ToString(CultureInfo.InvariantCulture);
                        WriteLiteral("                                    <div title=\"");
                        Write(succeeded);
                        WriteLiteral(" item(s) succeeded\" class=\"batch-progress progress-bar progress-bar-success\" role=\"progressbar\" aria-valuenow=\"");
                        Write(succeededPercentageRounded);
                        WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                                        <span class=\"sr-only\">");
                        Write(succeededPercentageRounded);
                        WriteLiteral("% Succeeded</span>\r\n                                    </div>\r\n                                    <div title=\"");
                        Write(finished);
                        WriteLiteral(" item(s) finished\" class=\"batch-progress progress-bar progress-bar-finished\" role=\"progressbar\" aria-valuenow=\"");
                        Write(finishedPercentageRounded);
                        WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                                        <span class=\"sr-only\">");
                        Write(finishedPercentageRounded);
                        WriteLiteral("% Finished</span>\r\n                                    </div>\r\n                                </div>\r\n                            </td>\r\n");
                        WriteLiteral("                            <td class=\"min-width align-right\">\r\n");
                        if (completedAt.HasValue)
                        {
                            Write(Html.RelativeTime(completedAt.Value));
                        }
                        WriteLiteral("                            </td>\r\n");
                    }
                    WriteLiteral("                    </tr>\r\n");
                }
                WriteLiteral("                </tbody>\r\n\r\n            </table>\r\n");
                Write(Html.Paginator(pager));
            }
            else
            {
                WriteLiteral("            <div class=\"alert alert-info\">\r\n                No completed batches found.\r\n            </div>\r\n");
            }
            WriteLiteral("    </div>\r\n</div>\r\n\r\n");
        }
    }
}
