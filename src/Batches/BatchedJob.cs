/*
 * Pairs a background job with the state it should start in; the constructor rejects null for both.
 */
using System;
using Hangfire.Annotations;
using Hangfire.States;

namespace Hangfire.Batches
{
    public class BatchedJob
    {
        public BatchedJob([NotNull] BackgroundJob backgroundJob, [NotNull] IState initialState)
        {
            BackgroundJob = backgroundJob ?? throw new ArgumentNullException(nameof(backgroundJob));
            InitialState = initialState ?? throw new ArgumentNullException(nameof(initialState));
        }

        [NotNull]
        public BackgroundJob BackgroundJob { get; }

        [NotNull]
        public IState InitialState { get; }
    }
}
