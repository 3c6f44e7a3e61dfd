// Stand-in for the SelroRel servers the launcher talks to, on 127.0.0.1 at the port given at its start:
// the sign-in service (the SelroRel Keycloak realm, OIDC code flow with PKCE; the user comes from the
// browser's HTTP Basic credentials), the store (/api/store/...), the release and launcher-update server.
// State is kept in memory. Billing answers unpaid (only Credit, a test's own call, gives a balance),
// the licence service always refuses and no voucher or game key is ever accepted.
// Start: mono StandIn.exe PORT [--package GAME.zip --version X.Y.Z] [--launcher SelroRel-Launcher.exe]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;

namespace SelroRel.StandIn
{
    public sealed class Account
    {
        public string Code, Name, Order;
        public int Balance;
        public bool Owned;
        public readonly HashSet<string> Friends = new HashSet<string>(), Outgoing = new HashSet<string>();
    }

    public sealed class Server
    {
        private const int ChunkSize = 16777216;
        private readonly HttpListener listener = new HttpListener();
        private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };
        private readonly Random random = new Random();
        private readonly Dictionary<string, string[]> codes = new Dictionary<string, string[]>();
        private readonly Dictionary<string, string> access = new Dictionary<string, string>(), refresh = new Dictionary<string, string>();
        private readonly Dictionary<string, Account> users = new Dictionary<string, Account>(), legacy = new Dictionary<string, Account>();
        private readonly List<Account> accounts = new List<Account>();
        public readonly Dictionary<string, byte[]> Objects = new Dictionary<string, byte[]>();
        private string release, launcherRelease;
        private byte[] launcher;

        public Server(int port)
        {
            listener.Prefixes.Add("http://127.0.0.1:" + port + "/");
            listener.Start();
            listener.BeginGetContext(Next, null);
        }

        public static void Main(string[] args)
        {
            Server server = new Server(int.Parse(args[0]));
            for (int n = 1; n + 1 < args.Length; n += 2)
            {
                if (args[n] == "--package") server.Publish(File.ReadAllBytes(args[n + 1]), args[Array.IndexOf(args, "--version") + 1]);
                if (args[n] == "--launcher") server.PublishLauncher(args[n + 1]);
            }
            Console.WriteLine("SelroRel-Stand-in auf http://127.0.0.1:" + args[0]);
            System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
        }

        public void Stop() { listener.Close(); }

        /// <summary>Gives the user's account a balance; only a test's own call does this, the billing stand-in never does.</summary>
        public void Credit(string user, int cents) { lock (this) Join(user).Balance += cents; }

        private static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
        private static string Sha(byte[] data) { using (SHA256 sha = SHA256.Create()) return Hex(sha.ComputeHash(data)); }

        private string Sign(object document)
        {
            byte[] payload = Encoding.UTF8.GetBytes(json.Serialize(document));
            using (RSACryptoServiceProvider key = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
            using (StreamReader xml = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("release-key.private.xml")))
            {
                key.FromXmlString(xml.ReadToEnd());
                return json.Serialize(new { payload = Convert.ToBase64String(payload), signature = Convert.ToBase64String(key.SignData(payload, "SHA256")) });
            }
        }

        /// <summary>Serves a game package as the latest release, cut into chunks of at most 16 MiB.</summary>
        public void Publish(byte[] package, string version)
        {
            List<object> chunks = new List<object>();
            lock (this)
            {
                for (int at = 0; at < package.Length; at += ChunkSize)
                {
                    byte[] chunk = package.Skip(at).Take(ChunkSize).ToArray();
                    string sha256 = Sha(chunk);
                    Objects[sha256] = chunk;
                    chunks.Add(new { sha256 = sha256, size = chunk.Length });
                }
                release = Sign(new { version = version, size = (long)package.Length, sha256 = Sha(package), chunks = chunks });
            }
        }

        /// <summary>Serves a launcher build; its version is that file's assembly version.</summary>
        public void PublishLauncher(string path)
        {
            byte[] file = File.ReadAllBytes(path);
            string version = AssemblyName.GetAssemblyName(path).Version.ToString();
            lock (this)
            {
                launcher = file;
                launcherRelease = Sign(new { channel = "selrorel-launcher/stable", version = version, sha256 = Sha(file), size = file.Length });
            }
        }

