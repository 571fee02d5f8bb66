namespace Hangfire.Batches.Dashboard 
{
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Text.RegularExpressions;
    using Hangfire.Batches.States;
    using Hangfire.Common;
    using Hangfire.Dashboard;
    using Hangfire.Dashboard.Pages;
    using Hangfire.States;
    using Hangfire.Storage;
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("RazorGenerator", "2.0.0.0")]
    internal class _BatchHeader : RazorPage
    {
        
#line 5 "..\..\Dashboard\_BatchHeader.cshtml"
 
    public _BatchHeader(string batchId)
    {
        BatchId = batchId;
    }

    public string BatchId { get; private set; }

#line default
#line hidden

        public override void Execute()
        {
WriteLiteral("\r\n");

WriteLiteral("\r\n");



#line 12 "..\..\Dashboard\_BatchHeader.cshtml"
  
    long createdCount, pendingCount, 
         processingCount, succeededCount,
         finishedCount,
         totalCount;
    Dictionary<string, string> batchData;
    TimeSpan ttl;
    IBatchState parentState = null;

    using (var connection = Storage.GetReadOnlyConnection())
    {
        var jobStorageConnection = connection as JobStorageConnection;
        createdCount = jobStorageConnection.GetSetCount("batch:" + BatchId + ":created") +
                         jobStorageConnection.GetSetCount("batch:" + BatchId + ":created:batches");

        pendingCount = jobStorageConnection.GetSetCount("batch:" + BatchId + ":pending") +
                         jobStorageConnection.GetSetCount("batch:" + BatchId + ":pending:batches");

        processingCount = jobStorageConnection.GetSetCount("batch:" + BatchId + ":processing") +
                            jobStorageConnection.GetSetCount("batch:" + BatchId + ":processing:batches");

        succeededCount = jobStorageConnection.GetSetCount("batch:" + BatchId + ":succeeded") +
                           jobStorageConnection.GetSetCount("batch:" + BatchId + ":succeeded:batches");

        finishedCount = jobStorageConnection.GetSetCount("batch:" + BatchId + ":finished") +
                           jobStorageConnection.GetSetCount("batch:" + BatchId + ":finished:batches");

        totalCount = createdCount + pendingCount +
                     processingCount + succeededCount + finishedCount;
        batchData = jobStorageConnection.GetAllEntriesFromHash("batch:" + BatchId);
        ttl = jobStorageConnection.GetHashTtl("batch:" + BatchId);
        if (batchData != null && batchData.ContainsKey("ParentId"))
        {
            parentState = jobStorageConnection.GetBatchState(batchData["ParentId"]);
        }
    }

    DateTime? createdAt = JobHelper.DeserializeNullableDateTime(
        batchData != null && batchData.ContainsKey("CreatedAt")
            ? batchData["CreatedAt"]
            : null);

#line default
#line hidden
WriteLiteral("\r\n<h1 class=\"page-header\">");

Write(Html.BatchTitle(batchData));

WriteLiteral(" <small>");

Write(Html.BatchSubtitle(batchData));

WriteLiteral("</small></h1>\r\n\r\n");



#line 62 "..\..\Dashboard\_BatchHeader.cshtml"
 if (ttl > TimeSpan.Zero)
{
    DateTime ttlExpire = DateTime.UtcNow.Add(ttl);

#line default
#line hidden
WriteLiteral("    <div class=\"alert alert-info\">\r\n        <strong>The batch is finished</strong>.\r\n" +
"        It will be removed automatically <em><abbr data-moment=\"");



#line 66 "..\..\Dashboard\_BatchHeader.cshtml"
                                                         Write(JobHelper.ToTimestamp(ttlExpire));

#line default
#line hidden
WriteLiteral("\">");



#line 66 "..\..\Dashboard\_BatchHeader.cshtml"
                                                                                      Write(ttlExpire);

#line default
#line hidden
WriteLiteral("</abbr></em>.\r\n    </div>\r\n");



#line 68 "..\..\Dashboard\_BatchHeader.cshtml"
}

#line default
#line hidden
WriteLiteral("\r\n<table class=\"table batch-table-vertical\">\r\n    <colgroup>\r\n        <col class=\"widt" +
"h-20\">\r\n        <col>\r\n    </colgroup>\r\n    <tr>\r\n        <th>Id</th>\r\n   " +
"     <td>");



#line 79 "..\..\Dashboard\_BatchHeader.cshtml"
       Write(BatchId);

#line default
#line hidden
WriteLiteral("</td>\r\n    </tr>\r\n");



#line 81 "..\..\Dashboard\_BatchHeader.cshtml"
    if (batchData != null)
    {
        if (batchData.ContainsKey("Description") && !String.IsNullOrWhiteSpace(batchData["Description"]))
        {

#line default
#line hidden
WriteLiteral("            <tr>\r\n                <th>Description</th>\r\n                <td>\r\n    " +
"                ");



#line 87 "..\..\Dashboard\_BatchHeader.cshtml"
                Write(batchData["Description"]);

#line default
#line hidden
WriteLiteral("\r\n                </td>\r\n            </tr>\r\n");



#line 90 "..\..\Dashboard\_BatchHeader.cshtml"
        }

        if (batchData.ContainsKey("ParentId"))
        {

#line default
#line hidden
WriteLiteral("            <tr>\r\n                <th>Parent</th>\r\n                <td>\r\n");



#line 95 "..\..\Dashboard\_BatchHeader.cshtml"
                     if (parentState != null)
                    {

#line default
#line hidden

#line 97 "..\..\Dashboard\_BatchHeader.cshtml"
                   Write(Html.BatchStateLabel(parentState.Name, false));

#line default
#line hidden

#line 98 "..\..\Dashboard\_BatchHeader.cshtml"
                    }

#line default
#line hidden
WriteLiteral("                    &nbsp;\r\n                    ");



#line 100 "..\..\Dashboard\_BatchHeader.cshtml"
               Write(Html.BatchIdLink(batchData["ParentId"], false));

#line default
#line hidden
WriteLiteral("\r\n                </td>\r\n            </tr>\r\n");



#line 103 "..\..\Dashboard\_BatchHeader.cshtml"
        }

#line default
#line hidden
WriteLiteral("        <tr>\r\n            <th>Progress</th>\r\n            <td>\r\n                <d" +
"iv class=\"progress margin-bottom-0 ");



#line 107 "..\..\Dashboard\_BatchHeader.cshtml"
                                  Write(pendingCount > 0 || processingCount > 0 ? "progress-striped active" : null);

#line default
#line hidden
WriteLiteral("\">\r\n");



#line 108 "..\..\Dashboard\_BatchHeader.cshtml"
                           
                                var succeeded = ((double)succeededCount / totalCount * 100).ToString(CultureInfo.InvariantCulture);
                                var finished = ((double)finishedCount / totalCount * 100).ToString(CultureInfo.InvariantCulture);
                                var processing = ((double)processingCount / totalCount * 100).ToString(CultureInfo.InvariantCulture);
                            

WriteLiteral("                    <div title=\"");



#line 112 "..\..\Dashboard\_BatchHeader.cshtml"
                           Write(succeededCount);

#line default
#line hidden
WriteLiteral(" item(s) succeeded\" class=\"batch-progress progress-bar progress-bar-success\" role=" +
"\"progressbar\" aria-valuenow=\"");



#line 112 "..\..\Dashboard\_BatchHeader.cshtml"
                                                                                                                                                        Write(succeeded);

#line default
#line hidden
WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                        <span class=\"sr" +
"-only\">");



#line 113 "..\..\Dashboard\_BatchHeader.cshtml"
                                           Write(succeeded);

#line default
#line hidden
WriteLiteral("% Succeeded</span>\r\n                    </div>\r\n                    <div title" +
"=\"");



#line 115 "..\..\Dashboard\_BatchHeader.cshtml"
                   Write(finishedCount);

#line default
#line hidden
WriteLiteral(" item(s) finished\" class=\"batch-progress progress-bar progress-bar-finished\" role" +
"=\"progressbar\" aria-valuenow=\"");



#line 115 "..\..\Dashboard\_BatchHeader.cshtml"
                                                                                                                                                        Write(finished);

#line default
#line hidden
WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                        <span class=\"sr" +
"-only\">");



#line 116 "..\..\Dashboard\_BatchHeader.cshtml"
                                           Write(finished);

#line default
#line hidden
WriteLiteral("% Finished</span>\r\n                    </div>\r\n                    <div title" +
"=\"");



#line 118 "..\..\Dashboard\_BatchHeader.cshtml"
                   Write(processingCount);

#line default
#line hidden
WriteLiteral(" item(s) processing\" class=\"batch-progress progress-bar progress-bar-warning progre" +
"ss-bar-striped\" role=\"progressbar\" aria-valuenow=\"");



#line 118 "..\..\Dashboard\_BatchHeader.cshtml"
                                                                                                                                                                                 Write(processing);

#line default
#line hidden
WriteLiteral("\" aria-valuemin=\"0\" aria-valuemax=\"100\">\r\n                        <span class=\"sr" +
"-only\">");



#line 119 "..\..\Dashboard\_BatchHeader.cshtml"
                                           Write(processing);

#line default
#line hidden
WriteLiteral("% Processing</span>\r\n                    </div>\r\n                </div>\r\n   " +
"         </td>\r\n        </tr>\r\n");



#line 124 "..\..\Dashboard\_BatchHeader.cshtml"
        if (createdAt.HasValue)
        {

#line default
#line hidden
WriteLiteral("            <tr>\r\n                <th>Created</th>\r\n                <td>\r\n            " +
"        ");



#line 129 "..\..\Dashboard\_BatchHeader.cshtml"
                Write(Html.RelativeTime(createdAt.Value));

#line default
#line hidden
WriteLiteral("\r\n                </td>\r\n            </tr>\r\n");



#line 132 "..\..\Dashboard\_BatchHeader.cshtml"
        }
    }

