/*
 * Storage contract for upload tasks, registered as the UploadTaskRepository singleton. It looks up
 * and creates tasks and resets in-progress tasks and jobs. It also records errors, status changes,
 * links and job reports. Its three subjects carry FileEvent, Link and Job values to subscribers.
 */
using CutwiseAgentCommon.Models;
using System.Collections.Generic;
using System.Reactive.Subjects;
using System.Threading.Tasks;

namespace GarmeBex
{
    public interface IUploadTasksEvents
    {
        Subject<FileEvent> FileEventsStream { get; }
        Subject<Link> LinksStream { get; }
        Subject<Job> JobsStream { get; }

        Task<List<UploadTask>> GetActiveTasks();
        Task ResetInProgressJobs();
        Task ResetInProgressTasks();
        Task<UploadTask> GetTask(int taskId);
        Task<UploadTask> CreateNewTask(UploadCommandParam param);
        Task<bool> Error(int taskId, bool fatal, string errorCode, string errorMsg, int HttpCode = 0);
        Task<bool> ReportFileStatus(int taskId, UploadTaskStatus newStatus, params object[] additionalParams);
        Task AddLink(int taskId, UploadTasksService.LinkInfo linkInfo);
        Task ReportJobHttpError(string jobId, int httpCode, string httpError);
        Task ReportJob(int taskId, UploadTasksService.JobInfo jobInfo);
    }
}
