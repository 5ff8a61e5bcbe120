/*
 * Example client of the agent service: connects over the pipe, checks the login (or logs in with
 * --login <user> <password>), uploads the files named on the command line, prints each status
 * notification and link, and exits once every upload and its jobs have ended. Like the tray app,
 * it reads the status behind a notification from the service's database.
 *
 *   CutwiseAgentExample [--login <user> <password>] <file>...
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CutwiseAgentClient;
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using Microsoft.Data.Sqlite;

namespace CutwiseAgentExample
{
    class Program
    {
        static readonly UploadTaskStatus[] EndStatuses =
            { UploadTaskStatus.Completed, UploadTaskStatus.Downloaded, UploadTaskStatus.Done, UploadTaskStatus.Error, UploadTaskStatus.Cancelled };

        static int Main(string[] args)
        {
            var login = args.Length >= 3 && args[0] == "--login";
            var files = args.Skip(login ? 3 : 0).Select(Path.GetFullPath).ToList();
            var pending = new ConcurrentDictionary<string, bool>(files.Distinct().ToDictionary(f => f, f => true));
            var exitCode = new TaskCompletionSource<int>();
            var uploaded = 0;

            var client = new CutwiseAgentPipeClient("CutwiseAgentExample", "1.0", false);
            client.OnConnected += () =>
            {
                Console.WriteLine("Connected to the agent service");
                _ = login ? client.Login(args[1], args[2]) : client.CheckLogin();
            };
            client.OnLoginResult += user =>
            {
                if (user.Id < 0)
                {
                    Console.WriteLine($"Not logged in: {user.Error}");
                    exitCode.TrySetResult(1);
                    return;
                }
                Console.WriteLine($"Logged in as {user.Username}");
                if (Interlocked.Exchange(ref uploaded, 1) == 0)
                {
                    foreach (var file in files)
                        client.UploadFile(new UploadCommandParam { FilePath = file }).Wait();
                }
                if (files.Count == 0)
                    exitCode.TrySetResult(0);
            };
            client.OnFileStatusNotify += status =>
            {
                if (status.Link != null)
                    Console.WriteLine($"Task {status.TaskId} {status.FilePath}: link {status.Link.Title} {status.Link.Href}");
                else
                    Console.WriteLine($"Task {status.TaskId} {status.FilePath}: {(UploadTaskStatus)Convert.ToInt32(Query("SELECT PostStatus FROM FileEvents WHERE EventId = $id", status.FileEventId))}");
                if (TaskEnded(status.TaskId) && pending.TryRemove(status.FilePath, out _) && pending.IsEmpty)
                    exitCode.TrySetResult(0);
            };
            client.Connect();
            return exitCode.Task.Result;
        }

        /// <summary>
        /// The task has ended and none of its jobs is still queued or waiting for a retry, so its
        /// links have arrived.
        /// </summary>
        static bool TaskEnded(int taskId)
        {
            var status = Query("SELECT Status FROM UploadTasks WHERE TaskId = $id", taskId);
            var pendingJobs = Query("SELECT COUNT(*) FROM Jobs WHERE UploadTaskId = $id AND Status IN ($queued, $retry)", taskId);
            return status != null && EndStatuses.Contains((UploadTaskStatus)Convert.ToInt32(status)) && Convert.ToInt32(pendingJobs) == 0;
        }

        static object Query(string sql, int id)
        {
            using (new SingleGlobalInstance(Timeout.Infinite))
            using (var connection = new SqliteConnection($"Data Source={DbPath.GetPath()};Mode=ReadOnly"))
            {
                connection.Open();
                var command = connection.CreateCommand();
                command.CommandText = sql;
                command.Parameters.AddWithValue("$id", id);
                command.Parameters.AddWithValue("$queued", (int)JobStatus.Queued);
                command.Parameters.AddWithValue("$retry", (int)JobStatus.WaitingForRetry);
                return command.ExecuteScalar();
            }
        }
    }
}
