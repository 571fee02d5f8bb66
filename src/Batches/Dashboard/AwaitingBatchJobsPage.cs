namespace Hangfire.Batches.Dashboard
{
    using Hangfire.Dashboard;
    using Hangfire.Storage;
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Lists the background jobs held in the AwaitingBatch state, with commands to enqueue or
    /// delete the selected ones.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class AwaitingBatchJobsPage : RazorPage
    {
        public override void Execute()
        {
            WriteLiteral("\r\n");
            Layout = new Hangfire.Dashboard.Pages.LayoutPage("Awaiting Batch");
            var fromValue = 0; int.TryParse(Query("from"), out fromValue);
            var perPageValue = 0; int.TryParse(Query("count"), out perPageValue);
            List<string> jobIds;
            Pager pager;
            using (var connection = Storage.GetReadOnlyConnection())
            {
                var jobStorageConnection = connection as JobStorageConnection;
                if (jobStorageConnection == null)
                {
                    throw new NotSupportedException("Batches are not supported for your current job storage implementation.");
                }
                pager = new Pager(fromValue, perPageValue, jobStorageConnection.GetSetCount("awaiting-batch"));
                jobIds = jobStorageConnection.GetRangeFromSet("awaiting-batch", pager.FromRecord, pager.FromRecord + pager.RecordsPerPage - 1);
            }
            WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"col-md-3\">\r\n        ");
            Write(Html.JobsSidebar());
            WriteLiteral("\r\n    </div>\r\n    <div class=\"col-md-9\">\r\n        <h1 class=\"page-header\">Awaiting Batch</h1>\r\n\r\n");
            if (jobIds.Count > 0)
            {
                WriteLiteral("            <div class=\"js-jobs-list\">\r\n                <div class=\"btn-toolbar btn-toolbar-top\">\r\n");
                if (!IsReadOnly)
                {
                    WriteLiteral("                    <button class=\"js-jobs-list-command btn btn-sm btn-primary\" data-url=\"");
                    Write(Url.To("/jobs/awaiting-batch/enqueue"));
                    WriteLiteral("\" data-loading-text=\"Enqueueing...\" disabled=\"disabled\">\r\n                        <span class=\"glyphicon glyphicon-repeat\"></span>\r\n                        Enqueue jobs\r\n                    </button>\r\n");
                    WriteLiteral("                    <button class=\"js-jobs-list-command btn btn-sm btn-default\" data-url=\"");
                    Write(Url.To("/jobs/awaiting-batch/delete"));
                    WriteLiteral("\" data-loading-text=\"Deleting...\" data-confirm=\"Do you really want to DELETE ALL selected jobs?\" disabled=\"disabled\">\r\n                        <span class=\"glyphicon glyphicon-remove\"></span>\r\n                        Delete selected\r\n                    </button>\r\n");
                }
                Write(Html.PerPageSelector(pager));
                WriteLiteral("\r\n                </div>\r\n");
                WriteLiteral("                <table class=\"table\">\n                    <thead>\n                    <tr>\n");
                if (!IsReadOnly)
                {
                    WriteLiteral("                        <th class=\"min-width\"><input type=\"checkbox\" class=\"js-jobs-list-select-all\" /></th>\n");
                }
                WriteLiteral("                        <th class=\"min-width\">Id</th>\n                        <th>Job</th>\n                        <th class=\"min-width\">Antecedent</th>\n                        <th class=\"align-right\">Created</th>\n                    </tr>\n                    </thead>\n                    <tbody>\n");
                foreach (var jobId in jobIds)
                {
                    JobData jobData;
                    StateData stateData;
                    using (var connection = Storage.GetReadOnlyConnection())
                    {
                        jobData = connection.GetJobData(jobId);
                        stateData = connection.GetStateData(jobId);
                    }
                    WriteLiteral("                    <tr class=\"js-jobs-list-row hover\">\r\n");
                    if (!IsReadOnly)
                    {
                        WriteLiteral("                        <td><input type=\"checkbox\" class=\"js-jobs-list-checkbox\" name=\"jobs[]\" value=\"");
                        Write(jobId);
                        WriteLiteral("\" /></td>\r\n");
                    }
                    WriteLiteral("                        <td class=\"min-width\">");
                    Write(Html.JobIdLink(jobId));
                    WriteLiteral("</td>\r\n");
                    if (jobData == null)
                    {
                        WriteLiteral("                        <td colspan=\"3\"><em>Job \'");
                        Write(jobId);
                        WriteLiteral("\' has already expired.</em></td>\r\n");
                    }
                    else
                    {
                        WriteLiteral("                        <td>");
                        Write(Html.JobNameLink(jobId, jobData.Job));
                        WriteLiteral("</td>\r\n                        <td class=\"min-width\">");
                        if (stateData != null && stateData.Data.ContainsKey("BatchId"))
                        {
                            Write(Html.BatchIdLink(stateData.Data["BatchId"]));
                        }
                        WriteLiteral("</td>\r\n                        <td class=\"min-width align-right\">");
                        Write(Html.RelativeTime(jobData.CreatedAt));
                        WriteLiteral("</td>\r\n");
                    }
                    WriteLiteral("                    </tr>\r\n");
                }
                WriteLiteral("                    </tbody>\r\n                </table>\r\n            </div>\r\n");
                Write(Html.Paginator(pager));
            }
            else
            {
                WriteLiteral("            <div class=\"alert alert-info\">\r\n                No jobs are waiting for a batch.\r\n            </div>\r\n");
            }
            WriteLiteral("    </div>\r\n</div>");
        }
    }
}
