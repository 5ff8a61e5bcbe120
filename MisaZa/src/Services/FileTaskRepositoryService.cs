/*
 * Keeps observable in-memory views of upload tasks, file events and task tags, loaded from a
 * SQLite database opened read-only. The two Filter methods clear and reload their collection on a
 * background task from a caller-supplied predicate, and remember that predicate. A change to the
 * ShowEstimations config setting reruns both methods with the remembered predicates. Status
 * notifications from the agent client push single fresh records into the same collections between
 * reloads. Each database read goes through a SingleGlobalInstance scope and a new short-lived
 * context, and the tag list is rebuilt from the task cache after each change to it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using DynamicData;
using ReactiveUI;
using System.Reactive;
using System.Reactive.Linq;
using CutwiseAgentCommon.Models;
using System.Threading;
using System.Threading.Tasks;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using DynamicData.Binding;
using CutwiseAgentCommon;
using CutwiseAgentClient;
using MisaZa.Models;

namespace MisaZa.Services
{
    public class FileTaskRepositoryService
    {
        /// <summary>
        /// Passed to SingleGlobalInstance so that waiting on it never times out.
        /// </summary>
        const int kDBTimeout = Timeout.Infinite;
        /// <summary>
        /// Row caps: 10000 file events in the list, the 50 newest events attached to each task, and
        /// 5000 tasks in the cache.
        /// </summary>
        const int eventsRecordsLimit = 10000;
        const int eventsRecordsPerTaskLimit = 50;
        const int tasksRecordsLimit = 5000;

        /// <summary>
        /// Keyed by TaskId, so AddOrUpdate with an existing id replaces that task instead of adding
        /// a duplicate.
        /// </summary>
        private SourceCache<UploadTask, int> uploadTasksCache_ = new SourceCache<UploadTask, int>(t => t.TaskId);
        public IObservableCache<UploadTask, int> UploadTasks => uploadTasksCache_.AsObservableCache();

		private SourceList<FileEvent> fileEvents_ = new SourceList<FileEvent>();
        public IObservableList<FileEvent> FileEvents => fileEvents_.AsObservableList();

        private SourceList<string> tags_ = new SourceList<string>();
        public IObservableList<string> Tags => tags_.AsObservableList();

        /// <summary>
        /// Read-only mode: nothing in this service writes to the database.
        /// </summary>
        private static string connectionString = $"DataSource={DbPath.GetPath()};Mode=ReadOnly;";
        /// <summary>
        /// Static, so all instances share one options builder. The constructor configures it with
        /// UseSqlite before any query builds a context from it.
        /// </summary>
        private static DbContextOptionsBuilder<ApplicationDbContext> dbOptions = new DbContextOptionsBuilder<ApplicationDbContext>();
        /// <summary>
        /// Last predicates passed to the Filter methods, reused when the ShowEstimations setting
        /// flips.
        /// </summary>
        private Expression<Func<UploadTask, bool>> _lastTaskExpression;
        private Expression<Func<FileEvent, bool>> _lastFileEventExpression;
        /// <summary>
        /// When false, tasks whose UploadType is not Normal, and their events, are left out of
        /// queries and notifications.
        /// </summary>
        private bool _showEstimationsTasks;
        private ICutwiseAgentClient _cutwiseAgentClient;
        private IAgentConfig _agentConfig;

        public FileTaskRepositoryService(ICutwiseAgentClient cutwiseAgentClient, IAgentConfig agentConfig)
        {
            _agentConfig = agentConfig;
            _agentConfig.Config.Select(config => config.ShowEstimations)
                .ObserveOnDispatcher()
                .Subscribe(show => {
                    // The field starts false, so an initial false emission triggers no reload;
                    // only a real change reruns both filters.
                    if(_showEstimationsTasks == show)
                    {
                        return;
                    }
                    _showEstimationsTasks = show;
                    // Not awaited: both reloads run in the background while the subscription
                    // callback returns.
                    FilterTasksAsync(_lastTaskExpression);
                    FilterFileEventsAsync(_lastFileEventExpression);
                });

            _cutwiseAgentClient = cutwiseAgentClient;
            _cutwiseAgentClient.OnFileStatusNotify += cutwiseAgentClient_OnFileStatusNotify;
            
            dbOptions.UseSqlite(connectionString);
        }

        public async Task FilterTasksAsync(Expression<Func<UploadTask, bool>> expression)
        {
            // Stored before the query runs, so a later settings change reuses it.
            _lastTaskExpression = expression;
            await Task.Factory.StartNew(() =>
            {
                using (new SingleGlobalInstance(kDBTimeout))
                {
                    using (ApplicationDbContext dbcontext = new ApplicationDbContext(dbOptions.Options))
                    {
                        // Clear and reload happen in one Edit, so subscribers see a single change
                        // set rather than an empty cache in between.
                        uploadTasksCache_.Edit(innerCache =>
                        {
                            innerCache.Clear();
                            // The estimation filter reads the field at query time. The caller's
                            // predicate is applied after the includes, then at most 5000 tasks are
                            // taken, each with only its 50 latest events by TimeStamp.
                            var data = dbcontext.UploadTasks.AsNoTracking()
								.Where(t => _showEstimationsTasks || t.UploadType == UploadType.Normal)
                                .Include(t => t.FileEvents.OrderByDescending(t => t.TimeStamp).Take(eventsRecordsPerTaskLimit))
                                .Include(t => t.Links)
                                .Include(t => t.Jobs).ThenInclude(t => t.Errors)
                                .Where(expression).Take(tasksRecordsLimit);
							
                            innerCache.AddOrUpdate(data.ToList());
                        });

                        // Tags are rebuilt from the cache just loaded: "All" first, then each
                        // distinct non-empty Tag. For example, tasks tagged A, A, empty and B give
                        // All, A, B.
                        tags_.Edit(innerTags =>
                        {
                            innerTags.Clear();
                            var list = new List<string>() { "All" };
                            list.AddRange(uploadTasksCache_.Items.Select(t => t.Tag).Distinct().Where(tag => !string.IsNullOrEmpty(tag)).ToList());
                            innerTags.AddRange(list);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Reloads the event list with at most 10000 events that match the predicate, each with its
        /// UploadTask attached.
        /// </summary>
        public async Task FilterFileEventsAsync(Expression<Func<FileEvent, bool>> expression)
        {
            _lastFileEventExpression = expression;
            await Task.Factory.StartNew(() =>
            {
                using (new SingleGlobalInstance(kDBTimeout))
                {
                    using (ApplicationDbContext dbcontext = new ApplicationDbContext(dbOptions.Options))
                    {
                        // Materialized before Edit, so the list is cleared only once the new rows
                        // are in hand.
                        var data = dbcontext.FileEvents.AsNoTracking()
                            .Where(expression)
                            .Include(fe => fe.UploadTask)
							.Where(e => _showEstimationsTasks || e.UploadTask.UploadType == UploadType.Normal)
                            .Take(eventsRecordsLimit)
                            .ToList();

                        fileEvents_.Edit(innerCache =>
                        {
                            innerCache.Clear();
                            innerCache.AddRange(data);
                        });
                    }
                }
            });
        }

        /// <summary>
        /// Handles one agent status notification off the caller's thread by loading the named event
        /// and task and merging them into the collections. The last filter predicates are not
        /// applied here.
        /// </summary>
        private void cutwiseAgentClient_OnFileStatusNotify(StatusNotify status)
        {
            _ = Task.Factory.StartNew(() =>
            {
                FileEvent fileEvent = null;
                UploadTask uploadTask = null;

                using (new SingleGlobalInstance(kDBTimeout))
                {
                    using (ApplicationDbContext dbcontext = new ApplicationDbContext(dbOptions.Options))
                    {
                        // Looked up by key. Either lookup may return null, and each null is
                        // skipped below.
                        fileEvent = dbcontext.FileEvents.Find(status.FileEventId);
                        uploadTask = dbcontext.UploadTasks
                            .Include(t => t.FileEvents.OrderByDescending(t => t.TimeStamp).Take(eventsRecordsPerTaskLimit))
                            .Include(t => t.Links)
                            .Include(t => t.Jobs).ThenInclude(t => t.Errors)
                            .SingleOrDefault(t => t.TaskId == status.TaskId);

                        // For a hidden estimation task, neither the event nor the task is added,
                        // and the tags stay unchanged.
                        if (!_showEstimationsTasks && uploadTask is not null && uploadTask.UploadType != UploadType.Normal) return;

                        if (fileEvent is not null)
                        {
                            // Attached here so the event still carries its task after the context
                            // is disposed.
                            fileEvent.UploadTask = uploadTask;
                        }
                    }
                }

                // Checked before the append, and only when the list is already over the limit; it
                // then removes the entry at index 0. At 10001 entries, one is removed and the new
                // event brings the count back to 10001.
                if (fileEvents_.Count > eventsRecordsLimit)
                {
                    fileEvents_.RemoveRange(0, 1);
                }

                if (fileEvent is not null)
                {
                    fileEvents_.Add(fileEvent);
                }

                if (uploadTasksCache_.Count > tasksRecordsLimit)
                {
                    // Drops whichever key the cache enumerates first.
                    uploadTasksCache_.RemoveKeys(uploadTasksCache_.Keys.Take(1));
                }

                if (uploadTask is not null)
                {
                    // Replaces any existing task with the same TaskId, refreshing its 50 latest
                    // events.
                    uploadTasksCache_.AddOrUpdate(uploadTask);
                }

                // Same tag rebuild as in FilterTasksAsync, since the added task may carry a new
                // tag.
                tags_.Edit(innerTags =>
                {
                    innerTags.Clear();
                    var list = new List<string>() { "All" };
                    list.AddRange(uploadTasksCache_.Items.Select(t => t.Tag).Distinct().Where(tag => !string.IsNullOrEmpty(tag)).ToList());
                    innerTags.AddRange(list);
                });

            });            
        }
    }
}
