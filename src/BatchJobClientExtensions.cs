/*
 * Turns the convenience operations into calls to IBatchJobClient.Create, each with a chosen
 * initial batch state. StartNew uses BatchStartedState, ContinueBatchWith uses BatchAwaitingState
 * on another batch, and ContinueJobWith uses BatchAwaitingJobState on a background job. Only the
 * client argument is checked here; every other argument reaches Create unchanged.
 */
using System;
using Hangfire.Annotations;
using Hangfire.States;

namespace Hangfire
{
    public static class BatchJobClientExtensions
    {
        public static string Create(
            [NotNull] this IBatchJobClient client, 
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            [NotNull] Batches.States.IBatchState state)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));

            // Passes a null description, so when the client is a BatchJobClient no description is
            // stored.
            return client.Create(createAction, state, null);
        }

        public static string StartNew(
            [NotNull] this IBatchJobClient client,
            [NotNull, InstantHandle] Action<IBatchAction> createAction, 
            [CanBeNull] string description = null)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));

            return client.Create(createAction, new Batches.States.BatchStartedState(), description);
        }

        public static string ContinueBatchWith(
            [NotNull] this IBatchJobClient client, 
            [NotNull] string batchId, 
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            [CanBeNull] string description = null,
            Batches.BatchContinuationOptions options = Batches.BatchContinuationOptions.OnlyOnSucceededState)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));

            // The antecedent batch ID and the options travel inside the initial state, and the
            // returned ID is the new continuation batch's own.
            return client.Create(createAction, new Batches.States.BatchAwaitingState(batchId, options), description);
        }

        public static string ContinueJobWith(
            [NotNull] this IBatchJobClient client,
            [NotNull] string jobId,
            [NotNull, InstantHandle] Action<IBatchAction> createAction)
        {
            // The overloads chain so that a missing description becomes null and missing options
            // become OnlyOnSucceededState. All of them end in the five-argument overload, the only
            // one that checks client.
            return ContinueJobWith(client, jobId, createAction, null);
        }

        public static string ContinueJobWith(
            [NotNull] this IBatchJobClient client,
            [NotNull] string jobId,
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            [CanBeNull] string description)
        {
            return ContinueJobWith(client, jobId, createAction, JobContinuationOptions.OnlyOnSucceededState, description);
        }

        public static string ContinueJobWith(
            [NotNull] this IBatchJobClient client,
            [NotNull] string jobId,
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            JobContinuationOptions options)
        {
            return ContinueJobWith(client, jobId, createAction, options, null);
        }

        public static string ContinueJobWith(
            [NotNull] this IBatchJobClient client, 
            [NotNull] string jobId, 
            [NotNull, InstantHandle] Action<IBatchAction> createAction,
            JobContinuationOptions options, [CanBeNull] string description)
        {
            if (client == null) throw new ArgumentNullException(nameof(client));

            // For example, ContinueJobWith(client, "5", a) arrives here with OnlyOnSucceededState
            // and a null description, and creates a batch that awaits job 5.
            return client.Create(createAction, new Batches.States.BatchAwaitingJobState(jobId, options), description);
        }
    }
}
