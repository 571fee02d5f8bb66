namespace Hangfire.Batches.Dashboard 
{
    using System;
    using System.Collections.Generic;
    using Hangfire.Client;
    using Hangfire.Common;
    using Hangfire.Dashboard;
    using Hangfire.Dashboard.Pages;
    using Hangfire.States;
    using Hangfire.Storage;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class SucceededJobsPage : RazorPage
    {
        
#line 1 "..\..\Dashboard\SucceededJobs.cshtml"
  
    public SucceededJobsPage(string batchId)
    {
        BatchId = batchId;
    }

    public string BatchId { get; private set; }

#line default
#line hidden

        public override void Execute()
        {
WriteLiteral("\r\n");



#line 14 "..\..\Dashboard\SucceededJobs.cshtml"
 
    int fromValue;
    int.TryParse(Query("from"), out fromValue);
    int pageSize;
    int.TryParse(Query("count"), out pageSize);

    var jobIds = new List<string>();
    var batchIds = new List<string>();
    Pager pager = null;
    long total = 0;
    Dictionary<string, string> batchData;

    using (var connection = Storage.GetReadOnlyConnection())
    {
        var jobStorageConnection = connection as JobStorageConnection;
        total = Math.Max(jobStorageConnection.GetSetCount("batch:" + BatchId + ":succeeded"),
                         jobStorageConnection.GetSetCount("batch:" + BatchId + ":succeeded:batches"));
        pager = new Pager(fromValue, pageSize, total);
        jobIds = jobStorageConnection.GetRangeFromSet("batch:" + BatchId + ":succeeded", pager.FromRecord, pager.FromRecord + pager.RecordsPerPage - 1);
        batchIds = jobStorageConnection.GetRangeFromSet("batch:" + BatchId + ":succeeded:batches", pager.FromRecord, pager.FromRecord + pager.RecordsPerPage - 1);
        batchData = jobStorageConnection.GetAllEntriesFromHash("batch:" + BatchId);
    }

#line default
#line hidden


#line 36 "..\..\Dashboard\SucceededJobs.cshtml"
  
    Layout = new LayoutPage(Html.BatchTitle(batchData));

#line default
#line hidden
WriteLiteral("\r\n");

WriteLiteral("<div class=\"row\">\r\n    <div class=\"col-md-3\">\r\n        ");

Write(Html.BatchSidebar());

WriteLiteral("\r\n    </div>\r\n    <div class=\"col-md-9\">\r\n        ");

Write(Html.BatchHeader(BatchId));

WriteLiteral("\r\n\r\n");



#line 47 "..\..\Dashboard\SucceededJobs.cshtml"
         if (total == 0)
        {

WriteLiteral("            <div class=\"alert alert-warning\">\r\n                No succeeded jobs or" +
" nested batches found for this batch.\r\n            </div>\r\n");



#line 52 "..\..\Dashboard\SucceededJobs.cshtml"
        }
        else
        {

#line default
#line hidden

#line 54 "..\..\Dashboard\SucceededJobs.cshtml"
       Write(Html.BatchJobList(pager, jobIds, batchIds));

#line default
#line hidden

#line 54 "..\..\Dashboard\SucceededJobs.cshtml"
                                                                     
        }

#line default
#line hidden
WriteLiteral("    </div>\r\n</div>");
        }
    }
}
