using System;
using System.Linq.Expressions;
using System.Threading.Tasks;
using Hangfire.Annotations;
using Hangfire.Batches;
using Hangfire.Batches.States;
using Hangfire.Common;
using Hangfire.States;

namespace Hangfire
{
    /// <summary>
    /// Provides extension methods for the <see cref="IBackgroundJobClient"/> interface,
    /// including the extra batching features.
    /// </summary>
    public static class BackgroundJobClientExtensions
    {
        /// <summary>
        /// Creates a new background job based on a given method call expression, within the specified batch using a specified
        /// state and adding it to a given queue.
        /// </summary>
        /// <param name="client">Client instance.</param>
        /// <param name="batchId">Batch identifier to enqueue job into.</param>
        /// <param name="methodCall">Instance method call expression.</param>
        /// <param name="nextState">State Change the state of the job to on completion of the parent.</param>
        /// <param name="options">Continuation options.</param>
        ///
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="client"/> is <see langword="null"/> -or- <paramref name="methodCall"/> is 
        /// <see langword="null"/></para> 
        /// </exception>
        /// 
        /// <returns>Unique identifier of the created job.</returns>
        public static string ContinueBatchWith([NotNull] this IBackgroundJobClient client, [NotNull] string batchId, [InstantHandle] Expression<Action> methodCall, [CanBeNull]IState nextState = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            // Only the client is checked here; a null batchId or methodCall is left to
            // AwaitingBatchState and Job.FromExpression, which run before anything is created.
            if (client == null) throw new ArgumentNullException(nameof(client));

            // Without an explicit next state the job is enqueued once the batch allows it. Until
            // then it sits in AwaitingBatchState, so it never runs on creation even though Create
            // is called right away.
            var awaitingState = new AwaitingBatchState(batchId, nextState ?? new EnqueuedState(), options);

            // The awaiting state is handed to the client as the job's initial state, so the
            // continuation exists in storage from this call on, waiting on the batch.
            return client.Create(Job.FromExpression(methodCall), awaitingState);
        }

        /// <summary>
        /// Creates a new background job based on a give method call expression, within the specified batch using a specified
        /// state and adding it to a given queue.
        /// </summary>
        /// <param name="client">Client instance.</param>
        /// <param name="batchId">Batch identifier to enqueue job into.</param>
        /// <param name="queue">Queue name to attach a job to.</param>
        /// <param name="methodCall">Instance method call expression.</param>
        /// <param name="nextState">State Change the state of the job to on completion of the parent.</param>
        /// <param name="options">Continuation options.</param>
        ///
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="client"/> is <see langword="null"/> -or- <paramref name="methodCall"/> is 
        /// <see langword="null"/> -or- <paramref name="queue"/> is <see langword="null"/></para> 
        /// </exception>
        /// 
        /// <returns>Unique identifier of the created job.</returns>
        public static string ContinueBatchWith([NotNull] this IBackgroundJobClient client, [NotNull] string batchId, [NotNull] string queue, [InstantHandle] Expression<Action> methodCall, [CanBeNull]IState nextState = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            // The queue is checked before any state is built, so a null queue fails fast and no
            // job is created.
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (queue == null) throw new ArgumentNullException(nameof(queue));

            // The queue goes into the Job itself, not into the next state; nextState defaults to a
            // plain EnqueuedState, and it is the Job that carries the chosen queue.
            var awaitingState = new AwaitingBatchState(batchId, nextState ?? new EnqueuedState(), options);

            // Job.FromExpression with a queue binds the job to that queue, the only difference
            // from the overload without one.
            return client.Create(Job.FromExpression(methodCall, queue), awaitingState);
        }

