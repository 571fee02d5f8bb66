using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Batches.States;
using Hangfire.Common;
using Hangfire.Dashboard;
using Hangfire.Dashboard.Pages;
using Hangfire.Storage;
using Newtonsoft.Json;

namespace Hangfire.Batches.Dashboard
{
    [System.CodeDom.Compiler.GeneratedCode("RazorGenerator", "2.0.0.0")]
    internal class BatchDetailsPage : Hangfire.Dashboard.RazorPage
    {

public BatchDetailsPage(string batchId)
        {
            BatchId = batchId;
	}

public string BatchId { get; private set; }

public override void Execute()
{
WriteLiteral("\r\n");

              Dictionary<string, string> batch;
              List<IBatchState> batchStates;

              using (var connection = Storage.GetReadOnlyConnection())
              {
                  var jobStorageConnection = connection as JobStorageConnection;
                  batch = jobStorageConnection.GetAllEntriesFromHash("batch:" + BatchId);
                  batchStates = jobStorageConnection.GetBatchStates(BatchId);
              }

              var createdAt = batch?.ContainsKey("CreatedAt") == true
                  ? JobHelper.DeserializeNullableDateTime(batch["CreatedAt"])
                  : null;

              Layout = new  LayoutPage(Html.BatchTitle(batch));
WriteLiteral("\r\n<div");

WriteLiteral(" class=\"row\"");

WriteLiteral(">\r\n    <div");

WriteLiteral(" class=\"col-md-3\"");

WriteLiteral(">\r\n        ");

   Write(Html.BatchSidebar());

WriteLiteral("\r\n    </div>\r\n    <div");

WriteLiteral(" class=\"col-md-9\"");

WriteLiteral(">\r\n        ");

   Write(Html.BatchHeader(BatchId));

WriteLiteral("\r\n\r\n");

              var continuations = new List<Tuple<string, BatchContinuationOptions>>();
              var awaitingContinuations = new List<Tuple<string, BatchContinuationOptions>>();

              using (var connection = Storage.GetReadOnlyConnection())
              {
                  continuations.AddRange((connection.GetAllEntriesFromHash("batch:" + BatchId + ":continuations") ?? Enumerable.Empty<KeyValuePair<string, string>>()).Select(x => new Tuple<string, BatchContinuationOptions>(x.Key, (BatchContinuationOptions) Enum.Parse(typeof(BatchContinuationOptions), x.Value))));
                  var succeededContinuations = connection.GetAllItemsFromSet("batch:" + BatchId + ":continuations:succeeded");
                  var finishedContinuations = connection.GetAllItemsFromSet("batch:" + BatchId + ":continuations:finished");
                  continuations.AddRange(succeededContinuations.Select(x => new Tuple<string, BatchContinuationOptions>(x, BatchContinuationOptions.OnlyOnSucceededState)));
                  continuations.AddRange(finishedContinuations.Select(x => new Tuple<string, BatchContinuationOptions>(x, BatchContinuationOptions.OnAnyFinishedState)));

                  awaitingContinuations.AddRange((connection.GetAllEntriesFromHash("batch:" + BatchId + ":continunations:finished:jobs") ?? Enumerable.Empty<KeyValuePair<string, string>>()).Select(x => new Tuple<string, BatchContinuationOptions>(x.Key, BatchContinuationOptions.OnAnyFinishedState)));
                  awaitingContinuations.AddRange((connection.GetAllEntriesFromHash("batch:" + BatchId + ":continunations:succeeded:jobs") ?? Enumerable.Empty<KeyValuePair<string, string>>()).Select(x => new Tuple<string, BatchContinuationOptions>(x.Key, BatchContinuationOptions.OnlyOnSucceededState)));
                  awaitingContinuations.AddRange((connection.GetAllEntriesFromHash("batch:" + BatchId + ":continunations:jobs") ?? Enumerable.Empty<KeyValuePair<string, string>>()).Select(x => new Tuple<string, BatchContinuationOptions>(x.Key, (BatchContinuationOptions) JsonConvert.DeserializeObject<AwaitingBatchContinuationSupport.Continuation>(x.Value, new JsonSerializerSettings { TypeNameHandling = TypeNameHandling.Auto }).Options)));
              }
            
   if (continuations.Count > 0)
   {

WriteLiteral("            ");

WriteLiteral("<h");

WriteLiteral("3");

WriteLiteral(">Batch Continuations");

WriteLiteral("</h");

WriteLiteral("3");

WriteLiteral(">\r\n");

WriteLiteral("            ");

WriteLiteral("<table");

WriteLiteral(" class=\"table\"");

WriteLiteral(">\n                ");

WriteLiteral("<thead");

WriteLiteral(">\n                ");

WriteLiteral("<tr");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">Id");

WriteLiteral("</th");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">Condition");

WriteLiteral("</th");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">State");

WriteLiteral("</th");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(">Description");

WriteLiteral("</th");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(" class=\"align-right\"");

WriteLiteral(">Created");

WriteLiteral("</th");

WriteLiteral(">\n                ");

WriteLiteral("</tr");

WriteLiteral(">\n                ");

WriteLiteral("</thead");

WriteLiteral(">\n                ");

WriteLiteral("<tbody");

WriteLiteral(">\n");

