/*
 * Moves a batch into a new state and, depending on that state's created-job action, either records
 * the batch's child jobs and nested batches for later or applies their initial states and derives
 * the batch's own state from the outcome. ApplyState runs election filters and then
 * RunStateAction. RunStateAction either stores child ids and serialized states, or loads stored
 * children, orders them parents first, applies each through the job state machine or recursively
 * through ApplyState, and files the results into per-batch sets. GetActualBatchState turns those
 * counts, plus stored sets when needed, into a Started, Completed or Succeeded state. Every write
 * goes through the caller's transaction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Hangfire.Common;
using Hangfire.States;
using Hangfire.Storage;
using Hangfire.Annotations;
using Newtonsoft.Json;

namespace Hangfire.Batches.States
{
    /// <summary>
    /// Keeps no per-call state of its own. Everything a transition needs travels in the context,
    /// and results land in the shared transaction and in the connection's state caches.
    /// </summary>
    internal sealed class BatchStateMachine : IBatchStateMachine
    {
        /// <summary>
        /// TypeNameHandling.Objects writes type names into the JSON of stored initial states, so
        /// GetCreatedJobs and GetCreatedBatches can turn them back into their concrete IState and
        /// IBatchState types. DefaultValueHandling.Ignore leaves default-valued properties out.
        /// Writing and reading must use these same settings.
        /// </summary>
        private static readonly JsonSerializerSettings StateSerializerSettings
            = new JsonSerializerSettings
            {
                TypeNameHandling = TypeNameHandling.Objects,
                DefaultValueHandling = DefaultValueHandling.Ignore
            };

        /// <summary>
        /// Supplies both election and apply filters. GetFilters is called once per ApplyState call,
        /// including each recursive call for a nested batch.
        /// </summary>
        private readonly IBatchFilterProvider _filterProvider;
        /// <summary>
        /// Applies the initial state of each child job. Nested batches are applied by this class's
        /// own ApplyState instead.
        /// </summary>
        private readonly IStateMachine _jobStateMachine;

        /// <summary>
        /// Uses the global batch filters for batch transitions, and a job state machine built on
        /// the global job filters for child jobs.
        /// </summary>
        public BatchStateMachine()
            : this(GlobalBatchFilters.BatchFilters, new StateMachine(GlobalBatchFilters.JobFilters))
        {
        }

        /// <summary>
        /// Lets both collaborators be supplied directly. Null for either throws
        /// ArgumentNullException.
        /// </summary>
        internal BatchStateMachine(
            [NotNull] IBatchFilterProvider filterProvider,
            [NotNull] IStateMachine jobStateMachine)
        {
            if (filterProvider == null) throw new ArgumentNullException(nameof(filterProvider));
            if (jobStateMachine == null) throw new ArgumentNullException(nameof(jobStateMachine));

            _filterProvider = filterProvider;
            _jobStateMachine = jobStateMachine;
        }

        /// <summary>
        /// Applies context.NewState to the batch and returns the state that was actually written,
        /// which can differ from the one asked for. Election filters may replace it, and for Start
        /// or Expire actions RunStateAction may derive a Started, Completed or Succeeded state from
        /// the children. The returned state is also what ApplyStates records for a nested batch in
        /// its parent's sets.
        /// </summary>
        public IBatchState ApplyState(ApplyBatchStateContext context)
        {
            var filters = _filterProvider.GetFilters();
            // A filter implementing both interfaces appears in both lists.
            var electStateFilters = filters.OfType<IElectBatchStateFilter>().ToList();
            var applyStateFilters = filters.OfType<IApplyBatchStateFilter>().ToList();

            // Election runs only when the state object changes and the current state is not one of
            // the derived states Started, Completed or Succeeded. Transitions out of those states
            // go straight to RunStateAction. A null old state is not derived, so a batch applied
            // for the first time still goes through election.
            if (context.NewState != context.OldState && !IsInternalState(context.OldState))
            {
                var electContext = new ElectBatchStateContext(context);

                foreach (var filter in electStateFilters)
                {
                    filter.OnStateElection(electContext);
                }

                // States the filters passed through on the way to the candidate are added to the
                // batch history first, so the history reads in order ahead of the final state
                // added below.
                foreach (var intermediateState in electContext.TraversedStates)
                {
                    context.Transaction.AddBatchState(electContext.BatchId, intermediateState);
                }

                // A new context is built with the elected candidate as NewState. Every other
                // value, including OldState, is carried over unchanged.
                context = new ApplyBatchStateContext(
                    context.Storage,
                    context.Connection,
                    context.Transaction,
                    context.BatchId,
                    context.Batch,
                    context.OldState,
                    electContext.CandidateState,
                    context.BatchedJobs,
                    context.BatchedBatches);
            }

            // Returns null when the children were only recorded, or a state derived from the
            // children when they were applied.
            var createdState = RunStateAction(context);

            // The derived state replaces NewState only when its name differs, compared
            // case-insensitively. For example, if NewState is named Succeeded and every child
            // succeeded, the derived BatchSucceededState matches by name, and the caller's own
            // state object, with its reason, is kept.
            if (createdState != null
                && !createdState.Name.Equals(
                    context.NewState.Name,
                    StringComparison.OrdinalIgnoreCase))
            {
                context = new ApplyBatchStateContext(
                    context.Storage,
                    context.Connection,
                    context.Transaction,
                    context.BatchId,
                    context.Batch,
                    context.OldState,
                    createdState,
                    context.BatchedJobs,
                    context.BatchedBatches);
            }

            // This is a reference comparison. Nothing is written or filtered when the same state
            // object is both old and new, but two distinct objects with the same name are still
            // applied.
            if (context.OldState != context.NewState)
            {
                // The state is appended to history and made current in the same transaction, so
                // both writes commit together.
                context.Transaction.AddBatchState(context.BatchId, context.NewState);
                context.Transaction.SetBatchState(context.BatchId, context.NewState);

                // Apply filters run after the state writes are queued. They see the final context,
                // including a derived state that replaced the requested one.
                foreach (var filter in applyStateFilters)
                {
                    filter.OnStateApplied(context);
                }

                // A final state schedules the whole batch to expire after ExpirationTimeout. A
                // non-final state on an existing batch persists it, removing any earlier expiry. A
                // brand-new batch (OldState null) gets neither call.
                if (context.NewState.IsFinal)
                {
                    context.Transaction.ExpireBatch(context.BatchId, context.ExpirationTimeout);
                }
                else if (context.OldState != null)
                {
                    context.Transaction.PersistBatch(context.BatchId);
                }

                // Caches the state on the connection, so that later steps sharing this connection
                // see it before the transaction commits.
                if (!context.Connection.BatchStates.ContainsKey(context.BatchId))
                {
                    context.Connection.BatchStates.Add(context.BatchId, context.NewState);
                }
                else
                {
                    context.Connection.BatchStates[context.BatchId] = context.NewState;
                }
            }

            return context.NewState;
        }

        /// <summary>
        /// Decides what to do with the batch's children from NewState.Action. Start, and Expire
        /// when the old state is not derived, apply the children now and return the derived state.
        /// Any other action only records the children in storage and returns null. When children
        /// are applied, they are the ones stored earlier plus the ones passed in the context.
        /// </summary>
        private IBatchState RunStateAction(ApplyBatchStateContext context)
        {
            // && binds tighter than ||, so Start always takes this branch. Expire takes it only
            // when OldState is null or not a derived state; an Expire from a derived state falls
            // to the recording branch.
            if (context.NewState.Action == CreatedJobAction.Start
                || context.NewState.Action == CreatedJobAction.Expire
                && !IsInternalState(context.OldState))
            {
                var createdJobs = new List<BatchedJob>();
                var createdBatches = new List<BatchedBatch>();
                var shouldCheckSets = false;

                // Stored children are read for an existing batch, or when no jobs were passed in.
                // A first application (OldState null) with explicit jobs uses the passed list
                // alone.
                if (context.OldState != null || context.BatchedJobs == null)
                {
                    createdJobs.AddRange(GetCreatedJobs(context.Connection, context.BatchId, ref shouldCheckSets));
                }

                if (context.OldState != null || context.BatchedBatches == null)
                {
                    createdBatches.AddRange(GetCreatedBatches(context.Connection, context.BatchId, ref shouldCheckSets));
                }

                // With no children passed and none found in storage, the counts below will all be
                // zero. Setting shouldCheckSets makes GetActualBatchState read the batch's stored
                // sets rather than judge from those zeros.
                if (context.BatchedJobs == null && context.BatchedBatches == null && createdJobs.Count == 0 && createdBatches.Count == 0)
                {
                    shouldCheckSets = true;
                }

                // Passed-in children go after the stored ones. SortContinuations then fixes up any
                // parent and continuation order between the two groups.
                if (context.BatchedJobs != null)
                {
                    createdJobs.AddRange(context.BatchedJobs);
                }

                if (context.BatchedBatches != null)
                {
                    createdBatches.AddRange(context.BatchedBatches);
                }

                // Jobs and batches are merged into one list, so a continuation of either kind can
                // be placed after a parent of either kind.
                var createdItems = new List<object>(createdJobs.Count + createdBatches.Count);
                createdItems.AddRange(createdJobs);
                createdItems.AddRange(createdBatches);
                createdItems = SortContinuations(createdItems);

                Dictionary<string, IState> appliedJobStates;
                Dictionary<string, IBatchState> appliedBatchStates;
                // Applies every child in sorted order and collects the resulting states, keyed by
                // job id or batch id.
                ApplyStates(context, createdItems, out appliedJobStates, out appliedBatchStates);
                return FillBatchSets(context, createdJobs, createdBatches, appliedJobStates, appliedBatchStates, shouldCheckSets);
            }
            else
            {
                // Recording path: child ids, and unless the action is Expire their serialized
                // initial states, are written so that a later Start can load them through
                // GetCreatedJobs and GetCreatedBatches.
                FillCreatedJobsSet(context.Transaction, context.BatchId, context.NewState, context.BatchedJobs);
                FillCreatedBatchesSet(context.Transaction, context.BatchId, context.NewState, context.BatchedBatches);
                return null;
            }
        }

        /// <summary>
        /// Returns the items reordered so that any job or batch waiting on another item of the same
        /// list comes after that item. Items with no waiting parent in the list go in input order.
        /// Example: input [C awaiting job J, J, D] defers C under J; placing J then flushes C,
        /// giving [J, C, D].
        /// </summary>
        private static List<object> SortContinuations(List<object> createdItems)
        {
            var result = new List<object>(createdItems.Count);
            var usedJobIds = new HashSet<string>();
            var usedBatchIds = new HashSet<string>();
            var seenJobIds = new HashSet<string>();
            var seenBatchIds = new HashSet<string>();
            var pendingJobContinuations = new Dictionary<string, List<object>>();
            var pendingBatchContinuations = new Dictionary<string, List<object>>();

            // Appends the batch and then, recursively, every item deferred until this batch was
            // placed. A chain such as batch, then a job awaiting it, then a job awaiting that job,
            // comes out in that order.
            void AddBatch(BatchedBatch batch)
            {
                result.Add(batch);
                // The batch is marked as seen before flushing, so items reached later in the outer
                // loop are no longer deferred under it.
                seenBatchIds.Add(batch.BatchId);

                List<object> pendingContinuations;
                if (pendingBatchContinuations.TryGetValue(batch.BatchId, out pendingContinuations))
                {
                    foreach (var continuation in pendingContinuations)
                    {
                        var job = continuation as BatchedJob;
                        if (job != null)
                        {
                            AddJob(job);
                            continue;
                        }

                        var batchInBatch = continuation as BatchedBatch;
                        if (batchInBatch != null)
                        {
                            AddBatch(batchInBatch);
                            continue;
                        }
                    }

                    // The deferred list is dropped once flushed, so it cannot be replayed.
                    pendingBatchContinuations.Remove(batch.BatchId);
                }
            }

            // Works the same as AddBatch for a job, keyed by BackgroundJob.Id. A flushed
            // continuation may be of either kind, which lets job chains and batch chains
            // interleave.
            void AddJob(BatchedJob job)
            {
                result.Add(job);
                seenJobIds.Add(job.BackgroundJob.Id);

                List<object> pendingContinuations;
                if (pendingJobContinuations.TryGetValue(
                    job.BackgroundJob.Id, out pendingContinuations))
                {
                    foreach (var continuation in pendingContinuations)
                    {
                        var jobContinuation = continuation as BatchedJob;
                        if (jobContinuation != null)
                        {
                            AddJob(jobContinuation);
                            continue;
                        }

                        var batchContinuation = continuation as BatchedBatch;
                        if (batchContinuation != null)
                        {
                            AddBatch(batchContinuation);
                        }
                    }

                    pendingJobContinuations.Remove(job.BackgroundJob.Id);
                }
            }

            // Groups deferred items by the job id they wait on, creating the list on first use.
            void AddJobContinuation(string parentId, object item)
            {
                List<object> continuations;
                if (!pendingJobContinuations.TryGetValue(parentId, out continuations))
                {
                    pendingJobContinuations.Add(parentId, continuations = new List<object>());
                }

                continuations.Add(item);
            }

            // Groups deferred items by the batch id they wait on, in the same way.
            void AddBatchContinuation(string parentId, object item)
            {
                List<object> continuations;
                if (!pendingBatchContinuations.TryGetValue(parentId, out continuations))
                {
                    pendingBatchContinuations.Add(parentId, continuations = new List<object>());
                }

                continuations.Add(item);
            }

            // fill allowed IDs of jobs / batches that can be used as continuation parents.

            foreach (var item in createdItems)
            {
                var job = item as BatchedJob;
                if (job != null)
                {
                    usedJobIds.Add(job.BackgroundJob.Id);
                }
                else
                {
                    var batch = item as BatchedBatch;
                    if (batch != null)
                    {
                        usedBatchIds.Add(batch.BatchId);
                    }
                }
            }

            // put items to result or to pendingContinuations

            foreach (var item in createdItems)
            {
                var job = item as BatchedJob;
                if (job != null)
                {
                    var addJob = true;
                    var awaitingState = job.InitialState as AwaitingState;
                    if (awaitingState != null)
                    {
                        // The job is deferred only when its parent is in this list and not yet
                        // placed. A parent outside the list, or one already placed, lets the job
                        // go in immediately.
                        if (usedJobIds.Contains(awaitingState.ParentId)
                            && !seenJobIds.Contains(awaitingState.ParentId))
                        {
                            AddJobContinuation(awaitingState.ParentId, job);
                            addJob = false;
                        }
                    }
                    else
                    {
                        // A job waiting on a batch is deferred under that batch id by the same
                        // rule.
                        var awaitingBatchState = job.InitialState as AwaitingBatchState;
                        if (awaitingBatchState != null
                            && usedBatchIds.Contains(awaitingBatchState.BatchId)
                            && !seenBatchIds.Contains(awaitingBatchState.BatchId))
                        {
                            AddBatchContinuation(awaitingBatchState.BatchId, job);
                            addJob = false;
                        }
                    }

                    if (addJob)
                    {
                        AddJob(job);
                    }
                }
                else
                {
                    var batch = item as BatchedBatch;
                    if (batch != null)
                    {
                        var addBatch = true;

                        // A nested batch can wait on another batch (ParentBatchId) or on a job
                        // (AntecedentId). Both cases are deferred by the same rule as jobs.
                        var awaitingBatchState = batch.InitialState as BatchAwaitingState;
                        if (awaitingBatchState != null)
                        {
                            if (usedBatchIds.Contains(awaitingBatchState.ParentBatchId)
                                && !seenBatchIds.Contains(awaitingBatchState.ParentBatchId))
                            {
                                AddBatchContinuation(awaitingBatchState.ParentBatchId, batch);
                                addBatch = false;
                            }
                        }
                        else
                        {
                            var awaitingState = batch.InitialState as BatchAwaitingJobState;
                            if (awaitingState != null
                                && usedJobIds.Contains(awaitingState.AntecedentId)
                                && !seenJobIds.Contains(awaitingState.AntecedentId))
                            {
                                AddJobContinuation(awaitingState.AntecedentId, batch);
                                addBatch = false;
                            }
                        }

                        if (addBatch)
                        {
                            AddBatch(batch);
                        }
                    }
                }
            }

            return result;
        }

        /// <summary>
        /// Applies each sorted item in turn and returns, per id, the state it ended up in. Items
        /// whose application returned null are left out of both dictionaries. Because items are
        /// applied in order on the shared connection, a parent's state is already in the
        /// connection's caches when its continuations are applied.
        /// </summary>
        private void ApplyStates(
            ApplyBatchStateContext context,
            List<object> createdItems,
            out Dictionary<string, IState> appliedJobStates,
            out Dictionary<string, IBatchState> appliedBatchStates)
        {
            appliedJobStates = new Dictionary<string, IState>();
            appliedBatchStates = new Dictionary<string, IBatchState>();

            foreach (var item in createdItems)
            {
                var job = item as BatchedJob;
                if (job != null)
                {
                    // Under an Expire action, every child job is moved to a DeletedState instead
                    // of its own initial state.
                    var jobState = _jobStateMachine.ApplyState(
                        new ApplyStateContext(
                            context.Storage,
                            context.Connection,
                            context.Transaction,
                            job.BackgroundJob,
                            context.NewState.Action != CreatedJobAction.Expire
                                ? job.InitialState
                                : new DeletedState { Reason = "Parent batch has been deleted" },
                            null));
                    // The connection cache is updated even when the result is null, so later steps
                    // on this connection see the job's latest outcome before commit.
                    context.Connection.JobStates[job.BackgroundJob.Id] = jobState;

                    if (jobState != null)
                    {
                        appliedJobStates.Add(job.BackgroundJob.Id, jobState);
                        // A child that lands in a final state is scheduled to expire with the same
                        // timeout as the batch.
                        if (jobState.IsFinal)
                        {
                            context.Transaction.ExpireJob(
                                job.BackgroundJob.Id,
                                context.ExpirationTimeout);
                        }
                    }
                }
                else
                {
                    var batch = item as BatchedBatch;
                    if (batch != null)
                    {
                        // A nested batch recurses into ApplyState with a null OldState, so it goes
                        // through election and, for a Start action, applies its own children. Its
                        // derived state is what counts in this batch's sets. Under Expire it is
                        // moved to BatchDeletedState instead.
                        var batchState = ApplyState(
                            new ApplyBatchStateContext(
                                context.Storage,
                                context.Connection,
                                context.Transaction,
                                batch.BatchId,
                                batch.Batch,
                                null,
                                context.NewState.Action != CreatedJobAction.Expire
                                    ? batch.InitialState
                                    : new BatchDeletedState { Reason = "Parent batch has been deleted" },
                                batch.BatchedJobs,
                                batch.BatchedBatches));

                        if (batchState != null)
                        {
                            appliedBatchStates.Add(batch.BatchId, batchState);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Files every applied child into one of four per-batch sets for jobs and four for nested
        /// batches, clears the stored created lists, and returns the batch's derived state. Under
        /// an Expire action, the sets are given an expiry and NewState is returned unchanged.
        /// </summary>
        private static IBatchState FillBatchSets(
            ApplyBatchStateContext context,
            ICollection<BatchedJob> createdJobs,
            ICollection<BatchedBatch> createdBatches,
            Dictionary<string, IState> appliedJobStates,
            Dictionary<string, IBatchState> appliedBatchStates,
            bool shouldCheckSets)
        {
            var pendingJobs = new List<string>();
            var processingJobs = new List<string>();
            var succeededJobs = new List<string>();
            var finishedJobs = new List<string>();

            var pendingBatches = new List<string>();
            var processingBatches = new List<string>();
            var succeededBatches = new List<string>();
            var finishedBatches = new List<string>();

            // A child whose state is final and succeeded goes to succeeded, and any other final
            // state goes to finished. Processing, or a Started state for a nested batch, goes to
            // processing. Everything else goes to pending.
            foreach (var job in createdJobs)
            {
                var jobId = job.BackgroundJob.Id;
                // Children with no applied state are counted nowhere.
                if (appliedJobStates.ContainsKey(jobId))
                {
                    var jobState = appliedJobStates[jobId];
                    if (jobState.IsFinal)
                    {
                        if (jobState is SucceededState)
                        {
                            succeededJobs.Add(jobId);
                        }
                        else
                        {
                            finishedJobs.Add(jobId);
                        }
                    }
                    else if (jobState is ProcessingState)
                    {
                        processingJobs.Add(jobId);
                    }
                    else
                    {
                        pendingJobs.Add(jobId);
                    }
                }
            }

            foreach (var batch in createdBatches)
            {
                var batchId = batch.BatchId;
                if (appliedBatchStates.ContainsKey(batchId))
                {
                    var batchState = appliedBatchStates[batchId];
                    if (batchState.IsFinal)
                    {
                        if (batchState is BatchSucceededState)
                        {
                            succeededBatches.Add(batchId);
                        }
                        else
                        {
                            finishedBatches.Add(batchId);
                        }
                    }
                    else if (batchState is BatchStartedState)
                    {
                        processingBatches.Add(batchId);
                    }
                    else
                    {
                        pendingBatches.Add(batchId);
                    }
                }
            }

            // Only non-empty lists touch storage. The sets add to whatever earlier transitions
            // stored for this batch.
            if (pendingJobs.Count > 0)
            {
                context.Transaction
                    .AddRangeToSet(BatchHelper.GetPendingJobsSetKey(context.BatchId), pendingJobs);
            }

            if (processingJobs.Count > 0)
            {
                context.Transaction
                    .AddRangeToSet(BatchHelper.GetProcessingJobsSetKey(context.BatchId), processingJobs);
            }

            if (succeededJobs.Count > 0)
            {
                context.Transaction
                    .AddRangeToSet(BatchHelper.GetSucceededJobsSetKey(context.BatchId), succeededJobs);
            }

            if (finishedJobs.Count > 0)
            {
                context.Transaction
                    .AddRangeToSet(BatchHelper.GetFinishedJobsSetKey(context.BatchId), finishedJobs);
            }

            if (pendingBatches.Count > 0)
            {
                context.Transaction
                    .AddRangeToSet(BatchHelper.GetPendingBatchesSetKey(context.BatchId), pendingBatches);
            }

            if (processingBatches.Count > 0)
            {
                context.Transaction
                    .AddRangeToSet(BatchHelper.GetProcessingBatchesSetKey(context.BatchId), processingBatches);
            }

            if (succeededBatches.Count > 0)
            {
                context.Transaction
                    .AddRangeToSet(BatchHelper.GetSucceededBatchesSetKey(context.BatchId), succeededBatches);
            }

            if (finishedBatches.Count > 0)
            {
                context.Transaction
                    .AddRangeToSet(BatchHelper.GetFinishedBatchesSetKey(context.BatchId), finishedBatches);
            }

            // These are per-category totals across jobs and batches. For example, 2 succeeded jobs
            // plus 1 deleted job give succeededCount 2 and finishedCount 1, which
            // GetActualBatchState turns into Completed.
            var pendingCount = pendingJobs.Count + pendingBatches.Count;
            var processingCount = processingJobs.Count + processingBatches.Count;
            var finishedCount = finishedJobs.Count + finishedBatches.Count;
            var succeededCount = succeededJobs.Count + succeededBatches.Count;

            // The stored created list and next-states hash are cleared once consumed. They are
            // left in place only when the batch was already in a derived state and jobs were
            // passed in directly.
            if (!IsInternalState(context.OldState) || context.BatchedJobs == null)
            {
                context.Transaction.RemoveSet("batch:" + context.BatchId + ":created");
                context.Transaction.RemoveHash("batch:" + context.BatchId + ":next-states");
            }

            if (!IsInternalState(context.OldState) || context.BatchedBatches == null)
            {
                context.Transaction.RemoveSet("batch:" + context.BatchId + ":created:batches");
                context.Transaction.RemoveHash("batch:" + context.BatchId + ":next-states:batches");
            }

            // Under Expire no state is derived, and only the sets that received items in this call
            // get an expiry. Returning NewState keeps ApplyState from replacing it, since the
            // names match.
            if (context.NewState.Action == CreatedJobAction.Expire)
            {
                if (pendingJobs.Count > 0)
                {
                    context.Transaction.ExpireSet(
                        BatchHelper.GetPendingJobsSetKey(context.BatchId),
                        context.ExpirationTimeout);
                }

                if (processingJobs.Count > 0)
                {
                    context.Transaction.ExpireSet(
                        BatchHelper.GetProcessingJobsSetKey(context.BatchId),
                        context.ExpirationTimeout);
                }

                if (succeededJobs.Count > 0)
                {
                    context.Transaction.ExpireSet(
                        BatchHelper.GetSucceededJobsSetKey(context.BatchId),
                        context.ExpirationTimeout);
                }

                if (finishedJobs.Count > 0)
                {
                    context.Transaction.ExpireSet(
                        BatchHelper.GetFinishedJobsSetKey(context.BatchId),
                        context.ExpirationTimeout);
                }

                if (pendingBatches.Count > 0)
                {
                    context.Transaction.ExpireSet(
                        BatchHelper.GetPendingBatchesSetKey(context.BatchId),
                        context.ExpirationTimeout);
                }

                if (processingBatches.Count > 0)
                {
                    context.Transaction.ExpireSet(
                        BatchHelper.GetProcessingBatchesSetKey(context.BatchId),
                        context.ExpirationTimeout);
                }

                if (succeededBatches.Count > 0)
                {
                    context.Transaction.ExpireSet(
                        BatchHelper.GetSucceededBatchesSetKey(context.BatchId),
                        context.ExpirationTimeout);
                }

                if (finishedBatches.Count > 0)
                {
                    context.Transaction.ExpireSet(
                        BatchHelper.GetFinishedBatchesSetKey(context.BatchId),
                        context.ExpirationTimeout);
                }

                return context.NewState;
            }

            // Otherwise the batch's state is derived from the counts, with the stored sets
            // consulted when needed.
            return GetActualBatchState(
                context.Storage,
                context.Connection,
                context.BatchId,
                context.OldState,
                shouldCheckSets,
                pendingCount,
                processingCount,
                finishedCount,
                succeededCount);
        }

        /// <summary>
        /// Derives the batch's state with Started taking precedence over Completed, and Completed
        /// over Succeeded. Any pending or processing child means Started; otherwise any
        /// finished-but-not-succeeded child means Completed; otherwise any succeeded child means
        /// Succeeded. No children at all gives Completed with its own reason. Stored sets are read
        /// only when shouldCheckSets is set or the old state is derived, because children applied
        /// earlier are then visible only through those sets.
        /// </summary>
        internal static IBatchState GetActualBatchState(
            JobStorage storage,
            JobStorageConnection connection,
            string batchId,
            IBatchState oldState,
            bool shouldCheckSets,
            long pendingCount,
            long processingCount,
            long finishedCount,
            long succeededCount)
        {
            // Local pending or processing work decides the result immediately, with no storage
            // reads.
            if (pendingCount > 0 || processingCount > 0)
            {
                return CreateStartedState();
            }

            if (shouldCheckSets || IsInternalState(oldState))
            {
                // With LimitedGetSetCount, each group of keys is checked in one call capped at 1,
                // because only whether any member exists matters.
                if (storage.HasFeature(JobStorageFeatures.Connection.LimitedGetSetCount))
                {
                    // check batch state
                    var stateKeys = new[] {
                        BatchHelper.GetPendingJobsSetKey(batchId),
                        BatchHelper.GetProcessingJobsSetKey(batchId),
                        BatchHelper.GetPendingBatchesSetKey(batchId),
                        BatchHelper.GetProcessingBatchesSetKey(batchId)
                    };

                    // Any stored pending or processing child, job or batch, keeps the batch
                    // Started.
                    if (connection.GetSetCount(stateKeys, 1) > 0)
                    {
                        return CreateStartedState();
                    }

                    stateKeys = new[] {
                                BatchHelper.GetFinishedJobsSetKey(batchId),
                                BatchHelper.GetFinishedBatchesSetKey(batchId)
                            };
                    // Stored counts are added to this call's counts, so a finished child from
                    // either source yields Completed.
                    finishedCount += connection.GetSetCount(stateKeys, 1);

                    if (finishedCount > 0)
                    {
                        return CreateCompletedState();
                    }

                    stateKeys = new[] {
                                BatchHelper.GetSucceededJobsSetKey(batchId),
                                BatchHelper.GetSucceededBatchesSetKey(batchId)
                            };

                    succeededCount += connection.GetSetCount(stateKeys, 1);

                    if (succeededCount > 0)
                    {
                        return CreateSucceededState();
                    }
                }
                else
                {
                    // Without the feature, each set is counted separately, and the checks stop at
                    // the first non-empty one in the same precedence order.
                    var stateKeys = new[] {
                                BatchHelper.GetPendingJobsSetKey(batchId),
                                BatchHelper.GetProcessingJobsSetKey(batchId),
                                BatchHelper.GetPendingBatchesSetKey(batchId),
                                BatchHelper.GetProcessingBatchesSetKey(batchId)
                            };

                    pendingCount += connection.GetSetCount(stateKeys[0]);
                    if (pendingCount > 0)
                    {
                        return CreateStartedState();
                    }

                    processingCount += connection.GetSetCount(stateKeys[1]);
                    if (processingCount > 0)
                    {
                        return CreateStartedState();
                    }

                    pendingCount += connection.GetSetCount(stateKeys[2]);
                    if (pendingCount > 0)
                    {
                        return CreateStartedState();
                    }

                    processingCount += connection.GetSetCount(stateKeys[3]);
                    if (processingCount > 0)
                    {
                        return CreateStartedState();
                    }

                    stateKeys = new[] {
                                BatchHelper.GetFinishedJobsSetKey(batchId),
                                BatchHelper.GetFinishedBatchesSetKey(batchId)
                            };
                    finishedCount += connection.GetSetCount(stateKeys[0]);
                    if (finishedCount > 0)
                    {
                        return CreateCompletedState();
                    }

                    finishedCount += connection.GetSetCount(stateKeys[1]);
                    if (finishedCount > 0)
                    {
                        return CreateCompletedState();
                    }

                    stateKeys = new[] {
                                BatchHelper.GetSucceededJobsSetKey(batchId),
                                BatchHelper.GetSucceededBatchesSetKey(batchId)
                            };

                    succeededCount += connection.GetSetCount(stateKeys[0]);
                    if (succeededCount > 0)
                    {
                        return CreateSucceededState();
                    }

                    succeededCount += connection.GetSetCount(stateKeys[1]);
                    if (succeededCount > 0)
                    {
                        return CreateSucceededState();
                    }
                }
            }
            else
            {
                // No storage read is made here; only this call's final children are considered.
                if (finishedCount > 0)
                {
                    return CreateCompletedState();
                }

                if (succeededCount > 0)
                {
                    return CreateSucceededState();
                }
            }

            // This is reached when neither the counts nor any consulted set held a child.
            return CreateCompletedState("No jobs or nested batches found in the batch");
        }

        /// <summary>
        /// The default reasons of the three derived states describe the outcome as seen when the
        /// batch started.
        /// </summary>
        private static IBatchState CreateStartedState()
        {
            return new BatchStartedState
            {
                Reason = "New pending or processing jobs added"
            };
        }

        private static IBatchState CreateSucceededState()
        {
            return new BatchSucceededState
            {
                Reason = "All jobs were succeeded before batch was started"
            };
        }

        /// <summary>
        /// An explicit reason overrides the default; GetActualBatchState passes one for an empty
        /// batch.
        /// </summary>
        private static IBatchState CreateCompletedState(string reason = null)
        {
            return new BatchCompletedState
            {
                Reason = reason ?? "All jobs were finished before batch was started"
            };
        }

        /// <summary>
        /// Records a batch's child jobs for a later start. Their ids go into the batch's created
        /// set, and unless the action is Expire, each job's serialized initial state goes into the
        /// next-states hash keyed by job id. Null or empty input writes nothing.
        /// </summary>
        private static void FillCreatedJobsSet(
            JobStorageTransaction transaction,
            string batchId,
            IBatchState newState,
            IReadOnlyCollection<BatchedJob> batchedJobs)
        {
            if (batchedJobs == null || batchedJobs.Count == 0)
            {
                return;
            }

            var nextStates = new Dictionary<string, string>();
            var createdJobsIds = new List<string>();

            foreach (var job in batchedJobs)
            {
                var jobId = job.BackgroundJob.Id;
                createdJobsIds.Add(jobId);

                if (newState.Action != CreatedJobAction.Expire)
                {
                    nextStates.Add(
                        jobId,
                        JsonConvert.SerializeObject(job.InitialState, StateSerializerSettings));
                    // Each recorded job is persisted as well, removing any expiry while it waits
                    // for the batch to start.
                    transaction.PersistJob(jobId);
                }
            }

            transaction.AddRangeToSet("batch:" + batchId + ":created", createdJobsIds);

            if (newState.Action != CreatedJobAction.Expire)
            {
                transaction.SetRangeInHash("batch:" + batchId + ":next-states", nextStates);
            }
        }

        /// <summary>
        /// Records nested batches the same way under the created:batches set and hash. It recurses
        /// into each nested batch's own jobs and batches under that batch's id, so the whole tree
        /// is stored. The parent's newState decides, at every level, whether initial states are
        /// kept.
        /// </summary>
        private static void FillCreatedBatchesSet(
            JobStorageTransaction transaction,
            string batchId,
            IBatchState newState,
            IReadOnlyCollection<BatchedBatch> batchedBatches)
        {
            if (batchedBatches == null || batchedBatches.Count == 0)
            {
                return;
            }

            var nextStates = new Dictionary<string, string>(batchedBatches.Count);
            var createdBatchesIds = new List<string>();

            foreach (var batch in batchedBatches)
            {
                var createdBatchId = batch.BatchId;
                createdBatchesIds.Add(createdBatchId);

                if (newState.Action != CreatedJobAction.Expire)
                {
                    nextStates.Add(
                        createdBatchId,
                        JsonConvert.SerializeObject(batch.InitialState, StateSerializerSettings));
                }

                FillCreatedJobsSet(transaction, createdBatchId, newState, batch.BatchedJobs);
                FillCreatedBatchesSet(transaction, createdBatchId, newState, batch.BatchedBatches);
            }

            transaction.AddRangeToSet("batch:" + batchId + ":created:batches", createdBatchesIds);

            if (newState.Action != CreatedJobAction.Expire)
            {
                transaction.SetRangeInHash("batch:" + batchId + ":next-states:batches", nextStates);
            }
        }

        /// <summary>
        /// Returns true only for the three states this class derives itself. Null, meaning a new
        /// batch, is false, which lets ApplyState run election and lets RunStateAction take the
        /// Expire path for it.
        /// </summary>
        private static bool IsInternalState(IBatchState state)
        {
            if (state == null)
            {
                return false;
            }
            return state is BatchStartedState || state is BatchCompletedState || state is BatchSucceededState;
        }

        /// <summary>
        /// Rebuilds the batch's recorded jobs from the created set and the next-states hash. Ids
        /// without a stored state are skipped silently. Ids whose job is gone, or that already has
        /// a state, are skipped and set shouldCheckSets, because their outcome is then missing from
        /// this call's counts.
        /// </summary>
        private static IReadOnlyCollection<BatchedJob> GetCreatedJobs(
            JobStorageConnection connection,
            string batchId,
            ref bool shouldCheckSets)
        {
            var createdJobs = new List<BatchedJob>();
            var createdJobIds = connection.GetAllItemsFromSet("batch:" + batchId + ":created");

            if (createdJobIds == null || createdJobIds.Count == 0)
            {
                return createdJobs;
            }

            var nextStates = connection.GetAllEntriesFromHash("batch:" + batchId + ":next-states");

            foreach (var createdJobId in createdJobIds)
            {
                if (nextStates != null && nextStates.ContainsKey(createdJobId))
                {
                    var serializedState = nextStates[createdJobId];
                    var jobData = connection.GetJobData(createdJobId);

                    if (jobData == null || jobData.State != null)
                    {
                        shouldCheckSets = true;
                        continue;
                    }

                    // Deserialized with the same settings used for writing, so the embedded type
                    // name restores the concrete state type.
                    var state = JsonConvert.DeserializeObject<IState>(serializedState, StateSerializerSettings);
                    var backgroundJob = new BackgroundJob(createdJobId, jobData.Job, jobData.CreatedAt);

                    createdJobs.Add(new BatchedJob(backgroundJob, state));
                }
            }

            return createdJobs;
        }

        /// <summary>
        /// Works the same as GetCreatedJobs for nested batches. A batch that already has a state is
        /// skipped and flagged like a job that already has one.
        /// </summary>
        private static IReadOnlyCollection<BatchedBatch> GetCreatedBatches(
            JobStorageConnection connection,
            string batchId,
            ref bool shouldCheckSets)
        {
            var createdBatches = new List<BatchedBatch>();
            var createdBatchIds = connection.GetAllItemsFromSet("batch:" + batchId + ":created:batches");
            if (createdBatchIds == null || createdBatchIds.Count == 0)
            {
                return createdBatches;
            }

            var nextStates = connection.GetAllEntriesFromHash("batch:" + batchId + ":next-states:batches");

            foreach (var createdBatchId in createdBatchIds)
            {
                if (nextStates != null && nextStates.ContainsKey(createdBatchId))
                {
                    var serializedState = nextStates[createdBatchId];
                    var batch = connection.GetBatch(createdBatchId);
                    var batchState = connection.GetBatchState(createdBatchId);

                    if (batch == null || batchState != null)
                    {
                        shouldCheckSets = true;
                        continue;
                    }

                    var state = JsonConvert.DeserializeObject<IBatchState>(serializedState, StateSerializerSettings);

                    // The nested batch is built with null job and batch lists. Its own ApplyState
                    // call therefore finds BatchedJobs null and loads its recorded children from
                    // storage.
                    createdBatches.Add(new BatchedBatch(createdBatchId, batch, state, null, null));
                }
            }

            return createdBatches;
        }
    }
}
