namespace Hangfire.Batches.Dashboard
{
    using Hangfire.Dashboard;
    using Hangfire.Storage;
    using System;
    using System.Collections.Generic;


    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class FinishedJobsPage : RazorPage
    {
        public FinishedJobsPage(string batchId)
        {
            BatchId = batchId;
        }

        public string BatchId { get; private set; }

        public override void Execute()
        {
            WriteLiteral("\r\n");
            var fromValue = 0; int.TryParse(Query("from"), out fromValue);
            var perPageValue = 0; int.TryParse(Query("count"), out perPageValue);
            List<string> jobIds;
            List<string> batchIds;
            Pager pager;
            long totalCount;
            Dictionary<string, string> batchData;
            using (var connection = Storage.GetReadOnlyConnection())
            {
                var jobStorageConnection = connection as JobStorageConnection;
                totalCount = Math.Max(jobStorageConnection.GetSetCount("batch:" + BatchId + ":finished"),
                                      jobStorageConnection.GetSetCount("batch:" + BatchId + ":finished:batches"));
                pager = new Pager(fromValue, perPageValue, totalCount);
                jobIds = jobStorageConnection.GetRangeFromSet("batch:" + BatchId + ":finished", pager.FromRecord,
                                                     pager.FromRecord + pager.RecordsPerPage - 1);
                batchIds = jobStorageConnection.GetRangeFromSet("batch:" + BatchId + ":finished:batches", pager.FromRecord,
                                                       pager.FromRecord + pager.RecordsPerPage - 1);
                batchData = jobStorageConnection.GetAllEntriesFromHash("batch:" + BatchId);
            }
            Layout = new Hangfire.Dashboard.Pages.LayoutPage(Html.BatchTitle(batchData));
            WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"col-md-3\">\r\n        ");
            Write(Html.BatchSidebar());
            WriteLiteral("\r\n    </div>\r\n    <div class=\"col-md-9\">\r\n        ");
            Write(Html.BatchHeader(BatchId));
            WriteLiteral("\r\n\r\n");
            if (totalCount == 0)
            {
                WriteLiteral("            <div class=\"alert alert-info\">\r\n                No finished jobs or nested batches in a non-succeeded state found for this batch.\r\n            </div>\r\n");
            }
            else
            {
                Write(Html.BatchJobList(pager, jobIds, batchIds));
            }
            WriteLiteral("    </div>\r\n</div>");
        }
    }
}
