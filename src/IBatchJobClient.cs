using System;
using Hangfire.Annotations;
using Hangfire.Batches.States;

namespace Hangfire
{
    /// <summary>
    /// Creates batches, attaches work to existing ones and cancels them.
    /// </summary>
    public interface IBatchJobClient
    {
        string Create([NotNull, InstantHandle] Action<IBatchAction> createAction, [NotNull] IBatchState state, [CanBeNull] string description);

        bool Attach([NotNull] string batchId, [NotNull, InstantHandle] Action<IBatchAction> attachAction);

        bool Cancel([NotNull] string batchId);
    }
}
