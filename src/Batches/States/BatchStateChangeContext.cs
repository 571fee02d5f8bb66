/*
 * Carries the inputs for one batch state change: storage, an open connection, the batch id, the
 * target state and an optional list of states the batch must currently be in. The four required
 * values are checked for null when constructed, and the expected-state list is stored as given,
 * null included.
 */
using System;
using Hangfire.Annotations;
using Hangfire.Storage;

namespace Hangfire.Batches.States
{
    public sealed class BatchStateChangeContext
    {
        /// <summary>
        /// Shared zero-length array, so the short constructor does not allocate one each time it is
        /// called.
        /// </summary>
        private static readonly string[] EmptyStringArray = new string[0];

        /// <summary>
        /// Leaves the expected states empty, so the change is allowed from any current state.
        /// </summary>
        public BatchStateChangeContext(
            [NotNull] JobStorage storage,
            [NotNull] JobStorageConnection connection,
            [NotNull] string batchId,
            [NotNull] IBatchState newState)
            : this(storage, connection, batchId, newState, EmptyStringArray)
        {
        }

        /// <summary>
        /// Null or an empty array for expectedStates means no restriction.
        /// </summary>
        public BatchStateChangeContext(
            [NotNull] JobStorage storage,
            [NotNull] JobStorageConnection connection,
            [NotNull] string batchId,
            [NotNull] IBatchState newState,
            [CanBeNull] params string[] expectedStates)
        {
            Storage = storage ?? throw new ArgumentNullException(nameof(storage));
            Connection = connection ?? throw new ArgumentNullException(nameof(connection));
            BatchId = batchId ?? throw new ArgumentNullException(nameof(batchId));
            NewState = newState ?? throw new ArgumentNullException(nameof(newState));
            // The caller's array is kept as the same reference, so later changes to its elements
            // show through this property.
            ExpectedStates = expectedStates;
        }

        [NotNull]
        public JobStorage Storage { get; }

        [NotNull]
        public JobStorageConnection Connection { get; }

        [NotNull]
        public string BatchId { get; }

        [NotNull]
        public IBatchState NewState { get; }

        [CanBeNull]
        public string[] ExpectedStates { get; }
    }
}
