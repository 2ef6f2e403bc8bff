// Stand-in for the service maker's browser-prompt SDK, written from its callers (Valnovan.Gui.AuthenticationBrowserWindow):
// only the members they call. It does real HTTP work against the service stand-in (stubs/ValnovanService):
//   POST /oauth/v1/health_check  (signed)   health check
//   GET  /oauth/v1/authorize     (browser)  redirects to redirect_uri with code and state
//   POST /oauth/v1/token         (signed)   exchanges the code for the SAML response of the user and audience
// Signed requests carry X-Valnovan-Date and Authorization: Basic base64(iKey:hex(HMAC-SHA1(sKey, canonical))), the canonical
// text being date, method, host (no port, lower case), path and the sorted, percent-encoded parameters, one per line.
// The host may carry a port ("localhost:8443").

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;

namespace ValnovanUniversal
{
    /// <summary>
    /// Client of the browser prompt: builds the prompt URI, checks the service's health and exchanges the authorization code
    /// returned to the redirect URI for a SAML response.  Made by <see cref="ClientBuilder"/>.
    /// </summary>
    public class Client
    {
        private const string HealthCheckPath = "/oauth/v1/health_check";
        private const string AuthorizePath = "/oauth/v1/authorize";
        private const string TokenPath = "/oauth/v1/token";
        private const string StateAlphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz0123456789";

        private readonly string iKey;
        private readonly string sKey;
        private readonly string hostName;
        private readonly int port;
        private readonly string redirectUri;
        private readonly string userAgent;
        private readonly string audience;
        private readonly IWebProxy proxy;

        internal Client(string iKey, string sKey, string host, string redirectUri, string userAgent, string audience, IWebProxy proxy)
        {
            this.iKey = iKey;
            this.sKey = sKey;
            this.redirectUri = redirectUri;
            this.userAgent = userAgent;
            this.audience = audience;
            this.proxy = proxy;

            var colon = host.LastIndexOf(':');
            if (colon > 0 && host.IndexOf(']', colon) < 0)
            {
                this.hostName = host.Substring(0, colon);
                this.port = int.Parse(host.Substring(colon + 1), CultureInfo.InvariantCulture);
            }
            else
            {
                this.hostName = host;
                this.port = -1;
            }
        }

        /// <summary>
        /// Makes a random state value to send with the prompt and to compare with the one returned to the redirect URI.
        /// </summary>
        /// <returns>36 random letters and digits.</returns>
        public static string GenerateState()
        {
            var bytes = new byte[36];
            using (var random = RandomNumberGenerator.Create())
            {
                random.GetBytes(bytes);
            }

            return new string(bytes.Select(value => StateAlphabet[value % StateAlphabet.Length]).ToArray());
        }

        /// <summary>
        /// Builds the URI of the prompt that the browser shows for the user.
        /// </summary>
        /// <param name="username">The user to authenticate.</param>
        /// <param name="state">The value from <see cref="GenerateState"/>.</param>
        /// <returns>The absolute prompt URI.</returns>
        public string GenerateAuthUri(string username, string state)
        {
            if (string.IsNullOrWhiteSpace(username))
            {
                throw new ArgumentException("A username is required", "username");
            }

            if (string.IsNullOrWhiteSpace(state))
            {
                throw new ArgumentException("A state is required", "state");
            }

            var parameters = new Dictionary<string, string>
            {
                ["response_type"] = "code",
                ["client_id"] = this.iKey,
                ["redirect_uri"] = this.redirectUri,
                ["state"] = state,
                ["login_hint"] = username,
                ["scope"] = "openid",
            };

            return this.BuildUri(AuthorizePath, Canonicalize(parameters)).AbsoluteUri;
        }

        /// <summary>
        /// Exchanges the authorization code returned to the redirect URI for the SAML response of the user.
        /// </summary>
        /// <param name="code">The code from the redirect.</param>
        /// <param name="username">The user the prompt was shown for.</param>
        /// <returns>The SAML response, base64 encoded.</returns>
        public async Task<string> ExchangeAuthorizationCodeForSamlResponse(string code, string username)
        {
            if (string.IsNullOrEmpty(code))
            {
                throw new ArgumentNullException("code");
            }

            var parameters = new Dictionary<string, string>
            {
                ["grant_type"] = "authorization_code",
                ["code"] = code,
                ["redirect_uri"] = this.redirectUri,
                ["client_id"] = this.iKey,
                ["username"] = username ?? "",
            };

            if (!string.IsNullOrWhiteSpace(this.audience))
            {
                parameters["audience"] = this.audience;
            }

            var result = await this.PostSigned<TokenResult>(TokenPath, parameters).ConfigureAwait(false);
            return result.samlResponse;
        }

