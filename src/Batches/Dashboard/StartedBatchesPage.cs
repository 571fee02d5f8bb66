namespace Hangfire.Batches.Dashboard 
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using Hangfire.Common;
    using Hangfire.Dashboard;
    using Hangfire.Dashboard.Pages;
    using Hangfire.Storage;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class StartedBatchesPage : RazorPage
    {
        public override void Execute()
        {
WriteLiteral("\r\n");

Layout = new LayoutPage("Started Batches");



#line 19 "..\..\Dashboard\StartedBatches.cshtml"
  
    int fromValue;
    int.TryParse(Query("from"), out fromValue);
    int pageSize;
    int.TryParse(Query("count"), out pageSize);

    List<string> batchIds;
    Pager pager;

    using (var connection = Storage.GetReadOnlyConnection())
    {
        var jobStorageConnection = connection as JobStorageConnection;

        if (jobStorageConnection == null)
        {
            throw new NotSupportedException("Batches are not supported for your current job storage implementation.");
        }

        pager = new Pager(fromValue, pageSize, jobStorageConnection.GetSetCount("batches:started"));
        batchIds = jobStorageConnection.GetRangeFromSet("batches:started", pager.FromRecord, pager.FromRecord + pager.RecordsPerPage - 1);
    }


#line default
#line hidden
WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"col-md-3\">\r\n        ");

Write(Html.BatchSidebar());

WriteLiteral("\r\n    </div>\r\n    <div class=\"col-md-9\">\r\n        <h1 class=\"page-header\">Started Batc" +
"hes</h1>\r\n\r\n");



#line 51 "..\..\Dashboard\StartedBatches.cshtml"
         if (batchIds.Count > 0)
        {

WriteLiteral("            <div class=\"btn-toolbar btn-toolbar-top\">\r\n                ");

Write(Html.PerPageSelector(pager));

WriteLiteral("\r\n            </div>\r\n");

WriteLiteral("            <table class=\"table table-hover\">\n                <thead>\n                " +
"<tr>\n                    <th class=\"min-width\">Id</th>\n                    <" +
"th>Description</th>\n                    <th class=\"min-width align-right\">Non-" +
"finished</th>\n                    <th class=\"width-30\">Progress</th>\n       " +
"             <th class=\"align-right\">Created</th>\n                </tr>\n    " +
"            </thead>\n                <tbody>\n");



#line 64 "..\..\Dashboard\StartedBatches.cshtml"
                     foreach (var batchId in batchIds)
                    {
                        long pendingCount, processingCount, succeededCount, finishedCount, totalCount;
                        Dictionary<string, string> batchData;
                        using (var connection = Storage.GetReadOnlyConnection())
                        {
                            var jobStorageConnection = connection as JobStorageConnection;
                            long createdCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":created") +
                                                  jobStorageConnection.GetSetCount("batch:" + batchId + ":created:batches");

                            pendingCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":pending") +
                                           jobStorageConnection.GetSetCount("batch:" + batchId + ":pending:batches");

                            processingCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":processing") +
                                              jobStorageConnection.GetSetCount("batch:" + batchId + ":processing:batches");

                            succeededCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":succeeded") +
                                             jobStorageConnection.GetSetCount("batch:" + batchId + ":succeeded:batches");

                            finishedCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":finished") +
                                             jobStorageConnection.GetSetCount("batch:" + batchId + ":finished:batches");

                            totalCount = createdCount + pendingCount + processingCount + succeededCount + finishedCount;

                            batchData = jobStorageConnection.GetAllEntriesFromHash("batch:" + batchId);
                        }

WriteLiteral("                    <tr>\r\n");



