/*
 * Persists upload tasks, their jobs, links and file events through EF Core and republishes changes
 * on three Reactive subjects. Every database access opens a fresh DI scope for an
 * ApplicationDbContext and runs inside a using block around a SingleGlobalInstance built with
 * kDBTimeout. Both are disposed before the method returns. Most writing methods save first and
 * only then push to FileEventsStream, LinksStream or JobsStream, so subscribers see rows that are
 * already stored. The constructor migrates the database, and the two Reset methods move
 * interrupted work back to restartable states and re-emit it on the streams.
 */
#nullable enable
using Microsoft.EntityFrameworkCore;
using GarmeBex.Models;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Subjects;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using Job = CutwiseAgentCommon.Models.Job;

namespace GarmeBex
{
    class UploadTaskRepository : IUploadTasksEvents
    {
        /// <summary>
        /// Typed with the UploadTasksService category, so entries written here appear under that
        /// service's name.
        /// </summary>
        private readonly ILogger<UploadTasksService> _logger;
        /// <summary>
        /// Each call creates its own scope and therefore its own short-lived ApplicationDbContext;
        /// no context survives between calls, so changes made to returned entities are not saved
        /// unless a later call loads them again.
        /// </summary>
        private readonly IServiceScopeFactory _scopeFactory;

        /// <summary>
        /// Subject.OnNext calls subscribers synchronously on the calling thread, so a slow
        /// subscriber delays the repository method that publishes.
        /// </summary>
        public Subject<FileEvent> FileEventsStream { get; } = new Subject<FileEvent>();
        public Subject<Link> LinksStream { get; } = new Subject<Link>();
        public Subject<Job> JobsStream { get; } = new Subject<Job>();
        /// <summary>
        /// Shared retry limit for tasks in Error and for jobs in ReportJobHttpError; the two
        /// methods compare against it differently.
        /// </summary>
        private const int kMaxRetryCount = 20;
        /// <summary>
        /// Passed to every SingleGlobalInstance created in this class.
        /// </summary>
        private const int kDBTimeout = Timeout.Infinite;

