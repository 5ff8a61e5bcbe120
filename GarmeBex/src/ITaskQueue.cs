/*
 * Queue of work delegates that take a cancellation token; DequeueAsync hands one back
 * asynchronously.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeBex
{
    public interface ITaskQueue
    {
        void QueueTask(Func<CancellationToken, Task> workItem);
        Task<Func<CancellationToken, Task>> DequeueAsync(CancellationToken cancellationToken);
        bool IsEmpty();
    }
}
