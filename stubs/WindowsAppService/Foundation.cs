/*
 * Stand-in for the Windows Runtime app service's foundation types: the asynchronous operation that
 * the app service returns, the value set that carries a message, and the awaiter behind
 * "await connection.OpenAsync()". Windows Runtime does not run here; each operation wraps a Task.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using Windows.Foundation;

namespace Windows.Foundation
{
    public delegate void TypedEventHandler<TSender, TResult>(TSender sender, TResult args);

    public delegate void AsyncOperationCompletedHandler<TResult>(IAsyncOperation<TResult> asyncInfo, AsyncStatus asyncStatus);

    public enum AsyncStatus
    {
        Completed = 1,
        Error = 3
    }

    public interface IAsyncOperation<TResult>
    {
        AsyncOperationCompletedHandler<TResult> Completed { get; set; }

        Task<TResult> AsTask();
    }

    internal sealed class TaskOperation<TResult> : IAsyncOperation<TResult>
    {
        private readonly Task<TResult> task;
        private AsyncOperationCompletedHandler<TResult> completed;

        public TaskOperation(Task<TResult> task)
        {
            this.task = task;
        }

        /// <summary>
        /// The handler runs once the task ends, at once if it has ended already.
        /// </summary>
        public AsyncOperationCompletedHandler<TResult> Completed
        {
            get { return completed; }
            set
            {
                completed = value;
                task.ContinueWith(t => value(this, t.IsFaulted ? AsyncStatus.Error : AsyncStatus.Completed));
            }
        }

        public Task<TResult> AsTask()
        {
            return task;
        }
    }
}

namespace Windows.Foundation.Collections
{
    public sealed class ValueSet : Dictionary<string, object>
    {
    }
}

namespace System
{
    public static class WindowsRuntimeSystemExtensions
    {
        public static TaskAwaiter<TResult> GetAwaiter<TResult>(this IAsyncOperation<TResult> source)
        {
            return source.AsTask().GetAwaiter();
        }
    }
}
