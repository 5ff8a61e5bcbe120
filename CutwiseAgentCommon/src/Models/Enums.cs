/*
 * The states and options shared by the service, its database and the client apps. The order of
 * UploadTaskStatus matters: every state before Completed is still in progress.
 */
namespace CutwiseAgentCommon.Models
{
    public enum UploadTaskStatus
    {
        NewTask,
        Queued,
        InProgress,
        Prepared,
        UploadQueued,
        ErrorWaitForRetry,
        SendingToCloud,
        CloudUploaded,
        CloudDownloaded,
        Completed,
        Downloaded,
        Done,
        Error,
        Cancelled,
        // events only
        LinkArrived,
        JobNotStarted,
        JobProgress,
        JobCompleted,
        JobWaitForRetry,
        JobError
    }

    public static class UploadTaskStatusExtensions
    {
        public static bool InProgress(this UploadTaskStatus status)
        {
            return status < UploadTaskStatus.Completed;
        }
    }

    public enum SaveOptions
    {
        NoSave = 0,
        SaveOnly,
        StoreAndSave
    }

    public enum UploadType
    {
        Normal,
        Estimate
    }

    public enum JobStatus
    {
        Queued,
        WaitingForRetry,
        Completed,
        Error
    }
}
