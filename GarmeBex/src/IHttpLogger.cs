/*
 * Logs upload client traffic; HttpLogger implements both methods and completes them synchronously.
 */
using System.Net.Http;
using System.Threading.Tasks;

namespace GarmeBex
{
    public interface IHttpLogger
    {
        Task LogRequest(HttpRequestMessage request);
        Task LogResponse(HttpResponseMessage response);
    }
}