#line default
#line hidden
WriteLiteral("</table>\r\n\r\n<ul class=\"nav nav-tabs nav-justified margin-bottom-20p\">\r\n    <li role=\"" +
"presentation\" class=\"");



#line 137 "..\..\Dashboard\_BatchHeader.cshtml"
                     Write(Regex.IsMatch(RequestPath, "/batches/[^/]+$") ? "active" : null);

#line default
#line hidden
WriteLiteral("\">\r\n        <a href=\"");



#line 138 "..\..\Dashboard\_BatchHeader.cshtml"
             Write(Url.To("/batches/" + BatchId));

#line default
#line hidden
WriteLiteral("\">Details</a>\r\n    </li>\r\n    <li role=\"presentation\" class=\"");



#line 140 "..\..\Dashboard\_BatchHeader.cshtml"
                         Write(Regex.IsMatch(RequestPath, "/batches/.+/created") ? "active" : null);

#line default
#line hidden
WriteLiteral("\">\r\n        <a href=\"");



#line 141 "..\..\Dashboard\_BatchHeader.cshtml"
             Write(Url.To("/batches/" + BatchId + "/created"));

#line default
#line hidden
WriteLiteral("\">\r\n            Created <span class=\"metric metric-default");



#line 142 "..\..\Dashboard\_BatchHeader.cshtml"
                                          Write(createdCount > 0 ? " highlighted" : null);

