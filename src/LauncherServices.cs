/*
 * Handles launcher self-updates, legacy-install migration and calls to the account store service.
 * An update starts with StartIfNew, which fetches a signed release document, has Verify check its
 * RSA signature and fields, then downloads the executable and compares its length and SHA-256 with
 * the document. The file is staged under a folder named by that hash, and the new process is
 * started with the current process id, which WaitForPrevious can parse to wait for this instance
 * to exit. Membership keeps a per-user 64-hex-digit secret in the registry under DPAPI and sends
 * authenticated GET or POST requests whose JSON replies are deserialized.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Microsoft.Win32;

namespace PelneNor.Distribution {
    /// <summary>
    /// Signed release description. The lowercase property names let JavaScriptSerializer map the
    /// JSON keys directly.
    /// </summary>
    internal sealed class ClientRelease {
        public string channel { get; set; }
        public string version { get; set; }
        public string sha256 { get; set; }
        public int size { get; set; }
    }

    internal static class LauncherUpdates {
        internal const string Channel = "selrorel-launcher/stable";
        private static readonly string LegacyApp = Path.Combine(Store.Root, LegacyName);
        private const string LegacyName = "PelneNor Launcher.exe";
        internal const string MigrationMarker = "selrorel-migration.txt";

        /// <summary>
        /// Checks the signature before parsing the release fields, so no unsigned field is trusted.
        /// The envelope's payload and signature are Base64, and the key is read from the embedded
        /// "release-key.xml" resource. Throws InvalidDataException on a bad signature, a wrong
        /// channel, a size outside 1 to 16777216 bytes (16 MiB), or a sha256 that is not exactly 64
        /// lowercase hex digits.
        /// </summary>
        internal static ClientRelease Verify(byte[] document) {
            var serializer = new JavaScriptSerializer();
            var envelope = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(document));
            var payload = Convert.FromBase64String(envelope.payload);
            using (var key = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey })) {
                using (var reader = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("release-key.xml"))) {
                    key.FromXmlString(reader.ReadToEnd());
                }
                if (!key.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.signature))) {
                    throw new InvalidDataException("Ungültige Signatur für das Launcher-Update.");
                }
            }
            var release = serializer.Deserialize<ClientRelease>(Encoding.UTF8.GetString(payload));
            if (release.channel != Channel || release.size < 1 || release.size > 16777216 || !Regex.IsMatch(release.sha256 ?? "", "\\A[a-f0-9]{64}\\z")) {
                throw new InvalidDataException("Ungültiger Launcher-Updatekanal.");
            }
            // Only a format check: the Version constructor throws on a null or malformed version
            // string, and the result is discarded.
            new Version(release.version);
            return release;
        }

        /// <summary>
        /// Returns true only after the new launcher has been started. It returns false when the
        /// published version is not newer than this assembly, or when lifetime is cancelled after
        /// the file is written.
        /// </summary>
        internal static async Task<bool> StartIfNew(CancellationToken lifetime) {
            using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime)) {
                // The linked source cancels on the caller's token or after 15 seconds, whichever
                // comes first, and covers both downloads.
                timeout.CancelAfter(TimeSpan.FromSeconds(15));
                var document = Verify(await Store.Fetch(Store.Origins[0] + "/api/launcher/stable.json", 16000, timeout.Token));
                if (new Version(document.version) <= Assembly.GetExecutingAssembly().GetName().Version) {
                    return false;
                }
                var bytes = await Store.Fetch(Store.Origins[0] + "/download/SelroRel-Launcher.exe", document.size, timeout.Token);
                using (var sha = SHA256.Create()) {
                    // The length and hash are compared again here because the bytes come from a
                    // separate request from the signed document.
                    if (bytes.Length != document.size || Store.Hex(sha.ComputeHash(bytes)) != document.sha256) {
                        throw new InvalidDataException("Die Prüfsumme des Launcher-Updates stimmt nicht.");
                    }
                }
                // The hash in the folder name keeps each release's file apart, so a rerun for the
                // same release reuses the same destination.
                var directory = Path.Combine(Store.Root, "updates", document.sha256);
                Directory.CreateDirectory(directory);
                var destination = Path.Combine(directory, "SelroRel-Launcher.exe");
                var staging = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".tmp");
                try {
                    File.WriteAllBytes(staging, bytes);
                    // The bytes are written to a unique temp file first, then swapped in with
                    // Replace or Move, so the destination is never half-written. The finally block
                    // removes the temp file if either step fails.
                    if (File.Exists(destination)) { File.Replace(staging, destination, null); }
                    else { File.Move(staging, destination); }
                } finally { if (File.Exists(staging)) { File.Delete(staging); } }
                // Only the caller's lifetime token is checked here, not the 15-second timeout.
                if (lifetime.IsCancellationRequested) { return false; }
                var start = new ProcessStartInfo(destination, "--after-launcher-update " + Process.GetCurrentProcess().Id);
                start.UseShellExecute = false;
                Process.Start(start);
                return true;
            }
        }

        /// <summary>
        /// Returns false for a non-numeric or non-positive pid, and false if the process is still
        /// running after 30 seconds. It returns true when the process exits in time, or when
        /// GetProcessById throws ArgumentException because no such process is running.
        /// </summary>
        internal static bool WaitForPrevious(string pid) {
            int value;
            if (!int.TryParse(pid, out value) || value <= 0) { return false; }
            try {
                using(var process = Process.GetProcessById(value)) { return SpinWait.SpinUntil(() => process.HasExited, 30000); }
            } catch(ArgumentException) { return true; }
        }

        /// <summary>
        /// Does nothing when the paths are equal ignoring case, or when the destination already has
        /// the same SHA-256 as the source. Otherwise it copies through a sibling temp file and
        /// swaps it in, as StartIfNew does.
        /// </summary>
        internal static void CopyAtomic(string source, string destination) {
            if (string.Equals(source, destination, StringComparison.OrdinalIgnoreCase)) { return; }
            using (var sha = SHA256.Create()) {
                if (File.Exists(destination) && Store.Hex(sha.ComputeHash(File.ReadAllBytes(destination)))
                    == Store.Hex(sha.ComputeHash(File.ReadAllBytes(source)))) { return;
                }
            }
            var staging = destination + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try {
                File.Copy(source, staging);
                if (File.Exists(destination)) { File.Replace(staging, destination, null); } else { File.Move(staging, destination); }
            } finally { if (File.Exists(staging)) { File.Delete(staging); } }
        }

        /// <summary>
        /// Overwrites an existing legacy executable with the running one, then points the
        /// fixed-name shortcut on the Start menu Programs folder and the desktop at Store.App. Only
        /// shortcuts whose target is the legacy executable or Store.Game("0.15.1") are changed.
        /// </summary>
        internal static void MigrateLegacyEntry() {
            if (File.Exists(LegacyApp)) { CopyAtomic(Store.Self, LegacyApp); }
            // Type.GetType with a ProgID string normally yields null, so the ProgID lookup creates
            // the WScript.Shell COM object used through dynamic.
            dynamic shell = Activator.CreateInstance(Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell"));
            foreach(var parent in new[] { Environment.SpecialFolder.Programs,
                                           Environment.SpecialFolder.DesktopDirectory }) {
                var path = Path.Combine(Environment.GetFolderPath(parent), "PelneNor.lnk");
                if (!File.Exists(path)) { continue; }
                dynamic shortcut = shell.CreateShortcut(path);
                string target = (string)shortcut.TargetPath;
                if (string.Equals(target, LegacyApp, StringComparison.OrdinalIgnoreCase)
                    || string.Equals(target, Store.Game("0.15.1"), StringComparison.OrdinalIgnoreCase)) {
                    shortcut.TargetPath = Store.App;
                    // The old arguments are cleared so none carry over to the new target, and the
                    // icon is taken from the first icon in Store.App.
                    shortcut.Arguments = "";
                    shortcut.WorkingDirectory = Store.Root;
                    shortcut.IconLocation = Store.App + ",0";
                    shortcut.Save();
                }
            }
        }
    }
    internal class LaunchGrant {
        public string ticket { get; set; }
    }

    internal class Order {
        public string id { get; set; }
        public string date { get; set; }
    }

    /// <summary>
    /// Reply shape for store operations; error is also read from failed JSON responses.
    /// </summary>
    internal class AccountState {
        public int balance { get; set; }
        public bool owned { get; set; }
        public Order order { get; set; }
        public string error { get; set; }
    }

    internal static class Membership {
        private const string Settings = "Software\\SelroRel Studios\\Launcher";
        /// <summary>
        /// CreateSubKey opens the key or creates it. A stored value is DPAPI-unprotected for the
        /// current user; otherwise 32 random bytes become a new secret, which is saved before being
        /// returned.
        /// </summary>
        internal static string Secret() {
            using (var key = Registry.CurrentUser.CreateSubKey(Settings)) {
                var protectedSecret = key.GetValue("Account") as byte[];
                if (protectedSecret != null) {
                    return Encoding.ASCII.GetString(ProtectedData.Unprotect(protectedSecret, null, DataProtectionScope.CurrentUser));
                }
                var random = new byte[32];
                using (var generator = RandomNumberGenerator.Create()) { generator.GetBytes(random); }
                var secret = Store.Hex(random);
                Save(secret);
                return secret;
            }
        }

        internal static void Save(string value) {
            // Only exactly 64 lowercase hex digits are accepted, which matches the ASCII decoding
            // in Secret.
            if (!Regex.IsMatch(value, "\\A[a-f0-9]{64}\\z")) { throw new FormatException("Der Kontoschlüssel muss 64 Zeichen lang sein."); }
            using (var key = Registry.CurrentUser.CreateSubKey(Settings)) {
                key.SetValue("Account", ProtectedData.Protect(Encoding.ASCII.GetBytes(value), null, DataProtectionScope.CurrentUser));
            }
        }

        internal static Task<AccountState> Request(string operation, string body) { return Request<AccountState>(operation, body); }

        /// <summary>
        /// Sends a GET when body is null and a POST with a text/plain body otherwise, each carrying
        /// a bearer token. On a non-success status the default message includes the numeric code; a
        /// JSON reply's non-empty error replaces it before the IOException is thrown.
        /// </summary>
        internal static async Task<T> Request<T>(string operation, string body) {
            using (var request = new HttpRequestMessage(body == null ? HttpMethod.Get : HttpMethod.Post, Store.Origins[0] + "/api/store/" + operation))
            {
                // ConfigureAwait(false) on each await resumes without the caller's synchronization
                // context.
                request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccountLogin.Bearer().ConfigureAwait(false));
                if(body != null) { request.Content = new StringContent(body, Encoding.UTF8, "text/plain"); }
                using (var response = await Store.Http.SendAsync(request).ConfigureAwait(false))
                {
                    var serializer = new JavaScriptSerializer();
                    var text = await response.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if(!response.IsSuccessStatusCode) {
                        string error = "Der Dienst ist gerade nicht erreichbar (" + (int)response.StatusCode + ").";
                        if(response.Content.Headers.ContentType != null && response.Content.Headers.ContentType.MediaType == "application/json") {
                            var account = serializer.Deserialize<AccountState>(text);
                            if(account != null && !string.IsNullOrEmpty(account.error)) { error = account.error; }
                        }
                        throw new IOException(error);
                    }
                    return serializer.Deserialize<T>(text);
                }
            }
        }
    }
}
