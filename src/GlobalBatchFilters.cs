/*
 * Holds the process-wide job filter provider and batch filter collection, which Initialize sets
 * and which are read through properties that throw until then. Every access goes through one lock,
 * and Initialize also holds that lock while it registers the built-in batch filters.
 */
using System;
using Hangfire.Annotations;
using Hangfire.Batches;
using Hangfire.Batches.States;
using Hangfire.Common;

namespace Hangfire
{
    internal static class GlobalBatchFilters
    {
        private static readonly object SyncRoot = new object();

        private static BatchFilterCollection _batchFilters;
        private static IJobFilterProvider _jobFilters;
        /// <summary>
        /// Set in Initialize; until then both getters throw InvalidOperationException.
        /// </summary>
        private static bool _initialized;

        [NotNull]
        public static IJobFilterProvider JobFilters {
            get
            {
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    return _jobFilters;
                }
            }
            private set
            {
                lock (SyncRoot)
                {
                    _jobFilters = value;
                }
            }
        }

        [NotNull]
        public static BatchFilterCollection BatchFilters
        {
            get
            {
                lock (SyncRoot)
                {
                    EnsureInitialized();
                    return _batchFilters;
                }
            }
            private set
            {
                lock (SyncRoot)
                {
                    _batchFilters = value;
                }
            }
        }

        public static void Initialize([NotNull] IJobFilterProvider filterProvider, int maxListEntries)
        {
            if (filterProvider == null) throw new ArgumentNullException(nameof(filterProvider));

            lock (SyncRoot)
            {
                // The property setters take SyncRoot again, which does not block because C# locks
                // are re-entrant for the same thread.
                JobFilters = filterProvider;

                // Init batch filters
                BatchFilters = new BatchFilterCollection();
                // Calling Initialize again replaces both values with a fresh collection, so any
                // filters added to the earlier collection are dropped.
                _initialized = true;
                
                // Nine filters are registered in this order, and maxListEntries goes only to the
                // completed, succeeded and deleted state filters.
                BatchFilters.Add(new BatchContinuationsSupportAttribute());
                BatchFilters.Add(new BatchContinuationsForJobSupportAttribute());
                BatchFilters.Add(new BatchStartedState.Filter());
                BatchFilters.Add(new BatchCompletedState.Filter(maxListEntries));
                BatchFilters.Add(new BatchSucceededState.Filter(maxListEntries));
                BatchFilters.Add(new BatchAwaitingState.Filter());
                BatchFilters.Add(new BatchAwaitingJobState.Filter());
                BatchFilters.Add(new BatchDeletedState.Filter(maxListEntries));
                BatchFilters.Add(new BatchJobSupportAttribute.BatchFilter());
            }
        }

        private static void EnsureInitialized()
        {
            // Called only from the getters, while SyncRoot is held.
            if (!_initialized)
            {
                throw new InvalidOperationException("Batches are not initialized. Please use the `GlobalConfiguration.Configuration.UseBatches` method first.");
            }
        }
    }
}
