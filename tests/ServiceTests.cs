/*
 * The service's start and restart, login, API requests, folder monitoring, settings and logs, run
 * through the host that Program builds.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Threading.Tasks;
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using CutwiseServer;
using GarmeBex;
using GarmeBex.Models;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;
using static CutwiseAgent.Tests.AgentFixture;

namespace CutwiseAgent.Tests
{
    [Collection("agent")]
    public class ServiceTests
    {
        private readonly AgentFixture _agent;

        public ServiceTests(AgentFixture agent)
        {
            _agent = agent;
        }

        /// <summary>
        /// The file is opened with FileShare.ReadWrite because the running host keeps its log open
        /// for writing, and a plain read that allows only other readers would fail while it is
        /// open.
        /// </summary>
        private static string ReadShared(string path)
        {
            using var reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            return reader.ReadToEnd();
        }

        [Fact]
        public void StartsWithAMigratedDatabase()
        {
            // EF Core migration ids begin with a timestamp, so the migration is matched by the end
            // of its id; no pending migrations means startup brought the database fully up to
            // date.
            Assert.Contains(_agent.Db(db => db.Database.GetAppliedMigrations().ToList()), m => m.EndsWith("InitialCreate"));
            Assert.Empty(_agent.Db(db => db.Database.GetPendingMigrations().ToList()));
            // DataFolder comes from the static import of AgentFixture; the main log must already
            // hold the start message.
            var log = ReadShared(Path.Combine(DataFolder, "GarmeBex.log"));
            Assert.Contains("Service started!", log);
        }

        [Fact]
        public async Task RestartResetsAndResumesWhatWasInFlight()
        {
            var copying = _agent.NewFile("copying.ply", "copying");
            var sending = _agent.NewFile("sending.ply", "sending");
            // The CRC is formatted as uppercase hex, as stored on tasks, so the resent file passes
            // the server's check; a mismatching CRC gets a 400, as another test shows.
            var crc = Force.Crc32.Crc32Algorithm.Compute(File.ReadAllBytes(sending)).ToString("X");
            // In order: a copy still in progress, a send in progress, a download of a URL expected
            // to answer 404, a completed task with a queued job, and one eight days old with a job
            // waiting for retry.
            var tasks = new[]
            {
                new UploadTask { Status = UploadTaskStatus.InProgress, OriginalFilePath = copying, OriginalFileName = "copying.ply", NeedToCopy = true, NewTimeStamp = DateTime.Now },
                new UploadTask { Status = UploadTaskStatus.SendingToCloud, OriginalFilePath = sending, TempFilePath = sending, crc32 = crc, NewTimeStamp = DateTime.Now },
                new UploadTask { Status = UploadTaskStatus.CloudDownloaded, SaveOptions = SaveOptions.StoreAndSave, SaveUrl = _agent.ServerUrl + "/files/gone/r.txt",
                    SaveFileName = "r.txt", SaveFilePath = _agent.SaveFolder, NewTimeStamp = DateTime.Now },
                new UploadTask { Status = UploadTaskStatus.Completed, NewTimeStamp = DateTime.Now,
                    Jobs = { new Job { JobId = "unknown-job", Status = JobStatus.Queued, LastTimeStamp = DateTime.Now } } },
                new UploadTask { Status = UploadTaskStatus.Completed, NewTimeStamp = DateTime.Now.AddDays(-8),
                    Jobs = { new Job { JobId = "old-job", Status = JobStatus.WaitingForRetry, LastTimeStamp = DateTime.Now } } },
            };
            // Db takes a function that returns a value, hence the SaveChanges count as its result.
            _agent.Db(db =>
            {
                db.UploadTasks.AddRange(tasks);
                return db.SaveChanges();
            });

            // Program's builder is run again with no arguments, so the new host starts on the
            // database just seeded and resumes those tasks.
            using (var restarted = GarmeBex.Program.CreateHostBuilder(new string[0]).Build())
            {
                await restarted.StartAsync();
                Assert.Equal(UploadTaskStatus.Completed, (await _agent.WaitForTask(tasks[0].TaskId, t => t.Status == UploadTaskStatus.Completed)).Status);
                // The history must show a new SendingToCloud step, so the interrupted send was
                // started again rather than simply marked completed.
                Assert.Contains(UploadTaskStatus.SendingToCloud, History(await _agent.WaitForTask(tasks[1].TaskId, t => t.Status == UploadTaskStatus.Completed)));
                Assert.Equal(404, (await _agent.WaitForTask(tasks[2].TaskId, t => t.Status == UploadTaskStatus.Error)).FileEvents.Last().HttpCode);
                // Polling the unknown job gets a 404, which leaves the job waiting for retry
                // rather than failing.
                Assert.Equal(404, (await _agent.WaitForTask(tasks[3].TaskId, t => t.Jobs[0].Status == JobStatus.WaitingForRetry)).Jobs[0].HttpCode);
                // The old task is read without waiting: by this point its job is expected to be
                // Error already, without any retry.
                Assert.Equal(JobStatus.Error, (await _agent.Events.GetTask(tasks[4].TaskId)).Jobs[0].Status);
                // The host is stopped before it is disposed; the seeded rows are then deleted so
                // later tests do not find them among the tasks.
                await restarted.StopAsync();
            }
            _agent.Db(db =>
            {
                // The Contains over the seeded ids becomes one query that selects exactly these
                // five rows.
                db.UploadTasks.RemoveRange(db.UploadTasks.Where(t => tasks.Select(x => x.TaskId).Contains(t.TaskId)));
                return db.SaveChanges();
            });
        }

        [Fact]
        public async Task LoginCheckAndLogoutPublishTheUser()
        {
            // A client is registered first so that the CutwiseUserInfo messages sent to it can be
            // counted at the end.
            _agent.Send("ClientBonjourParam", new ClientBonjourParam { AppName = "login" }, "login-client");
            var login = _agent.Host.Services.GetRequiredService<ICutwiseLogin>();

            // A refused login yields user Id -1 and the OAuth error code "invalid_grant".
            var refused = await _agent.Login("alice", "wrong");
            Assert.Equal(-1, refused.Id);
            Assert.Equal("invalid_grant", refused.Error);

            // The wait for the next user info begins before the logout is sent; Send without a
            // connection id is used for commands that need no particular client.
            var loggedOut = login.UserInfoStream.FirstAsync().ToTask();
            _agent.Send("Logout", null);
            Assert.Equal(-1, (await loggedOut.WaitAsync(TimeSpan.FromSeconds(10))).Id);
            var check = login.UserInfoStream.FirstAsync().ToTask();
            _agent.Send("LoginCheck", null);
            // After the logout, a login check reports "Unauthorized" rather than a user.
            Assert.Equal("Unauthorized", (await check.WaitAsync(TimeSpan.FromSeconds(10))).Error);

            var user = await _agent.Login("alice", "secret");
            Assert.Equal("alice", user.Username);
            // Four messages have reached the client since its bonjour, as many as the four steps
            // above: refused login, logout, check and login.
            Assert.Equal(4, _agent.SentTo("login-client", "CutwiseUserInfo").Count);
        }

        [Fact]
        public async Task AFailedLoginLeavesNobodyLoggedIn()
        {
            // Empty credentials are refused with some error, whatever its text.
            var empty = await _agent.Login("", "");
            Assert.Equal(-1, empty.Id);
            Assert.NotNull(empty.Error);

            // The test logs in first so that the refused login after it is shown to end the
            // existing session, which the check then confirms.
            await _agent.Login("alice", "secret");
            Assert.Equal(-1, (await _agent.Login("alice", "wrong")).Id);
            var check = _agent.Host.Services.GetRequiredService<ICutwiseLogin>().UserInfoStream.FirstAsync().ToTask();
            _agent.Send("LoginCheck", null);
            Assert.Equal(-1, (await check.WaitAsync(TimeSpan.FromSeconds(10))).Id);
            // The test logs in again so that later tests, which expect "alice" to be logged in,
            // still find her.
            await _agent.Login("alice", "secret");
        }

        [Fact]
        public async Task ApiRequestsAnswerTheClientThatAsked()
        {
            // Store returns a path on the server, which is joined to ServerUrl below; its single
            // byte is read back later as the text "A".
            var stored = _agent.Server.Services.GetRequiredService<StubState>().Store("price.txt", "text/plain", new byte[] { 65 });
            _agent.Send("ClientBonjourParam", new ClientBonjourParam { AppName = "api" }, "api-client");
            // A relative path is sent to the server's API and answered with the response body.
            _agent.Send("HttpRequestParam", new HttpRequestParam { Id = "me", Path = "api/users/me" }, "api-client");
            _agent.Send("HttpRequestParam", new HttpRequestParam { Id = "missing", Path = "api/missing" }, "api-client");
            // With Download set, the file is saved into the save folder, and Answer holds the
            // local path instead of the body.
            _agent.Send("HttpRequestParam", new HttpRequestParam { Id = "file", Path = _agent.ServerUrl + stored, Download = true }, "api-client");
            // Text that is not a URL and a port that nothing listens on both end in the same
            // "Transfer error!".
            _agent.Send("HttpRequestParam", new HttpRequestParam { Id = "bad", Path = "no url", Download = true }, "api-client");
            _agent.Send("HttpRequestParam", new HttpRequestParam { Id = "down", Path = "http://127.0.0.1:1/api/users/me" }, "api-client");

            // The loop waits for up to 50 rounds of 200 ms, about ten seconds, until all five
            // answers have arrived.
            for (int i = 0; i < 50 && _agent.SentTo("api-client", "HttpAnswerParam").Count < 5; i++)
                await Task.Delay(200);
            // Answers are keyed by request Id, and ToDictionary throws on a repeated key, so each
            // request above uses its own Id.
            var answers = _agent.SentTo("api-client", "HttpAnswerParam").Select(m => m["Param"].ToObject<HttpAnswerParam>()).ToDictionary(a => a.Id);
            Assert.Contains("\"username\":\"alice\"", answers["me"].Answer);
            Assert.Equal("HTTP error: NotFound", answers["missing"].Error);
            Assert.Equal("A", File.ReadAllText(answers["file"].Answer));
            Assert.Equal(Path.Combine(_agent.SaveFolder, "price.txt"), answers["file"].Answer);
            Assert.Equal("Transfer error!", answers["bad"].Error);
            Assert.Equal("Transfer error!", answers["down"].Error);
            // No HttpAnswerParam goes to any other connection.
            Assert.DoesNotContain(_agent.Sent, m => m.ConnectionId != "api-client" && (string)m.Message["CommandName"] == "HttpAnswerParam");
        }

        [Fact]
        public async Task MonitoredFolderUploadsNewFilesWithTheirPresets()
        {
            // The files are made outside the watched folder and moved in, so each appears there by
            // one rename with its content already written.
            var stone = _agent.NewFile("round.ply", "round");
            var plain = _agent.NewFile("notes.bin", "notes");
            // The waits for new tasks start before the files are moved, so tasks the monitor
            // creates right away are not missed; each yields the new task's id.
            var stoneTask = _agent.NewTaskOf(Path.Combine(_agent.WatchFolder, "round.ply"));
            var plainTask = _agent.NewTaskOf(Path.Combine(_agent.WatchFolder, "notes.bin"));
            File.Move(stone, Path.Combine(_agent.WatchFolder, "round.ply"));
            File.Move(plain, Path.Combine(_agent.WatchFolder, "notes.bin"));

            var task = await _agent.Events.GetTask(await stoneTask);
            // The .ply file gets the metadata and tag from the presets of the watched folder,
            // while the .bin file gets no metadata.
            Assert.Equal("{\"kind\":\"stone\"}", task.JsonMetaData);
            Assert.Equal("lab", task.Tag);
            Assert.Equal("FolderMonitor", task.SourceApplication);
            task = await _agent.Events.GetTask(await plainTask);
            Assert.Null(task.JsonMetaData);

            var otherFolder = Path.Combine(_agent.WorkFolder, "watch2");
            Directory.CreateDirectory(otherFolder);
            // SaveConfig replaces the watched folders with this one folder, which has only the
            // "other" preset.
            await _agent.SaveConfig(c => c.FolderMonitor.Folders = new() { new FolderMonitorConfig.Folder { Path = otherFolder, MetaPresets = new() { "other" } } });
            var text = _agent.NewFile("memo.txt", "memo");
            var textTask = _agent.NewTaskOf(Path.Combine(otherFolder, "memo.txt"));
            File.Move(text, Path.Combine(otherFolder, "memo.txt"));
            task = await _agent.Events.GetTask(await textTask);
            // The .txt file in the new folder gets the "texts" tag from the "other" preset.
            Assert.Equal("texts", task.Tag);
            // The original watched folder and both presets are put back for the tests that follow.
            await _agent.SaveConfig(c => c.FolderMonitor.Folders = new() { new FolderMonitorConfig.Folder { Path = _agent.WatchFolder, MetaPresets = new() { "stones", "other" } } });
        }

        [Fact]
        public async Task SavedSettingsAreWrittenReloadedAndSent()
        {
            _agent.Send("ClientBonjourParam", new ClientBonjourParam { AppName = "settings" }, "settings-client");
            // The bonjour is answered with exactly one Config.
            Assert.Single(_agent.SentTo("settings-client", "Config"));

            await _agent.SaveConfig(c =>
            {
                c.AskForPreset = true;
                c.DefaultSaveOption = SaveOptions.StoreAndSave;
            });
            try
            {
                // DefaultSaveOption is written under the key "SavingOption" as a lowercase name,
                // and the space after the colon means the file is indented JSON.
                Assert.Contains("\"SavingOption\": \"storeandsave\"", File.ReadAllText(_agent.SettingsFile));
                // The running host must also have reloaded the settings it just wrote.
                var config = _agent.Host.Services.GetRequiredService<IAgentConfig>().CurrentConfig;
                Assert.True(config.AskForPreset);
                Assert.Equal(SaveOptions.StoreAndSave, config.DefaultSaveOption);
                // Saving pushes a new Config to connected clients, so the latest Config message
                // carries the new value.
                Assert.True((bool)_agent.SentTo("settings-client", "Config").Last()["Param"]["AskForPreset"]);
            }
            finally
            {
                // The defaults are restored in finally so that a failed assertion does not leave
                // these settings for later tests.
                await _agent.SaveConfig(c =>
                {
                    c.AskForPreset = false;
                    c.DefaultSaveOption = SaveOptions.NoSave;
                });
            }
        }

        [Fact]
        public async Task HttpTrafficIsLoggedToTheHttpLogOnly()
        {
            var path = _agent.NewFile("log.ply", "log");
            // An estimate makes a POST to api/estimate, which gives HTTP traffic to look for in
            // the logs.
            var taskId = await _agent.Upload(new UploadCommandParam { FilePath = path, Estimate = true });
            await _agent.WaitForTask(taskId, t => t.Status == UploadTaskStatus.Completed);

            Assert.Contains("Request POST \"api/estimate\"", ReadShared(Path.Combine(DataFolder, "GarmeBexHttp.log")));
            Assert.Contains("Response 200", ReadShared(Path.Combine(DataFolder, "GarmeBexHttp.log")));
            // The same request line must not appear in the main log.
            Assert.DoesNotContain("Request POST", ReadShared(Path.Combine(DataFolder, "GarmeBex.log")));
        }

        [Fact]
        public void UploadClientsGoThroughTheNetBoxProxy()
        {
            // The NetBox settings are passed as command-line keys with a colon between section and
            // key; the host is built but never started.
            using var host = GarmeBex.Program.CreateHostBuilder(new[] { "--NetBox:IP=127.0.0.1", "--NetBox:Port=3128" }).Build();
            foreach (var client in new[] { "upload_api", "upload_api_auth" })
            {
                // Each named upload client's handler chain is walked down to its innermost
                // handler, which holds the proxy.
                var handler = host.Services.GetRequiredService<IHttpMessageHandlerFactory>().CreateHandler(client);
                while (handler is DelegatingHandler delegating)
                    handler = delegating.InnerHandler;
                Assert.Equal(new Uri("http://127.0.0.1:3128/"), ((HttpClientHandler)handler).Proxy.GetProxy(new Uri(_agent.ServerUrl)));
            }
        }

        [Fact]
        public void DatabaseLockWaitsForItsHolderUntilTheTimeout()
        {
            // While the first instance is held, a second one that waits 100 ms throws IOException;
            // once the first is disposed, a new one can be made.
            using (new SingleGlobalInstance(-1))
            {
                Assert.Throws<IOException>(() => new SingleGlobalInstance(100));
            }
            using (new SingleGlobalInstance(100))
            {
            }
        }
    }
}
