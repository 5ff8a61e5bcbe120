/*
 * A producer-consumer queue of cancellable work items. QueueTask enqueues an item and signals;
 * DequeueAsync waits for a signal and then takes one item.
 */
using System;
using System.Collections.Concurrent;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeBex
{
    internal class TaskQueue : ITaskQueue
    {
        private ConcurrentQueue<Func<CancellationToken, Task>> _workItems = new ConcurrentQueue<Func<CancellationToken, Task>>();
        /// <summary>
        /// Its count mirrors the number of queued items, so each Release lets exactly one waiter
        /// dequeue.
        /// </summary>
        private SemaphoreSlim _signal = new SemaphoreSlim(0);

        public void QueueTask(Func<CancellationToken, Task> workItem)
        {
            if (workItem == null)
            {
                throw new ArgumentNullException(nameof(workItem));
            }

            // The item is enqueued before Release so a woken consumer always finds it.
            _workItems.Enqueue(workItem);
            _signal.Release();
        }

        public async Task<Func<CancellationToken, Task>> DequeueAsync(CancellationToken cancellationToken)
        {
            // This throws OperationCanceledException if cancelled while waiting.
            await _signal.WaitAsync(cancellationToken);
            _workItems.TryDequeue(out var workItem);

            return workItem;
        }

        public bool IsEmpty()
        {
            return _workItems.Count == 0;
        }
    }
}