       foreach (var item in continuations)
       {
           var continuationId = item.Item1;
           var continuationCondition = item.Item2;

           Dictionary<string, string> continuation;
           IBatchState state;
           DateTime? continuationCreatedAt = null;

           using (var connection = Storage.GetReadOnlyConnection())
           {
               continuation = connection.GetAllEntriesFromHash("batch:" + continuationId);
               state = connection.GetBatchState(continuationId);

               if (continuation != null)
               {
                   continuationCreatedAt = JobHelper.DeserializeNullableDateTime(continuation.ContainsKey("CreatedAt") ? continuation["CreatedAt"] : null);
               }
           }
        
WriteLiteral("                    <tr>\r\n");

                        if (continuation == null)
                        {
                          
WriteLiteral("                            ");

WriteLiteral("<td");

WriteLiteral(" colspan=\"5\"");

WriteLiteral("><em>");

WriteLiteral("Batch \"");

                                                   Write(continuationId);

WriteLiteral("\" has already expired.");

WriteLiteral("</em>");

WriteLiteral("</td>\r\n");

                        }
                        else
                        {
                          
WriteLiteral("                            ");

WriteLiteral("<td");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">\r\n                                ");

WriteLiteral("<a");

WriteLiteral(" href=\"");

                                       Write(Url.BatchDetails(continuationId));

WriteLiteral("\"");

WriteLiteral(">");

                                       Write(Html.BatchId(continuationId, true));

WriteLiteral("</a>\r\n                            ");

WriteLiteral("</td>\r\n");

                          
WriteLiteral("                            ");

WriteLiteral("<td");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">\r\n                                ");

WriteLiteral("<code");

WriteLiteral(">");

                            Write(continuationCondition.ToString("G"));

WriteLiteral("</code");

WriteLiteral(">\r\n                            ");

WriteLiteral("</td>\r\n");

                          
WriteLiteral("                            ");

WriteLiteral("<td");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">\r\n                                ");

                           Write(Html.BatchStateLabel(state.Name, false));

WriteLiteral("\r\n                            ");

WriteLiteral("</td>\r\n");

                          
WriteLiteral("                            ");

WriteLiteral("<td");

WriteLiteral(">\r\n");

                               if (continuation.ContainsKey("Description") && !String.IsNullOrWhiteSpace(continuation["Description"]))
                               {
                                 
WriteLiteral("                                    ");

WriteLiteral(" ");

                               Write(continuation["Description"]);

WriteLiteral("\r\n");

                               }
                               else
                               {
                                 
WriteLiteral("                                    ");

WriteLiteral("<em>");

WriteLiteral("No description");

WriteLiteral("</em>\r\n");

                               }
                              
WriteLiteral("                            ");

WriteLiteral("</td>\r\n");

                          
WriteLiteral("                            ");

WriteLiteral("<td");

WriteLiteral(" class=\"align-right\"");

WriteLiteral(">\r\n");

                                if (continuationCreatedAt.HasValue)
                                {
                                  
                               Write(Html.RelativeTime(continuationCreatedAt.Value));

                                }
                                else
                                {
                                  
WriteLiteral("                                    ");

WriteLiteral("<em>");

WriteLiteral("N/A");

WriteLiteral("</em>\r\n");

                                }
                              
WriteLiteral("                            ");

WriteLiteral("</td>\r\n");

                        }
                      