        /// <summary>
        /// Creates a new background job based on a given asynchronous method call expression, within the specified batch using a specified
        /// state and adding it to a given queue.
        /// </summary>
        /// <param name="client">Client instance.</param>
        /// <param name="batchId">Batch identifier to enqueue job into.</param>
        /// <param name="methodCall">Instance method call expression.</param>
        /// <param name="nextState">State Change the state of the job to on completion of the parent.</param>
        /// <param name="options">Continuation options.</param>
        ///
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="client"/> is <see langword="null"/> -or- <paramref name="methodCall"/> is 
        /// <see langword="null"/></para> 
        /// </exception>
        /// 
        /// <returns>Unique identifier of the created job.</returns>
        public static string ContinueBatchWith([NotNull] this IBackgroundJobClient client, [NotNull] string batchId, [InstantHandle] Expression<Func<Task>> methodCall, [CanBeNull]IState nextState = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            // Same rules as the synchronous overload: only the client is checked up front, and
            // other arguments fail inside the calls below.
            if (client == null) throw new ArgumentNullException(nameof(client));

            // A missing next state again defaults to EnqueuedState, so the task-returning job is
            // enqueued once the batch's completion meets the given options.
            var awaitingState = new AwaitingBatchState(batchId, nextState ?? new EnqueuedState(), options);

            return client.Create(Job.FromExpression(methodCall), awaitingState);
        }

        /// <summary>
        /// Creates a new background job based on a given asynchronous method call expression, within the specified batch using a specified
        /// state and adding it to a given queue.
        /// </summary>
        /// <param name="client">Client instance.</param>
        /// <param name="batchId">Batch identifier to enqueue job into.</param>
        /// <param name="queue">Queue name to attach a job to.</param>
        /// <param name="methodCall">Instance method call expression.</param>
        /// <param name="nextState">State Change the state of the job to on completion of the parent.</param>
        /// <param name="options">Continuation options.</param>
        ///
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="client"/> is <see langword="null"/> -or- <paramref name="methodCall"/> is 
        /// <see langword="null"/> -or- <paramref name="queue"/> is <see langword="null"/></para> 
        /// </exception>
        /// 
        /// <returns>Unique identifier of the created job.</returns>
        public static string ContinueBatchWith([NotNull] this IBackgroundJobClient client, [NotNull] string batchId, [NotNull] string queue, [InstantHandle] Expression<Func<Task>> methodCall, [CanBeNull]IState nextState = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            // The client and queue are checked in this order, so with both null the exception
            // names the client.
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (queue == null) throw new ArgumentNullException(nameof(queue));

            // The options default to OnlyOnSucceededState, so by default the continuation waits
            // for the batch to succeed.
            var awaitingState = new AwaitingBatchState(batchId, nextState ?? new EnqueuedState(), options);

            return client.Create(Job.FromExpression(methodCall, queue), awaitingState);
        }

        /// <summary>
        /// Creates a new background job based on a given method call expression, within the specified batch using a specified
        /// adding it to a given queue.
        /// </summary>
        /// <typeparam name="T">Type whose method will be invoked during job processing.</typeparam>
        /// <param name="client">Client instance.</param>
        /// <param name="batchId">Batch identifier to enqueue job into.</param>
        /// <param name="methodCall">Instance method call expression.</param>
        /// <param name="nextState">State Change the state of the job to on completion of the parent.</param>
        ///
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="client"/> is <see langword="null"/> -or- <paramref name="methodCall"/> is 
        /// <see langword="null"/></para> 
        /// </exception>
        ///
        /// <returns>Unique identifier of the created job.</returns>
        /// 
        public static string ContinueBatchWith<T>([NotNull] this IBackgroundJobClient client, [NotNull] string batchId, [NotNull, InstantHandle] Expression<Action<T>> methodCall, [CanBeNull]IState nextState = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            // For the generic overloads the instance of T is not built here; the expression only
            // records type and method, and the instance is made when the job is processed.
            if (client == null) throw new ArgumentNullException(nameof(client));

            // Defaulting to EnqueuedState keeps every overload in line, so a caller who leaves out
            // nextState sees the same behaviour whatever expression form is used.
            var awaitingState = new AwaitingBatchState(batchId, nextState ?? new EnqueuedState(), options);

            return client.Create(Job.FromExpression(methodCall), awaitingState);
        }

