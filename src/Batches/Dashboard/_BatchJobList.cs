namespace Hangfire.Batches.Dashboard
{
    using Hangfire.Batches.States;
    using Hangfire.Dashboard;
    using Hangfire.Storage;
    using System.Collections.Generic;

    /// <summary>
    /// The jobs and nested batches of one batch member tab, with commands to requeue or delete
    /// the selected jobs.
    /// </summary>
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class _BatchJobList : RazorPage
    {
        public _BatchJobList(Pager pager, ICollection<string> jobIds, ICollection<string> batchIds)
        {
            Pager = pager;
            JobIds = jobIds;
            BatchIds = batchIds;
        }

        public Pager Pager { get; private set; }
        public ICollection<string> JobIds { get; private set; }
        public ICollection<string> BatchIds { get; private set; }

        public override void Execute()
        {
            WriteLiteral("\r\n<div class=\"js-jobs-list\">\r\n    <div class=\"btn-toolbar btn-toolbar-top\">\r\n");
            if (!IsReadOnly)
            {
                WriteLiteral("        <button class=\"js-jobs-list-command btn btn-sm btn-primary\" data-url=\"");
                Write(Url.To("/batches/requeue"));
                WriteLiteral("\" data-loading-text=\"Enqueueing...\" disabled=\"disabled\">\r\n            <span class=\"glyphicon glyphicon-repeat\"></span>\r\n            Requeue jobs\r\n        </button>\r\n");
                WriteLiteral("        <button class=\"js-jobs-list-command btn btn-sm btn-default\" data-url=\"");
                Write(Url.To("/batches/delete"));
                WriteLiteral("\" data-loading-text=\"Deleting...\" data-confirm=\"Do you really want to DELETE ALL selected jobs?\" disabled=\"disabled\">\r\n            <span class=\"glyphicon glyphicon-remove\"></span>\r\n            Delete selected\r\n        </button>\r\n");
            }
            Write(Html.PerPageSelector(Pager));
            WriteLiteral("\r\n    </div>\r\n    <table class=\"table\">\n        <thead>\n        <tr>\n");
            if (!IsReadOnly)
            {
                WriteLiteral("            <th class=\"min-width\"><input type=\"checkbox\" class=\"js-jobs-list-select-all\" /></th>\n");
            }
            WriteLiteral("            <th class=\"min-width\">Id</th>\n            <th class=\"min-width\">State</th>\n            <th>Job or batch</th>\n        </tr>\n        </thead>\n        <tbody>\n");
            foreach (var jobId in JobIds)
            {
                JobData jobData;
                using (var connection = Storage.GetReadOnlyConnection())
                {
                    jobData = connection.GetJobData(jobId);
                }
                WriteLiteral("        <tr class=\"js-jobs-list-row hover\">\r\n");
                if (!IsReadOnly)
                {
                    WriteLiteral("            <td><input type=\"checkbox\" class=\"js-jobs-list-checkbox\" name=\"jobs[]\" value=\"");
                    Write(jobId);
                    WriteLiteral("\" /></td>\r\n");
                }
                WriteLiteral("            <td class=\"min-width\">");
                Write(Html.JobIdLink(jobId));
                WriteLiteral("</td>\r\n");
                if (jobData == null)
                {
                    WriteLiteral("            <td colspan=\"2\"><em>Job \'");
                    Write(jobId);
                    WriteLiteral("\' has already expired.</em></td>\r\n");
                }
                else
                {
                    WriteLiteral("            <td class=\"min-width\">");
                    Write(Html.StateLabel(jobData.State));
                    WriteLiteral("</td>\r\n            <td>");
                    Write(Html.JobNameLink(jobId, jobData.Job));
                    WriteLiteral("</td>\r\n");
                }
                WriteLiteral("        </tr>\r\n");
            }
            foreach (var batchId in BatchIds)
            {
                Dictionary<string, string> batchData;
                IBatchState state;
                using (var connection = Storage.GetReadOnlyConnection())
                {
                    batchData = connection.GetAllEntriesFromHash("batch:" + batchId);
                    state = connection.GetBatchState(batchId);
                }
                WriteLiteral("        <tr>\r\n");
                if (!IsReadOnly)
                {
                    WriteLiteral("            <td></td>\r\n");
                }
                WriteLiteral("            <td class=\"min-width\">");
                Write(Html.BatchIdLink(batchId));
                WriteLiteral("</td>\r\n");
                if (batchData == null)
                {
                    WriteLiteral("            <td colspan=\"2\"><em>Batch \'");
                    Write(batchId);
                    WriteLiteral("\' has already expired.</em></td>\r\n");
                }
                else
                {
                    WriteLiteral("            <td class=\"min-width\">");
                    if (state != null)
                    {
                        Write(Html.BatchStateLabel(state.Name, false));
                    }
                    WriteLiteral("</td>\r\n            <td>");
                    if (batchData.ContainsKey("Description") && !string.IsNullOrWhiteSpace(batchData["Description"]))
                    {
                        Write(batchData["Description"]);
                    }
                    else
                    {
                        WriteLiteral("<em>No description</em>");
                    }
                    WriteLiteral("</td>\r\n");
                }
                WriteLiteral("        </tr>\r\n");
            }
            WriteLiteral("        </tbody>\r\n    </table>\r\n</div>\r\n");
            Write(Html.Paginator(Pager));
        }
    }
}