WriteLiteral("                    ");

WriteLiteral("</tr>\r\n");

       }
            
WriteLiteral("                ");

WriteLiteral("</tbody>\r\n            ");

WriteLiteral("</table>\r\n");

   }

WriteLiteral("\r\n");

   if (awaitingContinuations.Count > 0)
   {

WriteLiteral("        ");

WriteLiteral("<h");

WriteLiteral("3");

WriteLiteral(">Job Continuations");

WriteLiteral("</h");

WriteLiteral("3");

WriteLiteral(">\r\n");

WriteLiteral("        ");

WriteLiteral("<table");

WriteLiteral(" class=\"table\"");

WriteLiteral(">\n            ");

WriteLiteral("<thead");

WriteLiteral(">\n                ");

WriteLiteral("<tr");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">Id");

WriteLiteral("</th");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">Condition");

WriteLiteral("</th");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">State");

WriteLiteral("</th");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(">Job");

WriteLiteral("</th");

WriteLiteral(">\n                    ");

WriteLiteral("<th");

WriteLiteral(" class=\"align-right\"");

WriteLiteral(">Created");

WriteLiteral("</th");

WriteLiteral(">\n                ");

WriteLiteral("</tr");

WriteLiteral(">\n            ");

WriteLiteral("</thead");

WriteLiteral(">\n            ");

WriteLiteral("<tbody");

WriteLiteral(">\n");

       foreach (var item in awaitingContinuations)
       {
           var continuationId = item.Item1;
           var continuationCondition = item.Item2;

           JobData jobData;
           DateTime? continuationCreatedAt = null;

           using (var connection = Storage.GetReadOnlyConnection())
           {
               jobData = connection.GetJobData(continuationId);

               if (jobData != null)
               {
                   continuationCreatedAt = jobData.CreatedAt;
               }
           }
        
WriteLiteral("                <tr>\r\n");

                        if (jobData == null)
                        {
                          
WriteLiteral("                        ");

WriteLiteral("<td");

WriteLiteral(" colspan=\"5\"");

WriteLiteral("><em>");

WriteLiteral("Job \"");

                                       Write(continuationId);

WriteLiteral("\" has already expired.");

WriteLiteral("</em>");

WriteLiteral("</td>\r\n");

                        }
                        else
                        {
                          
WriteLiteral("                        ");

WriteLiteral("<td");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">\r\n                            ");

                       Write(Html.JobIdLink(continuationId));

WriteLiteral("\r\n                        ");

WriteLiteral("</td>\r\n");

                          
WriteLiteral("                        ");

WriteLiteral("<td");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">\r\n                            ");

WriteLiteral("<code");

WriteLiteral(">");

                        Write(continuationCondition.ToString("G"));

WriteLiteral("</code");

WriteLiteral(">\r\n                        ");

WriteLiteral("</td>\r\n");

                          
WriteLiteral("                        ");

WriteLiteral("<td");

WriteLiteral(" class=\"min-width\"");

WriteLiteral(">\r\n                            ");

                       Write(Html.StateLabel(jobData.State));

WriteLiteral("\r\n                        ");

WriteLiteral("</td>\r\n");

                          
WriteLiteral("                        ");

WriteLiteral("<td");

WriteLiteral(">\r\n                            ");

                       Write(Html.JobNameLink(continuationId, jobData.Job));

WriteLiteral("\r\n                        ");

WriteLiteral("</td>\r\n");

                          
WriteLiteral("                        ");

WriteLiteral("<td");

WriteLiteral(" class=\"align-right\"");

WriteLiteral(">\r\n");

                            if (continuationCreatedAt.HasValue)
                            {
                              
                           Write(Html.RelativeTime(continuationCreatedAt.Value));

                            }
                            else
                            {
                              
WriteLiteral("                                ");

WriteLiteral("<em>");

WriteLiteral("N/A");

WriteLiteral("</em>\r\n");

                            }
                          
WriteLiteral("                        ");

WriteLiteral("</td>\r\n");

                        }
                      
WriteLiteral("                ");

WriteLiteral("</tr>\r\n");

       }
            
WriteLiteral("            ");

WriteLiteral("</tbody>\r\n        ");

WriteLiteral("</table>\r\n");

   }

WriteLiteral("\r\n    ");

WriteLiteral("<h");

WriteLiteral("3");