#line default
#line hidden
WriteLiteral("\">");



#line 142 "..\..\Dashboard\_BatchHeader.cshtml"
                                                                                         Write(createdCount);

#line default
#line hidden
WriteLiteral("</span>\r\n        </a>\r\n    </li>\r\n    <li role=\"presentation\" class=\"");



#line 145 "..\..\Dashboard\_BatchHeader.cshtml"
                         Write(Regex.IsMatch(RequestPath, "/batches/.+/pending") ? "active" : null);

#line default
#line hidden
WriteLiteral("\">\r\n        <a href=\"");



#line 146 "..\..\Dashboard\_BatchHeader.cshtml"
             Write(Url.To("/batches/" + BatchId + "/pending"));

#line default
#line hidden
WriteLiteral("\">\r\n            Pending <span class=\"metric ");



#line 147 "..\..\Dashboard\_BatchHeader.cshtml"
                                     Write(pendingCount > 0 ? "metric-info" + (processingCount == 0 ? " highlighted" : null) : "metric-default");

#line default
#line hidden
WriteLiteral("\">");



#line 147 "..\..\Dashboard\_BatchHeader.cshtml"
                                                                                                                                                                                                                                                       Write(pendingCount);

#line default
#line hidden
WriteLiteral("</span>\r\n        </a>\r\n    </li>\r\n    <li role=\"presentation\" class=\"");