        private void Next(IAsyncResult result)
        {
            HttpListenerContext context;
            try { context = listener.EndGetContext(result); listener.BeginGetContext(Next, null); }
            catch (Exception) { return; }
            int status = 200;
            string type = "application/json";
            byte[] body;
            try
            {
                lock (this) body = Answer(context.Request, context.Response, ref status, ref type);
            }
            catch (Refusal refusal)
            {
                status = refusal.Status;
                type = "application/json";
                body = Encoding.UTF8.GetBytes(json.Serialize(new { error = refusal.Message }));
            }
            context.Response.StatusCode = status;
            context.Response.ContentType = type;
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        private sealed class Refusal : Exception
        {
            public readonly int Status;
            public Refusal(int status, string message) : base(message) { Status = status; }
        }

        private string Token()
        {
            byte[] value = new byte[24];
            random.NextBytes(value);
            return Hex(value);
        }

        private Account Join(string user)
        {
            Account account;
            if (!users.TryGetValue(user, out account)) users[user] = account = Create(user);
            return account;
        }

        private Account Create(string name)
        {
            const string letters = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";
            Account account = new Account { Name = name, Code = new string(Enumerable.Range(0, 20).Select(n => letters[random.Next(letters.Length)]).ToArray()) };
            accounts.Add(account);
            return account;
        }

        private Account Find(string code)
        {
            string wanted = (code ?? "").Replace("-", "").Replace(" ", "").ToUpperInvariant();
            Account found = accounts.FirstOrDefault(account => account.Code == wanted);
            if (found == null) throw new Refusal(404, "Diesen Freundescode gibt es nicht.");
            return found;
        }

        private byte[] Answer(HttpListenerRequest request, HttpListenerResponse response, ref int status, ref string type)
        {
            string path = request.Url.AbsolutePath, text;
            using (StreamReader reader = new StreamReader(request.InputStream, Encoding.UTF8)) text = reader.ReadToEnd();
            const string Realm = "/realms/selrorel/protocol/openid-connect/";
            if (path == Realm + "auth")
            {
                System.Collections.Specialized.NameValueCollection query = request.QueryString;
                string redirect = query["redirect_uri"] ?? "", header = request.Headers["Authorization"] ?? "";
                if (query["response_type"] != "code" || query["client_id"] != "selrorel-launcher" || query["code_challenge_method"] != "S256"
                    || string.IsNullOrEmpty(query["code_challenge"]) || string.IsNullOrEmpty(query["state"]) || !redirect.StartsWith("http://127.0.0.1:"))
                    throw new Refusal(400, "Ungültige Anmeldeanfrage.");
                if (!header.StartsWith("Basic "))
                {
                    response.AddHeader("WWW-Authenticate", "Basic realm=\"selrorel\"");
                    throw new Refusal(401, "Bitte mit deinem SelroRel-Konto anmelden.");
                }
                // Only the user name before the first colon is kept and the password is never
                // checked, unlike Keycloak, which signs a user in only with valid credentials.
                string user = Encoding.UTF8.GetString(Convert.FromBase64String(header.Substring(6))).Split(':')[0];
                string code = Token();
                codes[code] = new[] { user, redirect, query["code_challenge"] };
                response.AddHeader("Location", redirect + "?code=" + code + "&state=" + HttpUtility.UrlEncode(query["state"]));
                status = 302;
                return new byte[0];
            }
            if (path == Realm + "token")
            {
                System.Collections.Specialized.NameValueCollection form = HttpUtility.ParseQueryString(text);
                string user = null, verifier = form["code_verifier"] ?? "";
                string[] grant;
                if (form["client_id"] == "selrorel-launcher" && form["grant_type"] == "authorization_code" && codes.TryGetValue(form["code"] ?? "", out grant))
                {
                    codes.Remove(form["code"]);
                    using (SHA256 sha = SHA256.Create())
                        if (grant[1] == form["redirect_uri"] && Convert.ToBase64String(sha.ComputeHash(Encoding.ASCII.GetBytes(verifier))).TrimEnd('=').Replace('+', '-').Replace('/', '_') == grant[2]) user = grant[0];
                }
                if (form["client_id"] == "selrorel-launcher" && form["grant_type"] == "refresh_token") refresh.TryGetValue(form["refresh_token"] ?? "", out user);
                if (user == null) throw new Refusal(400, "Ungültige Anmeldung.");
                // Tokens here are random hex strings held in memory that never lapse, although
                // expires_in says 300 seconds, unlike Keycloak, which issues signed JWTs that
                // expire after that time.
                string token = Token(), renewal = Token();
                access[token] = user;
                refresh[renewal] = user;
                return Encoding.UTF8.GetBytes(json.Serialize(new { access_token = token, refresh_token = renewal, expires_in = 300, token_type = "Bearer" }));
            }
            if (path == "/api/library/releases/latest.json" || path == "/api/launcher/stable.json")
            {
                string document = path.StartsWith("/api/library/") ? release : launcherRelease;
                if (document == null) throw new Refusal(404, "Nicht gefunden.");
                return Encoding.UTF8.GetBytes(document);
            }
            if (path == "/download/SelroRel-Launcher.exe")
            {
                if (launcher == null) throw new Refusal(404, "Nicht gefunden.");
                type = "application/octet-stream";
                return launcher;
            }
            string bearer = (request.Headers["Authorization"] ?? "").Replace("Bearer ", ""), signedIn;
            if (!access.TryGetValue(bearer, out signedIn)) throw new Refusal(401, "Bitte erneut mit deinem SelroRel-Konto anmelden.");
            if (path.StartsWith("/library/objects/"))
            {
                byte[] chunk;
                if (!Objects.TryGetValue(path.Substring(17), out chunk)) throw new Refusal(404, "Nicht gefunden.");
                type = "application/octet-stream";
                return chunk;
            }
            if (path == "/api/store/link")
            {
                string key = request.Headers["X-SelroRel-Legacy"];
                if (key != null)
                {
                    Account owner;
                    if (!legacy.TryGetValue(key, out owner)) legacy[key] = owner = Create(signedIn);
                    if (users.Any(pair => pair.Value == owner && pair.Key != signedIn)) throw new Refusal(409, "Dieser Kontoschlüssel ist bereits mit einem anderen Konto verknüpft.");
                    users[signedIn] = owner;
                }
                Join(signedIn);
                return Encoding.UTF8.GetBytes("{}");
            }
            Account me = Join(signedIn);
            if (path == "/api/store/buy")
            {
                if (me.Owned) throw new Refusal(409, "PelneNor ist bereits in deiner Bibliothek.");
                if (text != "pelnenor:899:EUR") throw new Refusal(400, "Unbekanntes Angebot.");
                if (me.Balance < 899) throw new Refusal(402, "Zahlung nicht bestätigt: Dein Guthaben reicht nicht aus.");
                me.Balance -= 899;
                me.Owned = true;
                me.Order = "SR-" + Token().Substring(0, 10).ToUpperInvariant();
            }
            else if (path == "/api/store/redeem") throw new Refusal(400, "Dieser Code ist ungültig oder wurde bereits eingelöst.");
            else if (path == "/api/store/play/issue") throw new Refusal(403, "Der Lizenzdienst hat den Spielstart abgelehnt.");
            else if (path == "/api/store/friends") return Friends(me, text);
            else if (path != "/api/store/account") throw new Refusal(404, "Nicht gefunden.");
            return Encoding.UTF8.GetBytes(json.Serialize(new { balance = me.Balance, owned = me.Owned, order = me.Order == null ? null : new { id = me.Order, date = DateTime.UtcNow.ToString("yyyy-MM-dd") } }));
        }

        private byte[] Friends(Account me, string text)
        {
            Dictionary<string, object> change = text == "" ? null : json.Deserialize<Dictionary<string, object>>(text);
            string action = change == null ? null : change["action"] as string;
            if (action == "profile")
            {
                string name = ((change["name"] as string) ?? "").Trim();
                if (name.Length < 1 || name.Length > 24) throw new Refusal(400, "Der Anzeigename muss 1 bis 24 Zeichen lang sein.");
                me.Name = name;
            }
            else if (action != null)
            {
                Account other = Find(change["code"] as string);
                if (other == me) throw new Refusal(400, "Das ist dein eigener Freundescode.");
                bool incoming = other.Outgoing.Contains(me.Code);
                if (action == "accept" && !incoming) throw new Refusal(400, "Von diesem Spieler liegt keine Anfrage vor.");
                if (action == "request" && !incoming) { if (!me.Friends.Contains(other.Code)) me.Outgoing.Add(other.Code); }
                else if (action == "request" || action == "accept")
                {
                    other.Outgoing.Remove(me.Code);
                    me.Friends.Add(other.Code);
                    other.Friends.Add(me.Code);
                }
                else if (action == "remove")
                {
                    me.Friends.Remove(other.Code);
                    other.Friends.Remove(me.Code);
                    me.Outgoing.Remove(other.Code);
                    other.Outgoing.Remove(me.Code);
                }
                else throw new Refusal(400, "Unbekannte Aktion.");
            }
            var peers = accounts.Where(other => other != me).Select(other => new
            {
                code = other.Code,
                name = other.Name,
                state = me.Friends.Contains(other.Code) ? "friend" : me.Outgoing.Contains(other.Code) ? "outgoing" : other.Outgoing.Contains(me.Code) ? "incoming" : null
            }).Where(peer => peer.state != null);
            return Encoding.UTF8.GetBytes(json.Serialize(new { code = me.Code, name = me.Name, peers = peers }));
        }
    }
}
