/*
 * Gives static entry points for starting, attaching to, cancelling and chaining batches, each of
 * which checks its arguments and forwards the call to the client returned by ClientFactory. By
 * default that client is one BatchJobClient, built lazily on first use and shared afterwards.
 * Assigning ClientFactory replaces it, and assigning null restores the default. The
 * ContinueJobWith overloads fill in missing options and description and funnel into the last
 * overload, which is the only one of them that checks arguments.
 */
using System;
using Hangfire.Annotations;
using Hangfire.Batches;

namespace Hangfire
{
    public static class BatchJob
    {
        /// <summary>
        /// Guards reads and writes of _clientFactory so that a replaced factory is seen
        /// consistently across threads.
        /// </summary>
        private static readonly object ClientFactoryLock = new object();

        /// <summary>
        /// PublicationOnly lets racing threads each build a client but publishes only one of them.
        /// An exception from construction is not cached, so a call that fails before batches are
        /// initialized can succeed on a later call. That early call fails because the default
        /// constructor reads GlobalBatchFilters.JobFilters, which throws until Initialize runs. The
        /// cached client keeps whatever JobStorage.Current was when it was first built.
        /// </summary>
        private static readonly Lazy<IBatchJobClient> CachedClient = new Lazy<IBatchJobClient>(
            () => new BatchJobClient(),
            System.Threading.LazyThreadSafetyMode.PublicationOnly);

        private static readonly Func<IBatchJobClient> DefaultFactory = () => CachedClient.Value;

        private static Func<IBatchJobClient> _clientFactory;

        internal static Func<IBatchJobClient> ClientFactory
        {
            get
            {
                lock (ClientFactoryLock)
                {
                    // A null field means no override, so the shared cached client is used.
                    return _clientFactory ?? DefaultFactory;
                }
            }
            set
            {
                lock (ClientFactoryLock)
                {
                    _clientFactory = value;
                }
            }
        }

        public static string StartNew(
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            [CanBeNull] string description = null)
        {
            if (createAction == null) throw new ArgumentNullException(nameof(createAction));

            // The factory is invoked on every call, so a custom factory decides whether clients
            // are shared or created fresh each time.
            return ClientFactory().StartNew(createAction, description);
        }

        public static bool Attach([NotNull] string batchId, [NotNull, InstantHandle] Action<IBatchAction> attachAction)
        {
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));
            if (attachAction == null) throw new ArgumentNullException(nameof(attachAction));

            return ClientFactory().Attach(batchId, attachAction);
        }

        public static bool Cancel([NotNull] string batchId)
        {
            if (batchId == null) throw new ArgumentNullException(nameof(batchId));

            return ClientFactory().Cancel(batchId);
        }

        public static string ContinueBatchWith(
            [NotNull] string antecedentId,
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            [CanBeNull] string description = null,
            BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            if (antecedentId == null) throw new ArgumentNullException(nameof(antecedentId));
            if (createAction == null) throw new ArgumentNullException(nameof(createAction));

            return ClientFactory().ContinueBatchWith(antecedentId, createAction, description, options);
        }

        public static string ContinueJobWith(
            [NotNull] string antecedentId,
            [NotNull, InstantHandle] Action<IBatchAction> createAction)
        {
            // Passes through the description overload, ending with OnlyOnSucceededState and a null
            // description.
            return ContinueJobWith(antecedentId, createAction, null);
        }

        public static string ContinueJobWith(
            [NotNull] string antecedentId,
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            [CanBeNull] string description)
        {
            return ContinueJobWith(antecedentId, createAction, JobContinuationOptions.OnlyOnSucceededState, description);
        }

        public static string ContinueJobWith(
            [NotNull] string antecedentId,
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            JobContinuationOptions options)
        {
            return ContinueJobWith(antecedentId, createAction, options, null);
        }

        public static string ContinueJobWith(
            [NotNull] string antecedentId,
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            JobContinuationOptions options, [CanBeNull] string description)
        {
            if (antecedentId == null) throw new ArgumentNullException(nameof(antecedentId));
            if (createAction == null) throw new ArgumentNullException(nameof(createAction));

            return ClientFactory().ContinueJobWith(antecedentId, createAction, options, description);
        }
    }
}
