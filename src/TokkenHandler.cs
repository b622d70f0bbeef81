/*
 * Fetches app-only access tokens from the Microsoft identity platform and caches one per scope.
 * Graph calls take the token as a string, and EWS calls get a new ExchangeService built around the
 * EWS token. One lock covers both the cache lookup and the fetch, so concurrent callers of a scope
 * wait for the first fetch and then reuse its token instead of requesting their own. A failure
 * returns null and leaves the reason in error.
 */
using System;
using System.Collections.Generic;
using Microsoft.Exchange.WebServices.Data;
using Newtonsoft.Json.Linq;
using RestSharp;

namespace MOCommunicator
{
    /// <summary>
    /// Gets app-only tokens by the client-credentials grant, one per scope, and keeps each until
    /// five minutes before it runs out. Errors are written only on failure, never cleared.
    /// </summary>
    public class TokkenHandler
    {
        /// <summary>
        /// ".default" asks for all the application permissions already granted to the app for that
        /// resource.
        /// </summary>
        private const string GraphScope = "https://graph.microsoft.com/.default";
        private const string EwsScope = "https://outlook.office365.com/.default";

        private readonly string m_tenantId;
        private readonly string m_clientId;
        private readonly string m_clientSecret;
        private readonly object m_lock = new object();
        /// <summary>
        /// RefreshAt is the time after which the cached token is no longer handed out and a new one
        /// is fetched.
        /// </summary>
        private readonly Dictionary<string, (string Token, DateTime RefreshAt)> m_tokens = new Dictionary<string, (string Token, DateTime RefreshAt)>();

        public TokkenHandler(string tenantId, string clientId, string clientSecret)
        {
            m_tenantId = tenantId;
            m_clientId = clientId;
            m_clientSecret = clientSecret;
        }

        /// <summary>
        /// A token for Microsoft Graph, or null with error set.
        /// </summary>
        public string GetToken(ref string error)
        {
            return GetScopedToken(GraphScope, ref error);
        }

        /// <summary>
        /// A new EWS service holding a token for Exchange Online, or null with error set.
        /// </summary>
        public ExchangeService GetExchangeService(ref string error)
        {
            string token = GetScopedToken(EwsScope, ref error);
            if (token == null)
                return null;

            // A new service object is made on every call, but its token comes from the cache.
            return new ExchangeService
            {
                Url = new Uri("https://outlook.office365.com/EWS/Exchange.asmx"),
                Credentials = new OAuthCredentials(token)
            };
        }

        private string GetScopedToken(string scope, ref string error)
        {
            lock (m_lock)
            {
                // A cached token is used only strictly before its refresh time.
                if (m_tokens.TryGetValue(scope, out var cached) && DateTime.UtcNow < cached.RefreshAt)
                    return cached.Token;

                try
                {
                    // The tenant id is part of the token endpoint, so the token is issued for that
                    // tenant.
                    using var client = new RestClient($"https://login.microsoftonline.com/{m_tenantId}/oauth2/v2.0/token");
                    var request = new RestRequest("", Method.Post);
                    request.AddParameter("grant_type", "client_credentials");
                    request.AddParameter("client_id", m_clientId);
                    request.AddParameter("client_secret", m_clientSecret);
                    request.AddParameter("scope", scope);

                    var response = client.Execute(request);
                    // A non-success status leaves json null, so token is null and the response
                    // body or transport message becomes the error.
                    var json = response.IsSuccessful ? JObject.Parse(response.Content) : null;
                    string token = (string)json?["access_token"];
                    if (string.IsNullOrEmpty(token))
                    {
                        error = !string.IsNullOrEmpty(response.Content) ? response.Content : response.ErrorMessage;
                        return null;
                    }

                    // Falls back to 3599 s when expires_in is missing. With 3599, the token is
                    // reused for 3299 s, five minutes less than its lifetime.
                    int expiresIn = (int?)json["expires_in"] ?? 3599;
                    m_tokens[scope] = (token, DateTime.UtcNow.AddSeconds(expiresIn - 300));
                    return token;
                }
                catch (Exception ex)
                {
                    // This also catches a successful response whose body is not valid JSON, since
                    // JObject.Parse throws on it.
                    error = ex.Message;
                    return null;
                }
            }
        }
    }
}
