using System;

namespace Hangfire.Batches.States
{
    public interface IBatchState
    {
        string Name { get; }

        string Reason { get; }

        bool IsFinal { get; }

        /// <summary>
        /// What entering the state does with the batch's created jobs and nested batches.
        /// </summary>
        CreatedJobAction Action { get; }

        DateTime CreatedAt { get; set; }
    }
}
