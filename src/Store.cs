/*
 * Downloads, verifies, installs, launches and uninstalls versioned game builds in a per-user
 * folder. Verify checks a signed release manifest. Install uses its chunk list to fetch each piece
 * through Fetch, hashing every piece and the whole stream. Extract then unpacks the archive into a
 * temporary work folder, which is moved under versions and recorded in current.txt. Installed
 * reads that marker back, and PlaySession and later installs treat the result as the active
 * version. Register writes shortcuts and the per-user uninstall entry, while Remove hands
 * uninstallation to a temporary copy of the executable, which runs FinishRemove after the original
 * process exits.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;

namespace PelneNor.Distribution {
    public static class Store {
        internal const string Brand = "SelroRel - Launcher";
        internal const string Title = "PelneNor";
        internal const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\SelroRel.PelneNor";
        internal const string HistoryKey = @"HKEY_CURRENT_USER\Software\SelroRel Studios\PelneNor\Launcher";
        internal static readonly string Root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "SelroRel Studios", Title);
        internal static readonly string App = Path.Combine(Root, Brand + ".exe");
        internal static readonly string Self = Assembly.GetExecutingAssembly().Location;
        /// <summary>
        /// When SELROREL_ORIGIN is set, its value is split on single spaces and replaces the
        /// built-in list entirely.
        /// </summary>
        internal static readonly string[] Origins = Environment.GetEnvironmentVariable("SELROREL_ORIGIN")?.Split(' ') ?? new[] { "https://launcher.selrorel.example", "https://militarytycoon.selrorel.example", "https://pelnenor-selrorel.example" };
        /// <summary>
        /// Redirects are not followed, so a 3xx answer reaches EnsureSuccessStatusCode in Fetch and
        /// fails there instead of being chased to another host.
        /// </summary>
        internal static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromMinutes(4) };
        /// <summary>
        /// Accepts exactly three dot-separated parts, each 0 or up to five digits without a leading
        /// zero. For example, "0.15.1" matches, while "01.2.3" and "1.2" do not, so accepted values
        /// are usable as folder names and parse with Version.
        /// </summary>
        static readonly Regex Number = new Regex(@"^(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})\.(0|[1-9]\d{0,4})$");
        /// <summary>
        /// Lowercase 64-character hex, the same form Hex produces for a SHA-256 hash, so the two
        /// can be compared as plain strings.
        /// </summary>
        static readonly Regex Digest = new Regex(@"^[0-9a-f]{64}$");
        static Store() { Http.DefaultRequestHeaders.UserAgent.ParseAdd("PelneNor-Launcher/1.0"); }
        internal static string Game(string version) { return Path.Combine(Root, "versions", version, Title, "PelneNor.exe"); }
        /// <summary>
        /// Returns null if current.txt is missing, its trimmed text fails Number, the game
        /// executable is absent, or a selrorel-migration.txt file exists in that build's
        /// StreamingAssets folder.
        /// </summary>
        internal static string Installed() { var marker = Path.Combine(Root, "current.txt"); if (!File.Exists(marker)) return null; var version = File.ReadAllText(marker).Trim(); return Number.IsMatch(version) && File.Exists(Game(version)) && !File.Exists(Path.Combine(Path.GetDirectoryName(Game(version)), "PelneNor_Data", "StreamingAssets", "selrorel-migration.txt")) ? version : null; }
        /// <summary>
        /// The base64 payload is signature-checked as raw bytes before it is parsed, so no release
        /// field is read from unverified data.
        /// </summary>
        internal static Release Verify(string json) {
            var serializer = new JavaScriptSerializer { MaxJsonLength = 100000 };
            var envelope = serializer.Deserialize<Envelope>(json);
            var payload = Convert.FromBase64String(envelope.payload);
            // An ephemeral key keeps the imported public key out of the persistent key container
            // store.
            using (var key = new RSACryptoServiceProvider(new CspParameters(24) { Flags = CspProviderFlags.CreateEphemeralKey }))
            using (var xml = new StreamReader(Assembly.GetExecutingAssembly().GetManifestResourceStream("release-key.xml"))) {
                key.FromXmlString(xml.ReadToEnd());
                if (!key.VerifyData(payload, "SHA256", Convert.FromBase64String(envelope.signature))) throw new InvalidDataException("Die Release-Signatur ist ungültig.");
            }
            var release = serializer.Deserialize<Release>(Encoding.UTF8.GetString(payload));
            // A release needs a valid version, a whole-package hash and between 1 and 2048 chunks.
            if (!Number.IsMatch(release.version) || !Digest.IsMatch(release.sha256) || release.chunks == null || release.chunks.Length < 1 || release.chunks.Length > 2048) throw new InvalidDataException("Ungültiges Release.");
            // Each chunk is 1 byte to 16 MiB (16·1024·1024), and the sizes must sum to
            // release.size. For example, chunks of 16777216, 16777216 and 5 bytes require size
            // 33554437.
            long total = 0; foreach (var chunk in release.chunks) { if (chunk.size < 1 || chunk.size > 16777216 || !Digest.IsMatch(chunk.sha256)) throw new InvalidDataException("Ungültiger Downloadteil."); total += chunk.size; }
            if (total != release.size) throw new InvalidDataException("Dateilänge stimmt nicht.");
            return release;
        }
        /// <summary>
        /// Fetch returns at most max bytes. The declared Content-Length is rejected early, and the
        /// streamed count is checked again because the header may be absent.
        /// </summary>
        internal static async Task<byte[]> Fetch(string url, int max, CancellationToken token) {
            using (var request = new HttpRequestMessage(HttpMethod.Get, url)) {
                // A bearer token from AccountLogin is attached only for paths under
                // /library/objects/.
                if (new Uri(url).AbsolutePath.StartsWith("/library/objects/")) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", await AccountLogin.Bearer().ConfigureAwait(false));
                using (var response = await Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false)) { response.EnsureSuccessStatusCode(); if (response.Content.Headers.ContentLength > max) throw new InvalidDataException("Antwort zu groß."); using (var stream = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                using (var output = new MemoryStream()) {
                byte[] buffer = new byte[65536]; int count;
                // The limit is tested before writing, so output never grows past max.
                while ((count = await stream.ReadAsync(buffer, 0, buffer.Length, token).ConfigureAwait(false)) > 0) { if (output.Length + count > max) throw new InvalidDataException("Antwort zu groß."); output.Write(buffer, 0, count); }
                return output.ToArray(); } }
            }
        }
        /// <summary>
        /// Example: bytes 0xAB, 0x01 become "ab01".
        /// </summary>
        public static string Hex(byte[] data) { return BitConverter.ToString(data).Replace("-", "").ToLowerInvariant(); }
        /// <summary>
        /// Progress runs 0–88 while downloading, 88–99 while extracting, and 100 when done. The
        /// uniquely named work folder is deleted in the finally block whether the install succeeds
        /// or fails.
        /// </summary>
        internal static async Task Install(Release release, string origin, Action<int, string> progress, CancellationToken token) {
            Directory.CreateDirectory(Root);
            var work = Path.Combine(Root, ".install-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(work);
            try {
                var zip = Path.Combine(work, "game.zip");
                long done = 0;
                // The whole-package hash is built incrementally as pieces are written, so the zip
                // never has to be read back.
                using (var digest = SHA256.Create()) {
                using (var output = File.Create(zip))
                    foreach (var piece in release.chunks) {
                        byte[] data = null;
                        // A piece gets up to three attempts. HttpRequestException is retried after
                        // the first two, with waits of 500 and then 1000 ms. A size or hash
                        // mismatch is not caught and ends the install immediately.
                        for (int attempt = 0; attempt < 3; attempt++) try {
                            data = await Fetch(origin + "/library/objects/" + piece.sha256, piece.size, token).ConfigureAwait(false);
                            using (var check = SHA256.Create()) if (data.Length != piece.size || Hex(check.ComputeHash(data)) != piece.sha256) throw new InvalidDataException("Download beschädigt.");
                            break;
                        } catch (HttpRequestException) when (attempt < 2) { await Task.Delay(500 * (attempt + 1), token).ConfigureAwait(false); }
                        token.ThrowIfCancellationRequested();
                        output.Write(data, 0, data.Length); digest.TransformBlock(data, 0, data.Length, data, 0); done += data.Length;
                        // Multiplying as long before dividing keeps large sizes from overflowing.
                        // Example: 50 MiB done of 200 MiB gives 88·50/200 = 22.
                        progress((int)(88L * done / release.size), "Herunterladen   " + done / 1048576 + " / " + release.size / 1048576 + " MiB");
                    }
                digest.TransformFinalBlock(new byte[0], 0, 0);
                if (Hex(digest.Hash) != release.sha256) throw new InvalidDataException("Die Paketprüfung ist fehlgeschlagen.");
                }
                var files = Path.Combine(work, "files");
                Directory.CreateDirectory(files);
                await Task.Run(() => Extract(zip, files, progress, token), token).ConfigureAwait(false);
                var target = Path.Combine(Root, "versions", release.version);
                // The active version is read only after extraction. A strictly newer installed
                // version blocks the install, but an equal one does not.
                var before = Installed();
                if (before != null && new Version(before) > new Version(release.version)) throw new InvalidDataException("Eine neuere Version ist installiert.");
                token.ThrowIfCancellationRequested();
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                // If a folder already exists for this version and it is not the active one, it is
                // treated as a leftover and deleted. If it is the active version, the method
                // returns here, and the freshly extracted files are discarded in finally.
                if (Directory.Exists(target)) { if (before != release.version) RemoveTree(target); else return; }
                Directory.Move(files, target);
                Register(release.version);
                // The version is written inside the work folder first and then swapped in with
                // Replace or Move, so current.txt is never seen half-written.
                var current = Path.Combine(Root, "current.txt"); var pending = Path.Combine(work, "current.txt"); File.WriteAllText(pending, release.version, Encoding.ASCII);
                if (File.Exists(current)) File.Replace(pending, current, null); else File.Move(pending, current);
                // Every other version folder is pruned except the new and the previous one. Only
                // names matching Number are touched, and deletion errors are ignored so a locked
                // old build cannot fail the install.
                foreach (var old in Directory.GetDirectories(Path.GetDirectoryName(target))) { var name = Path.GetFileName(old); if (name != release.version && name != before && Number.IsMatch(name)) try { RemoveTree(old); } catch (IOException) { } catch (UnauthorizedAccessException) { } }
                progress(100, "Spielbereit");
            } finally { try { RemoveTree(work); } catch (IOException) { } }
        }
        /// <summary>
        /// Every entry must start with "PelneNor/", contain no colon and no ".." segment, and keep
        /// the running uncompressed total at or below 12 GiB. The checked addition throws
        /// OverflowException rather than wrapping.
        /// </summary>
        internal static void Extract(string zip, string dir, Action<int, string> progress, CancellationToken token) {
            // The trailing separator keeps a sibling such as "files2" from passing the prefix test
            // on the resolved path.
            var root = Path.GetFullPath(dir) + Path.DirectorySeparatorChar; long total = 0; int extracted = 0;
            using (var archive = ZipFile.OpenRead(zip))
            foreach (var entry in archive.Entries) {
                token.ThrowIfCancellationRequested();
                total = checked(total + entry.Length);
                var name = entry.FullName.Replace('\\', '/');
                if (!name.StartsWith("PelneNor/", StringComparison.Ordinal) || name.Contains(":") || Array.IndexOf(name.Split(new[] { '/' }), "..") >= 0 || total > 12L * 1024 * 1024 * 1024) throw new InvalidDataException("Ungültiger Paketinhalt.");
                var path = Path.GetFullPath(Path.Combine(dir, name));
                if (!path.StartsWith(root, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Ungültiger Dateipfad.");
                // Because overwrite is false, a repeated entry name throws. Example progress: the
                // 50th file of 100 entries gives 88 + 11·50/100 = 93. Directory entries count in
                // Entries.Count but not in extracted, so the value can stay below 99.
                if (name.EndsWith("/")) Directory.CreateDirectory(path); else { Directory.CreateDirectory(Path.GetDirectoryName(path)); entry.ExtractToFile(path, false); progress(88 + 11 * ++extracted / archive.Entries.Count, "Spieldateien installieren"); }
            }
            // The package counts as complete only if these three files exist under the game
            // folder.
            foreach (var expected in new[] { "PelneNor.exe", "UnityPlayer.dll", "PelneNor_Data/globalgamemanagers" }) if (!File.Exists(Path.Combine(dir, Title, expected))) throw new InvalidDataException("Unvollständiges Spielpaket.");
        }
        /// <summary>
        /// Yields 0 when the value is missing or is not stored as a long.
        /// </summary>
        internal static long History(string name) { return Registry.GetValue(HistoryKey, name, 0L) is long value ? value : 0; }
        /// <summary>
        /// Example: "0.15.0" gives false, while "0.15.1" and "1.0.0" give true.
        /// </summary>
        internal static bool SupportsLicensedLaunch(string installed) { Version version; return Version.TryParse(installed, out version) && version >= new Version(0, 15, 1); }
        /// <summary>
        /// The named mutex makes a second concurrent call return silently. The ticket must be 64
        /// hex characters and is passed through an environment variable, not the command line. The
        /// player name is added only if it matches the pattern. Seconds is rewritten every 10
        /// seconds and once more after exit, so at most about 10 seconds of play time go unrecorded
        /// if the launcher stops.
        /// </summary>
        internal static void PlaySession() { bool created; using (var mutex = new Mutex(true, @"Local\SelroRel.PelneNor.PlaySession", out created)) { if (!created) return; var installed = Installed(); if (installed == null) throw new FileNotFoundException("PelneNor ist nicht installiert."); var grant = Membership.Request<LaunchGrant>("play/issue", "").GetAwaiter().GetResult(); if (grant == null || grant.ticket == null || !Digest.IsMatch(grant.ticket)) throw new InvalidDataException("Der Lizenzdienst hat den Spielstart nicht bestätigt."); if (!SupportsLicensedLaunch(installed)) throw new InvalidOperationException("Bitte aktualisiere PelneNor in deiner SelroRel-Bibliothek."); var exe = Game(installed); var name = Registry.GetValue(HistoryKey, "PlayerName", "") as string; var start = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false }; start.EnvironmentVariables["SELROREL_PLAY_TICKET"] = grant.ticket; if (!string.IsNullOrWhiteSpace(name) && Regex.IsMatch(name, @"^[\p{L}\p{N} _.-]{1,24}$")) start.Arguments = "-mr-name \"" + name + "\""; var process = Process.Start(start); try { var timer = Stopwatch.StartNew(); var basePlaySeconds = History("Seconds"); Registry.SetValue(HistoryKey, "LastUtc", DateTime.UtcNow.Ticks, RegistryValueKind.QWord); while (!process.WaitForExit(10000)) Registry.SetValue(HistoryKey, "Seconds", basePlaySeconds + (long)timer.Elapsed.TotalSeconds, RegistryValueKind.QWord); Registry.SetValue(HistoryKey, "Seconds", basePlaySeconds + (long)timer.Elapsed.TotalSeconds, RegistryValueKind.QWord); } finally { process.Dispose(); } } }
        /// <summary>
        /// Uses xdg-open when running on Mono and shell execution everywhere else.
        /// </summary>
        internal static void Open(string url) { Process.Start(Type.GetType("Mono.Runtime") == null ? new ProcessStartInfo(url) { UseShellExecute = true } : new ProcessStartInfo("xdg-open", url) { UseShellExecute = false }); }
        static string ShortcutPath(Environment.SpecialFolder place) { return Path.Combine(Environment.GetFolderPath(place), "PelneNor.lnk"); }
        /// <summary>
        /// Copies the running executable to App, then creates a launcher shortcut. When the given
        /// version's game exists, it also creates Start menu and desktop shortcuts that run App
        /// with --play and use the game's icon.
        /// </summary>
        internal static void Register(string version) {
            Directory.CreateDirectory(Root); LauncherUpdates.CopyAtomic(Self, App);
            dynamic shell = Activator.CreateInstance(Type.GetType("WScript.Shell")??Type.GetTypeFromProgID("WScript.Shell"));
            var place = Environment.SpecialFolder.Programs;
            var launcher = shell.CreateShortcut(Path.Combine(Environment.GetFolderPath(place), "SelroRel - Launcher.lnk"));
            launcher.TargetPath = App; launcher.WorkingDirectory = Root; launcher.IconLocation = App + ",0"; launcher.Save();
            if (version != null && File.Exists(Game(version))) foreach (var folder in new[] { place, Environment.SpecialFolder.DesktopDirectory }) {
                var shortcut = shell.CreateShortcut(ShortcutPath(folder)); shortcut.TargetPath = App; shortcut.Arguments = "--play"; shortcut.WorkingDirectory = Path.GetDirectoryName(Game(version)); shortcut.IconLocation = Game(version) + ",0"; shortcut.Save();
            }
            using (var key = Registry.CurrentUser.CreateSubKey(UninstallKey)) {
                key.SetValue("DisplayName", Brand); key.SetValue("Publisher", "SelroRel Studios"); key.SetValue("DisplayVersion", "1.0"); key.SetValue("InstallLocation", Root); key.SetValue("DisplayIcon", App); key.SetValue("UninstallString", "\"" + App + "\" --uninstall");
            }
        }
        /// <summary>
        /// A reparse point is deleted as the link itself, without recursing, so whatever it points
        /// to is left untouched.
        /// </summary>
        internal static void RemoveTree(string dir) { if (!Directory.Exists(dir)) return; if ((File.GetAttributes(dir) & FileAttributes.ReparsePoint) != 0) { Directory.Delete(dir); return; } foreach (var child in Directory.GetDirectories(dir)) RemoveTree(child); foreach (var file in Directory.GetFiles(dir)) File.Delete(file); Directory.Delete(dir); }
        /// <summary>
        /// Proceeds only when the uninstall entry's InstallLocation equals Root. After
        /// confirmation, it starts a temporary copy of itself with this process id, so the copy can
        /// delete App once this process has ended.
        /// </summary>
        internal static void Remove() {
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) if (key == null || !Root.Equals(key.GetValue("InstallLocation") as string, StringComparison.OrdinalIgnoreCase)) return;
            if (MessageBox.Show("PelneNor und die installierten Spielversionen entfernen?", Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            var copy = Path.Combine(Path.GetTempPath(), "PelneNor-Uninstall-" + Guid.NewGuid().ToString("N") + ".exe"); File.Copy(Self, copy);
            Process.Start(copy, "--finish-remove " + Process.GetCurrentProcess().Id);
        }
        internal static void FinishRemove(int pid) {
            // Waits up to 10 seconds for the original process and gives up if it is still running.
            // ArgumentException means the process is already gone.
            try { using (var process = Process.GetProcessById(pid)) if (!SpinWait.SpinUntil(() => process.HasExited, 10000)) return; } catch (ArgumentException) { }
            using (var key = Registry.CurrentUser.OpenSubKey(UninstallKey)) if (key == null || !Root.Equals(key.GetValue("InstallLocation") as string, StringComparison.OrdinalIgnoreCase)) return;
            // Nothing is removed when App is missing.
            if (!File.Exists(App)) return;
            RemoveTree(Path.Combine(Root, "versions")); File.Delete(App); File.Delete(Path.Combine(Root, "current.txt"));
            foreach (var place in new[] { Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory }) File.Delete(ShortcutPath(place));
            File.Delete(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SelroRel - Launcher.lnk"));
            Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
            // Root is deleted only when nothing else remains in it.
            if (Directory.GetFileSystemEntries(Root).Length == 0) Directory.Delete(Root);
        }
    }
}
