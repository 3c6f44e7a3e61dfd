/*
 * Signs a user in through a browser-based OpenID Connect authorization-code flow with PKCE, then
 * keeps a short-lived access token in memory and an encrypted refresh token in the current user's
 * registry. Login builds the verifier, challenge and state, and listens on a fixed loopback port.
 * It hands the authorization URL to Store.Open, then waits up to eight minutes for Receive to
 * parse the redirect. It trades the code for tokens in Exchange, posts the access token to the
 * store's link endpoint, and only then calls Save. Bearer later reuses the cached access token or
 * redeems the stored refresh token, serialized by RefreshLock.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PelneNor.Distribution
{
    /// <summary>
    /// OIDC Authorization Code + PKCE login against the SelroRel Keycloak
    /// realm. No client secret exists: trust comes from PKCE plus an exact
    /// loopback redirect. The listener starts immediately before the browser
    /// opens, so the callback cannot arrive without a waiting listener.
    /// </summary>
    internal static class AccountLogin
    {
        /// <summary>
        /// The SELROREL_LOGIN environment variable, when set, replaces only the host part; the
        /// realm path is always appended, so the override must have no trailing slash.
        /// </summary>
        private static readonly string Endpoint = (Environment.GetEnvironmentVariable("SELROREL_LOGIN") ?? "https://konto.selrorel.de") + "/realms/selrorel/protocol/openid-connect/";
        /// <summary>
        /// Must match the listener port in Login and the "/callback/?" prefix checked in Receive.
        /// It is sent verbatim both in the auth URL and in the code exchange.
        /// </summary>
        private const string Callback = "http://127.0.0.1:49197/callback/";
        private const string Settings = @"Software\SelroRel Studios\Launcher";
        /// <summary>
        /// Allows one Bearer call at a time, so concurrent callers on an expired token trigger a
        /// single refresh and then reuse its result.
        /// </summary>
        private static readonly SemaphoreSlim RefreshLock = new SemaphoreSlim(1);
        private static string access;
        /// <summary>
        /// MinValue marks "no usable access token" and forces the next Bearer call to refresh.
        /// </summary>
        private static DateTime expires = DateTime.MinValue;

        private static string Base64Url(byte[] bytes)
        {
            // Base64url without padding; for example, 32 random bytes give 44 Base64 characters
            // ending in one '=', which becomes 43 URL-safe characters.
            return Convert.ToBase64String(bytes).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }

        private static string RandomValue()
        {
            byte[] value = new byte[32];
            using (RandomNumberGenerator random = RandomNumberGenerator.Create()) random.GetBytes(value);
            return Base64Url(value);
        }

        private static string RefreshToken()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(Settings))
            {
                byte[] stored = key == null ? null : key.GetValue("LoginSession") as byte[];
                // DPAPI with CurrentUser scope means only the same Windows user can decrypt the
                // stored bytes. A missing key or value yields null, meaning signed out.
                return stored == null ? null : Encoding.UTF8.GetString(ProtectedData.Unprotect(stored, null, DataProtectionScope.CurrentUser));
            }
        }

        /// <summary>
        /// Reads and decrypts the registry value on every access, and does not check whether the
        /// refresh token is still valid on the server.
        /// </summary>
        internal static bool SignedIn { get { return RefreshToken() != null; } }

        internal static void SignOut()
        {
            // The false argument makes deletion a no-op when no session is stored, so signing out
            // twice does not throw.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Settings)) key.DeleteValue("LoginSession", false);
            access = null;
            expires = DateTime.MinValue;
        }

        /// <summary>
        /// Property names follow the token endpoint's JSON fields so JavaScriptSerializer can map
        /// them directly.
        /// </summary>
        private sealed class Tokens
        {
            public string access_token { get; set; }
            public string refresh_token { get; set; }
            public int expires_in { get; set; }
        }

        private static void Save(Tokens tokens)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(Settings))
                key.SetValue("LoginSession", ProtectedData.Protect(Encoding.UTF8.GetBytes(tokens.refresh_token), null, DataProtectionScope.CurrentUser));
            access = tokens.access_token;
            // Expiry is pulled 30 seconds early, for example expires_in 300 gives 270 seconds.
            // Values of 30 or less clamp to zero, so the next Bearer call refreshes at once.
            expires = DateTime.UtcNow.AddSeconds(Math.Max(0, tokens.expires_in - 30));
        }

        private static async Task<Tokens> Exchange(Dictionary<string, string> fields)
        {
            // Adds to the caller's dictionary, so each call needs a fresh dictionary without a
            // client_id entry, or Add throws on the duplicate key.
            fields.Add("client_id", "selrorel-launcher");
            using (FormUrlEncodedContent content = new FormUrlEncodedContent(fields))
            using (HttpResponseMessage response = await Store.Http.PostAsync(Endpoint + "token", content).ConfigureAwait(false))
            {
                if (!response.IsSuccessStatusCode) throw new IOException("Bitte erneut mit deinem SelroRel-Konto anmelden.");
                JavaScriptSerializer serializer = new JavaScriptSerializer();
                Tokens tokens = serializer.Deserialize<Tokens>(await response.Content.ReadAsStringAsync().ConfigureAwait(false));
                // Both tokens are required because Save persists the refresh token and caches the
                // access token.
                if (tokens == null || string.IsNullOrEmpty(tokens.access_token) || string.IsNullOrEmpty(tokens.refresh_token))
                    throw new IOException("Der Kontodienst hat keine vollständige Sitzung zurückgegeben.");
                return tokens;
            }
        }

        internal static async Task<string> Bearer()
        {
            await RefreshLock.WaitAsync().ConfigureAwait(false);
            try
            {
                // The cached token is served without any network call until the adjusted expiry
                // passes.
                if (access != null && expires > DateTime.UtcNow) return access;
                string refresh = RefreshToken();
                if (refresh == null) throw new IOException("Bitte zuerst im Reiter Konto anmelden.");
                Dictionary<string, string> fields = new Dictionary<string, string>();
                fields.Add("grant_type", "refresh_token");
                fields.Add("refresh_token", refresh);
                // Save stores the refresh token from the response, replacing the one just used,
                // and sets the access field read on the next line.
                Save(await Exchange(fields).ConfigureAwait(false));
                return access;
            }
            finally { RefreshLock.Release(); }
        }

        private static async Task<string> Receive(TcpListener listener, string state)
        {
            using (TcpClient client = await listener.AcceptTcpClientAsync().ConfigureAwait(false))
            using (NetworkStream stream = client.GetStream())
            {
                byte[] buffer = new byte[8192];
                int received = 0;
                string request;
                int end;
                // Reads only until the first CRLF, which ends the HTTP request line, or until the
                // 8192-byte buffer is full. Headers and body are ignored.
                do
                {
                    int read = await stream.ReadAsync(buffer, received, buffer.Length - received).ConfigureAwait(false);
                    if (read == 0) throw new IOException("Die Browseranmeldung wurde unterbrochen.");
                    received += read;
                    request = Encoding.ASCII.GetString(buffer, 0, received);
                    end = request.IndexOf("\r\n", StringComparison.Ordinal);
                } while (end < 0 && received < buffer.Length);
                // With no CRLF found, the empty string splits into one part and fails the
                // three-part check below.
                string[] parts = (end < 0 ? "" : request.Substring(0, end)).Split(' ');
                Uri uri;
                // Accepts only "GET /callback/?... HTTP/x" and resolves the path against Callback
                // so the query can be parsed like a full URL.
                if (parts.Length != 3 || parts[0] != "GET" || !parts[1].StartsWith("/callback/?", StringComparison.Ordinal) ||
                    !Uri.TryCreate(new Uri(Callback), parts[1], out uri)) throw new IOException("Ungültige Anmeldeantwort.");
                NameValueCollection query = HttpUtility.ParseQueryString(uri.Query);
                // The state must equal the value generated in Login; a missing or mismatched
                // state, or an empty code, is rejected before any reply is sent.
                if (query["state"] != state || string.IsNullOrEmpty(query["code"])) throw new IOException("Anmeldung abgebrochen oder abgelaufen.");
                byte[] page = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Type: text/plain; charset=utf-8\r\nCache-Control: no-store\r\nConnection: close\r\n\r\nDu kannst zum SelroRel-Launcher zurueckkehren.");
                await stream.WriteAsync(page, 0, page.Length).ConfigureAwait(false);
                return query["code"];
            }
        }

        /// <summary>
        /// Logs in and links the Keycloak identity. With <paramref name="migrate"/>,
        /// the legacy shared secret is sent along to prove ownership of the
        /// existing account.
        /// </summary>
        internal static async Task Login(bool migrate)
        {
            string verifier = RandomValue(), state = RandomValue(), challenge;
            using (SHA256 algorithm = SHA256.Create()) challenge = Base64Url(algorithm.ComputeHash(Encoding.ASCII.GetBytes(verifier)));
            TcpListener listener = new TcpListener(IPAddress.Loopback, 49197);
            // Exclusive binding is requested except when running under Mono.
            listener.ExclusiveAddressUse = Type.GetType("Mono.Runtime") == null;
            // Backlog 1 because exactly one browser callback is expected.
            listener.Start(1);
            string code;
            try
            {
                string url = Endpoint + "auth?response_type=code&client_id=selrorel-launcher&scope=openid%20email%20profile&redirect_uri=" + Uri.EscapeDataString(Callback) +
                    "&code_challenge_method=S256&code_challenge=" + challenge + "&state=" + state + "&prompt=login";
                Store.Open(url);
                // Receive starts after Store.Open, but the listener is already bound, so an early
                // redirect waits in the backlog.
                Task<string> received = Receive(listener, state);
                // If the eight-minute delay finishes first, the login fails and the finally block
                // stops the listener.
                if (await Task.WhenAny(received, Task.Delay(TimeSpan.FromMinutes(8))).ConfigureAwait(false) != received)
                    throw new IOException("Die Browseranmeldung ist abgelaufen.");
                code = await received.ConfigureAwait(false);
            }
            finally { listener.Stop(); }
            Dictionary<string, string> fields = new Dictionary<string, string>();
            fields.Add("grant_type", "authorization_code");
            fields.Add("redirect_uri", Callback);
            fields.Add("code", code);
            fields.Add("code_verifier", verifier);
            Tokens tokens = await Exchange(fields).ConfigureAwait(false);
            // Linking uses the fresh access token directly, because nothing has been saved yet.
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Store.Origins[0] + "/api/store/link"))
            {
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", tokens.access_token);
                if (migrate) request.Headers.Add("X-SelroRel-Legacy", Membership.Secret());
                using (HttpResponseMessage response = await Store.Http.SendAsync(request).ConfigureAwait(false))
                {
                    // A 409 response gets its own message, which tells the user to sign in without
                    // the transfer option.
                    if (!response.IsSuccessStatusCode) throw new IOException(response.StatusCode == HttpStatusCode.Conflict
                        ? "Dieses Konto ist bereits anders verknüpft. Melde dich ohne Übernahme an."
                        : "Konto konnte nicht verknüpft werden.");
                }
            }
            // Reached only after a successful link; any earlier exception leaves the registry
            // value and the cached access token as they were.
            Save(tokens);
        }
    }
}
