/*
 * Declares the operations and events a client of the agent offers, so callers can connect, log in,
 * manage uploads, make HTTP requests through the agent and save its configuration. Results come
 * back through the events and not from the returned tasks.
 */
using CutwiseAgentCommon.Models;
using System;
using System.Threading.Tasks;

namespace CutwiseAgentClient
{
    public interface ICutwiseAgentClient
    {
        void Connect();

        event Action OnConnected;
        event Action OnDisconnected;

        /// <summary>
        /// A true result from these methods means a request was sent; the reply comes through
        /// OnLoginResult.
        /// </summary>
        Task<bool> CheckLogin();
        Task<bool> Login(string login, string password);
        Task<bool> Logout();
        event Action<CutwiseUserInfo> OnLoginResult;

        Task<bool> UploadFile(UploadCommandParam fileUploadParams);
        Task<bool> CancelUploadFile(int TaskId);
        Task<bool> ReplayUploadFile(int TaskId);
        event Action<StatusNotify> OnFileStatusNotify;
        Task<bool> ApiRequest(HttpRequestParam apiReqParams);
        event Action<HttpAnswerParam> OnHttpAnswer;
        event Action<CutwiseAgentConfig> OnConfig;
        Task SaveConfig(CutwiseAgentConfig config);
    }
}
