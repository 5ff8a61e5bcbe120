/*
 * Runs the service's main loop. It logs the version and upload endpoint, restarts folder
 * monitoring whenever the configuration stream emits, resumes stored upload tasks and starts the
 * folder monitor. It then dequeues queued work items and awaits them one at a time until the
 * stopping token is cancelled. A failure during startup is logged and ends ExecuteAsync before the
 * loop, so no work items run.
 */
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using GarmeBex.FolderMonitoring;
using System;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;

namespace GarmeBex
{
    public class Worker : BackgroundService
    {
        private readonly ILogger<Worker> _logger;
        private readonly ITaskQueue _queue;
        private readonly IUploadTasks _tasks;
        private readonly IFolderMonitor _folderMonitor;
        private readonly IAgentConfig _config;

        public Worker(ILogger<Worker> logger, ITaskQueue queue, IUploadTasks tasks, IFolderMonitor folderMonitor, IAgentConfig config, IHostApplicationLifetime lifeTime)
        {
            _logger = logger;
            _queue = queue;
            _tasks = tasks;
            _folderMonitor = folderMonitor;
            _config = config;
        }

        protected override async Task ExecuteAsync(CancellationToken stoppingToken)
        {
            _logger.LogWarning("Service starting, version: " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
            _logger.LogWarning("Using upload server at: " + _config.CurrentConfig.EndPointBase);

            // Each value the configuration observable pushes restarts the folder monitor with the
            // same stopping token. The returned subscription is discarded and never disposed here.
            _config.Config.Subscribe(x =>
            {
                _folderMonitor.Start(stoppingToken);
                _logger.LogInformation("Refreshed folder monitor config!");
            });

            try
            {
                _tasks.SetExitToken(stoppingToken);
                await _tasks.CheckStoredTasks();

				_folderMonitor.Start(stoppingToken);
			}
            catch (Exception e)
            {
                _logger.LogError(e, "Error occurred starting service! Check config files!");
                return;
            }

            _logger.LogWarning("Service started!");

            while (!stoppingToken.IsCancellationRequested)
            {
                // The dequeue sits outside the try below, so an exception from it is not caught by
                // this loop. Items run strictly one after another, so a long item delays the rest.
                Func<CancellationToken, Task> workItem = await _queue.DequeueAsync(stoppingToken);

                // A failing item is only logged, and the loop goes on to the next one.
                try
                {
                    await workItem(stoppingToken);
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Error occurred executing {WorkItem}.", nameof(workItem));
                }
            }

            _logger.LogWarning("Stopped: {time}", DateTimeOffset.Now);
        }
    }
}
