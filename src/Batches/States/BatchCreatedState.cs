/*
 * A non-final batch state named Created, with no reason, no action on created jobs and no filter
 * of its own.
 */
using System;
using Hangfire.Common;
using Newtonsoft.Json;

namespace Hangfire.Batches.States
{
    internal class BatchCreatedState : IBatchState
    {
        /// <summary>
        /// For internal use only.
        /// </summary>
        public static readonly string StateName = "Created";

        public string Name => StateName;
        public string Reason => null;
        public bool IsFinal => false;
        public CreatedJobAction Action => CreatedJobAction.None;

        public DateTime CreatedAt { get; set; }
    }
}
