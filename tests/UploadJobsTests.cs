/*
 * The service's upload jobs, each run from a pipe message through the host that Program builds,
 * against the server stand-in.
 */
using System;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CutwiseAgentCommon.Models;
using Xunit;
using static CutwiseAgent.Tests.AgentFixture;

namespace CutwiseAgent.Tests
{
    [Collection("agent")]
    public class UploadJobsTests
    {
        private readonly AgentFixture _agent;

        public UploadJobsTests(AgentFixture agent)
        {
            _agent = agent;
        }

        [Fact]
        public async Task DefaultUploadCopiesUploadsAndStoresJobs()
        {
            // "solid stone" is 11 bytes, the size checked below.
            var path = _agent.NewFile("stone.ply", "solid stone");
            // Without NoCopy the service works on a temporary copy, which is gone after the upload
            // while the original stays.
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path });

            // The wait also requires stored jobs, since a task can be Completed before its jobs
            // arrive.
            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Completed && t.Jobs.Count > 0);
            // Only the first seven statuses are compared, because job polling can add more after
            // them.
            Assert.Equal(new[] { UploadTaskStatus.NewTask, UploadTaskStatus.InProgress, UploadTaskStatus.Prepared, UploadTaskStatus.UploadQueued,
                UploadTaskStatus.SendingToCloud, UploadTaskStatus.JobNotStarted, UploadTaskStatus.Completed }, History(task).Take(7));
            // The stored CRC32 is the file's CRC formatted as uppercase hex.
            Assert.Equal(Force.Crc32.Crc32Algorithm.Compute(File.ReadAllBytes(path)).ToString("X"), task.crc32);
            Assert.Equal(11, task.FileSize);
            await _agent.WaitForTask(taskId, t => !File.Exists(t.TempFilePath));
            Assert.True(File.Exists(path));
        }

        [Fact]
        public async Task SaveOnlySavesAndUnpacksTheResult()
        {
            // With unpacking on, the saved zip is also extracted.
            await _agent.SaveConfig(c => c.UnpackZips = true);
            var path = _agent.NewFile("gem.ply", "gem");
            // NoCopy uploads straight from the original path; the JSON metadata is later found in
            // the extracted meta.json.
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, NoCopy = true, SaveOption = SaveOptions.SaveOnly, JsonMetaData = "{\"carat\":2}" });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Done);
            // The result is named after the uploaded file with the .zip extension.
            Assert.Equal("gem.zip", task.SaveFileName);
            Assert.True(File.Exists(Path.Combine(_agent.SaveFolder, "gem.zip")));
            // The zip is extracted under a folder named for today's date, then a folder named
            // after the file.
            var unpacked = Path.Combine(_agent.SaveFolder, DateTime.Now.ToString("yyyy-MM-dd"), "gem");
            Assert.Equal("gem", File.ReadAllText(Path.Combine(unpacked, "gem.ply")));
            Assert.Contains("carat", File.ReadAllText(Path.Combine(unpacked, "meta.json")));
        }

        [Fact]
        public async Task StoreAndSaveDownloadsTheStoredResult()
        {
            var path = _agent.NewFile("ring.ply", "ring");
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, SaveOption = SaveOptions.StoreAndSave, SavePath = _agent.SaveFolder });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Downloaded);
            // The filter relies on the numeric order of UploadTaskStatus: it keeps the statuses
            // from CloudUploaded to Downloaded plus Completed, and Distinct drops repeats while
            // keeping the order.
            Assert.Equal(new[] { UploadTaskStatus.Completed, UploadTaskStatus.CloudUploaded, UploadTaskStatus.CloudDownloaded, UploadTaskStatus.Downloaded },
                History(task).Where(s => s >= UploadTaskStatus.CloudUploaded && s <= UploadTaskStatus.Downloaded || s == UploadTaskStatus.Completed).Distinct());
            Assert.StartsWith(_agent.ServerUrl, task.SaveUrl);
            // The downloaded result names the original file.
            Assert.Contains("File: ring.ply", File.ReadAllText(Path.Combine(_agent.SaveFolder, task.SaveFileName)));
        }

        [Fact]
        public async Task EstimateStoresTheEstimation()
        {
            // "rough stone" is 11 bytes, which is what the estimate reports.
            var path = _agent.NewFile("rough.ply", "rough stone");
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, Estimate = true });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Completed);
            Assert.Equal(UploadType.Estimate, task.UploadType);
            Assert.Contains("\"bytes\":11", task.EstimationData);
            // An estimate creates no jobs.
            Assert.Empty(task.Jobs);
        }

        [Fact]
        public async Task JobsArePolledUntilDoneWithTheirLinks()
        {
            var path = _agent.NewFile("facet.ply", "facets");
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path });

            // Job polling goes on until the one job is Completed, with progress and a link on the
            // way.
            var task = await _agent.WaitForTask(taskId, t => t.Jobs.Count == 1 && t.Jobs[0].Status == JobStatus.Completed);
            Assert.Contains(UploadTaskStatus.JobProgress, History(task));
            Assert.Contains(UploadTaskStatus.LinkArrived, History(task));
            Assert.Equal("report", task.Links.Single().Name);
            Assert.Equal(UploadTaskStatus.Completed, task.Status);
        }

        [Fact]
        public async Task FailedJobOfASaveLinkTaskFailsTheTask()
        {
            // The empty file makes the job fail; with SaveLink set, the failed job fails the whole
            // task.
            var path = _agent.NewFile("empty.ply", "");
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, SaveLink = true });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Error);
            Assert.Equal("JobProcessingError", task.Error);
            Assert.Equal("Nothing to process: the file is empty", task.ErrorMsg);
            Assert.Equal(JobStatus.Error, task.Jobs.Single().Status);
        }

        [Fact]
        public async Task SaveLinkDownloadsTheArrivedLink()
        {
            // "pear shape" is 10 bytes, which the saved result reports; it is saved under the
            // file's name with .txt.
            var path = _agent.NewFile("pear.ply", "pear shape");
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, SaveLink = true });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Done);
            Assert.Equal("pear.txt", task.SaveFileName);
            Assert.Contains("Size: 10 bytes", File.ReadAllText(Path.Combine(_agent.SaveFolder, "pear.txt")));
        }

        [Fact]
        public async Task JobPollingErrorWaitsAndRetries()
        {
            // Idle jobs are waited for first so that the one failed request falls on this task's
            // own job poll and not on another task's.
            await _agent.WaitForIdleJobs();
            var path = _agent.NewFile("oval.ply", "oval");
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path });
            await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Completed);
            await _agent.FailNextRequests(1);

            var task = await _agent.WaitForTask(taskId, t => t.Jobs.Single().Status == JobStatus.WaitingForRetry);
            // The failed poll leaves the job waiting for retry with the 503 it got.
            Assert.Equal(503, task.Jobs.Single().HttpCode);
            task = await _agent.WaitForTask(taskId, t => t.Jobs.Single().Status == JobStatus.Completed, 40);
            Assert.Contains(UploadTaskStatus.JobWaitForRetry, History(task));
        }

        [Fact]
        public async Task ServerErrorWaitsAndRetriesTheUpload()
        {
            await _agent.WaitForIdleJobs();
            // The failure is set before the upload, so the first send of this file gets it and the
            // task waits to retry.
            await _agent.FailNextRequests(1);
            var path = _agent.NewFile("heart.ply", "heart");
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.ErrorWaitForRetry);
            Assert.Equal("TransferError", task.Error);
            task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Completed, 40);
            // Two SendingToCloud steps: the failed send and the retry that completed.
            Assert.Equal(2, History(task).Count(s => s == UploadTaskStatus.SendingToCloud));
        }

        [Fact]
        public async Task ClientErrorFailsWithTheServersMessage()
        {
            var path = _agent.NewFile("marquise.ply", "marquise");
            // the file changes after its CRC is taken, so the server refuses it
            _agent.Events.FileEventsStream.Where(e => e.PostStatus == UploadTaskStatus.Prepared && e.UploadTask.OriginalFilePath == path)
                .Subscribe(e => File.WriteAllText(path, "changed"));
            // With NoCopy the original file is sent, so rewriting it after Prepared changes what
            // reaches the server.
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, NoCopy = true });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Error);
            Assert.Equal("CRC32 mismatch", task.ErrorMsg);
            // The server's 400 is stored on the file event that set the Error status.
            Assert.Equal(400, task.FileEvents.Single(e => e.PostStatus == UploadTaskStatus.Error).HttpCode);
        }

        [Fact]
        public async Task RejectedTokenFailsTheTaskAndChecksTheLogin()
        {
            var login = _agent.Host.Services.GetService(typeof(GarmeBex.ICutwiseLogin)) as GarmeBex.ICutwiseLogin;
            // The wait for the next user info starts before the upload, to catch the login check
            // the rejected token causes.
            var checkedLogin = login.UserInfoStream.FirstAsync().ToTask();
            var path = _agent.NewFile("trillion.ply", "trillion");
            // The "expired" token is refused; the task fails with the server's message, and a
            // login check is made and publishes alice.
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, AuthToken = "expired" });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Error);
            Assert.Equal("The access token is missing or invalid", task.ErrorMsg);
            Assert.Equal("alice", (await checkedLogin.WaitAsync(TimeSpan.FromSeconds(10))).Username);
        }
    
        [Fact]
        public async Task CancelStopsARetryingTaskAndReplayUploadsItAgain()
        {
            await _agent.WaitForIdleJobs();
            await _agent.FailNextRequests(1);
            var path = _agent.NewFile("cushion.ply", "cushion");
            // The estimate's first request fails, so the task waits to retry and can then be
            // cancelled.
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, Estimate = true });
            await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.ErrorWaitForRetry);

            // CancelUploadTaskParam takes an UploadTaskActionParam naming the task.
            _agent.Send("CancelUploadTaskParam", new UploadTaskActionParam { TaskId = taskId });
            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Cancelled);
            // the cancel stops the transfer just after the status is stored; a user replays later
            await Task.Delay(500);
            // A replay starts the task again from the stored Cancelled state.
            _agent.Send("ReplayUploadTaskParam", new UploadTaskActionParam { TaskId = taskId });

            task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Completed);
            // After Cancelled, the replay goes on from Prepared without copying the file again.
            Assert.Equal(new[] { UploadTaskStatus.Cancelled, UploadTaskStatus.Prepared, UploadTaskStatus.UploadQueued, UploadTaskStatus.SendingToCloud, UploadTaskStatus.Completed },
                History(task).SkipWhile(s => s != UploadTaskStatus.Cancelled));
        }

        [Fact]
        public async Task RetriesEndInErrorAtTheLimit()
        {
            var path = _agent.NewFile("baguette.ply", "baguette");
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, NoCopy = true, Estimate = true });
            await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Completed);
            // The finished task is marked Cancelled, so that it can be replayed, with RetryCount
            // already at 20.
            _agent.Db(db =>
            {
                var stored = db.UploadTasks.Find(taskId);
                stored.Status = UploadTaskStatus.Cancelled;
                stored.RetryCount = 20;
                return db.SaveChanges();
            });
            await _agent.WaitForIdleJobs();
            // With the retry count that high, the one failed request ends the task in Error with
            // "RetryError" instead of another wait.
            await _agent.FailNextRequests(1);
            _agent.Send("ReplayUploadTaskParam", new UploadTaskActionParam { TaskId = taskId });

            var task = await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Error);
            Assert.Equal("RetryError", task.Error);
        }
    }
}
