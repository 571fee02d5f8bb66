/*
 * Extension methods on the dashboard HtmlHelper that render batch-related markup: short batch ids
 * and links, the batch sidebar, the header and job-list partials, page titles and state labels.
 * The link helper reaches the helper's current page through a reflected private field to build
 * URLs. The title and subtitle helpers read the same "Description" entry so they complement each
 * other.
 */
namespace Hangfire.Batches.Dashboard
{
    using System;
    using System.Collections.Generic;    
    using System.Reflection;
    using System.Text;
    using Hangfire.Dashboard;

    internal static class HtmlHelperExtensions
    {
        /// <summary>
        /// Resolved once at type initialization; the private "_page" field is read by reflection
        /// because BatchIdLink needs the page's Url helper.
        /// </summary>
        private static readonly Type HtmlHelperType = Type.GetType("Hangfire.Dashboard.HtmlHelper, Hangfire.Core", false);
        private static readonly FieldInfo HtmlHelperPage = HtmlHelperType.GetTypeInfo().GetDeclaredField("_page");
        

        public static NonEscapedString BatchId(this HtmlHelper html, string batchId, bool shorten = true)
        {
            // A Guid id is cut to its first 8 characters plus an ellipsis when shortened; a
            // non-Guid id such as "42" renders as "#42". The text is encoded before being marked
            // as non-escaped.
            return new NonEscapedString(html.HtmlEncode(Guid.TryParse(batchId, out _) ? shorten ? batchId.Substring(0, 8) + "…" : batchId : "#" + batchId));
        }

        public static NonEscapedString BatchIdLink(this HtmlHelper helper, string batchId, bool shorten = true)
        {
            var page = HtmlHelperPage.GetValue(helper) as RazorPage;
            // Yields null when the field does not hold a RazorPage.
            if (page != null)
            {
                return helper.Raw(string.Format("<a href=\"{0}\">{1}</a>", helper.HtmlEncode(page.Url.BatchDetails(batchId)), helper.BatchId(batchId, shorten)));
            }

            return null;
        }

        public static NonEscapedString BatchSidebar(this HtmlHelper html)
        {
            return html.SidebarMenu(BatchesSidebarMenu.Items);
        }

        public static NonEscapedString BatchHeader(this HtmlHelper html, string batchId)
        {
            return html.RenderPartial(new _BatchHeader(batchId));
        }

        public static NonEscapedString BatchJobList(this HtmlHelper html, Pager pager, ICollection<string> jobIds, ICollection<string> batchIds)
        {
            return html.RenderPartial(new _BatchJobList(pager, jobIds, batchIds));
        }

        public static string BatchTitle(this HtmlHelper html, IDictionary<string, string> batchData)
        {
            string description;
            // A null hash, a missing key or a blank description all fall back to the generic
            // "Batch" title.
            if (batchData == null || !batchData.TryGetValue("Description", out description) ||
                    string.IsNullOrWhiteSpace(description))
            {
                return "Batch";
            }

            return description;
        }

        public static string BatchSubtitle(this HtmlHelper html, IDictionary<string, string> batchData)
        {
            string description;
            // Returns "Batch" only when the description is used as the title, so the word never
            // appears as both title and subtitle.
            if (batchData == null || !batchData.TryGetValue("Description", out description) ||
                    string.IsNullOrWhiteSpace(description))
            {
                return null;
            }

            return "Batch";
        }

        public static NonEscapedString BatchStateLabel(this HtmlHelper html, string stateName, bool hover = true)
        {
            var builder = new StringBuilder();
            var hoverClass = hover ? "label-hover" : null;
            builder.AppendLine("<span class=\"label label-default " + hoverClass + " " + BatchStateRenderers.GetStateLabelCssClass(html, stateName) + "\">");
            builder.AppendLine(html.HtmlEncode(stateName));
            builder.AppendLine("</span>");

            return new NonEscapedString(builder.ToString());
        }
    }
}
