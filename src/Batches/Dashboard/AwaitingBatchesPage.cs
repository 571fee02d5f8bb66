namespace Hangfire.Batches.Dashboard
{
    using Hangfire.Batches.States;
    using Hangfire.Dashboard;
    using Hangfire.Storage;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Lists the batches waiting for an antecedent batch; AwaitingJobBatchesPage reuses it for
    /// those waiting for a job.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class AwaitingBatchesPage : RazorPage
    {
        private readonly string _title;
        private readonly string _setKey;
        private readonly string _antecedentHeader;

        public AwaitingBatchesPage()
            : this("Awaiting Batches", "batches:awaiting", "Antecedent Batch")
        {
        }

        protected AwaitingBatchesPage(string title, string setKey, string antecedentHeader)
        {
            _title = title;
            _setKey = setKey;
            _antecedentHeader = antecedentHeader;
        }

        protected virtual NonEscapedString Antecedent(IBatchState state)
        {
            return state is BatchAwaitingState awaitingState ? Html.BatchIdLink(awaitingState.ParentBatchId) : null;
        }

        public override void Execute()
        {
            WriteLiteral("\r\n");
            Layout = new Hangfire.Dashboard.Pages.LayoutPage(_title);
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
                pager = new Pager(fromValue, perPageValue, jobStorageConnection.GetSetCount(_setKey));
                batches = jobStorageConnection.GetRangeFromSet(_setKey, pager.FromRecord, pager.FromRecord + pager.RecordsPerPage - 1);
            }
            WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"col-md-3\">\r\n        ");
            Write(Html.BatchSidebar());
            WriteLiteral("\r\n    </div>\r\n    <div class=\"col-md-9\">\r\n        <h1 class=\"page-header\">");
            Write(_title);
            WriteLiteral("</h1>\r\n\r\n");
            if (batches.Count > 0)
            {
                WriteLiteral("            <div class=\"btn-toolbar btn-toolbar-top\">\r\n                ");
                Write(Html.PerPageSelector(pager));
                WriteLiteral("\r\n            </div>\r\n");
                WriteLiteral("            <table class=\"table table-hover\">\n                <thead>\n                <tr>\n                    <th class=\"min-width\">Id</th>\n                    <th>Description</th>\n                    <th class=\"min-width\">");
                Write(_antecedentHeader);
                WriteLiteral("</th>\n                    <th class=\"align-right\">Since</th>\n                </tr>\n                </thead>\n                <tbody>\n");
                foreach (var batchId in batches)
                {
                    Dictionary<string, string> batchData;
                    IBatchState state;
                    using (var connection = Storage.GetReadOnlyConnection())
                    {
                        batchData = connection.GetAllEntriesFromHash("batch:" + batchId);
                        state = connection.GetBatchState(batchId);
                    }
                    WriteLiteral("                    <tr>\r\n");
                    if (batchData == null)
                    {
                        WriteLiteral("                            <td colspan=\"4\"><em>Batch \'");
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
                        WriteLiteral("                            <td class=\"min-width\">");
                        Write(Antecedent(state));
                        WriteLiteral("</td>\r\n");
                        WriteLiteral("                            <td class=\"min-width align-right\">\r\n");
                        if (state != null)
                        {
                            Write(Html.RelativeTime(state.CreatedAt));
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
                WriteLiteral("            <div class=\"alert alert-info\">\r\n                No awaiting batches found.\r\n            </div>\r\n");
            }
            WriteLiteral("    </div>\r\n</div>");
        }
    }
}