        /// <summary>
        /// Creates a new background job based on a given method call expression, within the specified batch using a specified
        /// state and adding it to a given queue.
        /// </summary>
        /// <typeparam name="T">Type whose method will be invoked during job processing.</typeparam>
        /// <param name="client">Client instance.</param>
        /// <param name="batchId">Batch identifier to enqueue job into.</param>
        /// <param name="queue">Queue name to attach a job to.</param>
        /// <param name="methodCall">Instance method call expression.</param>
        /// <param name="nextState">State Change the state of the job to on completion of the parent.</param>
        /// <param name="options">Continuation options.</param>
        ///
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="client"/> is <see langword="null"/> -or- <paramref name="queue"/> is 
        /// <see langword="null"/> -or- <paramref name="methodCall"/> is <see langword="null"/></para> 
        /// </exception>
        ///
        /// <returns>Unique identifier of the created job.</returns>
        /// 
        public static string ContinueBatchWith<T>([NotNull] this IBackgroundJobClient client, [NotNull] string batchId, [NotNull] string queue, [NotNull, InstantHandle] Expression<Action<T>> methodCall, [CanBeNull]IState nextState = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            // Both checks run before the state and job are built, so a failing call leaves nothing
            // behind in storage.
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (queue == null) throw new ArgumentNullException(nameof(queue));

            var awaitingState = new AwaitingBatchState(batchId, nextState ?? new EnqueuedState(), options);

            return client.Create(Job.FromExpression(methodCall, queue), awaitingState);
        }

        /// <summary>
        /// Creates a new background job based on a given asynchronous method call expression, within the specified batch using a specified
        /// state and adding it to a given queue.
        /// </summary>
        /// <typeparam name="T">Type whose method will be invoked during job processing.</typeparam>
        /// <param name="client">Client instance.</param>
        /// <param name="batchId">Batch identifier to enqueue job into.</param>
        /// <param name="methodCall">Instance method call expression.</param>
        /// <param name="nextState">State Change the state of the job to on completion of the parent.</param>
        /// <param name="options">Continuation options.</param>
        ///
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="client"/> is <see langword="null"/> -or- <paramref name="methodCall"/> is 
        /// <see langword="null"/></para> 
        /// </exception>
        /// 
        /// <returns>Unique identifier of the created job.</returns>
        public static string ContinueBatchWith<T>([NotNull] this IBackgroundJobClient client, [NotNull] string batchId, [NotNull, InstantHandle] Expression<Func<T, Task>> methodCall, [CanBeNull]IState nextState = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            // Identical to the other overloads apart from the expression type, so a rule change
            // here belongs in all eight.
            if (client == null) throw new ArgumentNullException(nameof(client));

            var awaitingState = new AwaitingBatchState(batchId, nextState ?? new EnqueuedState(), options);

            return client.Create(Job.FromExpression(methodCall), awaitingState);
        }

        /// <summary>
        /// Creates a new background job based on a given asynchronous method call expression, within the specified batch using a specified
        /// state and adding it to a given queue.
        /// </summary>
        /// <typeparam name="T">Type whose method will be invoked during job processing.</typeparam>
        /// <param name="client">Client instance.</param>
        /// <param name="batchId">Batch identifier to enqueue job into.</param>
        /// <param name="queue">Queue name to attach a job to.</param>
        /// <param name="methodCall">Instance method call expression.</param>
        /// <param name="nextState">State Change the state of the job to on completion of the parent.</param>
        /// <param name="options">Continuation options.</param>
        ///
        /// <exception cref="ArgumentNullException">
        /// <para><paramref name="client"/> is <see langword="null"/> -or- <paramref name="queue"/> is 
        /// <see langword="null"/> -or- <paramref name="methodCall"/> is <see langword="null"/></para> 
        /// </exception>
        ///
        /// <returns>Unique identifier of the created job.</returns>
        /// 
        public static string ContinueBatchWith<T>([NotNull] this IBackgroundJobClient client, [NotNull] string batchId, [NotNull] string queue, [NotNull, InstantHandle] Expression<Func<T, Task>> methodCall, [CanBeNull]IState nextState = null, BatchContinuationOptions options = BatchContinuationOptions.OnlyOnSucceededState)
        {
            // Checking the queue here keeps the error naming the queue parameter instead of coming
            // from deep inside job creation.
            if (client == null) throw new ArgumentNullException(nameof(client));
            if (queue == null) throw new ArgumentNullException(nameof(queue));

            var awaitingState = new AwaitingBatchState(batchId, nextState ?? new EnqueuedState(), options);

            // The queue set on the Job goes with it into storage, so the continuation runs on that
            // queue once the batch releases it.
            return client.Create(Job.FromExpression(methodCall, queue), awaitingState);
        }
    }
}
