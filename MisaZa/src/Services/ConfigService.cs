/*
 * Republishes the agent configuration that the client pushes. The constructor subscribes to the
 * client's OnConfig event. Each received config is emitted on the Config subject and stored as
 * CurrentConfig. Saving hands the config to the client and does not touch local state. Two private
 * helpers read and write keys in the executable's appSettings section.
 */
using System;
using System.Configuration;
using System.Numerics;
using System.Text.Json;
using CutwiseAgentClient;
using CutwiseAgentCommon;
using CutwiseAgentCommon.Models;
using Microsoft.Toolkit.Uwp.Notifications;
using Newtonsoft.Json.Linq;
using ReactiveUI;

namespace MisaZa.Services
{
    public interface IAgentConfig
    {
        public CutwiseAgentConfig CurrentConfig { get; }
        public System.Reactive.Subjects.Subject<CutwiseAgentConfig> Config { get; }

        public void SaveConfig(CutwiseAgentConfig config);
    }
    
    public class ConfigService: IAgentConfig
    {
        public CutwiseAgentConfig CurrentConfig { get; private set; }
        public System.Reactive.Subjects.Subject<CutwiseAgentConfig> Config { get; private set; } = new();
        private readonly ICutwiseAgentClient _cutwiseAgentClient;
        
        public ConfigService(ICutwiseAgentClient cutwiseAgentClient)
        {
            _cutwiseAgentClient = cutwiseAgentClient;
            // OnNext runs before CurrentConfig is assigned, so a subscriber that reads
            // CurrentConfig during the callback sees the previous value, which is null before the
            // first config arrives.
            _cutwiseAgentClient.OnConfig += config =>
            {
                Config.OnNext(config);
                CurrentConfig = config;
            };
        }

        public void SaveConfig(CutwiseAgentConfig config)
        {
            // CurrentConfig is assigned only in the OnConfig handler, so it changes only when the
            // client raises that event, not when this call returns.
            _cutwiseAgentClient.SaveConfig(config);
        }

        /// <summary>
        /// Returns an empty string both for a missing key and when the configuration cannot be
        /// read, so callers cannot tell those cases from a stored empty value.
        /// </summary>
        private string getSetting(string key)
        {
            try
            {
                var result = ConfigurationManager.AppSettings[key];
                return result ?? "";
            }

            catch (ConfigurationErrorsException)
            {
            }

            return "";
        }

        private void saveSetting(string key, string value)
        {
            try
            {
                Configuration configuration = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);

                KeyValueConfigurationCollection settings = configuration.AppSettings.Settings;

                // Adds the key when it is absent and otherwise overwrites its value in place.
                if (settings[key] == null)
                {
                    settings.Add(key, value);
                }
                else
                {
                    settings[key].Value = value;
                }

                configuration.Save(ConfigurationSaveMode.Modified);
                // Drops the cached section so later AppSettings reads, such as getSetting, return
                // the value just saved instead of the old one.
                ConfigurationManager.RefreshSection(configuration.AppSettings.SectionInformation.Name);
            }
            catch (ConfigurationErrorsException)
            {
                // Write failures are logged to the console and swallowed, so callers get no signal
                // that the value was not saved.
                Console.WriteLine("Error writing app settings");
            }
        }
    }
}
