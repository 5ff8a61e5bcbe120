/*
 * Upload task service contract, registered in Program as the UploadTasksService singleton.
 */
using System.Threading;
using System.Threading.Tasks;

namespace GarmeBex
{
    public interface IUploadTasks
    {
        void SetExitToken(CancellationToken token);
        Task CheckStoredTasks();
    }
}
