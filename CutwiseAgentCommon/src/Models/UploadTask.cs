/*
 * One file handed to the service, with the state of its upload, its saved result and what the
 * server sent back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.DataAnnotations;

namespace CutwiseAgentCommon.Models
{
    /// <summary>
    /// The example client reads this table by TaskId, taking Status to decide whether a task has
    /// ended.
    /// </summary>
    public class UploadTask
    {
        [Key]
        public int TaskId { get; set; }
        /// <summary>
        /// Stored as the enum's integer. The example converts it back with Convert.ToInt32 and
        /// treats Completed, Downloaded, Done, Error and Cancelled as ended.
        /// </summary>
        public UploadTaskStatus Status { get; set; }
        public string OriginalFileName { get; set; }
        public string OriginalFilePath { get; set; }
        public string TempFilePath { get; set; }
        public string crc32 { get; set; }
        public long FileSize { get; set; }
        public bool NeedToCopy { get; set; }
        public bool DeleteAfterUpload { get; set; }
        public string AuthToken { get; set; }
        public string UserData { get; set; }
        /// <summary>
        /// CommandService sends a task's file events and links to every client whose AppName equals
        /// this value, as well as to Multicast clients.
        /// </summary>
        public string SourceApplication { get; set; }
        public string JsonMetaData { get; set; }
        public string Tag { get; set; }
        public UploadType UploadType { get; set; }
        public string EstimationData { get; set; }
        public SaveOptions SaveOptions { get; set; }
        public string SaveFilePath { get; set; }
        public string SaveFileName { get; set; }
        public string SaveUrl { get; set; }
        public int SaveFileDelaySec { get; set; }
        public bool SaveLink { get; set; }
        public DateTime NewTimeStamp { get; set; }
        public DateTime? ReadyTimeStamp { get; set; }
        public DateTime? StartedTimeStamp { get; set; }
        public DateTime? CompletedTimeStamp { get; set; }
        public DateTime? ErrorTimeStamp { get; set; }
        public string Error { get; set; }
        public string ErrorMsg { get; set; }
        public int RetryCount { get; set; }

        /// <summary>
        /// These lists lead from a task to its child rows; each child points back through
        /// UploadTaskId and its UploadTask property.
        /// </summary>
        public List<FileEvent> FileEvents { get; set; } = new List<FileEvent>();
        public List<Link> Links { get; set; } = new List<Link>();
        public List<Job> Jobs { get; set; } = new List<Job>();
    }

    public class FileEvent
    {
        [Key]
        public int EventId { get; set; }
        /// <summary>
        /// CommandService reads UploadTask.OriginalFilePath from each published event, so the
        /// UploadTask must be loaded along with the event.
        /// </summary>
        public int UploadTaskId { get; set; }
        public UploadTask UploadTask { get; set; }
        public DateTime TimeStamp { get; set; }
        public UploadTaskStatus PreStatus { get; set; }
        /// <summary>
        /// The example client prints this value for the event whose EventId comes in
        /// StatusNotify.FileEventId.
        /// </summary>
        public UploadTaskStatus PostStatus { get; set; }
        public string Error { get; set; }
        public string ErrorMsg { get; set; }
        public int HttpCode { get; set; }
    }

    public class Link
    {
        public int LinkId { get; set; }
        public int UploadTaskId { get; set; }
        /// <summary>
        /// As with FileEvent, CommandService needs this to be loaded to fill in FilePath when a
        /// link is published.
        /// </summary>
        public UploadTask UploadTask { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Name { get; set; }
        public string Href { get; set; }
        public string Title { get; set; }
    }

    /// <summary>
    /// The example counts jobs whose Status is Queued or WaitingForRetry as pending. A task it sees
    /// as ended only stops the example once none of its jobs is left in those states.
    /// </summary>
    public class Job
    {
        public string JobId { get; set; }
        public int UploadTaskId { get; set; }
        public UploadTask UploadTask { get; set; }
        public string Action { get; set; }
        public JobStatus Status { get; set; }
        public DateTime TimeStamp { get; set; }
        public DateTime LastTimeStamp { get; set; }
        public TimeSpan RequestAfter { get; set; }
        public int RetryCount { get; set; }
        public int HttpCode { get; set; }
        public string HttpErrorMsg { get; set; }
        public DateTime? HttpErrorTimeStamp { get; set; }
        /// <summary>
        /// One JobError row per recorded failure of this job, matched to it through JobId.
        /// </summary>
        public List<JobError> Errors { get; set; } = new List<JobError>();
    }

    public class JobError
    {
        public int JobErrorId { get; set; }
        public string JobId { get; set; }
        public DateTime TimeStamp { get; set; }
        public string Message { get; set; }
    }
}
