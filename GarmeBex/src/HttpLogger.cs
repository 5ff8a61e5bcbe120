/*
 * Writes a line for each request the upload clients send and each reply they get, with method,
 * address, status and body size, under the "GarmeBex.HttpLogger" category that Program sends to
 * the HTTP log alone.
 */
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;

namespace GarmeBex
{
    public class HttpLogger : IHttpLogger
    {
        private readonly ILogger _logger;

        public HttpLogger(ILoggerFactory loggerFactory)
        {
            _logger = loggerFactory.CreateLogger("GarmeBex.HttpLogger");
        }

        public Task LogRequest(HttpRequestMessage request)
        {
            _logger.LogInformation("Request {method} {uri} body: {size} bytes", request.Method, request.RequestUri, request.Content?.Headers.ContentLength ?? 0);
            return Task.CompletedTask;
        }

        public Task LogResponse(HttpResponseMessage response)
        {
            _logger.LogInformation("Response {code} {status} to {method} {uri} body: {size} bytes", (int)response.StatusCode, response.StatusCode,
                response.RequestMessage?.Method, response.RequestMessage?.RequestUri, response.Content.Headers.ContentLength);
            return Task.CompletedTask;
        }
    }
}