        /// <summary>
        /// Asks the service whether it is up and accepts this client's keys.
        /// </summary>
        /// <param name="handleExceptions">True to answer false on any failure; false to let failures throw.</param>
        /// <returns>True when the service answered OK.</returns>
        public async Task<bool> DoHealthCheck(bool handleExceptions)
        {
            try
            {
                var parameters = new Dictionary<string, string> { ["client_id"] = this.iKey };
                await this.PostSigned<HealthResult>(HealthCheckPath, parameters).ConfigureAwait(false);
                return true;
            }
            catch (Exception) when (handleExceptions)
            {
                return false;
            }
        }

        private Uri BuildUri(string path, string query)
        {
            return new UriBuilder(Uri.UriSchemeHttps, this.hostName, this.port, path, string.IsNullOrEmpty(query) ? null : "?" + query).Uri;
        }

        /// <summary>
        /// Posts signed form parameters and returns the response of an OK envelope; a FAIL envelope throws.
        /// </summary>
        private async Task<T> PostSigned<T>(string path, Dictionary<string, string> parameters)
        {
            var body = Canonicalize(parameters);
            var date = DateTime.UtcNow.ToString("ddd, dd MMM yyyy HH:mm:ss", CultureInfo.InvariantCulture) + " +0000";
            var canonical = string.Join("\n", date, "POST", this.hostName.ToLowerInvariant(), path, body);
            string signature;
            using (var hmac = new HMACSHA1(Encoding.UTF8.GetBytes(this.sKey)))
            {
                signature = string.Concat(hmac.ComputeHash(Encoding.UTF8.GetBytes(canonical)).Select(value => value.ToString("x2", CultureInfo.InvariantCulture)));
            }

            var handler = new HttpClientHandler { Proxy = this.proxy, UseProxy = this.proxy != null };
            using (var http = new HttpClient(handler))
            using (var request = new HttpRequestMessage(HttpMethod.Post, this.BuildUri(path, null)))
            {
                request.Headers.TryAddWithoutValidation("X-Valnovan-Date", date);
                request.Headers.TryAddWithoutValidation("Authorization", "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(this.iKey + ":" + signature)));
                request.Headers.TryAddWithoutValidation("User-Agent", this.userAgent);
                request.Headers.TryAddWithoutValidation("Accept", "application/json");
                request.Content = new StringContent(body, Encoding.UTF8, "application/x-www-form-urlencoded");

                using (var response = await http.SendAsync(request).ConfigureAwait(false))
                {
                    var bytes = await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                    Envelope<T> envelope;
                    try
                    {
                        envelope = (Envelope<T>)new DataContractJsonSerializer(typeof(Envelope<T>)).ReadObject(new MemoryStream(bytes));
                    }
                    catch (SerializationException)
                    {
                        throw new HttpRequestException(string.Format(CultureInfo.InvariantCulture, "{0} {1}: unexpected answer (HTTP {2})", path, this.hostName, (int)response.StatusCode));
                    }

                    if (!"OK".Equals(envelope.stat, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new InvalidOperationException(string.Format(CultureInfo.InvariantCulture, "{0} failed: {1} {2} {3}", path, envelope.code, envelope.message, envelope.messageDetail));
                    }

                    return envelope.response;
                }
            }
        }

        /// <summary>
        /// Percent-encodes (UTF-8, upper-case hex, A-Z a-z 0-9 - _ . ~ kept) and sorts the parameters into "k=v&amp;k=v".
        /// </summary>
        private static string Canonicalize(Dictionary<string, string> parameters)
        {
            return string.Join("&", parameters.Select(pair => Encode(pair.Key) + "=" + Encode(pair.Value)).OrderBy(pair => pair, StringComparer.Ordinal));
        }

        private static string Encode(string text)
        {
            var encoded = new StringBuilder();
            foreach (var value in Encoding.UTF8.GetBytes(text ?? ""))
            {
                var character = (char)value;
                if ((character >= 'A' && character <= 'Z') || (character >= 'a' && character <= 'z') || (character >= '0' && character <= '9') || "-_.~".IndexOf(character) >= 0)
                {
                    encoded.Append(character);
                }
                else
                {
                    encoded.Append('%').Append(value.ToString("X2", CultureInfo.InvariantCulture));
                }
            }

            return encoded.ToString();
        }

        [DataContract]
        private class Envelope<T>
        {
            [DataMember(Name = "stat")]
            public string stat = null;

            [DataMember(Name = "code")]
            public long code = 0;

            [DataMember(Name = "message")]
            public string message = null;

            [DataMember(Name = "message_detail")]
            public string messageDetail = null;

            [DataMember(Name = "response")]
            public T response = default(T);
        }

        [DataContract]
        private class TokenResult
        {
            [DataMember(Name = "saml_response")]
            public string samlResponse = null;
        }

        [DataContract]
        private class HealthResult
        {
            [DataMember(Name = "timestamp")]
            public long timestamp = 0;
        }
    }

    /// <summary>
    /// Builds a <see cref="Client"/> from the integration keys, the service host and the redirect URI.
    /// </summary>
    public class ClientBuilder
    {
        private readonly string iKey;
        private readonly string sKey;
        private readonly string host;
        private readonly string redirectUri;
        private string userAgentApp;
        private string userAgentExtra;
        private string audience;
        private IWebProxy proxy;

        /// <summary>
        /// Starts a builder.
        /// </summary>
        /// <param name="iKey">Integration key.</param>
        /// <param name="sKey">Secret key.</param>
        /// <param name="host">Service host, optionally with ":port".</param>
        /// <param name="redirectUri">Where the prompt sends the browser back with the code and state.</param>
        public ClientBuilder(string iKey, string sKey, string host, string redirectUri)
        {
            this.iKey = iKey;
            this.sKey = sKey;
            this.host = host;
            this.redirectUri = redirectUri;
        }

        /// <summary>
        /// Names the calling application in the User-Agent.
        /// </summary>
        public ClientBuilder CustomizeUserAgentApp(string appName, string appVersion)
        {
            this.userAgentApp = string.IsNullOrEmpty(appVersion) ? appName : appName + "/" + appVersion;
            return this;
        }

        /// <summary>
        /// Appends text to the User-Agent.
        /// </summary>
        public ClientBuilder AppendToUserAgent(string extra)
        {
            this.userAgentExtra = extra;
            return this;
        }

        /// <summary>
        /// Sets the audience of the SAML response returned by the code exchange (null: the service's default).
        /// </summary>
        public ClientBuilder UseAudienceForSamlResponse(string samlAudience)
        {
            this.audience = samlAudience;
            return this;
        }

        /// <summary>
        /// Sends the requests through this proxy (null: no proxy).
        /// </summary>
        public ClientBuilder UseHttpProxy(IWebProxy httpProxy)
        {
            this.proxy = httpProxy;
            return this;
        }

        /// <summary>
        /// Makes the client.
        /// </summary>
        public Client Build()
        {
            if (string.IsNullOrWhiteSpace(this.iKey) || string.IsNullOrWhiteSpace(this.sKey) || string.IsNullOrWhiteSpace(this.host) || string.IsNullOrWhiteSpace(this.redirectUri))
            {
                throw new ArgumentException("iKey, sKey, host and redirectUri are required");
            }

            var userAgent = string.Join(" ", new[] { this.userAgentApp, "ValnovanUniversal/1.0", this.userAgentExtra }.Where(part => !string.IsNullOrWhiteSpace(part)));
            return new Client(this.iKey, this.sKey, this.host.Trim(), this.redirectUri, userAgent, this.audience, this.proxy);
        }
    }

    /// <summary>
    /// Helpers of the SDK.
    /// </summary>
    public static class ValnovanApi
    {
        /// <summary>
        /// Formats a User-Agent text: the product followed by the extra values as "(name=value; name=value)".
        /// </summary>
        /// <param name="product">Product text (may be null).</param>
        /// <param name="extras">Extra name/value pairs (may be null).</param>
        public static string FormatUserAgent(string product, Dictionary<string, string> extras)
        {
            var details = extras == null || extras.Count == 0 ? null
                : "(" + string.Join("; ", extras.Select(pair => pair.Key + "=" + pair.Value)) + ")";
            return string.Join(" ", new[] { product, details }.Where(part => !string.IsNullOrWhiteSpace(part)));
        }
    }
}
