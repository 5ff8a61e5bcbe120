/*
 * Runs the server stand-in and the service host that Program builds, against a fresh database and
 * a settings file in the data folder, and feeds the service the messages a pipe client would send.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reactive.Threading.Tasks;
using System.Text;
using System.Threading.Tasks;
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using GarmeBex;
using GarmeBex.Models;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace CutwiseAgent.Tests
{
    public class AgentFixture : IAsyncLifetime
    {
        public static readonly string DataFolder = Path.GetDirectoryName(DbPath.GetPath());
        /// <summary>
        /// A new folder under the temp path for each fixture. DisposeAsync deletes it along with
        /// everything the tests wrote into it.
        /// </summary>
        public readonly string WorkFolder = Path.Combine(Path.GetTempPath(), "cutwise-tests-" + Guid.NewGuid().ToString("N"));
        public string ServerUrl;
        public WebApplication Server;
        public IHost Host;
        public CommandService Command;
        public IUploadTasksEvents Events;
        // every message the service sent, with the connection it went to
        public readonly List<(string ConnectionId, JObject Message)> Sent = new List<(string, JObject)>();

        public string SettingsFile => Path.Combine(DataFolder, "appsettings.json");
        public string WatchFolder => Path.Combine(WorkFolder, "watch");
        public string SaveFolder => Path.Combine(WorkFolder, "save");

        public async Task InitializeAsync()
        {
            // Port 0 lets the server take any free port, and the address it actually bound is read
            // back from Urls once it has started. The user given here is the one InitializeAsync
            // logs in with.
            Server = CutwiseServer.Program.Build(new[] { "--urls", "http://127.0.0.1:0", "--Users:alice=secret" });
            await Server.StartAsync();
            ServerUrl = Server.Urls.First();

            Directory.CreateDirectory(WatchFolder);
            Directory.CreateDirectory(DataFolder);
            // The pattern also removes files whose names only begin with CutwiseAgent.db, so no
            // database is left from an earlier run.
            foreach (var file in Directory.GetFiles(DataFolder, "CutwiseAgent.db*"))
                File.Delete(file);
            File.WriteAllText(SettingsFile, JsonConvert.SerializeObject(new
            {
                cutwise_host = ServerUrl,
                SavingPath = SaveFolder,
                FolderMonitor = new { Folders = new[] { new { Path = WatchFolder, MetaPresets = new[] { "stones", "other" } } } },
                MetaDataPresets = new[]
                {
                    new { Id = "stones", Title = "Stones", Pattern = "*.ply", Meta = new { kind = "stone" }, SaveLink = false, Tag = "lab" },
                    new { Id = "other", Title = "Other", Pattern = "*.txt", Meta = new { kind = "text" }, SaveLink = false, Tag = "texts" },
                },
            }));

            Host = Program.CreateHostBuilder(new string[0]).Build();
            Command = (CommandService)Host.Services.GetRequiredService<IUploaderCommand>();
            Events = Host.Services.GetRequiredService<IUploadTasksEvents>();
            Command.SendStream.Subscribe(m =>
            {
                lock (Sent)
                    Sent.Add((m.ConnectionId, JObject.Parse(Encoding.UTF8.GetString(m.Message))));
            });
            await Host.StartAsync();
            // Every test starts with alice logged in, and the fixture fails to start if her user
            // info does not arrive within ten seconds.
            var user = await Login("alice", "secret");
            Assert.True(user.Id > 0);
        }

        public async Task DisposeAsync()
        {
            await Host.StopAsync();
            Host.Dispose();
            await Server.StopAsync();
            Directory.Delete(WorkFolder, true);
        }

        /// <summary>
        /// The service's replies are recorded in Sent with the connection id they went to, and
        /// SentTo filters on that id.
        /// </summary>
        public void Send(string commandName, object param, string connectionId = "tests")
        {
            var json = JsonConvert.SerializeObject(new UploaderCommand { CommandName = commandName, Param = param });
            Command.OnMessage(Encoding.UTF8.GetBytes(json), connectionId);
        }

        public async Task<CutwiseUserInfo> Login(string login, string password)
        {
            // The wait is set up before the command goes out, so a user info published in answer
            // cannot be missed. WaitAsync throws a TimeoutException after ten seconds.
            var userInfo = Host.Services.GetRequiredService<ICutwiseLogin>().UserInfoStream.FirstAsync().ToTask();
            Send("LoginCommandParam", new LoginCommandParam { Login = login, Password = password });
            return await userInfo.WaitAsync(TimeSpan.FromSeconds(10));
        }

        public string NewFile(string name, string content)
        {
            // Each file gets its own new folder under WorkFolder, outside WatchFolder, so equal
            // names used by different tests do not clash.
            var path = Path.Combine(WorkFolder, Guid.NewGuid().ToString("N"), name);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, content);
            return path;
        }

        /// <summary>
        /// Sends the upload as a pipe client would and returns the id of the task it created.
        /// </summary>
        public async Task<int> Upload(UploadCommandParam param, string connectionId = "tests")
        {
            // As in Login, the listener for this path's NewTask event is in place before the
            // command is sent.
            var created = NewTaskOf(param.FilePath);
            Send("UploadFile", param, connectionId);
            return await created;
        }

        public async Task<UploadTask> WaitForTask(int taskId, Func<UploadTask, bool> condition, int seconds = 30)
        {
            // Polls every 200 ms until the condition holds or time runs out, so the default 30
            // seconds allows about 150 reads. The assert then fails with the task's last status
            // and errors.
            var deadline = DateTime.Now.AddSeconds(seconds);
            var task = await Events.GetTask(taskId);
            while (!condition(task) && DateTime.Now < deadline)
            {
                await Task.Delay(200);
                task = await Events.GetTask(taskId);
            }
            Assert.True(condition(task), $"task {taskId} stays {task.Status} {task.Error} {task.ErrorMsg}");
            return task;
        }

        /// <summary>
        /// Waits until no job of an earlier test is still polled, so that the failures the server
        /// is told to answer reach the test that asked for them.
        /// </summary>
        public async Task WaitForIdleJobs()
        {
            // After 100 checks of 200 ms, about 20 seconds, this gives up silently rather than
            // failing the test.
            for (int i = 0; i < 100 && Db(db => db.Jobs.Any(j => j.Status == JobStatus.Queued || j.Status == JobStatus.WaitingForRetry)); i++)
                await Task.Delay(200);
        }

        public T Db<T>(Func<ApplicationDbContext, T> query)
        {
            // The scope is disposed as soon as the query returns, so the query should finish its
            // database work inside, as Any or ToList do.
            using var scope = Host.Services.CreateScope();
            using var dbLock = new SingleGlobalInstance(-1);
            return query(scope.ServiceProvider.GetRequiredService<ApplicationDbContext>());
        }

        public Task<int> NewTaskOf(string path)
        {
            // Takes the first NewTask event whose task has this original path and skips events for
            // other files. It times out after ten seconds.
            return Events.FileEventsStream.FirstAsync(e => e.PostStatus == UploadTaskStatus.NewTask && e.UploadTask.OriginalFilePath == path)
                .Select(e => e.UploadTaskId).ToTask().WaitAsync(TimeSpan.FromSeconds(10));
        }

        public async Task FailNextRequests(int count)
        {
            // A negative count is answered with an error status, which EnsureSuccessStatusCode
            // turns into an exception.
            using var client = new System.Net.Http.HttpClient();
            (await client.PostAsync(ServerUrl + "/stub/fail?count=" + count, null)).EnsureSuccessStatusCode();
        }

        public async Task SaveConfig(Action<CutwiseAgentConfig> change)
        {
            var config = Host.Services.GetRequiredService<IAgentConfig>();
            // The JSON round trip makes a separate copy, so change edits the copy and not the
            // CurrentConfig object itself.
            var saved = JObject.FromObject(config.CurrentConfig).ToObject<CutwiseAgentConfig>();
            change(saved);
            // a saved file may be reloaded more than once: wait until the reloads settle
            var reloaded = config.Config.Throttle(TimeSpan.FromSeconds(1)).FirstAsync().ToTask();
            Send("SaveConfig", saved);
            await reloaded.WaitAsync(TimeSpan.FromSeconds(10));
        }

        public static List<UploadTaskStatus> History(UploadTask task)
        {
            // Ordered by EventId, not by the order in which FileEvents happens to list them.
            return task.FileEvents.OrderBy(e => e.EventId).Select(e => e.PostStatus).ToList();
        }

        public List<JObject> SentTo(string connectionId, string commandName)
        {
            lock (Sent)
                return Sent.Where(m => m.ConnectionId == connectionId && (string)m.Message["CommandName"] == commandName).Select(m => m.Message).ToList();
        }
    }

    /// <summary>
    /// Test classes marked with this collection share the single AgentFixture and, as one xunit
    /// collection, do not run in parallel with each other.
    /// </summary>
    [CollectionDefinition("agent")]
    public class AgentCollection : ICollectionFixture<AgentFixture>
    {
    }
}