WriteLiteral(">\r\n");

       if (!IsReadOnly && batchStates.Count > 0 && !batchStates[0].IsFinal)
       {
        
WriteLiteral("            ");

WriteLiteral("<span");

WriteLiteral(" class=\"pull-right\"");

WriteLiteral(">\r\n                ");

WriteLiteral("<button");

WriteLiteral(" class=\"btn btn-sm btn-death\"");

WriteLiteral(" data-ajax=\"");

                Write(Url.To("/batches/actions/cancel/" + BatchId));

WriteLiteral("\"");

WriteLiteral(" data-confirm=\"");

WriteLiteral("Are you sure you want to CANCEL a batch?");

WriteLiteral("\" data-loading-text=\"");

WriteLiteral("Canceling...");

WriteLiteral("\"");

WriteLiteral(">Cancel</");

WriteLiteral("button");

WriteLiteral(">\r\n            ");

WriteLiteral("</span>\r\n");

       }

WriteLiteral("\r\n        States\r\n    ");

WriteLiteral("</h");

WriteLiteral("3");

WriteLiteral(">\r\n");

       var i = 0;

        batchStates.Add(new BatchCreatedState
        {
            CreatedAt = createdAt.GetValueOrDefault(),
        });

        foreach (var state in batchStates)
        {
            var cssSuffix = i == 0 ? BatchStateRenderers.GetStateCssSuffix(state.Name) : null;

                WriteLiteral("                ");

WriteLiteral("<div");

WriteLiteral(" class=\"state-card ");

                Write(cssSuffix != null ? "state-card-state-" + cssSuffix : null);

WriteLiteral("\"");

WriteLiteral(">\r\n                    ");

WriteLiteral("<h");

WriteLiteral("4");

WriteLiteral(" class=\"state-card-title\"");

WriteLiteral(">\r\n                        ");

WriteLiteral("<small");

WriteLiteral(" class=\"pull-right text-muted\"");

WriteLiteral(">\r\n");

                                if (i == batchStates.Count - 1)
                                {
                                  
                               Write(Html.RelativeTime(state.CreatedAt));

                                }
                                else
                                {
                                  var clarifyingText = Html.ToHumanDuration(state.CreatedAt - batchStates[i + 1].CreatedAt, true);

                                  if (i == 0)
                                  {
                                  
WriteLiteral("                                    ");

WriteLiteral(" ");

                               Write(Html.RelativeTime(state.CreatedAt));

WriteLiteral(" (");

                                                               Write(clarifyingText);

WriteLiteral(")\r\n");

                                  }
                                  else
                                  {
                                  
WriteLiteral("                                    ");

WriteLiteral("<span");

WriteLiteral(" data-moment-title=\"");

                                  Write(JobHelper.ToTimestamp(state.CreatedAt));

WriteLiteral("\"");

WriteLiteral(">");

                                                                                          Write(clarifyingText);

WriteLiteral("</span>\r\n");

                                  }
                                }
                              
WriteLiteral("                        ");

WriteLiteral("</small>\r\n\r\n                        ");

                   Write(state.Name);

WriteLiteral("\r\n                    ");

WriteLiteral("</h");

WriteLiteral("4");

WriteLiteral(">\r\n                    \r\n");

                    if (!String.IsNullOrWhiteSpace(state.Reason))
                    {
                      
WriteLiteral("                        ");

WriteLiteral("<p");

WriteLiteral(" class=\"state-card-text text-muted\"");

WriteLiteral(">");

                       Write(state.Reason);

WriteLiteral("</p>\r\n");

                    }
                  
WriteLiteral("                    \r\n");

                     var stateContent = BatchStateRenderers.Render(this, state);
                  
WriteLiteral("                    \r\n");

                    if (stateContent != null)
                    {
                      
WriteLiteral("                        ");

WriteLiteral("<div");

WriteLiteral(" class=\"state-card-body\"");

WriteLiteral(">\r\n                            ");

                       Write(stateContent);

WriteLiteral("\r\n                        ");

WriteLiteral("</div>\r\n");

                    }
                  
WriteLiteral("                ");

WriteLiteral("</div>\r\n");

            i++;
        }
          
WriteLiteral("    ");

WriteLiteral("</div>\r\n");

WriteLiteral("</div>\r\n\r\n");

}
    }
}
