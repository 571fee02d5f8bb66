/*
 * Gives the dashboard a CSS label class for each batch state and, for awaiting states, an HTML
 * table of hints. GetStateLabelCssClass looks up a suffix through GetStateCssSuffix. Render builds
 * key/value hints from the state's antecedent and options and turns them into table rows.
 */
using System.Collections.Generic;
using System.Text;
using Hangfire.Annotations;
using Hangfire.Batches.States;
using Hangfire.Dashboard;

namespace Hangfire.Batches.Dashboard
{
	internal static class BatchStateRenderers
	{
		/// <summary>
		/// Filled once by the static constructor. Dictionary.Add throws on a duplicate key, so
		/// every registered state name must be distinct.
		/// </summary>
		private static readonly IDictionary<string, string> StateCssSuffixes
			= new Dictionary<string, string>();

		static BatchStateRenderers()
		{
			StateCssSuffixes.Add(BatchAwaitingState.StateName, "info");
			StateCssSuffixes.Add(BatchAwaitingJobState.StateName, "info");
			StateCssSuffixes.Add(BatchSucceededState.StateName, "success");
			StateCssSuffixes.Add(BatchCompletedState.StateName, "active");
			StateCssSuffixes.Add(BatchStartedState.StateName, "warning");
			StateCssSuffixes.Add(BatchDeletedState.StateName, "inactive");
		}

		public static string GetStateCssSuffix([CanBeNull] string stateName)
		{
			string result;

			// The null check is needed because TryGetValue throws on a null key. A name that is
			// not registered also yields null.
			if (stateName != null && StateCssSuffixes.TryGetValue(stateName, out result))
			{
				return result;
			}

			return null;
		}

		[CanBeNull]
		public static string GetStateLabelCssClass(
			this HtmlHelper html,
			[CanBeNull] string stateName)
		{
			var cssSuffix = GetStateCssSuffix(stateName);

			// For example, the succeeded state name maps to "success" and gives
			// "label-state-success". Without a suffix, no class is returned.
			if (!string.IsNullOrWhiteSpace(cssSuffix))
			{
				return "label-state-" + html.HtmlEncode(cssSuffix);
			}

			return null;
		}

		[CanBeNull]
		public static NonEscapedString Render([NotNull] RazorPage page, [NotNull] IBatchState state)
		{
			var hints = new Dictionary<string, string>();
			var html = page.Html;
			var awaitingState = state as BatchAwaitingState;

			if (awaitingState != null)
			{
				// Both the link target and its text are encoded here, because rows are later
				// appended as raw HTML.
				hints.Add(
					"Antecedent&nbsp;Batch",
					"<a href=\""
						+ html.HtmlEncode(
							page.Url.BatchDetails(awaitingState.ParentBatchId))
						+ "\">"
						+ html.HtmlEncode(awaitingState.ParentBatchId)
						+ "</a>");
				hints.Add(
					"Options",
					"<code>" + html.HtmlEncode(awaitingState.Options.ToString("G")) + "</code>");
			}

			var awaitingJobState = state as BatchAwaitingJobState;

			if (awaitingJobState != null)
			{
				hints.Add(
					"Antecedent&nbsp;Job",
					page.Html.JobIdLink(awaitingJobState.AntecedentId).ToString());
				hints.Add(
					"Options",
					"<code>" + html.HtmlEncode(awaitingJobState.Options.ToString("G")) + "</code>");
			}

			if (hints.Count > 0)
			{
				var builder = new StringBuilder();
				builder.Append("<table class=\"table batch-table-vertical table-condensed margin-bottom-0\">");
				builder.Append("<colgroup><col class=\"min-width\"><col></colgroup>");

				foreach (var hint in hints)
				{
					builder.Append("<tr>");
					// Keys and values go in unencoded, so the literal &nbsp; in the keys renders
					// as a space.
					builder.Append("<th>" + hint.Key + "</th>");
					builder.Append("<td>" + hint.Value + "</td>");
					builder.Append("</tr>");
				}

				builder.Append("</table>");

				return new NonEscapedString(builder.ToString());
			}

			// Any state other than the two awaiting types gets no hint table.
			return null;
		}
	}
}