#line 90 "..\..\Dashboard\StartedBatches.cshtml"
                         if (batchData == null)
                        {

WriteLiteral("                            <td colspan=\"5\"><em>Batch \'");



#line 92 "..\..\Dashboard\StartedBatches.cshtml"
                                            Write(batchId);

#line default
#line hidden
WriteLiteral("\' has already expired.</em></td>\r\n");



#line 93 "..\..\Dashboard\StartedBatches.cshtml"
                        }
                        else
                        {

WriteLiteral("                            <td class=\"min-width\">\r\n                            " +
"    <a href=\"");



#line 96 "..\..\Dashboard\StartedBatches.cshtml"
                                         Write(Url.BatchDetails(batchId));

#line default
#line hidden
WriteLiteral("\">");



#line 96 "..\..\Dashboard\StartedBatches.cshtml"
                                                                     Write(Html.BatchId(batchId, true));

#line default
#line hidden
WriteLiteral("</a>\r\n                            </td>\r\n");

WriteLiteral("                            <td>\r\n");



#line 98 "..\..\Dashboard\StartedBatches.cshtml"
                                 if (batchData.ContainsKey("Description") && !String.IsNullOrWhiteSpace(batchData["Description"]))
                                {

WriteLiteral("                                    ");



#line 100 "..\..\Dashboard\StartedBatches.cshtml"
                               Write(batchData["Description"]);

#line default
#line hidden
WriteLiteral("\r\n");



#line 101 "..\..\Dashboard\StartedBatches.cshtml"
                                }
                                else
                                {

WriteLiteral("                                    <em>No description</em>\r\n");



#line 105 "..\..\Dashboard\StartedBatches.cshtml"
                                }

#line default
#line hidden
WriteLiteral("                            </td>\r\n");

WriteLiteral("                            <td class=\"min-width align-right\">");



#line 107 "..\..\Dashboard\StartedBatches.cshtml"
                                                        Write(pendingCount + processingCount);

#line default
#line hidden
WriteLiteral("/");



#line 107 "..\..\Dashboard\StartedBatches.cshtml"
                                                                                    Write(totalCount);

#line default
#line hidden
WriteLiteral("</td>\r\n");

WriteLiteral("                            <td>\r\n                                <div class=" +
"\"progress progress-striped active margin-bottom-0\">\r\n");



#line 109 "..\..\Dashboard\StartedBatches.cshtml"
                                     
                                        var succeeded = ((double)succeededCount / totalCount * 100).ToString(CultureInfo.InvariantCulture);
                                        var finished = ((double)finishedCount / totalCount * 100).ToString(CultureInfo.InvariantCulture);
                                        var processing = ((double)processingCount / totalCount * 100).ToString(CultureInfo.InvariantCulture);
                                    

WriteLiteral("                                    <div title=\"");



#line 113 "..\..\Dashboard\StartedBatches.cshtml"
                                           Write(succeededCount);

#line default
#line hidden
WriteLiteral(" item(s) succeeded\" class=\"batch-progress progress-bar progress-bar-success\" role=" +
"\"progressbar\" aria-valuenow=\"");



#line 113 "..\..\Dashboard\StartedBatches.cshtml"
                                                                                                                                                        Write(succeeded);

#line default
#line hidden
WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                                        <sp" +
"an class=\"sr-only\">");



#line 114 "..\..\Dashboard\StartedBatches.cshtml"
                                                       Write(succeeded);

#line default
#line hidden
WriteLiteral("% Succeeded</span>\r\n                                    </div>\r\n                 " +
"                   <div title=\"");



#line 116 "..\..\Dashboard\StartedBatches.cshtml"
                                           Write(finishedCount);

#line default
#line hidden
WriteLiteral(" item(s) finished\" class=\"batch-progress progress-bar progress-bar-finished\" role=" +
"\"progressbar\" aria-valuenow=\"");



#line 116 "..\..\Dashboard\StartedBatches.cshtml"
                                                                                                                                                        Write(finished);

#line default
#line hidden
WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                                        <sp" +
"an class=\"sr-only\">");



#line 117 "..\..\Dashboard\StartedBatches.cshtml"
                                                       Write(finished);

#line default
#line hidden
WriteLiteral("% Finished</span>\r\n                                    </div>\r\n                   " +
"                 <div title=\"");



#line 119 "..\..\Dashboard\StartedBatches.cshtml"
                                           Write(processingCount);

#line default
#line hidden
WriteLiteral(" item(s) processing\" class=\"batch-progress progress-bar progress-bar-warning\" role=" +
"\"progressbar\" aria-valuenow=\"");



#line 119 "..\..\Dashboard\StartedBatches.cshtml"
                                                                                                                                                        Write(processing);

#line default
#line hidden
WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                                        <sp" +
"an class=\"sr-only\">");



#line 120 "..\..\Dashboard\StartedBatches.cshtml"
                                                       Write(processing);

#line default
#line hidden
WriteLiteral("% Processing</span>\r\n                                    </div>\r\n                 " +
"               </div>\r\n                            </td>\r\n");

WriteLiteral("                            <td class=\"min-width align-right\">\r\n");



#line 125 "..\..\Dashboard\StartedBatches.cshtml"
                                 
                                DateTime? createdAt = JobHelper.DeserializeNullableDateTime(
                                    batchData != null && batchData.ContainsKey("CreatedAt")
                                        ? batchData["CreatedAt"]
                                        : null);


                                if (createdAt.HasValue)
                                {

#line default
#line hidden

#line 133 "..\..\Dashboard\StartedBatches.cshtml"
                               Write(Html.RelativeTime(createdAt.Value));

#line default
#line hidden

#line 134 "..\..\Dashboard\StartedBatches.cshtml"
                                }

#line default
#line hidden
WriteLiteral("                            </td>\r\n");



#line 136 "..\..\Dashboard\StartedBatches.cshtml"
                        }

#line default
#line hidden
WriteLiteral("                    </tr>\r\n");



#line 138 "..\..\Dashboard\StartedBatches.cshtml"
                    }

#line default
#line hidden
WriteLiteral("                </tbody>\r\n            </table>\r\n");



#line 141 "..\..\Dashboard\StartedBatches.cshtml"
               Write(Html.Paginator(pager));

#line default
#line hidden

#line 141 "..\..\Dashboard\StartedBatches.cshtml"
                                          

        }
        else
        {

#line default
#line hidden
WriteLiteral("            <div class=\"alert alert-info\">\r\n                No started batches found.\r\n  " +
"          </div>\r\n");



#line 147 "..\..\Dashboard\StartedBatches.cshtml"
        }

#line default
#line hidden
WriteLiteral("    </div>\r\n</div>");
        }
    }
}
