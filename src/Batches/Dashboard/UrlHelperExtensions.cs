/*
 * Builds the dashboard link to one batch's details page from its identifier.
 */
namespace Hangfire.Batches.Dashboard
{
    using Hangfire.Dashboard;

    internal static class UrlHelperExtensions
    {
        public static string BatchDetails(this UrlHelper url, string batchId)
        {
            // For example, batch id "42" is passed to url.To as "/batches/42".
            return url.To("/batches/" + batchId);
        }
    }
}
