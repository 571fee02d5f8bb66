using System.Collections.Generic;
using Hangfire.Annotations;
using Hangfire.Storage;

namespace Hangfire.Batches.States
{
    /// <summary>
    /// Lets election filters replace the state a batch is about to enter.
    /// </summary>
    public sealed class ElectBatchStateContext
    {
        private readonly List<IBatchState> _traversedStates = new List<IBatchState>();
        private IBatchState _candidateState;

        internal ElectBatchStateContext([NotNull] ApplyBatchStateContext context)
        {
            BatchId = context.BatchId;
            Connection = context.Connection;
            _candidateState = context.NewState;
        }

        [NotNull]
        public string BatchId { get; }

        /// <summary>
        /// The caching connection of the state change, so states staged in it are seen.
        /// </summary>
        [NotNull]
        public JobStorageConnection Connection { get; }

        [NotNull]
        public IBatchState CandidateState
        {
            get => _candidateState;
            set
            {
                _traversedStates.Add(_candidateState);
                _candidateState = value;
            }
        }

        /// <summary>
        /// The candidates replaced by filters, in order.
        /// </summary>
        [NotNull]
        public IEnumerable<IBatchState> TraversedStates => _traversedStates;
    }
}
