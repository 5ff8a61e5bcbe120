/*
 * Folder watch contract; Program registers FolderMonitorService as its singleton.
 */
using System.Threading;

namespace GarmeBex.FolderMonitoring
{
    public interface IFolderMonitor
    {
        void Start(CancellationToken token);
    }
}
