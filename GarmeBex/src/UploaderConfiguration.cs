/*
 * Builds a CutwiseAgentConfig from the host's IConfiguration, and writes edited settings back into
 * JSON settings files. The constructor reads once so CurrentConfig is set before anyone
 * subscribes. After that, each reload of the configuration source rebuilds the config and pushes
 * it through the Config subject. SaveConfig rewrites only files that already exist under the
 * common application data folder. The proxy section is bound into one ProxyConfig instance that is
 * kept for the object's lifetime.
 */
using CutwiseAgentCommon.Models;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Primitives;
using System.Collections.Generic;
using System.IO;
using System.Reactive.Subjects;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace GarmeBex
{
    class UploaderConfiguration : IAgentConfig
    {
        public ProxyConfig ProxyConfig { get; set; } = new ProxyConfig();

        /// <summary>
        /// A plain Subject emits only on reloads, never for the initial read, and late subscribers
        /// get no earlier values, so they should read CurrentConfig first.
        /// </summary>
        public Subject<CutwiseAgentConfig> Config { get; private set; } = new Subject<CutwiseAgentConfig>();

        private readonly IConfiguration _config;
        private readonly IHostEnvironment _hostingEnvironment;

        private static readonly string defaultEndpoint = "https://testing.service.example";
        private static readonly string defaultPipename = "GarmeBex";

        public UploaderConfiguration(IConfiguration config, IHostEnvironment hostingEnvironment)
        {
            _config = config;
            _hostingEnvironment = hostingEnvironment;
            readConfig();
            // OnChange registers again on every new reload token, so each reload fires. readConfig
            // must run before OnNext so the pushed CurrentConfig holds the new values.
            ChangeToken.OnChange(() => _config.GetReloadToken(), () =>
            {
                readConfig();
                Config.OnNext(CurrentConfig);
            });
        }

        internal void readConfig()
        {
            var endpoint = _config.GetValue<string>("cutwise_host");
            if( string.IsNullOrEmpty(endpoint) ) endpoint = defaultEndpoint;

            var folderMonitor = new FolderMonitorConfig();
            // Bind sets only the keys present, so a missing section leaves the FolderMonitorConfig
            // defaults.
            _config.GetSection("FolderMonitor").Bind(folderMonitor);

            var presets = new List<MetaDataPresets.Preset>();

            _config.GetSection("MetaDataPresets").Bind(presets);

            var defaultPresets = new List<string>();
            _config.GetSection("DefaultPresets").Bind(defaultPresets);

            var config = new CutwiseAgentConfig()
            {
                EndPointBase = endpoint,
                MetaPresets = new MetaDataPresets { Presets = presets },
                FolderMonitor = folderMonitor,
                DefaultPresets = defaultPresets
            };

            // A missing or empty key yields false.
            config.AskForPreset = _config.GetValue<bool>("AskForPreset", false);

            var defaultSavePath = _config.GetValue<string>("SavingPath");
            config.DefaultSavePath = defaultSavePath;

            // NoSave stays unless the text matches case-insensitively, e.g. "SaveOnly" gives
            // SaveOnly, while "store" or "nosave" keep NoSave.
            config.DefaultSaveOption = SaveOptions.NoSave;
            var savingOptionString = _config.GetValue<string>("SavingOption");
            if(!string.IsNullOrEmpty(savingOptionString))
            {
                if( savingOptionString.ToLower() == "saveonly")
                {
                    config.DefaultSaveOption = SaveOptions.SaveOnly;
                } 
                else if(savingOptionString.ToLower() == "storeandsave")
                {
                    config.DefaultSaveOption = SaveOptions.StoreAndSave;
                }
            }
            var pipeName = _config.GetValue<string>("pipe_name");
            if (!string.IsNullOrEmpty(pipeName))
                config.PipeName = pipeName;
            else
                config.PipeName = defaultPipename;
            config.ShowEstimations = _config.GetValue<bool>("ShowEstimations", false);
            config.UnpackZips = _config.GetValue<bool>("UnpackZips", false);

            // Each read replaces the whole object, so references taken earlier keep the old
            // values.
            CurrentConfig = config;

            // This binds into the same ProxyConfig instance each time, so keys dropped from the
            // source keep their previous values rather than resetting.
            _config.GetSection("NetBox").Bind(ProxyConfig);

        }

        public void SaveConfig(CutwiseAgentConfig config)
        {
            var directory = Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.CommonApplicationData),
                "DraraVo Software/Cutwise Agent/");

            Directory.CreateDirectory(directory);

            // Only the base file and the file for the current environment are updated. Missing
            // files are skipped, not created.
            var configFiles = new List<string>(new[] {"appsettings.json", $"appsettings.{_hostingEnvironment.EnvironmentName}.json"});
            foreach (string configFile in configFiles)
            {
                string configFilePath = Path.Combine(directory, configFile);
                if (File.Exists(configFilePath))
                {
                    var content = File.ReadAllText(configFilePath);

                    // The JSON is parsed into a dynamic object, so keys not assigned below, such
                    // as pipe_name and NetBox, are written back unchanged.
                    dynamic json = JsonConvert.DeserializeObject(content);
                    json["cutwise_host"] = config.EndPointBase;

                    json["FolderMonitor"] = JToken.FromObject(config.FolderMonitor);
                    json["MetaDataPresets"] = JToken.FromObject(config.MetaPresets.Presets);
                    json["DefaultPresets"] = JToken.FromObject(config.DefaultPresets);
                    json["AskForPreset"] = config.AskForPreset;
                    json["SavingPath"] = config.DefaultSavePath;

                    // These strings mirror what readConfig accepts, so a saved option reads back
                    // as the same value.
                    if (config.DefaultSaveOption == SaveOptions.StoreAndSave)
                    {
                        json["SavingOption"] = "storeandsave";
                    }
                    else if (config.DefaultSaveOption == SaveOptions.SaveOnly)
                    {
                        json["SavingOption"] = "saveonly";
                    }
                    else
                    {
                        json["SavingOption"] = "nosave";
                    }

                    json["ShowEstimations"] = config.ShowEstimations;
                    json["UnpackZips"] = config.UnpackZips;

                    string output = JsonConvert.SerializeObject(json, Formatting.Indented);
                    File.WriteAllText(configFilePath, output);
                }
            }
        }

        public CutwiseAgentConfig CurrentConfig { get; private set; }
    }
}
