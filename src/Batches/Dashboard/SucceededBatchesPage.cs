namespace Hangfire.Batches.Dashboard 
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using Hangfire.Common;
    using Hangfire.Dashboard;
    using Hangfire.Dashboard.Pages;
    using Hangfire.Storage;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class SucceededBatchesPage : RazorPage
    {
        public override void Execute()
        {
WriteLiteral("\r\n");

Layout = new LayoutPage("Succeeded Batches");



#line 19 "..\..\Dashboard\SucceededBatches.cshtml"
  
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

        pager = new Pager(fromValue, pageSize, jobStorageConnection.GetListCount("batches:succeeded"));
        batchIds = jobStorageConnection.GetRangeFromList("batches:succeeded", pager.FromRecord, pager.FromRecord + pager.RecordsPerPage - 1);
    }


#line default
#line hidden
WriteLiteral("\r\n<div class=\"row\">\r\n    <div class=\"col-md-3\">\r\n        ");

Write(Html.BatchSidebar());

WriteLiteral("\r\n    </div>\r\n    <div class=\"col-md-9\">\r\n        <h1 class=\"page-header\">Succeeded Ba" +
"tches</h1>\r\n\r\n");



#line 51 "..\..\Dashboard\SucceededBatches.cshtml"
         if (batchIds.Count > 0)
        {

WriteLiteral("            <div class=\"btn-toolbar btn-toolbar-top\">\r\n                ");

Write(Html.PerPageSelector(pager));

WriteLiteral("\r\n            </div>\r\n");

WriteLiteral("            <table class=\"table table-hover\">\n                <thead>\n                " +
"<tr>\n                    <th class=\"min-width\">Id</th>\n                    <" +
"th>Description</th>\n                    <th class=\"width-30\">Progress</th>\n " +
"                   <th class=\"align-right\">Succeeded</th>\n                </tr" +
">\n                </thead>\n                <tbody>\n");



#line 63 "..\..\Dashboard\SucceededBatches.cshtml"
                     foreach (var batchId in batchIds)
                    {
                        long totalCount, succeededCount;
                        Dictionary<string, string> batchData;
                        using (var connection = Storage.GetReadOnlyConnection())
                        {
                            var jobStorageConnection = connection as JobStorageConnection;
                            long createdCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":created") +
                                                  jobStorageConnection.GetSetCount("batch:" + batchId + ":created:batches");

                            long pendingCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":pending") +
                                           jobStorageConnection.GetSetCount("batch:" + batchId + ":pending:batches");

                            long processingCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":processing") +
                                              jobStorageConnection.GetSetCount("batch:" + batchId + ":processing:batches");

                            succeededCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":succeeded") +
                                             jobStorageConnection.GetSetCount("batch:" + batchId + ":succeeded:batches");

                            long finishedCount = jobStorageConnection.GetSetCount("batch:" + batchId + ":finished") +
                                             jobStorageConnection.GetSetCount("batch:" + batchId + ":finished:batches");

                            totalCount = createdCount + pendingCount + processingCount + finishedCount + succeededCount;

                            batchData = jobStorageConnection.GetAllEntriesFromHash("batch:" + batchId);
                        }

WriteLiteral("                    <tr>\r\n");



#line 91 "..\..\Dashboard\SucceededBatches.cshtml"
                         if (batchData == null)
                        {

WriteLiteral("                            <td colspan=\"4\"><em>Batch \'");



#line 93 "..\..\Dashboard\SucceededBatches.cshtml"
                                            Write(batchId);

#line default
#line hidden
WriteLiteral("\' has already expired.</em></td>\r\n");



#line 94 "..\..\Dashboard\SucceededBatches.cshtml"
                        }
                        else
                        {

WriteLiteral("                            <td class=\"min-width\">\r\n                            " +
"    <a href=\"");



#line 97 "..\..\Dashboard\SucceededBatches.cshtml"
                                         Write(Url.BatchDetails(batchId));

#line default
#line hidden
WriteLiteral("\">");



#line 97 "..\..\Dashboard\SucceededBatches.cshtml"
                                                                     Write(Html.BatchId(batchId, true));

#line default
#line hidden
WriteLiteral("</a>\r\n                            </td>\r\n");

WriteLiteral("                            <td>\r\n");



#line 99 "..\..\Dashboard\SucceededBatches.cshtml"
                                 if (batchData.ContainsKey("Description") && !String.IsNullOrWhiteSpace(batchData["Description"]))
                                {

WriteLiteral("                                    ");



#line 101 "..\..\Dashboard\SucceededBatches.cshtml"
                               Write(batchData["Description"]);

#line default
#line hidden
WriteLiteral("\r\n");



#line 102 "..\..\Dashboard\SucceededBatches.cshtml"
                                }
                                else
                                {

WriteLiteral("                                    <em>No description</em>\r\n");



#line 106 "..\..\Dashboard\SucceededBatches.cshtml"
                                }

#line default
#line hidden
WriteLiteral("                            </td>\r\n");

WriteLiteral("                            <td>\r\n                                <div class=" +
"\"progress margin-bottom-0\">\r\n");



#line 110 "..\..\Dashboard\SucceededBatches.cshtml"
                                     
                                        var percentage = Math.Floor(((double)succeededCount / totalCount) * 100);
                                    

WriteLiteral("                                    <div class=\"batch-progress progress-bar progr" +
"ess-bar-success\" role=\"progressbar\" aria-valuenow=\"");



#line 112 "..\..\Dashboard\SucceededBatches.cshtml"
                                                                                                Write(percentage);

#line default
#line hidden
WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                                        <" +
"span>");



#line 113 "..\..\Dashboard\SucceededBatches.cshtml"
                                         Write(succeededCount);

#line default
#line hidden
WriteLiteral(" item(s)</span>\r\n                                    </div>\r\n                 " +
"               </div>\r\n                            </td>\r\n");

WriteLiteral("                            <td class=\"min-width align-right\">\r\n");



#line 118 "..\..\Dashboard\SucceededBatches.cshtml"
                                 
                                DateTime? createdAt = JobHelper.DeserializeNullableDateTime(
                                    batchData != null && batchData.ContainsKey("CreatedAt")
                                        ? batchData["CreatedAt"]
                                        : null);


                                if (createdAt.HasValue)
                                {

#line default
#line hidden

#line 126 "..\..\Dashboard\SucceededBatches.cshtml"
                               Write(Html.RelativeTime(createdAt.Value));

#line default
#line hidden

#line 127 "..\..\Dashboard\SucceededBatches.cshtml"
                                }

#line default
#line hidden
WriteLiteral("                            </td>\r\n");



#line 129 "..\..\Dashboard\SucceededBatches.cshtml"
                        }

#line default
#line hidden
WriteLiteral("                    </tr>\r\n");



#line 131 "..\..\Dashboard\SucceededBatches.cshtml"
                    }

#line default
#line hidden
WriteLiteral("                </tbody>\r\n            </table>\r\n");



#line 134 "..\..\Dashboard\SucceededBatches.cshtml"
               Write(Html.Paginator(pager));

#line default
#line hidden

#line 134 "..\..\Dashboard\SucceededBatches.cshtml"
                                          

        }
        else
        {

#line default
#line hidden
WriteLiteral("            <div class=\"alert alert-info\">\r\n                No succeeded batches found.\r\n" +
"            </div>\r\n");



#line 140 "..\..\Dashboard\SucceededBatches.cshtml"
        }

#line default
#line hidden
WriteLiteral("    </div>\r\n</div>");
        }
    }
}
