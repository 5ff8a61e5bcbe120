/*
 * The agent's settings as the service reads them and the client apps show and change them: the
 * server endpoint, the metadata presets, the monitored folders and what to do with results.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Enumeration;

namespace CutwiseAgentCommon.Models
{
    public class CutwiseAgentConfig
    {
        public string EndPointBase { get; set; }
        public string PipeName { get; set; }
        public MetaDataPresets MetaPresets { get; set; } = new MetaDataPresets();
        public List<string> DefaultPresets { get; set; } = new List<string>();
        public bool AskForPreset { get; set; }
        public FolderMonitorConfig FolderMonitor { get; set; } = new FolderMonitorConfig();
        public string DefaultSavePath { get; set; }
        public SaveOptions DefaultSaveOption { get; set; }
        public bool ShowEstimations { get; set; }
        public bool UnpackZips { get; set; }
    }

    public class MetaDataPresets
    {
        public List<Preset> Presets { get; set; } = new List<Preset>();

        /// <summary>
        /// Metadata sent with the files whose names match Pattern, a wildcard such as "*.jpg"
        /// (an empty pattern matches every file).
        /// </summary>
        public class Preset
        {
            public string Id { get; set; }
            public string Title { get; set; }
            public string Pattern { get; set; }
            public Dictionary<string, object> Meta { get; set; } = new Dictionary<string, object>();
            public bool SaveLink { get; set; }
            public string Tag { get; set; }

            public bool FileNameMatchPattern(string filePath)
            {
                return FileNameMatchPattern(Pattern, filePath);
            }

            public static bool FileNameMatchPattern(string pattern, string filePath)
            {
                return string.IsNullOrEmpty(pattern) || FileSystemName.MatchesSimpleExpression(pattern, Path.GetFileName(filePath));
            }
        }
    }

    public class FolderMonitorConfig
    {
        public List<Folder> Folders { get; set; } = new List<Folder>();

        public class Folder
        {
            public string Path { get; set; }
            public List<string> MetaPresets { get; set; } = new List<string>();
        }
    }
}
