/*
 * Stand-in for the access token management library, as the service calls it; the version of it
 * that NuGet serves has no password grant. Named password-grant clients are set up in
 * AccessTokenManagementOptions. PasswordTokenService gets their tokens with IdentityModel's
 * client and keeps each one in the registered IDistributedCache until shortly before it expires.
 * AddPasswordAccessTokenClient registers a named HttpClient whose requests carry that token.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using IdentityModel.Client;
using Microsoft.Extensions.Caching.Distributed;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;

namespace IdentityModel.AspNetCore.AccessTokenManagement
{
    public class AccessTokenManagementOptions
    {
        public PasswordClientOptions Password { get; } = new PasswordClientOptions();
    }

    public class PasswordClientOptions
    {
        public Dictionary<string, PasswordTokenRequest> Clients { get; } = new Dictionary<string, PasswordTokenRequest>();
    }

    public class PasswordTokenService
    {
        private readonly IDistributedCache _cache;
        private readonly IHttpClientFactory _clientFactory;
        private readonly AccessTokenManagementOptions _options;

        public PasswordTokenService(IDistributedCache cache, IHttpClientFactory clientFactory, IOptions<AccessTokenManagementOptions> options)
        {
            _cache = cache;
            _clientFactory = clientFactory;
            _options = options.Value;
        }

        public PasswordTokenRequest GetRequest(string clientName)
        {
            return _options.Password.Clients[clientName];
        }

        /// <summary>
        /// The cached token, else a new one; null when the client has no user or the grant fails.
        /// </summary>
        public async Task<string> GetTokenAsync(string clientName)
        {
            var token = await _cache.GetStringAsync(clientName);
            if (token != null || string.IsNullOrEmpty(GetRequest(clientName).UserName))
            {
                return token;
            }
            var response = await RequestTokenAsync(clientName);
            return response.IsError ? null : response.AccessToken;
        }

        public async Task<TokenResponse> RequestTokenAsync(string clientName)
        {
            var response = await _clientFactory.CreateClient().RequestPasswordTokenAsync(GetRequest(clientName));
            if (!response.IsError)
            {
                await _cache.SetStringAsync(clientName, response.AccessToken, new DistributedCacheEntryOptions
                {
                    AbsoluteExpirationRelativeToNow = TimeSpan.FromSeconds(Math.Max(response.ExpiresIn - 60, 1))
                });
            }
            return response;
        }

        public Task DeleteTokenAsync(string clientName)
        {
            return _cache.RemoveAsync(clientName);
        }
    }

    public class PasswordTokenHandler : DelegatingHandler
    {
        private readonly PasswordTokenService _tokens;
        private readonly string _tokenClientName;

        public PasswordTokenHandler(PasswordTokenService tokens, string tokenClientName)
        {
            _tokens = tokens;
            _tokenClientName = tokenClientName;
        }

        /// <summary>
        /// This handler sends the request once and passes a 401 back unchanged, whereas the
        /// library's client access token handler retries once with a renewed token after a 401.
        /// </summary>
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var token = await _tokens.GetTokenAsync(_tokenClientName);
            if (token != null)
            {
                request.SetBearerToken(token);
            }
            return await base.SendAsync(request, cancellationToken);
        }
    }

    public static class TokenManagementServiceCollectionExtensions
    {
        public static IServiceCollection AddAccessTokenManagement(this IServiceCollection services, Action<AccessTokenManagementOptions> configure)
        {
            services.Configure(configure);
            services.AddHttpClient();
            services.AddSingleton<PasswordTokenService>();
            return services;
        }

        public static IHttpClientBuilder AddPasswordAccessTokenClient(this IServiceCollection services, string clientName, string tokenClientName, Action<HttpClient> configureClient)
        {
            return services.AddHttpClient(clientName, configureClient)
                .AddHttpMessageHandler(provider => new PasswordTokenHandler(provider.GetRequiredService<PasswordTokenService>(), tokenClientName));
        }
    }
}
