namespace Hangfire.Batches.Dashboard
{
    using Hangfire.Common;
    using Hangfire.Dashboard;
    using Hangfire.Storage;
    using System;
    using System.Collections.Generic;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class DeletedBatchesPage : RazorPage
    {
        public override void Execute()
        {
            WriteLiteral("\r\n");
            Layout = new Hangfire.Dashboard.Pages.LayoutPage("Deleted Batches");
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
                pager = new Pager(fromValue, perPageValue, jobStorageConnection.GetListCount("batches:deleted"));
                batches = jobStorageConnection.GetRangeFromList("batches:deleted", pager.FromRecord, pager.FromRecord + pager.RecordsPerPage - 1);
            }
            WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"col-md-3\">\r\n        ");
            Write(Html.BatchSidebar());
            WriteLiteral("\r\n    </div>\r\n    <div class=\"col-md-9\">\r\n        <h1 class=\"page-header\">Deleted Batches</h1>\r\n\r\n");
            if (batches.Count > 0)
            {
                WriteLiteral("            <div class=\"btn-toolbar btn-toolbar-top\">\r\n                ");
                Write(Html.PerPageSelector(pager));
                WriteLiteral("\r\n            </div>\r\n");
                WriteLiteral("            <table class=\"table table-hover\">\n                <thead>\n                <tr>\n                    <th class=\"min-width\">Id</th>\n                    <th>Description</th>\n                    <th class=\"min-width align-right\">Items</th>\n                    <th class=\"align-right\">Deleted</th>\n                </tr>\n                </thead>\n                <tbody>\n");
                foreach (var batchId in batches)
                {
                    long total, succeeded;
                    Dictionary<string, string> batchData;
                    DateTime? deletedAt;
                    using (var connection = Storage.GetReadOnlyConnection())
                    {
                        var jobStorageConnection = connection as JobStorageConnection;
                        var created = jobStorageConnection.GetSetCount("batch:" + batchId + ":created") + jobStorageConnection.GetSetCount("batch:" + batchId + ":created:batches");
                        var pending = jobStorageConnection.GetSetCount("batch:" + batchId + ":pending") + jobStorageConnection.GetSetCount("batch:" + batchId + ":pending:batches");
                        var processing = jobStorageConnection.GetSetCount("batch:" + batchId + ":processing") + jobStorageConnection.GetSetCount("batch:" + batchId + ":processing:batches");
                        succeeded = jobStorageConnection.GetSetCount("batch:" + batchId + ":succeeded") + jobStorageConnection.GetSetCount("batch:" + batchId + ":succeeded:batches");
                        var finished = jobStorageConnection.GetSetCount("batch:" + batchId + ":finished") + jobStorageConnection.GetSetCount("batch:" + batchId + ":finished:batches");
                        total = created + pending + processing + succeeded + finished;
                        batchData = jobStorageConnection.GetAllEntriesFromHash("batch:" + batchId);
                        deletedAt = jobStorageConnection.GetBatchState(batchId)?.CreatedAt;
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
                        Write(total);
                        WriteLiteral("</td>\r\n");
                        WriteLiteral("                            <td class=\"min-width align-right\">\r\n");
                        if (deletedAt.HasValue)
                        {
                            Write(Html.RelativeTime(deletedAt.Value));
                        }
                        WriteLiteral("                            </td>\r\n");
                    }
                    WriteLiteral("                    </tr>\r\n");
                }
                WriteLiteral("                </tbody>\r\n            </table>\r\n");
                Write(Html.Paginator(pager));
            }
            else
            {
                WriteLiteral("            <div class=\"alert alert-info\">\r\n                No deleted batches found.\r\n            </div>\r\n");
            }
            WriteLiteral("    </div>\r\n</div>");
        }
    }
}
