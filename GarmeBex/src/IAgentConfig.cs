using CutwiseAgentCommon.Models;
using System.Reactive.Subjects;

namespace GarmeBex
{
    public interface IAgentConfig
    {
        CutwiseAgentConfig CurrentConfig { get; }
        // emits the new configuration each time the settings are reloaded
        Subject<CutwiseAgentConfig> Config { get; }
        void SaveConfig(CutwiseAgentConfig config);
    }
}
