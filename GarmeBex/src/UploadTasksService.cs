/*
 * Drives upload tasks for a processing server through a set of Rx subscriptions. Commands from
 * IUploaderCommand create, cancel or replay tasks and run one-off GET requests. Status events from
 * IUploadTasksEvents move each task from a new file through optional copying, CRC and size
 * calculation, a multipart upload, job polling, and the download of processed results or links.
 * Most stages first report their new status through _events and stop when that report returns
 * false, and stages are chained mainly by the events that come back through the streams. Long work
 * is handed to ITaskQueue, two concurrent dictionaries of per-task CancellationTokenSources let a
 * cancel command abort a running copy or transfer, failed steps are re-run after growing delays up
 * to a retry limit, and file access is impersonated as the session user when that user's token can
 * be obtained.
 */
using System;
using System.Net.Http;
using System.Net;
using System.Net.Http.Headers;
using System.IO;
using murrayju.ProcessExtensions;
using Microsoft.Extensions.Logging;
using System.Security.Principal;
using Microsoft.Win32.SafeHandles;
using CutwiseAgentCommon.Models;
using System.Reactive.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Collections.Concurrent;
using Microsoft.Extensions.Http;
using Newtonsoft.Json.Linq;
using System.Xml;
using System.Linq;
using System.Text.Json;
using System.Collections.Generic;
using System.Security.AccessControl;
using CutwiseAgentCommon;
using System.IO.Compression;
using System.Runtime.InteropServices;

namespace GarmeBex
{
    /// <summary>
    /// All behaviour is wired in the constructor; the other public methods are SetExitToken,
    /// CheckStoredTasks and the two FileOperation overloads.
    /// </summary>
    public class UploadTasksService : IUploadTasks
    {
        /// <summary>
        /// Retries stop once a task's RetryCount reaches 20. The delay before a retry is
        /// kRetryDelaysSec indexed by the retry count and clamped to the last entry: count 0
        /// retries at once, count 2 waits 60 s, and any count from 6 to 19 waits 1800 s.
        /// </summary>
        private const int kMaxRetryCount = 20;
        // delays between retries
        private readonly int[] kRetryDelaysSec = new int[]
        {
            0,
            20,
            60,
            120,
            360,
            600,
            1800
        };

        private readonly IHttpLogger _httpLogger;
        private readonly ILogger<UploadTasksService> _logger;
        private readonly IUploaderCommand _command;
        private readonly ITaskQueue _queue;
        private readonly IUploadTasksEvents _events;
        private readonly IHttpClientFactory _clientFactory;
        private readonly IAgentConfig _config;
        private readonly ICutwiseLogin _cutwiseLogin;
        /// <summary>
        /// Holds the default token, which can never be cancelled, until SetExitToken runs. Copy
        /// token sources are linked to it, and the one-off GET in command_MakeGetRequest uses it
        /// directly, so it must be set before those start if shutdown is to stop them.
        /// </summary>
        private CancellationToken _exitToken;

        /// <summary>
        /// Maps a task id to the token source of its running upload, link download or result
        /// download. command_CancelUploadFileTask removes and cancels the entry, and each handler
        /// removes its own entry in finally. Only one entry per id can exist, so a second TryAdd
        /// for the same id fails.
        /// </summary>
        private ConcurrentDictionary<int, CancellationTokenSource> cancelationTokens_ = new ConcurrentDictionary<int, CancellationTokenSource>();
        /// <summary>
        /// Same mapping, for file copies started by StartCopy, kept separate so a cancel reaches a
        /// copy and a transfer independently.
        /// </summary>
        private ConcurrentDictionary<int, CancellationTokenSource> copyCancelationTokens_ = new ConcurrentDictionary<int, CancellationTokenSource>();

