/*
 * Bridges async code to synchronous callers and supplies small async utilities: blocking waits
 * that run the work on the thread pool, concurrent raising of multicast async delegates, a
 * concurrent dictionary builder and a disposable lock. LockAsync creates an AsyncLocker whose
 * lockAsync acquires a semaphore, and disposing the locker releases it, so the lock is held for
 * the span of a using block.
 */
using System.Collections;
using System.Threading;

namespace Elvavex.Helpers;

public static class AsyncHelper
{
    /// <summary>
    /// Work starts on TaskScheduler.Default with no cancellation, so func begins on a thread-pool
    /// thread that has no caller SynchronizationContext to capture, and its continuations need not
    /// resume on the thread blocked in GetResult.
    /// </summary>
    private static readonly TaskFactory _taskFactory = new
    TaskFactory(CancellationToken.None,
        TaskCreationOptions.None,
        TaskContinuationOptions.None,
        TaskScheduler.Default);

    /// <summary>
    /// StartNew yields a task of a task. Unwrap follows the inner task, and
    /// GetAwaiter().GetResult() blocks and rethrows its exception directly rather than as an
    /// AggregateException.
    /// </summary>
    public static TResult RunSync<TResult>(Func<Task<TResult>> func)
        => _taskFactory.StartNew<Task<TResult>>(func).Unwrap<TResult>().GetAwaiter().GetResult();

    public static void RunSync(Func<Task> func)
        => _taskFactory.StartNew<Task>(func).Unwrap().GetAwaiter().GetResult();

    public static T AsyncResult<T>(this Task<T> task) => RunSync(() => task);

    public static void RunSync(this Task task) => RunSync(() => task);

    public static Task RaiseWithArgs<TSource, TEventArgs>(this Func<TSource, TEventArgs, Task> handlers, TSource source, TEventArgs args)
        where TEventArgs : EventArgs
    {
        // GetInvocationList splits the multicast delegate so every subscriber is called and all
        // returned tasks are awaited together. A null delegate means no subscribers and yields a
        // completed task.
        return handlers is not null ? Task.WhenAll(from Func<TSource, TEventArgs, Task> h in handlers.GetInvocationList().OfType<Func<TSource, TEventArgs, Task>>() select h(source, args)) : Task.CompletedTask;
    }

    public static Task Raise<T>(this Func<T, Task> handlers, T t)
    {
        return handlers is not null ? Task.WhenAll(from Func<T, Task> h in handlers.GetInvocationList().OfType<Func<T, Task>>() select h(t)) : Task.CompletedTask;
    }

    public static Task Raise<T1, T2>(this Func<T1, T2, Task> handlers, T1 t1, T2 t2)
    {
        return handlers is not null ? Task.WhenAll(from Func<T1, T2, Task> h in handlers.GetInvocationList().OfType<Func<T1, T2, Task>>() select h(t1, t2)) : Task.CompletedTask;
    }

    public static async Task<Dictionary<TKey, TValue>> ToDictionaryAsync<TInput, TKey, TValue>
        (this IEnumerable<TInput> enumerable, Func<TInput, TKey> syncKeySelector, Func<TInput, Task<TValue>> asyncValueSelector)
    {
        // Every value selector is started before any is awaited, so they run concurrently. A
        // duplicate key throws from ToDictionary only after all of them have finished.
        var keyValuePairs = await Task.WhenAll(
            enumerable.Select(
                async input => new KeyValuePair<TKey, TValue>(syncKeySelector(input), await asyncValueSelector(input))));
        return keyValuePairs.ToDictionary(pair => pair.Key, pair => pair.Value);
    }

    /// <summary>
    /// Creates a lock object.  Intended to be used with the <c>using</c> keyword.
    /// </summary>
    /// <returns>An IDisposable that must be disposed to release the lock.</returns>
    public static async Task<AsyncLocker> LockAsync(int timeout, CancellationToken cancellationToken)
    {
        var al = new AsyncLocker();
        await al.lockAsync(timeout, cancellationToken);
        return al;
    }

    public static async Task<AsyncLocker> LockAsync(int timeout = -1)
    {
        var al = new AsyncLocker();
        await al.lockAsync(timeout, CancellationToken.None);
        return al;
    }

    /// <summary>
    /// One permit is shared by every locker that has no semaphore of its own, so LockAsync acts as
    /// a single process-wide mutual exclusion.
    /// </summary>
    static readonly SemaphoreSlim lockerSemaphore = new SemaphoreSlim(1, 1);

    public class AsyncLocker : IDisposable
    {
        protected System.Threading.SemaphoreSlim semaphore;
        protected bool isLocked = false;
        protected bool canLock = true;
        protected bool canRelease = true;

        public AsyncLocker() { }

        /// <summary>
        /// Lockers without a semaphore of their own share one, so they exclude each other. A wait
        /// that timed out leaves the locker unlocked.
        /// </summary>
        internal protected virtual async Task lockAsync(int timeout, CancellationToken cancellationToken)
        {
            if (semaphore == null)
                semaphore = lockerSemaphore;

            isLocked = true;

            if(!canLock)
                return;

            isLocked = await semaphore.WaitAsync(timeout, cancellationToken);
        }

        public virtual void Dispose()
        {
            if (isLocked && canRelease)
                semaphore.Release();
        }
    }
}