        public UploadTaskRepository(ILogger<UploadTasksService> logger, IServiceScopeFactory scopeFactory)
        {
            _logger = logger;
            _scopeFactory = scopeFactory;
            // Applies pending EF Core migrations during construction, so every later query runs
            // against the current schema; a migration failure throws out of the constructor.
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    dbContext.Database.Migrate();                   
                }
            }
        }

        /// <summary>
        /// Returns every task not in one of the five final states Error, Completed, Cancelled,
        /// Downloaded and Done, so tasks in ErrorWaitForRetry still count as active.
        /// </summary>
        public async Task<List<UploadTask>> GetActiveTasks()
        {
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    return await dbContext.UploadTasks
                        .Where(t => t.Status != UploadTaskStatus.Error
                                 && t.Status != UploadTaskStatus.Completed
                                 && t.Status != UploadTaskStatus.Cancelled
                                 && t.Status != UploadTaskStatus.Downloaded
                                 && t.Status != UploadTaskStatus.Done
                                 ).ToListAsync();
                }
            }
        }
        /// <summary>
        /// Works in one scope: old waiting jobs are failed first, then the jobs still waiting are
        /// pushed on JobsStream. Jobs whose task is Cancelled are skipped in both steps.
        /// </summary>
        public async Task ResetInProgressJobs()
        {
            _logger.LogInformation("Reseting in-progress jobs...");
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    // Cutoff is local time seven days back, compared with NewTimeStamp, which
                    // CreateNewTask fills with DateTime.Now. Example: a queued job whose task was
                    // created ten days ago becomes Error; one created three days ago is kept.
                    DateTime weekOld = DateTime.Now - TimeSpan.FromDays(7);
                    // Filters through the UploadTask navigation, which EF turns into a join;
                    // Include is still needed so the log line can read the task's id and file
                    // name.
                    var olderwithinerrorstate = await dbContext.Jobs.Where(j => j.Status == JobStatus.Queued || j.Status == JobStatus.WaitingForRetry)
                                                                    .Where(j => j.UploadTask.Status != UploadTaskStatus.Cancelled)
                                                                    .Where(j => j.UploadTask.NewTimeStamp < weekOld)
                                                                    .Include(j => j.UploadTask).ToListAsync();

                    foreach (var m in olderwithinerrorstate)
                    {
                        _logger.LogInformation("Changing status for old jobs {id} filename {filename} job id {from} to ERROR",
                            m.UploadTask.TaskId, m.UploadTask.OriginalFileName, m.JobId);
                        m.Status = JobStatus.Error;
                    }
                    // Saved before the second query so the jobs just set to Error no longer match
                    // Queued or WaitingForRetry and are not re-emitted.
                    await dbContext.SaveChangesAsync();

                    var jobsInUploadTasks = await dbContext.Jobs.Where(j => j.Status == JobStatus.Queued || j.Status == JobStatus.WaitingForRetry)
                                                                    .Where(j => j.UploadTask.Status != UploadTaskStatus.Cancelled)
                                                                    .Include(j => j.UploadTask).ToListAsync();
                    // Pushed while the SingleGlobalInstance and scope are still open, unlike the
                    // other methods; each job arrives with its UploadTask loaded.
                    jobsInUploadTasks?.ForEach(j => JobsStream.OnNext(j));

                }
            }
        }
        /// <summary>
        /// Rewrites interrupted task statuses in one unit of work, then reloads in a second one and
        /// re-emits the tasks that still need handling.
        /// </summary>
        public async Task ResetInProgressTasks()
        {
            _logger.LogInformation("Reseting in-progress tasks...");
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    var inprogress = await dbContext.UploadTasks.Where(t => ((t.Status == UploadTaskStatus.Queued) || (t.Status == UploadTaskStatus.InProgress)
                                                                    || (t.Status == UploadTaskStatus.UploadQueued) || (t.Status == UploadTaskStatus.SendingToCloud)
                                                                    || (t.Status == UploadTaskStatus.CloudUploaded) || (t.Status == UploadTaskStatus.CloudDownloaded)))
                                                         .ToListAsync();
                    foreach (var t in inprogress)
                    {
                        // Queued and InProgress become NewTask, UploadQueued and SendingToCloud
                        // become Prepared, CloudUploaded and CloudDownloaded become Completed. The
                        // default branch is not reached because the query returns only these six
                        // statuses.
                        switch (t.Status)
                        {
                            case UploadTaskStatus.Queued:
                            case UploadTaskStatus.InProgress:
                                _logger.LogInformation("Changing status {id} filename {filename} from {from} to {to}", t.TaskId,
                                    t.OriginalFileName, t.Status, UploadTaskStatus.NewTask);
                                t.Status = UploadTaskStatus.NewTask;
                                break;
                            case UploadTaskStatus.UploadQueued:
                            case UploadTaskStatus.SendingToCloud:
                                _logger.LogInformation("Changing status {id} filename {filename} from {from} to {to}", t.TaskId,
                                    t.OriginalFileName, t.Status, UploadTaskStatus.Prepared);
                                t.Status = UploadTaskStatus.Prepared;
                                break;
                            case UploadTaskStatus.CloudUploaded:
                            case UploadTaskStatus.CloudDownloaded:
                                _logger.LogInformation("Changing status {id} filename {filename} from {from} to {to}", t.TaskId,
                                    t.OriginalFileName, t.Status, UploadTaskStatus.Completed);
                                t.Status = UploadTaskStatus.Completed;
                                break;
                            default:
                                _logger.LogError("Can't happen id:{n}", t.TaskId);
                                break;
                        }
                    }
                    // One save for all rewritten tasks; these status changes are not recorded as
                    // FileEvents.
                    await dbContext.SaveChangesAsync();
                }
            }
            // Separate unit of work that reads the statuses saved above and includes Links for the
            // SaveLink branch below.
            List<UploadTask>? allTasks = null;
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    // Selects unfinished tasks plus Completed tasks with work left: StoreAndSave
                    // with a SaveUrl, or SaveLink set. Example: a Completed StoreAndSave task with
                    // a non-empty SaveUrl is selected; the same task with an empty SaveUrl and
                    // SaveLink false is not.
                    allTasks = await dbContext.UploadTasks.Where(t => (t.Status != UploadTaskStatus.Completed
                                                                        && t.Status != UploadTaskStatus.Error
                                                                        && t.Status != UploadTaskStatus.Cancelled
                                                                        && t.Status != UploadTaskStatus.Downloaded
                                                                        && t.Status != UploadTaskStatus.Done)
                                                                        || (t.Status == UploadTaskStatus.Completed        // inconsistency happened after upgrade.
                                                                            && t.SaveOptions == SaveOptions.StoreAndSave
                                                                            && !String.IsNullOrEmpty(t.SaveUrl))
                                                                        || (t.Status == UploadTaskStatus.Completed
                                                                            && t.SaveLink))
                                                          .Include(t => t.Links).ToListAsync();
                }
            }

            allTasks?.ForEach(t =>
            {
                // A Completed SaveLink task re-sends only its first link and sends nothing when it
                // has none; every other selected task, including Completed StoreAndSave ones
                // without SaveLink, gets a FileEvent.
                if(t.Status == UploadTaskStatus.Completed && t.SaveLink)
                {
                    //this link is not recorded in events, so when client will restart the event will appear in the client.
                    if (t.Links.Count() > 0)
                    {
                        LinksStream.OnNext(t.Links.First()); //if Link is more then one is an error, we are safe throwing only first link for the client.
                    }
                } 
                else
                {
                    // PreStatus equals PostStatus, and the event is only pushed, never added to a
                    // context, so it leaves no FileEvents row.
                    FileEvent e = InitLogEvent(t, t.Status, t.Status);
                    FileEventsStream.OnNext(e);
                }
            });
        }

        /// <summary>
        /// Loads one task with its jobs, file events and links without change tracking; returns
        /// null when no row has that id.
        /// </summary>
        public async Task<UploadTask?> GetTask(int taskId)
        {
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    var tasks = await dbContext.UploadTasks
                        .AsNoTracking()
                        .Where(t => t.TaskId == taskId)
                        .Include(t => t.Jobs)
                        .Include(t => t.FileEvents)
                        .Include(t => t.Links)
                        .ToListAsync();

                    return tasks.FirstOrDefault();
                }
            }
        }
        public async Task<UploadTask> CreateNewTask(UploadCommandParam param)
        {
            _logger.LogInformation($"Create task: {param.FilePath} with meta:\"{param.JsonMetaData}\" Estimate: {param.Estimate}");
            UploadTask task;
            FileEvent e;
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    // NeedToCopy is the inverse of NoCopy, Estimate selects UploadType.Estimate
                    // over Normal, and OriginalFileName keeps only the last path segment, so a
                    // path ending in scan.dat gives scan.dat.
                    task = new UploadTask
                    {
                        OriginalFileName = System.IO.Path.GetFileName(param.FilePath),
                        OriginalFilePath = param.FilePath,
                        AuthToken = param.AuthToken,
                        NewTimeStamp = DateTime.Now,
                        NeedToCopy = !param.NoCopy,
                        UserData = param.UserData,
                        DeleteAfterUpload = param.DeleteAfterUpload,
                        SourceApplication = param.ClientAppInfo.AppName,
                        JsonMetaData = param.JsonMetaData,
                        SaveOptions = param.SaveOption,
                        SaveFilePath = param.SavePath,
                        UploadType = param.Estimate ? UploadType.Estimate : UploadType.Normal,
                        SaveLink = param.SaveLink,
                        Tag = param.Tag
                    };

                    dbContext.UploadTasks.Add(task);
                    // Saved before the event is built because InitLogEvent copies task.TaskId,
                    // which holds the stored key after this save; the second save writes the
                    // NewTask event.
                    await dbContext.SaveChangesAsync();
                    e = InitLogEvent(task, UploadTaskStatus.NewTask, UploadTaskStatus.NewTask);
                    dbContext.FileEvents.Add(e);
                    await dbContext.SaveChangesAsync();
                    _logger.LogInformation("Created task {n} for {filename}", task.TaskId, param.FilePath);
                }
            }
            // Published only after both saves and after the scope is disposed.
            FileEventsStream.OnNext(e);
            return task;
        }

        public async Task<bool> Error(int taskId, bool fatal, string errorCode, string errorMsg, int HttpCode)
        {
            FileEvent e;
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    var task = await dbContext.UploadTasks.FindAsync(taskId);
                    var oldStatus = task.Status;
                    // A cancelled task is left untouched: nothing is saved, no event is sent, and
                    // the caller gets false.
                    if (oldStatus == UploadTaskStatus.Cancelled)
                        return false; //ignore error from cancelled tasks.

                    // RetryCount is tested before it is incremented. Example with fatal false:
                    // RetryCount 20 gives 20 > 20 false, so ErrorWaitForRetry and the count
                    // becomes 21; the next error sees 21 > 20 and sets Error. A fatal error sets
                    // Error at any count and still increments it.
                    task.Status = fatal || task.RetryCount > kMaxRetryCount ? UploadTaskStatus.Error : UploadTaskStatus.ErrorWaitForRetry;
                    task.ErrorTimeStamp = DateTime.Now;
                    task.Error = errorCode;
                    task.ErrorMsg = errorMsg;
                    ++task.RetryCount;
                    _logger.LogError("Task {n} for {filename} ERROR {f} message:{m} retry: {p} {k}", task.TaskId, task.OriginalFilePath,
                        fatal ? "FATAL" : "Recoverable", errorMsg, task.RetryCount, kMaxRetryCount);
                    // Unlike InitLogEvent, this event carries the error code, message and HTTP
                    // code, and its timestamp equals ErrorTimeStamp exactly.
                    e = new FileEvent
                    {
                        UploadTaskId = task.TaskId,
                        TimeStamp = task.ErrorTimeStamp.Value,
                        PreStatus = oldStatus,
                        PostStatus = task.Status,
                        Error = errorCode,
                        ErrorMsg = errorMsg,
                        HttpCode = HttpCode,
                        UploadTask = task
                    };
                    dbContext.FileEvents.Add(e);
                    await dbContext.SaveChangesAsync();
                }
            }
            FileEventsStream.OnNext(e);

            return true;
        }

        public async Task<bool> ReportFileStatus(int taskId, UploadTaskStatus newStatus, params object[] additionalParams)
        {
            FileEvent e;
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();

                    // Jobs are included for the queued-job check in the third guard below.
                    var task = dbContext.UploadTasks
                        .Where(t => t.TaskId == taskId)
                        .Include(t => t.Jobs)
                        .SingleOrDefault();

                    var oldStatus = task.Status;

                    // Every guard returns false before anything is saved or published. This one
                    // relies on the declaration order of UploadTaskStatus: a cancel request is
                    // refused once the task is at SendingToCloud or any later value.
                    if (newStatus == UploadTaskStatus.Cancelled && oldStatus >= UploadTaskStatus.SendingToCloud)
                        return false; // if iddle interrupt falls in the process of sending to cloud - ignore.

                    // A cancelled task accepts only Done, Downloaded, Prepared, or Completed when
                    // SaveOptions is StoreAndSave. Example: a cancelled StoreAndSave task
                    // reporting Completed passes; the same task reporting SendingToCloud, or a
                    // cancelled task with another save option reporting Completed, gets false.
                    if (oldStatus == UploadTaskStatus.Cancelled && (newStatus != UploadTaskStatus.Completed || task.SaveOptions != SaveOptions.StoreAndSave)
                                                         && (newStatus != UploadTaskStatus.Done && newStatus != UploadTaskStatus.Downloaded
                                                             && newStatus != UploadTaskStatus.Prepared))// For StoreAndSave we still need to handle saveurl
                    {
                        return false;
                    }

                    // Cancelling is also refused when the current status is not InProgress() and
                    // no job of the task is still Queued; with a queued job the cancel goes
                    // through.
                    if (!oldStatus.InProgress()
                        && task.Jobs.Where(t => t.Status == JobStatus.Queued).Count() <= 0
                        && newStatus == UploadTaskStatus.Cancelled)
                    {
                        return false; // job can interrupt the upload.
                    }

                    _logger.LogInformation("Task {id} file: {filename} status: {newStatus}", taskId, task.OriginalFilePath, newStatus);
                    task.Status = newStatus;
                    // additionalParams are read by position and type for the new status; a
                    // mismatch only skips those fields, and the timestamp is still set.
                    switch (task.Status)
                    {
                        case UploadTaskStatus.Prepared:
                            // Prepared expects exactly three values: temp file path, CRC32 text
                            // and size as long; an int size fails the is long test and all three
                            // are ignored.
                            if (additionalParams.Length == 3 && additionalParams[0] is string && additionalParams[1] is string && additionalParams[2] is long)
                            {
                                task.TempFilePath = (string)additionalParams[0];
                                task.crc32 = (string)additionalParams[1];
                                task.FileSize = (long)additionalParams[2];
                            }
                            task.ReadyTimeStamp = DateTime.Now;
                            break;

                        case UploadTaskStatus.SendingToCloud:
                            task.StartedTimeStamp = DateTime.Now;
                            break;

                        case UploadTaskStatus.Completed:
                        case UploadTaskStatus.Cancelled:
                            task.CompletedTimeStamp = DateTime.Now;
                            // Completed or Cancelled take one value: a DownloadFileInfo fills save
                            // URL, file name and delay, while a plain string is stored as
                            // EstimationData only for Estimate uploads.
                            if (additionalParams.Length == 1 && additionalParams[0] is UploadTasksService.DownloadFileInfo dfi)
                            {
                                task.SaveUrl = dfi.Url;
                                task.SaveFileName = dfi.FileName;
                                task.SaveFileDelaySec = dfi.requestAfter;
                            }
                            else if (additionalParams.Length == 1 && additionalParams[0] is string url && task.UploadType == UploadType.Estimate)
                            {
                                task.EstimationData = url;
                            }
                            break;
                        case UploadTaskStatus.Downloaded:
                        case UploadTaskStatus.Done:
                            task.CompletedTimeStamp = DateTime.Now;
                            if (additionalParams.Length == 1 && additionalParams[0] is string savedFileName)
                            {
                                task.SaveFileName = savedFileName;
                            }
                            break;
                    }
                    // Old and new status go into the event, which is saved together with the task
                    // changes in one SaveChangesAsync.
                    e = InitLogEvent(task, oldStatus, newStatus);
                    dbContext.FileEvents.Add(e);
                    await dbContext.SaveChangesAsync();
                }
            }
            FileEventsStream.OnNext(e);
            return true;
        }

        /// <summary>
        /// Builds an unsaved event stamped with local time and linked to the task; Error, ErrorMsg
        /// and HttpCode keep their defaults. Callers either add it to a context or only publish it,
        /// and passing the same status twice marks an event that leaves the task status as it was.
        /// </summary>
        internal FileEvent InitLogEvent(UploadTask task, UploadTaskStatus oldStatus, UploadTaskStatus newStatus)
        {
            return new FileEvent
            {
                UploadTaskId = task.TaskId,
                TimeStamp = DateTime.Now,
                PreStatus = oldStatus,
                PostStatus = newStatus,
                UploadTask = task
            };
        }

        public async Task AddLink(int taskId, UploadTasksService.LinkInfo linkInfo)
        {
            Link? link;
            FileEvent fileEvent;
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    var task = await dbContext.UploadTasks.FindAsync(taskId);
                    _logger.LogInformation("Task {n} for {filename} link arrived: {name} {href}",
                        task.TaskId, task.OriginalFilePath, linkInfo.Id, linkInfo.Href);
                    link = new Link
                    {
                        UploadTaskId = task.TaskId,
                        TimeStamp = DateTime.Now,
                        Name = linkInfo.Id,
                        Href = linkInfo.Href,
                        Title = linkInfo.Title,
                        UploadTask = task
                    };
                    // PostStatus is overwritten with LinkArrived to mark the kind of event; the
                    // task's own Status is not changed, and link and event are saved in one call.
                    fileEvent = InitLogEvent(task, task.Status, task.Status);
                    fileEvent.PostStatus = UploadTaskStatus.LinkArrived;
                    dbContext.Links.Add(link);
                    dbContext.FileEvents.Add(fileEvent);
                    await dbContext.SaveChangesAsync();
                }
            }
            // The link is published before its file event.
            if (link != null)
                LinksStream.OnNext(link);
            if (fileEvent != null)
                FileEventsStream.OnNext(fileEvent);
        }

        public async Task ReportJobHttpError(string jobId, int httpCode, string httpError)
        {
            Job? job;
            FileEvent fileEvent;
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    // Looks up by JobId with UploadTask included for the log line; an unknown id
                    // logs and returns with nothing saved or published.
                    job = await dbContext.Jobs.Include(j => j.UploadTask).FirstOrDefaultAsync(j => j.JobId == jobId);

                    if (job == null)
                    {
                        _logger.LogInformation($"Job {jobId} can't be found, can't store http error: {httpCode} {httpError}");
                        return;
                    }
                    // FindAsync returns the instance already tracked through the Include above
                    // rather than a second copy.
                    var task = await dbContext.UploadTasks.FindAsync(job.UploadTaskId);

                    _logger.LogInformation(
                        $"Task {job.UploadTaskId} for {job.UploadTask.OriginalFilePath} job  {job.JobId} {job.Action} http error: {httpCode}, {httpError}");
                    job.HttpCode = httpCode;
                    job.HttpErrorMsg = httpError;
                    job.HttpErrorTimeStamp = DateTime.Now;
                    fileEvent = InitLogEvent(task, task.Status, task.Status);

                    // Unlike Error, the check is >= and the count is not incremented on the final
                    // step. Example: RetryCount 19 gives WaitingForRetry and 20; the next HTTP
                    // error sees 20 >= 20 and sets Error with a new one-item error list.
                    if (job.RetryCount >= kMaxRetryCount)
                    {
                        job.Status = JobStatus.Error;
                        job.Errors = new List<JobError> { new JobError { JobId = job.JobId, TimeStamp = DateTime.Now, Message = "Cutwise server is inaccessible" } };
                        fileEvent.PostStatus = UploadTaskStatus.JobError;
                        fileEvent.Error = "HttpError";
                        fileEvent.ErrorMsg = httpError;
                        fileEvent.HttpCode = httpCode;
                    }
                    else
                    {
                        job.Status = JobStatus.WaitingForRetry;
                        ++job.RetryCount;
                        fileEvent.PostStatus = UploadTaskStatus.JobWaitForRetry;
                        fileEvent.Error = "HttpError";
                        fileEvent.ErrorMsg = httpError;
                        fileEvent.HttpCode = httpCode;
                    }
                    // Update marks the whole job modified; job and event are written in one save.
                    dbContext.Jobs.Update(job);
                    dbContext.FileEvents.Add(fileEvent);
                    await dbContext.SaveChangesAsync();
                }
            }
            if (job != null)
                JobsStream.OnNext(job);
            if (fileEvent != null)
                FileEventsStream.OnNext(fileEvent);
        }

        public async Task ReportJob(int taskId, UploadTasksService.JobInfo jobInfo)
        {
            Job? job;
            FileEvent fileEvent;
            using (var lockObj = new SingleGlobalInstance(kDBTimeout))
            {
                using (var scope = _scopeFactory.CreateScope())
                {
                    var dbContext = scope.ServiceProvider.GetRequiredService<ApplicationDbContext>();
                    var task = await dbContext.UploadTasks.FindAsync(taskId);
                    _logger.LogInformation($"Task {task.TaskId} for {task.OriginalFilePath} job: {jobInfo.Id} {jobInfo.Action} status:{jobInfo.Status}");
                    // The job id is the key given to FindAsync; an unknown id creates the job with
                    // an empty error list, saves it and finds it again so the rest of the method
                    // works on the tracked row.
                    job = await dbContext.Jobs.FindAsync(jobInfo.Id);
                    if (job == null)
                    {
                        job = new Job
                        {
                            JobId = jobInfo.Id,
                            TimeStamp = DateTime.Now,
                            Action = jobInfo.Action,
                            Errors = new List<JobError>(),
                            UploadTaskId = taskId
                        };
                        dbContext.Jobs.Add(job);
                        await dbContext.SaveChangesAsync();
                        job = await dbContext.Jobs.FindAsync(jobInfo.Id);
                    }
                    // If the job still cannot be found, nothing more is saved or published.
                    if (job == null)
                    {
                        _logger.LogInformation($"Can't create job for task {task.TaskId} for {task.OriginalFilePath} job: {jobInfo.Id} {jobInfo.Action} status:{jobInfo.Status}");
                        return;
                    }
                    job.LastTimeStamp = DateTime.Now;
                    job.RequestAfter = jobInfo.RequestAfter;
                    fileEvent = InitLogEvent(task, task.Status, task.Status);
                    // Maps the server's status text to a stored job status and an event marker.
                    // Matching is exact and case-sensitive, so "Done" falls into default and is
                    // treated as in progress.
                    switch (jobInfo.Status)
                    {
                        case "done":
                            job.Status = JobStatus.Completed;
                            fileEvent.PostStatus = UploadTaskStatus.JobCompleted;
                            break;
                        case "inprogress":
                            job.Status = JobStatus.Queued;
                            fileEvent.PostStatus = UploadTaskStatus.JobProgress;
                            break;
                        case "queued":
                        case "pending":
                            job.Status = JobStatus.Queued;
                            fileEvent.PostStatus = UploadTaskStatus.JobNotStarted;
                            break;
                        case "failed":
                            job.Status = JobStatus.Error;
                            fileEvent.PostStatus = UploadTaskStatus.JobError;
                            // A non-null error list replaces the job's errors with one entry per
                            // message, and the event keeps only the last message; a null list
                            // leaves the existing errors.
                            if (jobInfo.Errors != null)
                            {
                                job.Errors = new List<JobError>();
                                foreach (var m in jobInfo.Errors)
                                {
                                    var jm = new JobError
                                    {
                                        JobId = jobInfo.Id,
                                        TimeStamp = DateTime.Now,
                                        Message = m,
                                    };
                                    fileEvent.ErrorMsg = m;
                                    job.Errors.Add(jm);
                                }
                            }
                            break;
                        default:
                            job.Status = JobStatus.Queued;
                            fileEvent.PostStatus = UploadTaskStatus.JobProgress;
                            break;
                    }
                    job.UploadTask = task;
                    dbContext.Jobs.Update(job);
                    dbContext.FileEvents.Add(fileEvent);
                    await dbContext.SaveChangesAsync();
                }
            }
            // Links are added after the job block has closed, each through AddLink with its own
            // scope and SingleGlobalInstance, so their link and file events are published before
            // this job's.
            if (jobInfo.Links != null)
            {
                foreach (var l in jobInfo.Links)
                {
                    await AddLink(taskId, l);
                }
            }

            // The job is published before its file event.
            if (job != null)
                JobsStream.OnNext(job);
            if (fileEvent != null)
                FileEventsStream.OnNext(fileEvent);
        }
    }
}
