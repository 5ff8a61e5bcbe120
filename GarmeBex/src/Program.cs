/*
 * Builds and runs the host as a Windows service. It loads an optional shared settings file, then
 * registers the configuration, the SQLite cache and database, token management and HTTP clients.
 * It then registers the upload, queue and folder-watch services and the Worker hosted service. The
 * shared token request is built from the current endpoint before token management is registered,
 * and it is updated in place whenever the configuration emits. Logs go to the console and to two
 * size-capped files, split so that HttpLogger events land only in the HTTP log.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Principal;
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using IdentityModel.AspNetCore.AccessTokenManagement;
using IdentityModel.Client;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using NeoSmart.Caching.Sqlite;
using GarmeBex.FolderMonitoring;
using GarmeBex.Models;
using Serilog;
using Serilog.Events;
using Serilog.Filters;
using Serilog.Sinks.File;

namespace GarmeBex
{
    public class Program
    {
        /// <summary>
        /// These static initializers call GetPath, so the data folder is created as soon as the
        /// class is first used.
        /// </summary>
        static string logPath = Path.Combine(GetPath(), "GarmeBex.log");
        static string httpLogPath = Path.Combine(GetPath(), "GarmeBexHttp.log");
        static string dbPath = "DataSource=" + CutwiseAgentCommon.DbPath.GetPath();
        static string cachePath = Path.Combine(GetPath(), "cache");

        /// <summary>
        /// Returns the common application data folder for the agent, creating it first so the log,
        /// cache and settings paths built from it always exist.
        /// </summary>
        public static string GetPath()
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "DraraVo Software/Cutwise Agent/");
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// Creates the file at databasePath and gives the Everyone group full control of it; an
        /// existing file is returned from untouched, permissions included.
        /// </summary>
        private static void GrantFullPermission(string databasePath)
        {
            if (File.Exists(databasePath)) return;

            // Everyone (WorldSid) | FullControl | Allow
            FileSystemAccessRule accessRule = new FileSystemAccessRule(new SecurityIdentifier(WellKnownSidType.WorldSid, null), FileSystemRights.FullControl, AccessControlType.Allow);
            FileSecurity fileSecurity = new FileSecurity();
            fileSecurity.AddAccessRule(accessRule);

            // Create file and set permission

            using (File.Create(databasePath, 100, FileOptions.None))
            {
                // Do nothing
            }

            // The access rule is applied by path after the empty file has been created and closed.
            new FileInfo(databasePath).SetAccessControl(fileSecurity);
        }

        /// <summary>
        /// This single instance is shared by token management and the configuration subscription.
        /// It is mutated in place, so a later endpoint change reaches the registered client without
        /// rebuilding options.
        /// </summary>
        static PasswordTokenRequest passwordTokenRequest = null;

        /// <summary>
        /// The first call creates the request; later calls only rewrite Address. The token path is
        /// appended to the endpoint exactly as given.
        /// </summary>
        private static void UpdateEndpointsFromConfig(string endpoint)
        {
            if (passwordTokenRequest == null)
            {
                passwordTokenRequest = new PasswordTokenRequest
                {
                    Address = endpoint + "/api/oauth/v2/token",
                    ClientId = "YOUR_CLIENT_ID",
                    ClientSecret = "YOUR_CLIENT_SECRET",
                };
            }
            else
            {
                passwordTokenRequest.Address = endpoint + "/api/oauth/v2/token";
            }

            // Removing before adding keeps one X-Client value across repeated calls, because
            // request headers append rather than replace.
            passwordTokenRequest.Headers.Remove("X-Client");
            passwordTokenRequest.Headers.Add("X-Client", "Cutwise Agent " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
        }

        /// <summary>
        /// The upload clients go through the NetBox proxy when its IP is set.
        /// </summary>
        private static HttpMessageHandler CreateUploadHandler(ProxyConfig proxy)
        {
            var handler = new HttpClientHandler();
            if (!string.IsNullOrEmpty(proxy.IP))
            {
                handler.Proxy = new WebProxy(new UriBuilder(string.IsNullOrEmpty(proxy.Protocol) ? "http" : proxy.Protocol, proxy.IP, proxy.Port).Uri);
            }
            return handler;
        }

        public static void Main(string[] args)
        {
            // Run blocks until the host stops, whether it runs as a console process or under the
            // Windows service manager.
            CreateHostBuilder(args).Build().Run();
        }

        public static IHostBuilder CreateHostBuilder(string[] args)
        {
            return Host.CreateDefaultBuilder(args)
                .ConfigureAppConfiguration((hostingContext, config) =>
                {
                    var folder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
                    var dir = Path.Combine(folder, "DraraVo Software/Cutwise Agent/");
                    Directory.CreateDirectory(dir);

                    // The file is added only when it exists, so optional set to false never fails
                    // on a missing file, and reloadOnChange picks up later edits.
                    var settingsFile = dir + "appsettings.json";
                    if (File.Exists(settingsFile))
                    {
                        config.AddJsonFile(settingsFile, false, true);
                    }
                })
                .ConfigureServices((hostContext, services) =>
                {
                    var configuration = hostContext.Configuration;
                    var hostEnvironment = hostContext.HostingEnvironment;
                    
                    var config = new UploaderConfiguration(configuration, hostEnvironment);
                    services.AddSingleton<IAgentConfig>(config);
                    // Every configuration the observable emits rewrites the shared token endpoint.
                    config.Config.Subscribe(configuration =>
                        {
                            UpdateEndpointsFromConfig(configuration.EndPointBase);
                        }
                    );
                    services.AddSqliteCache(options =>
                    {
                        options.CachePath = cachePath;
                    });

                    // This must run before AddAccessTokenManagement so the client registered below
                    // is not null.
                    UpdateEndpointsFromConfig(config.CurrentConfig.EndPointBase);

                    services.AddAccessTokenManagement(options =>
                    {
                        options.Password.Clients.Add("upload_api_auth", passwordTokenRequest);
                    });

                    // This is the named client used for uploads, and every request it sends
                    // carries the X-Client header with the running assembly version.
                    services.AddHttpClient("upload_api", c =>
                        {
                            c.DefaultRequestHeaders.Add("X-Client", "Cutwise Agent " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                        }
                        ).ConfigurePrimaryHttpMessageHandler(() => CreateUploadHandler(config.ProxyConfig));
                    services.AddPasswordAccessTokenClient("upload_api_auth", "upload_api_auth", client =>
                    {
                        client.DefaultRequestHeaders.Add("X-Client", "Cutwise Agent " + Assembly.GetExecutingAssembly().GetName().Version.ToString());
                    }).ConfigurePrimaryHttpMessageHandler(() => CreateUploadHandler(config.ProxyConfig));
                    services.AddSingleton<IHttpLogger, HttpLogger>();
                    services.AddSingleton<ICutwiseLogin, CutwiseLoginService>();
                    // The tray app, running as a user, reads the file the service creates.
                    if (OperatingSystem.IsWindows())
                    {
                        GrantFullPermission(CutwiseAgentCommon.DbPath.GetPath());
                    }
                    // The context and its options are both scoped, giving one instance per DI
                    // scope.
                    services.AddDbContext<ApplicationDbContext>(options =>
                            options.UseSqlite(dbPath)
                                        .ConfigureWarnings(warnings => warnings.Ignore(CoreEventId.ContextInitialized)),
                                    ServiceLifetime.Scoped, ServiceLifetime.Scoped);

                    services.AddSingleton<IUploaderCommand, CommandService>();
                    services.AddSingleton<ITaskQueue, TaskQueue>();
                    services.AddSingleton<IUploadTasksEvents, UploadTaskRepository>();
                    services.AddSingleton<IUploadTasks, UploadTasksService>();
                    services.AddSingleton<IFolderMonitor, FolderMonitorService>();

                    // Worker starts when the host starts and runs for the host's lifetime.
                    services.AddHostedService<Worker>();
                })
                .UseSerilog((hostingContext, loggerConfiguration) => loggerConfiguration
                    .MinimumLevel.Override("Microsoft", LogEventLevel.Warning)
                    .MinimumLevel.Override("System.Net.Http.HttpClient", LogEventLevel.Warning)
                    .ReadFrom.Configuration(hostingContext.Configuration)
                    .WriteTo.Logger(lc => lc.Filter.ByExcluding(Matching.FromSource("GarmeBex.HttpLogger")).WriteTo.Console())
                    .WriteTo.Logger(lc => lc.Filter.ByExcluding(Matching.FromSource("GarmeBex.HttpLogger")).WriteTo.File(
                            logPath,
                            rollingInterval: RollingInterval.Infinite,
                            fileSizeLimitBytes: 1024 * 1024 * 1024,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            retainedFileCountLimit: 31
                        )
                    )
                    .WriteTo.Logger(lc => lc.Filter.ByIncludingOnly(Matching.FromSource("GarmeBex.HttpLogger")).WriteTo.File(
                            httpLogPath,
                            rollingInterval: RollingInterval.Infinite,
                            fileSizeLimitBytes: 1024 * 1024 * 1024,
                            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff zzz} [{Level:u3}] {Message:lj}{NewLine}{Exception}",
                            retainedFileCountLimit: 31
                        )
                    )
                )
                .UseWindowsService();
        }
    }
}