        /// <summary>
        /// Subscribes every handler during construction and does not keep the returned
        /// subscriptions, so they live as long as the streams themselves. Events raised before
        /// construction are not seen.
        /// </summary>
        public UploadTasksService(ILogger<UploadTasksService> logger, IHttpLogger httpLogger, IUploaderCommand command, ITaskQueue queue, IUploadTasksEvents events, IHttpClientFactory clientFactory, IAgentConfig config, ICutwiseLogin cutwiseLogin)
        {
            _logger = logger;
            _httpLogger = httpLogger;
            _events = events;
            _command = command;
            _queue = queue;
            _clientFactory = clientFactory;
            _config = config;

            // Each command stream gets one handler: upload creates a task, cancel stops one,
            // replay re-prepares a cancelled or failed task, and HTTP requests run a GET or a
            // download.
            _command.UploadCommandsStream.SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).Subscribe(command_UploadFile);
            _command.CancelCommandsStream.SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).Subscribe(command_CancelUploadFileTask);
            _command.ReplayCommandsStream.SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).Subscribe(command_ReplayUploadFileTask);
            _command.HttpRequestStream.SubscribeOn(System.Reactive.Concurrency.Scheduler.Default).Subscribe(command_MakeGetRequest);
            // new task creatd
            _events.FileEventsStream.Where((e) => e.PostStatus == UploadTaskStatus.NewTask)
                .Subscribe((e) => { HandleNewTask(e.UploadTask); });
            // ready for upload
            _events.FileEventsStream.Where((e) => e.PostStatus == UploadTaskStatus.Prepared)
                .Subscribe(async (e) => await HandleReadyToUploadTask(e.UploadTask));
            // files error with retry
            _events.FileEventsStream.Where((e) => e.PostStatus == UploadTaskStatus.ErrorWaitForRetry && e.UploadTask.RetryCount >= kMaxRetryCount)
                .SubscribeOn(System.Reactive.Concurrency.Scheduler.Default)
                .Subscribe((e) =>
                {
                    // Handles a retry event whose count has reached kMaxRetryCount by turning the
                    // task into an error with the flag set to true. The retry subscriber below
                    // ignores such events, so the retry chain ends here. Wait blocks this
                    // subscriber until Error completes.
                    _logger.LogError("Task {n} for {filename} reached max number of retries {max}", e.UploadTask.TaskId, e.UploadTask.OriginalFilePath, kMaxRetryCount);
                    _events.Error(e.UploadTask.TaskId, true, "RetryError", "Reached max number of retries").Wait();
                });
            // some error!
            _events.FileEventsStream.Where((e) => e.PostStatus == UploadTaskStatus.ErrorWaitForRetry && !e.UploadTask.ErrorTimeStamp.HasValue)
                .SubscribeOn(System.Reactive.Concurrency.Scheduler.Default)
                .Subscribe((e) =>
                {
                    // A retry event without ErrorTimeStamp is also reported as an error. This
                    // filter is independent of the retry-count filters.
                    _logger.LogError("Task {n} for {filename} has empty error time stamp!", e.UploadTask.TaskId, e.UploadTask.OriginalFilePath);
                    _events.Error(e.UploadTask.TaskId, true, "ProgrammError", "Empty error timestamp").Wait();
                });
            // files retry
            _events.FileEventsStream.Where((e) => e.PostStatus == UploadTaskStatus.ErrorWaitForRetry && e.UploadTask.RetryCount < kMaxRetryCount)
                .ObserveOn(System.Reactive.Concurrency.Scheduler.Default)
                .Delay((e) => Observable.Timer(TimeSpan.FromSeconds(kRetryDelaysSec[e.UploadTask.RetryCount > kRetryDelaysSec.Length - 1 ? kRetryDelaysSec.Length - 1 : e.UploadTask.RetryCount])))
                .SubscribeOn(System.Reactive.Concurrency.Scheduler.Default)
                .Subscribe(async (e) =>
                {
                    // Reached only after the per-count delay described at kMaxRetryCount. The
                    // event's own RetryCount picks both the delay and the number logged here.
                    _logger.LogInformation(
                        "Task {n} for {filename} schedule new retry {n} of {k}",
                        e.UploadTask.TaskId,
                        e.UploadTask.OriginalFilePath,
                        e.UploadTask.RetryCount,
                        kMaxRetryCount);
                    // The task is re-read after the delay because the event carries the state from
                    // when it was raised. A cancel or replay during the wait changes the stored
                    // status, and the retry is then dropped.
                    var updatedTask = await _events.GetTask(e.UploadTask.TaskId);
                    if (updatedTask.Status != UploadTaskStatus.ErrorWaitForRetry)
                    {
                        // retry cancelled or modified by user
                        return;
                    }

                    // Chooses where to resume. A task with SaveLink and a link whose Href is
                    // non-empty downloads the link. A StoreAndSave task with a Completed file
                    // event only repeats the result download. Anything else is uploaded again. For
                    // example, a StoreAndSave upload that succeeded but whose download failed does
                    // not send the file a second time.
                    if (updatedTask.Links.Where(l => !string.IsNullOrEmpty(l.Href)).Count() > 0 && e.UploadTask.SaveLink)
                    {
                        // reload task from database
                        await HandleReadyToSaveLink(updatedTask);
                    }
                    else if (updatedTask.FileEvents.Where(t => t.PostStatus == UploadTaskStatus.Completed).Count() > 0 && e.UploadTask.SaveOptions == SaveOptions.StoreAndSave)
                    {
                        // do not retry file loading with SaveOptions.StoreAndSave
                        await HandleReadyToDownloadTask(updatedTask);
                    }
                    else
                    {
                        // reload task from database
                        await HandleReadyToUploadTask(updatedTask);
                    }
                });
            // files uploaded and deleted
            _events.FileEventsStream.Where((e) => e.PostStatus == UploadTaskStatus.Completed && (e.UploadTask.DeleteAfterUpload || e.UploadTask.NeedToCopy))
                .Subscribe((e) => DeleteTempFiles(e.UploadTask));
            // StoreAndSave tasks with a SaveUrl start the result download SaveFileDelaySec seconds
            // after completion. The cleanup subscriber above reacts to the same Completed event,
            // so temp-file deletion and this download proceed independently.
            _events.FileEventsStream.Where((e) => e.PostStatus == UploadTaskStatus.Completed && (e.UploadTask.SaveOptions == SaveOptions.StoreAndSave && !string.IsNullOrEmpty(e.UploadTask.SaveUrl)))
                .Delay((e) => Observable.Timer(TimeSpan.FromSeconds(e.UploadTask.SaveFileDelaySec)))
                .Subscribe(async (e) => await HandleReadyToDownloadTask(e.UploadTask));
            // files loaded, jobs pending
            _events.JobsStream.Where((j) => j.Status == JobStatus.Queued)
                .ObserveOn(System.Reactive.Concurrency.Scheduler.Default)
                .Delay((j) => Observable.Timer(j.LastTimeStamp + j.RequestAfter))
                .Subscribe((j) => { HandlePendingJob(j); });
            // received error, wait and retry
            _events.JobsStream.Where((j) => j.Status == JobStatus.WaitingForRetry && j.UploadTask.RetryCount < kMaxRetryCount)
                .ObserveOn(System.Reactive.Concurrency.Scheduler.Default)
                .Delay((j) => Observable.Timer(TimeSpan.FromSeconds(kRetryDelaysSec[j.RetryCount > kRetryDelaysSec.Length - 1 ? kRetryDelaysSec.Length - 1 : j.RetryCount])))
                .Subscribe((j) =>
                {
                    // Queued jobs are polled after a delay built from LastTimeStamp plus
                    // RequestAfter. Jobs waiting for retry are polled after the retry-table delay
                    // indexed by the job's own RetryCount, and either path issues one poll through
                    // HandlePendingJob. A job error ends the task only when SaveLink is set, and a
                    // new link with an Href on a SaveLink task is downloaded after
                    // SaveFileDelaySec.
                    HandlePendingJob(j);
                });
            // received fatal error, log
            _events.JobsStream.Where((j) => j.Status == JobStatus.Error && j.UploadTask.SaveLink)
                .ObserveOn(System.Reactive.Concurrency.Scheduler.Default)
                .Subscribe((j) => HandleJobFatalError(j));
            // link pending
            _events.LinksStream.Where((l) => l.Href != null && l.UploadTask.SaveLink).ObserveOn(System.Reactive.Concurrency.Scheduler.Default)
                .Delay((e) => Observable.Timer(TimeSpan.FromSeconds(e.UploadTask.SaveFileDelaySec)))
                .Subscribe(async (e) => await HandleReadyToSaveLink(e.UploadTask));

            // Assigned before the subscription below, which is the only place this field is used.
            _cutwiseLogin = cutwiseLogin;
            // Runs for any file event that carries HTTP code 401, whatever its status.
            _events.FileEventsStream.Where((e) => e.HttpCode == (int)HttpStatusCode.Unauthorized)
                .Subscribe((e) =>
                {
                    // user access token is expired
                    _cutwiseLogin.CheckLogin();
                });
        }

        /// <summary>
        /// Later copies and one-off GET requests read this token when they start, so work already
        /// running keeps the token it captured.
        /// </summary>
        public void SetExitToken(CancellationToken token)
        {
            _exitToken = token;
        }

        /// <summary>
        /// Polls one job with GET api/jobs/?id[]=&lt;JobId&gt; relative to EndPointBase; job id 7
        /// gives api/jobs/?id[]=7. A task without AuthToken uses the "upload_api_auth" named client
        /// with no header added here, while a task with a token uses "upload_api" and a Bearer
        /// header. IHttpClientFactory hands out a new HttpClient on each call, so setting Timeout
        /// and BaseAddress affects only this request.
        /// </summary>
        private async Task<HttpResponseMessage> RequestJob(Job job, CancellationToken cancellationToken)
        {
            _logger.LogInformation("Job request started: {filePath} job id:{id} {action}", job.UploadTask.TempFilePath, job.JobId, job.Action);
            var task = job.UploadTask;
            HttpClient client;
            if (string.IsNullOrEmpty(task.AuthToken))
            {
                client = _clientFactory.CreateClient("upload_api_auth");
            }
            else
            {
                client = _clientFactory.CreateClient("upload_api");
            }

            client.Timeout = TimeSpan.FromSeconds(2000);
            client.BaseAddress = new Uri(_config.CurrentConfig.EndPointBase);

            var path = "api/jobs/?id[]=" + job.JobId;
            var request = new HttpRequestMessage(HttpMethod.Get, path);
            if (!string.IsNullOrEmpty(task.AuthToken))
            {
                request.Headers.Add("Authorization", "Bearer " + task.AuthToken);
            }

            await _httpLogger.LogRequest(request);
            return await client.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Queues the report so it runs in the task queue. Only the first server error message is
        /// passed on, with a trailing 0, and a job with an empty error list produces nothing.
        /// </summary>
        private void HandleJobFatalError(Job job)
        {
            _queue.QueueTask(async (token) =>
            {
                if (job.Errors.Count > 0)
                {
                    await _events.Error(job.UploadTask.TaskId, true, "JobProcessingError", job.Errors.First().Message, 0);
                }
            });
        }

        /// <summary>
        /// Queues one poll of a job and feeds the answer back through _events. Each JobInfo in a
        /// 200 or 201 answer goes to ReportJob, and any other outcome goes to ReportJobHttpError
        /// keyed by JobId.
        /// </summary>
        private void HandlePendingJob(Job job)
        {
            _queue.QueueTask(async (token) =>
            {
                try
                {
                    var task = job.UploadTask;
                    // The status checked is the one held by job.UploadTask; this method does not
                    // reload the task.
                    if (task.Status == UploadTaskStatus.Cancelled)
                    {
                        _logger.LogInformation("Job " + job.JobId + " request stopped: task is canceled...");
                        return;
                    }

                    _logger.LogInformation("Job " + job.JobId + " request started...");
                    var result = await RequestJob(job, token);
                    await _httpLogger.LogResponse(result);

                    _logger.LogInformation($"Job {job.JobId} request finished: {result.StatusCode}");

                    if (result.StatusCode == HttpStatusCode.Created || result.StatusCode == HttpStatusCode.OK)
                    {
                        var content = await result.Content.ReadAsStringAsync(token);

                        // Returns null for a body that is not a JSON array of jobs, or when any
                        // job lacks an id.
                        var res = parseJobResponse(content);

                        if (res == null)
                        {
                            _logger.LogError("Job answer malformed: {filePath} job id:{id} {action} response: {response}", job.UploadTask.TempFilePath, job.JobId, job.Action, result);
                            // A malformed answer becomes a failed JobInfo with the same id, action
                            // and RequestAfter, so the failure is recorded through the same
                            // ReportJob path as a real server answer.
                            var info = new JobInfo
                            {
                                Id = job.JobId,
                                Action = job.Action,
                                Status = "failed",
                                RequestAfter = job.RequestAfter
                            };
                            info.Errors = new List<string>() { "malformed response from cutwise server!" };

                            await _events.ReportJob(job.UploadTaskId, info);

                            return;
                        }

                        if (res.jobInfos != null)
                        {
                            foreach (var info in res.jobInfos)
                            {
                                await _events.ReportJob(job.UploadTaskId, info);
                            }
                        }
                    }
                    else if (result.StatusCode == 0)
                    {
                        // Status code 0 is reported as "Transfer Error". Every other non-success
                        // code passes the raw response body as the message.
                        await _events.ReportJobHttpError(job.JobId, (int)result.StatusCode, "Transfer Error");
                    }
                    else
                    {
                        var content = await result.Content.ReadAsStringAsync(token);
                        await _events.ReportJobHttpError(job.JobId, (int)result.StatusCode, content);
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation from the queue token or the 2000 s client timeout is only
                    // logged. The job is not reported, so nothing here raises a further job event.
                    _logger.LogError($"Job request is canceled {job.UploadTask.TempFilePath} job id:{job.JobId} {job.Action}");
                }
                catch (Exception ex)
                {
                    _logger.LogError($"Transfer Error on job request {job.UploadTask.TempFilePath} job id:{job.JobId} {job.Action} error:{ex.Message}");
                    // Other exceptions, such as connection failures, are reported with code 0 and
                    // the exception message.
                    await _events.ReportJobHttpError(job.JobId, 0, ex.Message);
                }
            });
        }

        /// <summary>
        /// Stores Cancelled first and cancels running work only if that report returns true;
        /// otherwise the token sources stay registered. For uploads, the entry is the plain source
        /// while the work waits in the queue, and the linked source once it runs, so a cancel
        /// reaches both phases. Because the entries are removed here first, the handlers' own
        /// TryRemove calls then find nothing.
        /// </summary>
        private void command_CancelUploadFileTask(int taskId)
        {
            _events.ReportFileStatus(taskId, UploadTaskStatus.Cancelled).ContinueWith((result) =>
                {
                    if (!result.Result)
                    {
                        return;
                    }
                    if (cancelationTokens_.TryRemove(taskId, out var tokenSource))
                    {
                        tokenSource.Cancel();
                    }
                    if (copyCancelationTokens_.TryRemove(taskId, out var copyTokenSource))
                    {
                        copyTokenSource.Cancel();
                    }
                }
            );
        }

        /// <summary>
        /// Replays only Cancelled or Error tasks. It recomputes the CRC and size of TempFilePath
        /// and reports the task as Prepared, which is the status the Prepared subscriber handles. A
        /// faulted GetTask is ignored. The try covers CalculateCRC and CalculateFileSize, which run
        /// before ReportFileStatus is called, so a missing temp file becomes a FileError.
        /// </summary>
        private void command_ReplayUploadFileTask(int taskId)
        {
            _events.GetTask(taskId).ContinueWith((result) =>
            {
                if (result.IsFaulted)
                {
                    return;
                }

                var task = result.Result;

                if (task.Status == UploadTaskStatus.Cancelled || task.Status == UploadTaskStatus.Error)
                {
                    try
                    {
                        _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Prepared, task.TempFilePath, CalculateCRC(task.TempFilePath), CalculateFileSize(task.TempFilePath));
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Task {id} file: {filename} ERROR getting file info: {message}", task.TaskId, task.TempFilePath, ex.Message);
                        _events.Error(task.TaskId, true, "FileError", ex.Message);
                    }
                }
            });
        }

        /// <summary>
        /// Uses DefaultSavePath when set. Otherwise it uses a "download" folder beside the database
        /// file; a database at C:\data\agent.db gives C:\data\download.
        /// </summary>
        private string getDownloadPath()
        {
            string outputFolder = _config.CurrentConfig.DefaultSavePath;
            if (string.IsNullOrEmpty(outputFolder))
            {
                outputFolder = Path.Combine(Path.GetDirectoryName(DbPath.GetPath()), "download");
            }

            return outputFolder;
        }

        /// <summary>
        /// Normalises save settings in place before the task is created. NoSave becomes
        /// DefaultSaveOption whenever DefaultSavePath is set. Any saving option without its own
        /// SavePath takes DefaultSavePath, or falls back to NoSave when there is none. For example,
        /// NoSave with DefaultSavePath D:\out gives DefaultSaveOption with SavePath D:\out.
        /// SaveLink then overrides SavePath with the download folder.
        /// </summary>
        private void command_UploadFile(UploadCommandParam param)
        {
            // correct save options
            if (param.SaveOption == SaveOptions.NoSave && !string.IsNullOrEmpty(_config.CurrentConfig.DefaultSavePath))
            {
                param.SaveOption = _config.CurrentConfig.DefaultSaveOption;
            }
            if (param.SaveOption != SaveOptions.NoSave && string.IsNullOrEmpty(param.SavePath))
            {
                if (!string.IsNullOrEmpty(_config.CurrentConfig.DefaultSavePath))
                {
                    param.SavePath = _config.CurrentConfig.DefaultSavePath;
                }
                else
                {
                    param.SaveOption = SaveOptions.NoSave;
                }
            }
            if (param.SaveLink)
            {
                param.SavePath = getDownloadPath();
            }

            // Not awaited here; command handling returns as soon as the call is made.
            _events.CreateNewTask(param);
        }

        /// <summary>
        /// Runs on the thread pool and returns at once, and results are posted to HttpAnswerStream
        /// tagged with param.Id. With Download set, param.Path is passed to DownloadLink as is, the
        /// body is saved into the download folder as the session user, and the answer is the saved
        /// file's full path. Otherwise param.Path is taken relative to EndPointBase and the answer
        /// is the response body text.
        /// </summary>
        private void command_MakeGetRequest(HttpRequestParam param)
        {
            var task = Task.Run(async () =>
            {
                if (param.Download)
                {
                    try
                    {
                        // CancellationToken.None means neither shutdown nor a cancel command stops
                        // this download; only the client's 2000 s timeout does.
                        var downloadResult = await FileOperation(() => DownloadLink(param.Path, CancellationToken.None));
                        await _httpLogger.LogResponse(downloadResult);

                        _logger.LogInformation($"Request finished: {downloadResult.StatusCode}");

                        if (downloadResult.StatusCode == HttpStatusCode.OK)
                        {
                            // Takes the name from the last URL path segment, so /files/result.zip
                            // gives result.zip. SaveResponseFile may rename it on a conflict,
                            // which is why the answer uses the returned name.
                            var ext = Path.GetExtension(downloadResult.RequestMessage.RequestUri.LocalPath);
                            var fileName = Path.GetFileNameWithoutExtension(downloadResult.RequestMessage.RequestUri.LocalPath) + ext;
                            var savedFileName = await FileOperation(() => SaveResponseFile(getDownloadPath(), fileName, CancellationToken.None, downloadResult));

                            _logger.LogInformation("HttpRequest {id} {path} download OK...", param.Id, param.Path);
                            _command.HttpAnswerStream.OnNext(new HttpAnswerParam()
                            {
                                Id = param.Id,
                                Answer = Path.Combine(getDownloadPath(), savedFileName)
                            });
                        }
                        else
                        {
                            _command.HttpAnswerStream.OnNext(new HttpAnswerParam()
                            {
                                Id = param.Id,
                                Answer = "",
                                Error = "HTTP error: " + downloadResult.StatusCode
                            });
                        }
                        return;
                    }
                    catch (FileNotFoundException)
                    {
                        // A FileNotFoundException from the file work is answered as a file error.
                        // Any other exception, including HTTP failures and an invalid file name,
                        // is answered as a transfer error.
                        _logger.LogInformation("HttpRequest {id} {path} download FILE ERROR ...", param.Id, param.Path);
                        _command.HttpAnswerStream.OnNext(new HttpAnswerParam()
                        {
                            Id = param.Id,
                            Answer = "",
                            Error = "File error!"
                        });

                        return;
                    }
                    catch (Exception)
                    {
                        _logger.LogInformation("HttpRequest {id} {path} download TRANSFER ERROR ...", param.Id, param.Path);
                        _command.HttpAnswerStream.OnNext(new HttpAnswerParam()
                        {
                            Id = param.Id,
                            Answer = "",
                            Error = "Transfer error!"
                        });

                        return;
                    }
                }

                // GET response.
                var client = _clientFactory.CreateClient("upload_api_auth");
                // Uses a 1000 s timeout, shorter than transfers. In this branch the client is
                // always the "upload_api_auth" named one, and no Authorization header is added
                // here.
                client.Timeout = TimeSpan.FromSeconds(1000);
                client.BaseAddress = new Uri(_config.CurrentConfig.EndPointBase);

                var path = param.Path;
                var request = new HttpRequestMessage(HttpMethod.Get, path);
                try
                {
                    // _exitToken is read when the request is sent, so the request stops on
                    // shutdown only if SetExitToken ran before.
                    var result = await client.SendAsync(request, _exitToken);
                    if (result.StatusCode == HttpStatusCode.OK)
                    {
                        _logger.LogInformation("HttpRequest {id} {path} OK...", param.Id, client.BaseAddress + "/" + param.Path);
                        _command.HttpAnswerStream.OnNext(new HttpAnswerParam()
                        {
                            Id = param.Id,
                            Answer = await result.Content.ReadAsStringAsync(_exitToken)
                        });
                    }
                    else
                    {
                        _logger.LogInformation("HttpRequest {id} {path} FAILED with code {code}", param.Id, client.BaseAddress + "/" + param.Path, result.StatusCode);
                        _command.HttpAnswerStream.OnNext(new HttpAnswerParam()
                        {
                            Id = param.Id,
                            Answer = "",
                            Error = "HTTP error: " + result.StatusCode
                        });
                    }
                }
                catch (Exception)
                {
                    _logger.LogInformation("HttpRequest {id} {path} TRANSFER ERROR ...", param.Id, param.Path);
                    _command.HttpAnswerStream.OnNext(new HttpAnswerParam()
                    {
                        Id = param.Id,
                        Answer = "",
                        Error = "Transfer error!"
                    });
                }

            });

            return;
        }


        /// <summary>
        /// Asks the event store to reset tasks, then jobs, that were left in progress. Each call is
        /// awaited before the next starts.
        /// </summary>
        public async Task CheckStoredTasks()
        {
            await _events.ResetInProgressTasks();
            await _events.ResetInProgressJobs();
        }

        /// <summary>
        /// Holds a parsed server answer. ParseResponse fills all three fields from the "auto"
        /// object of an upload answer, and parseJobResponse fills only jobInfos. Fields that were
        /// not found stay null.
        /// </summary>
        public class UploadResponse
        {
            public DownloadFileInfo downloadFileInfo;
            public JobInfo[] jobInfos;
            public LinkInfo[] links;
        }

        /// <summary>
        /// getDownLoadFileInfo sets only Url and FileName. In this code Size keeps 0 and
        /// requestAfter keeps its initial 2.
        /// </summary>
        public class DownloadFileInfo
        {
            public int Size;
            public string Url;
            public string FileName;
            public int requestAfter = 2;
        };

        /// <summary>
        /// RequestAfter is parsed from an XML Schema duration, where "PT30S" is 30 seconds. Errors
        /// and Links stay null when the answer has none.
        /// </summary>
        public class JobInfo
        {
            public string Id;
            public string Action;
            public string Status;
            public TimeSpan RequestAfter;
            public IList<string> Errors;
            public IList<LinkInfo> Links;
        };

        /// <summary>
        /// Id is the property name under which the link appeared in the server's links object; Href
        /// and Title are that object's fields.
        /// </summary>
        public class LinkInfo
        {
            public string Id;
            public string Href;
            public string Title;
        }


        /// <summary>
        /// Runs func under the user token returned by GetSessionUserToken, so files are read and
        /// written with that user's rights. If no token can be obtained, func runs under the
        /// process's own identity, which the log calls LocalSystem. The token handle is closed
        /// after the run. When func is an async lambda, T is a Task: only the part before its first
        /// await is sure to run inside RunImpersonated, and the caller awaits the returned task
        /// afterwards.
        /// </summary>
        public T FileOperation<T>(Func<T> func)
        {
            if (func == null)
                throw new ArgumentNullException("func");

            var token = System.IntPtr.Zero;
            if (!ProcessExtensions.GetSessionUserToken(ref token))
            {
                _logger.LogWarning("Can't get logged user token! Try to perform file operation under LocalSystem...");
                return func();
            }

            using (var hUserToken = new SafeAccessTokenHandle(token))
            {
                return WindowsIdentity.RunImpersonated(hUserToken, func);
            }
        }

        /// <summary>
        /// Follows the same rules as the generic overload for work with no result. A null action
        /// throws before any token is requested.
        /// </summary>
        public void FileOperation(Action action)
        {
            if (action == null)
                throw new ArgumentNullException(nameof(action));

            var token = System.IntPtr.Zero;
            if (!ProcessExtensions.GetSessionUserToken(ref token))
            {
                _logger.LogWarning("Can't get logged user token! Try to perform file operation under LocalSystem...");
                action();
                return;
            }

            using (var hUserToken = new SafeAccessTokenHandle(token))
            {
                WindowsIdentity.RunImpersonated(hUserToken, action);
            }
        }

        // Tries to queue upload of a new task if any.
        private void HandleNewTask(UploadTask task)
        {
            // If file does not exists -> set task error status.
            _queue.QueueTask(async (token) =>
            {
                // Checked as the session user; a missing file ends the task with a FileError.
                if (!FileOperation(() => File.Exists(task.OriginalFilePath)))
                {
                    await _events.Error(task.TaskId, true, "FileError", "File do not exists!");
                    return;
                }

                // Copies go into a per-task folder under a "files" directory beside the database.
                // Task 42 with original name scan.ox2 becomes <db folder>\files\42\scan.ox2, so
                // equal names in tasks with different ids do not collide. DeleteTempFiles later
                // removes that folder.
                if (task.NeedToCopy)
                {
                    _logger.LogInformation("Task {n} for {filename} need to copy file", task.TaskId, task.OriginalFilePath);
                    var tmpPath = Path.Combine(Path.GetDirectoryName(DbPath.GetPath()), "files");
                    tmpPath = Path.Combine(tmpPath, task.TaskId.ToString());
                    tmpPath = Path.Combine(tmpPath, task.OriginalFileName);
                    await StartCopy(task.TaskId, task.OriginalFilePath, tmpPath);
                }
                else
                {
                    _logger.LogInformation("Task {n} for {filename} NO need to copy file", task.TaskId, task.OriginalFilePath);


                    try
                    {
                        // Without a copy, the original file is uploaded in place. Its CRC32 and
                        // size are computed inside the impersonated lambda, before its first
                        // await, and reported with Prepared. Any read failure becomes a FileError.
                        await FileOperation(async () =>
                            {
                                return await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Prepared,
                                    task.OriginalFilePath, CalculateCRC(task.OriginalFilePath), CalculateFileSize(task.OriginalFilePath));
                            }
                        );
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Task {id} file: {filename} ERROR getting file info: {message}", task.TaskId, task.OriginalFilePath, ex.Message);
                        await _events.Error(task.TaskId, true, "FileError", ex.Message);
                    }
                }
            });
        }

        // Copies file and updates task status.
        private async Task StartCopy(int taskId, string from, string to)
        {
            // Declared outside try so finally can dispose it. It stays null when the method
            // returns before the copy starts.
            CancellationTokenSource combinedTokenSource = null;
            try
            {
                // A false report ends the method before any directory or file is touched.
                var started = await _events.ReportFileStatus(taskId, UploadTaskStatus.InProgress);

                if (!started)
                {
                    // task already canceled, do not start copy
                    return;
                }

                // CreateDirectory also creates missing parents, such as the files directory on the
                // first copy.
                if (!Directory.Exists(Path.GetDirectoryName(to)))
                {
                    _logger.LogInformation("Creating directory {tmp}", Path.GetDirectoryName(to));
                    Directory.CreateDirectory(Path.GetDirectoryName(to));
                }

                // Linked to _exitToken so shutdown stops the copy, and registered below so a
                // cancel command reaches it too.
                combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(_exitToken);

                // add to copy cancel tokens
                copyCancelationTokens_.TryAdd(taskId, combinedTokenSource);


                _logger.LogInformation("Task {id} file: {filename} START to copy to {tmp}", taskId, from, to);
                // Streams are opened, copied and closed as the session user with 4 KB asynchronous
                // sequential buffers, and FileShare.None keeps others off the destination until it
                // is closed. The CRC and size are then taken from the copy, not the original, and
                // reported as Prepared together with the copy's path.
                await FileOperation(async () =>
                {
                    using (var sourceStream = new FileStream(from, FileMode.Open, FileAccess.Read, FileShare.Read, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
                    using (var destinationStream = new FileStream(to, FileMode.Create, FileAccess.Write, FileShare.None, 4096, FileOptions.Asynchronous | FileOptions.SequentialScan))
                        await sourceStream.CopyToAsync(destinationStream, combinedTokenSource.Token);

                    _logger.LogInformation("Task {id} file: {filename} FINISHED to copy to {tmp}", taskId, from, to);

                    await _events.ReportFileStatus(taskId, UploadTaskStatus.Prepared, to, CalculateCRC(to), CalculateFileSize(to));
                });
            }
            catch (OperationCanceledException)
            {
                // A cancel or shutdown is only logged, and the partly written copy is left where
                // it is.
                _logger.LogInformation("File copy canceled by the user: {taskid} {filePath}", taskId, from);
            }

            catch (Exception e)
            {
                _logger.LogError("Task {id} file: {filename} ERROR to copy to {tmp}: {error}", taskId, from, to, e.Message);
                // Other failures, such as a locked source or a full disk, end the task with a
                // FileError.
                await _events.Error(taskId, true, "FileError", e.Message);
            }
            finally
            {
                // Always unregisters and disposes the copy source, also after a cancel, so a later
                // cancel command finds no entry.
                copyCancelationTokens_.TryRemove(taskId, out var tok);
                combinedTokenSource?.Dispose();
            };
        }

        /// <summary>
        /// Strips double quotes and backslashes from a name supplied by the server; a quoted
        /// Content-Disposition name "a.pdf" becomes a.pdf. SaveResponseFile checks the remaining
        /// characters.
        /// </summary>
        private static string clearUnwantedSymbolsFromFilename(string fileName)
        {
            string resultFileName = fileName.Replace("\"", "");
            resultFileName = resultFileName.Replace("\\", "");
            return resultFileName;
        }

        // uploads file and updates status
        private async Task HandleReadyToUploadTask(UploadTask task)
        {
            // Moves a Prepared task to UploadQueued and queues the upload. The queued work sets
            // SendingToCloud, posts the file, and turns the answer into links, jobs, and a
            // Completed, Done or error status.
            _logger.LogInformation("Queue task to upload: {filename} task id: {id}", task.TempFilePath, task.TaskId);
            var queued = await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.UploadQueued);

            if (!queued)
            {
                // task already canceled or deleted, do not start upload
                return;
            }

            // Registered before queueing so a cancel command that arrives while the work waits in
            // the queue has something to cancel; the queued work checks it first. If the task id
            // already has an entry, no upload is queued at all.
            var tokenSource = new CancellationTokenSource();
            if (!cancelationTokens_.TryAdd(task.TaskId, tokenSource))
            {
                // something goes wrong
                return;
            }

            _queue.QueueTask(async (token) =>
            {
                try
                {
                    if (tokenSource.IsCancellationRequested)
                    {
                        _logger.LogInformation("Task already canceled: {filename} task id: {id}", task.TempFilePath, task.TaskId);
                        return;
                    }
                    // Links the queue token with the cancel source and swaps the link into the
                    // dictionary only if the entry is still the original source. If a cancel has
                    // already removed the entry, the swap fails, but the original source is
                    // cancelled, and because the link follows it the work still stops.
                    var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token, tokenSource.Token);
                    cancelationTokens_.TryUpdate(task.TaskId, combinedTokenSource, tokenSource);

                    var started = await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.SendingToCloud);
                    if (!started)
                    {
                        // task already canceled, do not start upload
                        return;
                    }


                    // The upload runs impersonated, so the file is opened as the session user.
                    var result = await FileOperation(async () =>
                    {
                        return await UploadFile(task, combinedTokenSource.Token);
                    });
                    await _httpLogger.LogResponse(result);

                    _logger.LogInformation($"Request finished: {result.StatusCode}");

                    // 200 with SaveOnly saves the returned file and ends as Done. 200 for an
                    // Estimate takes the body text as the result and reports Completed only when
                    // it is non-empty. 201 carries JSON with links, jobs and optional
                    // processed-file info. Code 0 or 500 and above is a transfer error. Any other
                    // code is an HTTP error built from the body.
                    if (result.StatusCode == HttpStatusCode.OK && task.SaveOptions == SaveOptions.SaveOnly)
                    {
                        var path = await FileOperation(async () =>
                        {
                            // Names the file from the Content-Disposition filename after quote
                            // stripping. A response without that header fails here and ends as a
                            // TransferError through the general catch.
                            return await SaveResponseFile(task.SaveFilePath, clearUnwantedSymbolsFromFilename(result.Content.Headers.ContentDisposition.FileName), combinedTokenSource.Token, result);
                        });
                        await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Done, path);
                    }
                    else if (result.StatusCode == HttpStatusCode.OK && task.UploadType == UploadType.Estimate)
                    {
                        var path = await result.Content.ReadAsStringAsync(token);
                        if (!string.IsNullOrEmpty(path))
                        {
                            // estimation receive
                            await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Completed, path);
                        }
                    }
                    else if (result.StatusCode == HttpStatusCode.Created)
                    {
                        // Parses the 201 body leniently. A null result still completes the task,
                        // just without links or jobs.
                        var jsonString = await result.Content.ReadAsStringAsync();

                        var res = ParseResponse(jsonString);

                        if (res != null)
                        {
                            if (res.links != null)
                            {
                                foreach (var info in res.links)
                                {
                                    await _events.AddLink(task.TaskId, info);
                                }
                            }
                            if (res.jobInfos != null)
                            {
                                foreach (var info in res.jobInfos)
                                {
                                    await _events.ReportJob(task.TaskId, info);
                                }
                            }
                            // Processed-file info goes with Completed only for StoreAndSave tasks
                            // whose answer had one; every other case reports Completed alone.
                            if (task.SaveOptions == SaveOptions.StoreAndSave && res.downloadFileInfo != null)
                            {
                                await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Completed, res.downloadFileInfo);
                            }
                            else
                            {
                                await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Completed);
                            }
                        }
                        else
                        {
                            await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Completed);
                        }
                    }
                    else if (result.StatusCode == 0 || result.StatusCode >= HttpStatusCode.InternalServerError)
                    {
                        // Server and connection failures pass false as the second argument to
                        // Error. The client-error branch below passes true with the server's
                        // message and code, so the two kinds are reported with different flags.
                        await _events.Error(task.TaskId, false, "TransferError", "Transfer error", 0);
                    }
                    else
                    {
                        var content = await result.Content.ReadAsStringAsync(token);
                        await _events.Error(task.TaskId, true, "HttpError", GetError(content), (int)result.StatusCode);
                    }
                }
                catch (OperationCanceledException e)
                {
                    // Separates a user cancel from other cancellation by re-reading the stored
                    // status. A task not marked Cancelled was stopped by the queue token or the
                    // 2000 s client timeout, and is reported as a TransferError carrying the inner
                    // exception text.
                    var storedTask = await _events.GetTask(task.TaskId);
                    if (storedTask.Status != UploadTaskStatus.Cancelled)
                    {
                        var message = e.InnerException != null ? e.InnerException.ToString() : "OperationCanceledException";
                        await _events.Error(task.TaskId, false, "TransferError", message, 0);
                    }
                    else
                    {
                        _logger.LogInformation("HTTP Request canceled by user: {taskid} {filePath}", task.TaskId, task.TempFilePath);
                    }
                }
                catch (FileNotFoundException e)
                {
                    // A missing file is reported with the true flag and HTTP code 0.
                    await _events.Error(task.TaskId, true, "FileNotFound", e.Message, 0);
                }
                catch (Exception e)
                {
                    await _events.Error(task.TaskId, false, "TransferError", e.Message, 0);
                }
                finally
                {
                    // Removes whichever source is registered, so the task id is free for the next
                    // upload or download attempt.
                    cancelationTokens_.TryRemove(task.TaskId, out var tok);
                }
            });
        }

        // downloads link and updates status
        private async Task HandleReadyToSaveLink(UploadTask task)
        {
            // Downloads the task's first link. The task goes to CloudUploaded, then to
            // CloudDownloaded once the queued work starts, and to Done once the file is saved.
            _logger.LogInformation($"Queue link to download: {task.Links.FirstOrDefault().Href} task id: {task.TaskId}");
            var queued = await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.CloudUploaded);

            if (!queued)
            {
                // task already canceled or deleted, do not start upload
                return;
            }

            _queue.QueueTask(async (token) =>
            {
                try
                {
                    var started = await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.CloudDownloaded);
                    if (!started)
                    {
                        // task already canceled, do not start upload
                        return;
                    }

                    // Unlike uploads, the token source is registered only when the queued work
                    // starts, so a cancel command issued before that point changes the status but
                    // finds no source to cancel.
                    var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                    cancelationTokens_.TryAdd(task.TaskId, combinedTokenSource);

                    var result = await FileOperation(async () =>
                    {
                        return await DownloadLink(task.Links.FirstOrDefault().Href, combinedTokenSource.Token);
                    });
                    await _httpLogger.LogResponse(result);

                    _logger.LogInformation($"Request finished: {result.StatusCode}");

                    if (result.StatusCode == HttpStatusCode.OK)
                    {
                        var ext = Path.GetExtension(result.RequestMessage.RequestUri.LocalPath);
                        // The saved name is the original file's stem with the link's extension;
                        // original stone.ox2 and a link ending in /report.pdf give stone.pdf.
                        var fileName = Path.GetFileNameWithoutExtension(task.OriginalFileName) + ext;
                        var path = await FileOperation(async () =>
                        {
                            return await SaveResponseFile(task.SaveFilePath, fileName, combinedTokenSource.Token, result);
                        });
                        await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Done, path);
                    }
                    else if (result.StatusCode == 0)
                    {
                        // Here only code 0 counts as a transfer error. 5xx answers go to the
                        // HttpError branch below with the true flag.
                        await _events.Error(task.TaskId, false, "TransferError", "Transfer error", 0);
                    }
                    else
                    {
                        var content = await result.Content.ReadAsStringAsync(token);
                        await _events.Error(task.TaskId, true, "HttpError", GetError(content), (int)result.StatusCode);
                    }
                }
                catch (OperationCanceledException e)
                {
                    var storedTask = await _events.GetTask(task.TaskId);
                    if (storedTask.Status != UploadTaskStatus.Cancelled)
                    {
                        var message = e.InnerException != null ? e.InnerException.ToString() : "OperationCanceledException";
                        await _events.Error(task.TaskId, false, "TransferError", message);
                    }
                    else
                    {
                        _logger.LogInformation("HTTP Request canceled by user: {taskid} {filePath}", task.TaskId, task.TempFilePath);
                    }
                }
                catch (FileNotFoundException e)
                {
                    await _events.Error(task.TaskId, true, "FileNotFound", e.Message);
                }
                catch (Exception e)
                {
                    await _events.Error(task.TaskId, false, "TransferError", e.Message);
                }
                finally
                {
                    cancelationTokens_.TryRemove(task.TaskId, out var tok);
                }
            });
        }

        // downloads file and updates status
        private async Task HandleReadyToDownloadTask(UploadTask task)
        {
            // Fetches the processed result from task.SaveUrl after a StoreAndSave upload,
            // following the same CloudUploaded and CloudDownloaded sequence as link saving. It
            // saves the file under SaveFilePath as SaveFileName, renamed on a conflict, and
            // reports Downloaded instead of Done.
            _logger.LogInformation($"Queue task to download: {task.SaveFileName} task id: {task.TaskId}");
            var queued = await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.CloudUploaded);

            if (!queued)
            {
                // task already canceled or deleted, do not start upload
                return;
            }

            _queue.QueueTask(async (token) =>
            {
                try
                {
                    var started = await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.CloudDownloaded);
                    if (!started)
                    {
                        // task already canceled, do not start upload
                        return;
                    }

                    var combinedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(token);
                    cancelationTokens_.TryAdd(task.TaskId, combinedTokenSource);

                    var result = await FileOperation(async () =>
                    {
                        // DownloadFile sets no BaseAddress, so SaveUrl is requested as given.
                        return await DownloadFile(task, combinedTokenSource.Token);
                    });
                    await _httpLogger.LogResponse(result);

                    _logger.LogInformation($"Request finished: {result.StatusCode}");

                    if (result.StatusCode == HttpStatusCode.OK)
                    {
                        var path = await FileOperation(async () =>
                        {
                            return await SaveResponseFile(task.SaveFilePath, task.SaveFileName, combinedTokenSource.Token, result);
                        });
                        await _events.ReportFileStatus(task.TaskId, UploadTaskStatus.Downloaded, path);
                    }
                    else if (result.StatusCode == 0)
                    {
                        await _events.Error(task.TaskId, false, "TransferError", "Transfer error", 0);
                    }
                    else
                    {
                        var content = await result.Content.ReadAsStringAsync(token);
                        await _events.Error(task.TaskId, true, "HttpError", GetError(content), (int)result.StatusCode);
                    }
                }
                catch (OperationCanceledException e)
                {
                    // Logged before the stored status is checked, so both a user cancel and a
                    // timeout produce this line.
                    _logger.LogInformation("Task canceled: {taskid} {filePath}", task.TaskId, task.TempFilePath);
                    var storedTask = await _events.GetTask(task.TaskId);
                    if (storedTask.Status != UploadTaskStatus.Cancelled)
                    {
                        var message = e.InnerException != null ? e.InnerException.ToString() : "OperationCanceledException";
                        await _events.Error(task.TaskId, false, "TransferError", message);
                    }
                    else
                    {
                        _logger.LogInformation("HTTP Request canceled by user: {taskid} {filePath}", task.TaskId, task.TempFilePath);
                    }
                }
                catch (FileNotFoundException e)
                {
                    await _events.Error(task.TaskId, true, "FileNotFound", e.Message);
                }
                catch (Exception e)
                {
                    await _events.Error(task.TaskId, false, "TransferError", e.Message);
                }
                finally
                {
                    cancelationTokens_.TryRemove(task.TaskId, out var tok);
                }
            });
        }

        // saving file to disk
        private async Task<string> SaveResponseFile(string path, string fileName,
            CancellationToken token, HttpResponseMessage responseMessage)
        {
            // Writes the response body into path and returns the bare file name it used, not the
            // full path. A missing folder is created first.
            if (!Directory.Exists(path))
            {
                Directory.CreateDirectory(path);
            }

            // Keeps only the last segment of the supplied name, which must then be a plain, valid
            // file name. "..\x.zip" is reduced to x.zip, while an empty name, ".", "..", or a name
            // with invalid characters throws ArgumentException before anything is written.
            string resultFileName = Path.GetFileName(fileName);
            if (string.IsNullOrEmpty(resultFileName) || resultFileName == "." || resultFileName == ".."
                || resultFileName.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
            {
                throw new ArgumentException("Invalid file name: " + fileName, nameof(fileName));
            }

            // The first Content-Type value decides the extension: exactly image/png forces .png,
            // so result.jpg becomes result.png. GetValues throws when the header is absent.
            var contentType = responseMessage.Content.Headers.GetValues("Content-Type").First();

            var fullPath = Path.Combine(path, resultFileName);
            var name = Path.GetFileNameWithoutExtension(resultFileName);
            var ext = Path.GetExtension(fullPath);
            if (contentType == "image/png")
            {
                resultFileName = name + ".png";
                fullPath = Path.Combine(path, resultFileName);
                ext = ".png";
            }
            // Never overwrites an existing file; while the target exists a counter is appended.
            // With result.zip and result-1.zip present, the file is saved as result-2.zip.
            var num = 1;
            while (File.Exists(fullPath))
            {
                fullPath = Path.Combine(path, $"{name}-{num++}{ext}");
            }
            resultFileName = Path.GetFileName(fullPath);
            // The body is first written to a GUID-named file in the same folder and then moved to
            // the final name, so the final name appears only once the body is fully written.
            // finally deletes the GUID file if the copy or the move failed.
            var tempFileName = Path.Combine(path, Guid.NewGuid().ToString());
            try
            {
                using (var fs = new FileStream(tempFileName, FileMode.CreateNew))
                    await responseMessage.Content.CopyToAsync(fs, token);

                File.Move(tempFileName, fullPath);

                // When UnpackZips is set and the extension is exactly lowercase .zip, the archive
                // is unpacked into <folder>\<today as yyyy-MM-dd>\<stem>, adding -1, -2 when that
                // folder exists. The stem is taken before any rename, so result-1.zip unpacks into
                // the result folder, and the archive itself stays in place.
                if (_config.CurrentConfig.UnpackZips && Path.GetExtension(fullPath) == ".zip")
                {
                    var date = DateTime.Now.ToString("yyyy-MM-dd");
                    var parentDir = Path.GetDirectoryName(fullPath);
                    var dir = Path.Combine(parentDir, date, name);
                    num = 1;
                    while (Directory.Exists(dir))
                        dir = Path.Combine(parentDir, date, $"{name}-{num++}");

                    if (!Directory.Exists(dir))
                    {
                        Directory.CreateDirectory(dir);
                        System.Console.WriteLine("Created directory: " + dir);
                    }

                    _logger.LogInformation("Unziping: {fullPath} to {folder}", fullPath, dir);
                    ZipFile.ExtractToDirectory(fullPath, dir);
                }

                return resultFileName;
            }
            finally
            {
                if (File.Exists(tempFileName))
                    File.Delete(tempFileName);
            }
        }

        // removing temp files after upload
        private Task DeleteTempFiles(UploadTask task)
        {
            // Cleans only tasks flagged DeleteAfterUpload or NeedToCopy; other tasks get an
            // already completed task. Deletion runs on the thread pool, and the subscriber in the
            // constructor does not wait for it.
            if (task.DeleteAfterUpload || task.NeedToCopy)
            {
                return Task.Run(() =>
                {
                    _logger.LogInformation("Cleaning up task: {filename} task id: {id}...", task.TempFilePath, task.TaskId);
                    try
                    {
                        if (File.Exists(task.TempFilePath))
                        {
                            File.Delete(task.TempFilePath);
                            if (task.NeedToCopy)
                            {
                                // For copied files the per-task folder is removed too.
                                // Directory.Delete without recursion fails on a non-empty folder,
                                // and that failure is only logged.
                                Directory.Delete(Path.GetDirectoryName(task.TempFilePath));
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.LogError("Cleaning up task: {filename} task id: {id} FAILED! Error: {error}", task.TempFilePath, task.TaskId, ex.Message);
                    }
                });
            }


            return Task.FromResult(0);
        }

        /// <summary>
        /// Reads the whole file into memory and returns its CRC-32 as uppercase hex without leading
        /// zeros; 0x00A1B2C3 gives A1B2C3.
        /// </summary>
        private string CalculateCRC(string filePath)
        {
            byte[] fileData = File.ReadAllBytes(filePath);
            var checkSum = Force.Crc32.Crc32Algorithm.Compute(fileData);
            var crcString = checkSum.ToString("X");
            _logger.LogInformation("CRC32 of {filePath} calculated {crc}", filePath, crcString);

            return crcString;
        }

        /// <summary>
        /// Throws FileNotFoundException for a missing file, which the callers turn into a
        /// FileError.
        /// </summary>
        private static long CalculateFileSize(string filePath)
        {
            return new System.IO.FileInfo(filePath).Length;
        }

        /// <summary>
        /// Builds the multipart POST for one task. The endpoint is api/upload by default,
        /// api/process for SaveOnly, and api/estimate for an Estimate; estimate is checked last, so
        /// it wins when both apply. Client choice and the Bearer header follow the AuthToken rule
        /// of RequestJob.
        /// </summary>
        private async Task<HttpResponseMessage> UploadFile(UploadTask task, CancellationToken cancellationToken)
        {
            _logger.LogInformation("File upload started: {filePath}", task.TempFilePath);

            HttpClient client;
            if (string.IsNullOrEmpty(task.AuthToken))
            {
                client = _clientFactory.CreateClient("upload_api_auth");
            }
            else
            {
                client = _clientFactory.CreateClient("upload_api");
            }

            client.Timeout = TimeSpan.FromSeconds(2000);
            client.BaseAddress = new Uri(_config.CurrentConfig.EndPointBase);

            var path = "api/upload";
            if (task.SaveOptions == SaveOptions.SaveOnly)
            {
                path = "api/process";
            }
            if (task.UploadType == UploadType.Estimate)
            {
                path = "api/estimate";
            }

            var request = new HttpRequestMessage(HttpMethod.Post, path);
            // Plain uploads ask for JSON and send the stored CRC in a crc32 header. SaveOnly and
            // Estimate requests send neither header.
            if (task.SaveOptions != SaveOptions.SaveOnly && task.UploadType != UploadType.Estimate)
            {
                request.Headers.Add("Accept", "application/json");
                request.Headers.Add("crc32", task.crc32);
            }
            if (!string.IsNullOrEmpty(task.AuthToken))
            {
                request.Headers.Add("Authorization", "Bearer " + task.AuthToken);
            }

            using var form = new MultipartFormDataContent();

            // The file part is named "dibox2" for estimates and "auto" otherwise, and carries the
            // temp file's name. The file stream is disposed with the form when the method returns,
            // after the response has arrived.
            var fileSrcStream = new StreamContent(File.Open(task.TempFilePath, FileMode.Open, FileAccess.Read));
            form.Add(
                fileSrcStream,
                task.UploadType == UploadType.Estimate ? "dibox2" : "auto",
                Path.GetFileName(task.TempFilePath));

            // Optional JSON metadata goes in an uploadMeta part. StoreAndSave adds a
            // requestProcessed part with the value store.
            if (!string.IsNullOrEmpty(task.JsonMetaData))
            {
                form.Add(
                    new StringContent(
                        task.JsonMetaData,
                        System.Text.Encoding.UTF8,
                        "application/json"),
                    "uploadMeta");

            }

            if (task.SaveOptions == SaveOptions.StoreAndSave)
            {
                form.Add(
                    new StringContent("store",
                        System.Text.Encoding.UTF8, "text/plain"),
                    "requestProcessed");
            }

            request.Content = form;

            await _httpLogger.LogRequest(request);
            return await client.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Picks the client by the same AuthToken rule as UploadFile, but sets no Bearer header and
        /// no BaseAddress, so SaveUrl is requested as given.
        /// </summary>
        private async Task<HttpResponseMessage> DownloadFile(UploadTask task, CancellationToken cancellationToken)
        {
            _logger.LogInformation("File download started: " + task.SaveUrl);

            HttpClient client;
            if (string.IsNullOrEmpty(task.AuthToken))
            {
                client = _clientFactory.CreateClient("upload_api_auth");
            }
            else
            {
                client = _clientFactory.CreateClient("upload_api");
            }

            client.Timeout = TimeSpan.FromSeconds(2000);

            var request = new HttpRequestMessage(HttpMethod.Get, task.SaveUrl);

            await _httpLogger.LogRequest(request);
            return await client.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Always uses the "upload_api" named client with no header added, and sends href as given.
        /// </summary>
        private async Task<HttpResponseMessage> DownloadLink(string href, CancellationToken cancellationToken)
        {
            _logger.LogInformation("File download started: " + href);

            var client = _clientFactory.CreateClient("upload_api");
            client.Timeout = TimeSpan.FromSeconds(2000);

            var request = new HttpRequestMessage(HttpMethod.Get, href);

            await _httpLogger.LogRequest(request);
            return await client.SendAsync(request, cancellationToken);
        }

        /// <summary>
        /// Extracts a readable message from an error body. error_description wins; otherwise a
        /// string array under error is joined with spaces, so {"error":["bad file","too big"]}
        /// gives "bad file too big". Any other JSON, or text that is not a JSON object, is returned
        /// unchanged.
        /// </summary>
        private static string GetError(string jsonString)
        {
            try
            {
                JObject jo = JObject.Parse(jsonString);
                if (jo["error_description"] != null)
                {
                    return jo["error_description"].ToString();
                }
                if (jo["error"] != null && jo["error"].Type == JTokenType.Array)
                {
                    var array = jo["error"].ToArray();
                    var result = "";
                    foreach (var item in array)
                    {
                        // Casting a non-string item, such as an object, to string throws, and the
                        // whole body is then returned.
                        string value = (string)item;
                        result += " " + value;
                    }
                    return result.Trim();
                }

                return jsonString;
            }
            catch (Exception)
            {
                return jsonString;
            }
        }

        /// <summary>
        /// Accepts either an object or a one-element array: a body starting with '[' loses its
        /// first and last character, so [{"auto":{...}}] becomes {"auto":{...}}. Everything is read
        /// from the auto object, and the result is null without it. Any parse error, including an
        /// empty body, is logged and also gives null.
        /// </summary>
        private UploadResponse ParseResponse(string jsonString)
        {
            UploadResponse result = new UploadResponse();

            try
            {
                if (jsonString.First() == '[' && jsonString.Length > 2)
                {
                    jsonString = jsonString.Substring(1, jsonString.Length - 2);
                }
                JObject jo = JObject.Parse(jsonString);
                if (jo["auto"] == null)
                {
                    return null;
                }

                // processed yields download info only when it has both url and filename. jobs must
                // be an array and links an object; otherwise those fields stay null.
                result.downloadFileInfo = getDownLoadFileInfo((JObject)jo["auto"]["processed"]);
                if (jo["auto"]["jobs"] != null && jo["auto"]["jobs"].Type == JTokenType.Array)
                    result.jobInfos = getJobsInfo((JArray)jo["auto"]["jobs"]);
                if (jo["auto"]["links"] != null && jo["auto"]["links"].Type == JTokenType.Object)
                    result.links = getLinksInfo((JObject)jo["auto"]["links"]);

                return result;
            }
            catch (Exception)
            {
                _logger.LogError("Can't parse server response: " + jsonString);
                return null;
            }
        }
        /// <summary>
        /// Expects a top-level JSON array of job objects, each with an id. action, status and
        /// requestAfter are taken only when they are strings, and a job with errors but no status
        /// is marked failed. Any exception, such as a missing id or a body that is not an array, is
        /// logged and gives null for the whole answer.
        /// </summary>
        private UploadResponse parseJobResponse(string jsonString)
        {
            UploadResponse result = new UploadResponse();

            try
            {
                JArray jsonObj = JArray.Parse(jsonString);

                IList<JobInfo> list = new List<JobInfo>();

                foreach (JToken job in jsonObj)
                {
                    JobInfo jb = new JobInfo();

                    jb.Id = job["id"].ToString();

                    if (job["action"] != null && job["action"].Type == JTokenType.String)
                        jb.Action = job["action"].ToString();

                    if (job["status"] != null && job["status"].Type == JTokenType.String)
                        jb.Status = job["status"].ToString();

                    // requestAfter is an XML Schema duration, so PT1M30S is 90 seconds. An invalid
                    // value throws and discards the whole answer.
                    if (job["requestAfter"] != null && job["requestAfter"].Type == JTokenType.String)
                        jb.RequestAfter = XmlConvert.ToTimeSpan(job["requestAfter"].ToString());

                    if (job["links"] != null && job["links"].Type == JTokenType.Object)
                        jb.Links = getLinksInfo((JObject)job["links"]);

                    // Non-string entries in errors are dropped. An errors array left empty still
                    // counts as errors for the status rule below.
                    if (job["errors"] != null && job["errors"].Type == JTokenType.Array)
                    {
                        IList<string> errors = new List<string>();

                        foreach (var item in (JArray)job["errors"])
                        {
                            if (item.Type == JTokenType.String)
                            {
                                errors.Add(item.ToString());
                            }
                        }
                        jb.Errors = errors.ToArray();
                    }

                    if (string.IsNullOrEmpty(jb.Status) && jb.Errors != null)
                    {
                        // fixing missing status
                        jb.Status = "failed";
                    }

                    list.Add(jb);
                }
                result.jobInfos = list.ToArray();

                return result;
            }
            catch (Exception ex)
            {
                _logger.LogError("Can't parse server job response: " + jsonString);
                return null;
            }
        }
        /// <summary>
        /// Returns null unless both url and filename are non-empty. A processed object missing
        /// either key throws, and ParseResponse turns that into a null result.
        /// </summary>
        private DownloadFileInfo getDownLoadFileInfo(JObject processed)
        {
            if (processed == null)
            {
                return null;
            }

            DownloadFileInfo result = new DownloadFileInfo()
            {
                Url = processed["url"].ToObject<string>(),
                FileName = processed["filename"].ToObject<string>()
            };

            if (!string.IsNullOrEmpty(result.Url) && !string.IsNullOrEmpty(result.FileName))
                return result;

            return null;
        }

        /// <summary>
        /// Unlike parseJobResponse, this requires id, action and status and parses any requestAfter
        /// value. A missing key or a non-object item throws into ParseResponse's catch.
        /// </summary>
        private JobInfo[] getJobsInfo(JArray jJobs)
        {
            if (jJobs == null)
                return null;

            IList<JobInfo> res = new List<JobInfo>();
            foreach (JToken j in jJobs)
            {
                JObject job = (JObject)j;
                JobInfo jb = new JobInfo()
                {
                    Id = job["id"].ToString(),
                    Action = job["action"].ToString(),
                    Status = job["status"].ToString(),
                };
                if (job["requestAfter"] != null)
                {
                    jb.RequestAfter = XmlConvert.ToTimeSpan(job["requestAfter"].ToString());
                }

                if (job["links"] != null && job["links"].Type == JTokenType.Object)
                {
                    jb.Links = getLinksInfo((JObject)job["links"]);
                }

                res.Add(jb);
            }

            return res.ToArray();
        }

        /// <summary>
        /// Each property of the links object becomes one LinkInfo keyed by its name, so
        /// {"report":{"href":"...","title":"Report"}} gives Id report. Both href and title must be
        /// present.
        /// </summary>
        private LinkInfo[] getLinksInfo(JObject jLinks)
        {
            if (jLinks == null)
                return null;

            IList<LinkInfo> res = new List<LinkInfo>();
            foreach (var link in jLinks)
            {
                JObject j = (JObject)link.Value;
                if (j != null)
                    res.Add(new LinkInfo()
                    {
                        Id = link.Key,
                        Href = j["href"].ToString(),
                        Title = j["title"].ToString(),
                    });
            }
            return res.ToArray();
        }
    }
}
