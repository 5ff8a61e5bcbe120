/*
 * Logs the agent in to the server with the password grant of the "upload_api_auth" token client,
 * whose request is the one Program registers, and publishes who is logged in: the user's info from
 * the server, or Id -1 with the OAuth error (e.g. invalid_grant). Uploads without a token of their
 * own go through that client, so they use this login.
 */
using System;
using System.Net.Http;
using System.Reactive.Subjects;
using System.Threading.Tasks;
using CutwiseAgentCommon.Models;
using IdentityModel.AspNetCore.AccessTokenManagement;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json.Linq;

namespace GarmeBex
{
    public class CutwiseLoginService : ICutwiseLogin
    {
        /// <summary>
        /// Both the token service and the HTTP client factory look things up by this name, so it
        /// must match what Program registered for each.
        /// </summary>
        private const string TokenClient = "upload_api_auth";

        private readonly ILogger<CutwiseLoginService> _logger;
        private readonly PasswordTokenService _tokens;
        private readonly IHttpClientFactory _clientFactory;
        private readonly IAgentConfig _config;

        public Subject<CutwiseUserInfo> UserInfoStream { get; } = new Subject<CutwiseUserInfo>();

        public CutwiseLoginService(ILogger<CutwiseLoginService> logger, PasswordTokenService tokens, IHttpClientFactory clientFactory, IAgentConfig config)
        {
            _logger = logger;
            _tokens = tokens;
            _clientFactory = clientFactory;
            _config = config;
        }

        public async Task Login(string login, string password)
        {
            // The credentials are written into the shared token request before RequestTokenAsync
            // sends it; Logout later clears them from the same object.
            var request = _tokens.GetRequest(TokenClient);
            request.UserName = login;
            request.Password = password;
            string error;
            try
            {
                var response = await _tokens.RequestTokenAsync(TokenClient);
                if (!response.IsError)
                {
                    // A success is not published directly. CheckLogin asks the server who the user
                    // is and publishes that, so a token the API rejects still ends up as Id -1.
                    await CheckLogin();
                    return;
                }
                error = response.Error;
            }
            catch (Exception e)
            {
                error = e.Message;
            }
            // A failed login leaves nobody logged in.
            _logger.LogWarning("Login of {user} failed: {error}", login, error);
            // The token is deleted so that later uploads through this client do not go out as the
            // previous user.
            await _tokens.DeleteTokenAsync(TokenClient);
            UserInfoStream.OnNext(new CutwiseUserInfo { Id = -1, Error = error });
        }

        public async Task CheckLogin()
        {
            var userInfo = new CutwiseUserInfo { Id = -1 };
            try
            {
                var client = _clientFactory.CreateClient(TokenClient);
                // The base address is set on every call because each CreateClient returns a new
                // client. EndPointBase needs a trailing "/": without it, the relative
                // "api/users/me" replaces the last path segment instead of being appended.
                client.BaseAddress = new Uri(_config.CurrentConfig.EndPointBase);
                var result = await client.GetAsync("api/users/me");
                if (result.IsSuccessStatusCode)
                {
                    var user = JObject.Parse(await result.Content.ReadAsStringAsync());
                    // If the JSON is not an object or lacks "id", the cast or indexer throws. The
                    // catch then keeps Id -1 and records the message.
                    userInfo = new CutwiseUserInfo { Id = (int)user["id"], Username = (string)user["username"] };
                }
                else
                {
                    // For example, a 401 response gives the Error "Unauthorized".
                    userInfo.Error = result.StatusCode.ToString();
                }
            }
            catch (Exception e)
            {
                userInfo.Error = e.Message;
            }
            _logger.LogInformation("Logged in user: {id} {name} {error}", userInfo.Id, userInfo.Username, userInfo.Error);
            UserInfoStream.OnNext(userInfo);
        }

        public async Task Logout()
        {
            var request = _tokens.GetRequest(TokenClient);
            // The stored credentials are cleared, so nothing can obtain a new token for the old
            // user after logout.
            request.UserName = null;
            request.Password = null;
            await _tokens.DeleteTokenAsync(TokenClient);
            UserInfoStream.OnNext(new CutwiseUserInfo { Id = -1 });
        }
    }
}