#line 150 "..\..\Dashboard\_BatchHeader.cshtml"
                         Write(Regex.IsMatch(RequestPath, "/batches/.+/processing") ? "active" : null);

#line default
#line hidden
WriteLiteral("\">\r\n        <a href=\"");



#line 151 "..\..\Dashboard\_BatchHeader.cshtml"
             Write(Url.To("/batches/" + BatchId + "/processing"));

#line default
#line hidden
WriteLiteral("\">\r\n            Processing <span class=\"metric ");



#line 152 "..\..\Dashboard\_BatchHeader.cshtml"
                                        Write(processingCount > 0 ? "metric-warning highlighted" : "metric-default");

#line default
#line hidden
WriteLiteral("\">");



#line 152 "..\..\Dashboard\_BatchHeader.cshtml"
                                                                                                                                                                                                                                               Write(processingCount);

#line default
#line hidden
WriteLiteral("</span>\r\n        </a>\r\n    </li>\r\n    <li role=\"presentation\" class=\"");



#line 155 "..\..\Dashboard\_BatchHeader.cshtml"
                         Write(Regex.IsMatch(RequestPath, "/batches/.+/succeeded") ? "active" : null);

#line default
#line hidden
WriteLiteral("\">\r\n        <a href=\"");



#line 156 "..\..\Dashboard\_BatchHeader.cshtml"
             Write(Url.To("/batches/" + BatchId + "/succeeded"));

#line default
#line hidden
WriteLiteral("\">\r\n            Succeeded <span class=\"metric ");



#line 157 "..\..\Dashboard\_BatchHeader.cshtml"
                                       Write(succeededCount > 0 && finishedCount == 0 ? "metric-success" : "metric-default");

#line default
#line hidden
WriteLiteral("\">");



#line 157 "..\..\Dashboard\_BatchHeader.cshtml"
                                                                                                                                                                                                                                        Write(succeededCount);

#line default
#line hidden
WriteLiteral("</span>\r\n        </a>\r\n    </li>\r\n    <li role=\"presentation\" class=\"");



#line 160 "..\..\Dashboard\_BatchHeader.cshtml"
                         Write(Regex.IsMatch(RequestPath, "/batches/.+/finished") ? "active" : null);

#line default
#line hidden
WriteLiteral("\">\r\n        <a href=\"");



#line 161 "..\..\Dashboard\_BatchHeader.cshtml"
             Write(Url.To("/batches/" + BatchId + "/finished"));

#line default
#line hidden
WriteLiteral("\">\r\n            Finished <span class=\"metric metric-default\">");



#line 162 "..\..\Dashboard\_BatchHeader.cshtml"
                                                Write(finishedCount);

#line default
#line hidden
WriteLiteral("</span>\r\n        </a>\r\n    </li>\r\n</ul>\r\n");
        }
    }
}
