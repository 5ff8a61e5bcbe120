/*
 * CutwiseServer: a small stand-in for the Cutwise processing server that the upload service talks to.
 * It keeps everything in memory and does the work on what it receives:
 *   POST /api/oauth/v2/token   password grant against the "Users" configuration section, issues bearer tokens
 *   GET  /api/users/me         the user behind the token (id: 1-based position among the users in name order)
 *   POST /api/upload           checks the "crc32" header, stores a report of the upload, queues a job
 *   GET  /api/jobs/?id[]=...   each poll advances a job: queued -> inprogress -> done (or failed for an empty file)
 *   POST /api/process          answers a zip of the upload plus meta.json
 *   POST /api/estimate         answers a JSON estimate computed from the file
 *   GET  /files/{id}/{name}    stored results (reports)
 *   POST /stub/fail?count=N    the next N upload/process/estimate/jobs requests answer 503 (also config "FailNext")
 * Start it with:
 *   dotnet run --project stubs/CutwiseServer -- --urls http://127.0.0.1:5080 --Users:demo=demo
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Force.Crc32;

namespace CutwiseServer
{
    public record StoredFile(string Name, string ContentType, byte[] Content);

    public class StubJob
    {
        public string Id;
        public string Status = "queued";
        public bool Empty;
        public string ReportPath;
    }

    // All the state of one running server; registered as a singleton so each app has its own.
    public class StubState
    {
        public readonly List<KeyValuePair<string, string>> Users;
        public readonly ConcurrentDictionary<string, string> Tokens = new ConcurrentDictionary<string, string>();
        public readonly ConcurrentDictionary<string, StoredFile> Files = new ConcurrentDictionary<string, StoredFile>();
        public readonly ConcurrentDictionary<string, StubJob> Jobs = new ConcurrentDictionary<string, StubJob>();
        private int _failNext;

        public StubState(IConfiguration configuration)
        {
            Users = configuration.GetSection("Users").GetChildren().Select(c => new KeyValuePair<string, string>(c.Key, c.Value ?? "")).ToList();
            _failNext = configuration.GetValue<int>("FailNext");
        }

        public void SetFailures(int count)
        {
            Interlocked.Exchange(ref _failNext, count);
        }

        public bool TakeFailure()
        {
            while (true)
            {
                var current = Volatile.Read(ref _failNext);
                if (current <= 0)
                {
                    return false;
                }
                if (Interlocked.CompareExchange(ref _failNext, current - 1, current) == current)
                {
                    return true;
                }
            }
        }

        public static string NewId(int bytes = 16)
        {
            return Convert.ToHexString(RandomNumberGenerator.GetBytes(bytes)).ToLowerInvariant();
        }

        // Stores a result and answers its path below the server root.
        public string Store(string name, string contentType, byte[] content)
        {
            var id = NewId();
            Files[id] = new StoredFile(name, contentType, content);
            return "/files/" + id + "/" + Uri.EscapeDataString(name);
        }
    }

    public static class Program
    {
        private static IResult Error(int status, string message)
        {
            return Results.Json(new { error = new[] { message } }, statusCode: status);
        }

        private static string Absolute(HttpRequest request, string path)
        {
            return request.Scheme + "://" + request.Host + request.PathBase + path;
        }

        private static string BaseName(string fileName)
        {
            var name = Path.GetFileNameWithoutExtension(fileName ?? "");
            return string.IsNullOrEmpty(name) ? "upload" : name;
        }

        // Reads the multipart upload: the file in the given field, its bytes and the uploadMeta text.
        private static async Task<(IResult error, IFormCollection form, string name, byte[] bytes, string meta)> ReadUpload(HttpRequest request, string field)
        {
            if (!request.HasFormContentType)
            {
                return (Error(400, "Expected a multipart form"), null, null, null, null);
            }
            var form = await request.ReadFormAsync();
            var file = form.Files.GetFile(field);
            if (file == null)
            {
                return (Error(400, "No file in field " + field), form, null, null, null);
            }
            using var memory = new MemoryStream();
            await file.CopyToAsync(memory);
            var meta = form["uploadMeta"].ToString();
            if (!string.IsNullOrWhiteSpace(meta))
            {
                try
                {
                    using var doc = JsonDocument.Parse(meta);
                }
                catch (JsonException)
                {
                    return (Error(400, "uploadMeta is not valid JSON"), form, null, null, null);
                }
            }
            var name = Path.GetFileName(file.FileName ?? "");
            return (null, form, string.IsNullOrEmpty(name) ? "upload" : name, memory.ToArray(), string.IsNullOrWhiteSpace(meta) ? null : meta);
        }

        private static byte[] Report(string name, byte[] bytes, string meta)
        {
            var text = new StringBuilder();
            text.Append("File: ").Append(name).Append('\n');
            text.Append("Size: ").Append(bytes.Length).Append(" bytes\n");
            text.Append("CRC32: ").Append(Crc32Algorithm.Compute(bytes).ToString("X")).Append('\n');
            text.Append("Meta:\n");
            if (meta != null)
            {
                using var doc = JsonDocument.Parse(meta);
                if (doc.RootElement.ValueKind == JsonValueKind.Object)
                {
                    foreach (var property in doc.RootElement.EnumerateObject())
                    {
                        var value = property.Value.ValueKind == JsonValueKind.String ? property.Value.GetString() : property.Value.GetRawText();
                        text.Append("  ").Append(property.Name).Append(": ").Append(value).Append('\n');
                    }
                }
                else
                {
                    text.Append("  ").Append(doc.RootElement.GetRawText()).Append('\n');
                }
            }
            return Encoding.UTF8.GetBytes(text.ToString());
        }

        private static Dictionary<string, object> JobJson(HttpRequest request, StubJob job)
        {
            var result = new Dictionary<string, object> { ["id"] = job.Id, ["action"] = "process", ["status"] = job.Status, ["requestAfter"] = "PT1S" };
            if (job.Status == "done")
            {
                result["links"] = new Dictionary<string, object> { ["report"] = new { href = Absolute(request, job.ReportPath), title = "Report" } };
            }
            if (job.Status == "failed")
            {
                result["errors"] = new[] { "Nothing to process: the file is empty" };
            }
            return result;
        }

        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            builder.WebHost.ConfigureKestrel(o => o.Limits.MaxRequestBodySize = 1L << 30);
            builder.Services.Configure<FormOptions>(o => o.MultipartBodyLengthLimit = 1L << 30);
            builder.Services.AddSingleton<StubState>();
            var app = builder.Build();

            app.MapPost("/api/oauth/v2/token", async (HttpRequest request, StubState state) =>
            {
                var form = request.HasFormContentType ? await request.ReadFormAsync() : FormCollection.Empty;
                if (form["grant_type"] != "password")
                {
                    return Results.Json(new { error = "unsupported_grant_type" }, statusCode: 400);
                }
                string user = form["username"], password = form["password"];
                if (!state.Users.Any(u => u.Key == user && u.Value == password) || string.IsNullOrEmpty(user))
                {
                    return Results.Json(new { error = "invalid_grant", error_description = "Invalid username and password combination" }, statusCode: 400);
                }
                var token = StubState.NewId(24);
                state.Tokens[token] = user;
                return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600 });
            });

            app.MapPost("/stub/fail", (HttpRequest request, StubState state) =>
            {
                if (!int.TryParse(request.Query["count"], out var count) || count < 0)
                {
                    return Error(400, "count must be a non-negative integer");
                }
                state.SetFailures(count);
                return Results.Json(new { failNext = count });
            });

            app.MapGet("/files/{id}/{name}", (string id, string name, StubState state) =>
                state.Files.TryGetValue(id, out var file) && file.Name == name
                    ? Results.File(file.Content, file.ContentType)
                    : Error(404, "File not found"));

            var api = app.MapGroup("/api").AddEndpointFilter(async (context, next) =>
            {
                var state = context.HttpContext.RequestServices.GetRequiredService<StubState>();
                var header = context.HttpContext.Request.Headers.Authorization.ToString();
                var token = header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) ? header.Substring(7).Trim() : "";
                if (!state.Tokens.TryGetValue(token, out var user))
                {
                    return Results.Json(new { error = "invalid_token", error_description = "The access token is missing or invalid" }, statusCode: 401);
                }
                context.HttpContext.Items["user"] = user;
                return await next(context);
            });

            api.MapGet("/users/me", (HttpContext context, StubState state) =>
            {
                var user = (string)context.Items["user"];
                return Results.Json(new { id = state.Users.FindIndex(u => u.Key == user) + 1, username = user });
            });

            // The endpoints below can be made to fail with 503 by the failure switch.
            var work = api.MapGroup("").AddEndpointFilter(async (context, next) =>
                context.HttpContext.RequestServices.GetRequiredService<StubState>().TakeFailure()
                    ? Results.Json(new { error = "Service unavailable" }, statusCode: 503)
                    : await next(context));

            work.MapPost("/upload", async (HttpRequest request, StubState state) =>
            {
                var (error, form, name, bytes, meta) = await ReadUpload(request, "auto");
                if (error != null)
                {
                    return error;
                }
                var header = request.Headers["crc32"].ToString().Trim();
                if (!uint.TryParse(header, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var crc) || crc != Crc32Algorithm.Compute(bytes))
                {
                    return Error(400, "CRC32 mismatch");
                }
                var reportName = BaseName(name) + "-report.txt";
                var reportPath = state.Store(reportName, "text/plain; charset=utf-8", Report(name, bytes, meta));
                var job = new StubJob { Id = StubState.NewId(8), Empty = bytes.Length == 0, ReportPath = reportPath };
                state.Jobs[job.Id] = job;
                var auto = new Dictionary<string, object> { ["jobs"] = new[] { JobJson(request, job) } };
                if (form["requestProcessed"] == "store")
                {
                    auto["processed"] = new { url = Absolute(request, reportPath), filename = reportName };
                }
                return Results.Json(new { auto }, statusCode: 201);
            });

            work.MapGet("/jobs", (HttpRequest request, StubState state) =>
            {
                var ids = request.Query["id[]"].Where(i => !string.IsNullOrEmpty(i)).ToList();
                if (ids.Count == 0)
                {
                    return Error(400, "No job id given");
                }
                var answer = new List<Dictionary<string, object>>();
                foreach (var id in ids)
                {
                    if (!state.Jobs.TryGetValue(id, out var job))
                    {
                        return Error(404, "Job not found: " + id);
                    }
                    lock (job)
                    {
                        job.Status = job.Status == "queued" ? "inprogress" : job.Status == "inprogress" ? (job.Empty ? "failed" : "done") : job.Status;
                        answer.Add(JobJson(request, job));
                    }
                }
                return Results.Json(answer);
            });

            work.MapPost("/process", async (HttpRequest request) =>
            {
                var (error, _, name, bytes, meta) = await ReadUpload(request, "auto");
                if (error != null)
                {
                    return error;
                }
                using var memory = new MemoryStream();
                using (var zip = new ZipArchive(memory, ZipArchiveMode.Create, true))
                {
                    using (var entry = zip.CreateEntry(name).Open())
                    {
                        entry.Write(bytes);
                    }
                    using (var entry = zip.CreateEntry("meta.json").Open())
                    {
                        entry.Write(Encoding.UTF8.GetBytes(meta ?? "{}"));
                    }
                }
                return Results.Bytes(memory.ToArray(), "application/zip", BaseName(name) + ".zip");
            });

            work.MapPost("/estimate", async (HttpRequest request) =>
            {
                var (error, _, name, bytes, _) = await ReadUpload(request, "dibox2");
                if (error != null)
                {
                    return error;
                }
                var price = Math.Round(0.5m + bytes.Length / 1048576m * 2m, 2);
                return Results.Json(new { file = name, bytes = bytes.Length, crc32 = Crc32Algorithm.Compute(bytes).ToString("X"), price }, contentType: "application/json");
            });

            return app;
        }

        public static void Main(string[] args)
        {
            Build(args).Run();
        }
    }
}
