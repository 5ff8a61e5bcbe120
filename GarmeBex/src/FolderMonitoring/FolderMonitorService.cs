/*
 * Watches the folders of the FolderMonitor settings. A file that appears in one of them is
 * uploaded, once its writer has let it go, with the metadata, SaveLink and Tag of the folder's
 * presets whose pattern matches its name (a later preset wins, as in the client apps). Start
 * replaces the watchers of the previous call, so it follows the current settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using CutwiseAgentCommon.Models;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace GarmeBex.FolderMonitoring
{
    public class FolderMonitorService : IFolderMonitor
    {
        private readonly ILogger<FolderMonitorService> _logger;
        private readonly IAgentConfig _config;
        private readonly IUploaderCommand _command;
        /// <summary>
        /// Guarded by lock in Start, so two calls cannot interleave disposing and adding watchers.
        /// </summary>
        private readonly List<FileSystemWatcher> _watchers = new List<FileSystemWatcher>();

        public FolderMonitorService(ILogger<FolderMonitorService> logger, IAgentConfig config, IUploaderCommand command)
        {
            _logger = logger;
            _config = config;
            _command = command;
        }

        public void Start(CancellationToken token)
        {
            lock (_watchers)
            {
                // The old watchers are disposed first, so a folder kept across calls is not
                // watched twice, which would upload each new file twice.
                _watchers.ForEach(w => w.Dispose());
                _watchers.Clear();
                foreach (var folder in _config.CurrentConfig.FolderMonitor.Folders)
                {
                    try
                    {
                        // A missing or invalid folder makes this throw. The catch logs it, and the
                        // remaining folders are still watched.
                        var watcher = new FileSystemWatcher(folder.Path);
                        watcher.Created += (sender, e) => Upload(e.FullPath, folder, token);
                        // A file renamed into the folder, or renamed within it, counts as new as
                        // well, so a file written under a temporary name and then renamed is
                        // uploaded under its final name.
                        watcher.Renamed += (sender, e) => Upload(e.FullPath, folder, token);
                        watcher.EnableRaisingEvents = true;
                        _watchers.Add(watcher);
                        _logger.LogInformation("Monitoring folder {path}", folder.Path);
                    }
                    catch (Exception e)
                    {
                        _logger.LogError("Can't monitor folder {path}: {error}", folder.Path, e.Message);
                    }
                }
            }
        }

        private async void Upload(string path, FolderMonitorConfig.Folder folder, CancellationToken token)
        {
            while (!token.IsCancellationRequested)
            {
                try
                {
                    // Opening with FileShare.None succeeds only when no other handle is open on
                    // the file, which shows its writer has finished. The handle is closed again at
                    // once.
                    using (File.Open(path, FileMode.Open, FileAccess.Read, FileShare.None))
                    {
                        break;
                    }
                }
                catch (IOException) when (File.Exists(path))
                {
                    await Task.Delay(500);
                }
                catch (Exception)
                {
                    return;
                }
            }
            // The wait loop also ends on cancellation; a file still locked at shutdown is not
            // uploaded.
            if (token.IsCancellationRequested)
            {
                return;
            }

            _logger.LogInformation("New file in monitored folder: {path}", path);
            var param = new UploadCommandParam { FilePath = path, ClientAppInfo = new ClientBonjourParam { AppName = "FolderMonitor" } };
            // Where keeps the order of the Presets list, so matching presets are applied in config
            // order; the order of the folder's own MetaPresets ids has no effect.
            var presets = _config.CurrentConfig.MetaPresets.Presets.Where(p => folder.MetaPresets.Contains(p.Id) && p.FileNameMatchPattern(path));
            foreach (var preset in presets)
            {
                // Each matching preset overwrites the previous one. If presets A and B both match
                // "x.jpg" and B comes later in Presets, B's Meta, SaveLink and Tag are sent; with
                // no match, JsonMetaData stays null.
                param.JsonMetaData = JsonConvert.SerializeObject(preset.Meta);
                param.SaveLink = preset.SaveLink;
                param.Tag = preset.Tag;
            }
            // OnNext runs the stream's subscribers on this thread before Upload returns.
            _command.UploadCommandsStream.OnNext(param);
        }
    }
}
