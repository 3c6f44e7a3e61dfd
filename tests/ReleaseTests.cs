using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Win32;
using PelneNor.Distribution;
using Xunit;

public class ReleaseTests
{
    /// <summary>
    /// current.txt holds the version that counts as installed.
    /// </summary>
    static string Current { get { return File.ReadAllText(Path.Combine(Store.Root, "current.txt")); } }

    [Fact]
    public void CheckFindsTheReleaseAndDownloadInstallsAndUpdates()
    {
        Host.Ui(() =>
        {
            Host.Uninstall();
            // An unrelated older version folder that the install is expected to remove.
            Directory.CreateDirectory(Path.Combine(Store.Root, "versions", "0.15.0"));
            Host.Own("lena");
            Host.Publish("0.16.0", Host.Game);
            using (Launcher launcher = Host.Open())
            {
                Button action = Host.Field<Button>(launcher, "action");
                Assert.Equal("Installieren", action.Text);
                Assert.False(Host.Field<Button>(launcher, "play").Visible);
                Host.Pump((System.Threading.Tasks.Task)Host.Call(launcher, "Download"));
                Assert.Equal("0.16.0", Current);
                // Host.Package fills each entry with its own name, so the installed exe holds its
                // entry path as text.
                Assert.Equal("PelneNor/PelneNor.exe", File.ReadAllText(Store.Game("0.16.0")));
                Assert.False(Directory.Exists(Path.Combine(Store.Root, "versions", "0.15.0")));
                Assert.Equal("Dein Spiel ist aktuell.", Host.Field<Label>(launcher, "state").Text);
                Assert.True(Host.Field<Button>(launcher, "play").Visible);
                Host.Field<Button>(launcher, "filterIcon").PerformClick();
                Assert.Single(Host.Field<ListView>(launcher, "games").Items);
                Release update = Host.Publish("0.16.1", Host.Game);
                Host.Pump((System.Threading.Tasks.Task)Host.Call(launcher, "Check"));
                Assert.Equal("Aktualisieren", action.Text);
                byte[] chunk = Host.Server.Objects[update.chunks[0].sha256];
                // A zero-filled chunk of the same length fails its hash check; the failed download
                // leaves the shop tab usable, and once the chunk is restored the next download
                // succeeds.
                Host.Server.Objects[update.chunks[0].sha256] = new byte[chunk.Length];
                Host.Pump((System.Threading.Tasks.Task)Host.Call(launcher, "Download"));
                Assert.Equal("Installation unterbrochen. Download beschädigt.", Host.Field<Label>(launcher, "state").Text);
                Assert.True(Host.Field<Button[]>(launcher, "tabs")[1].Enabled);
                Host.Server.Objects[update.chunks[0].sha256] = chunk;
                Host.Pump((System.Threading.Tasks.Task)Host.Call(launcher, "Download"));
                Assert.Equal("0.16.1", Current);
                // The update keeps 0.16.0 beside 0.16.1, unlike the unrelated 0.15.0 folder.
                Assert.Equal(new[] { "0.16.0", "0.16.1" }, Directory.GetDirectories(Path.Combine(Store.Root, "versions")).Select(Path.GetFileName).OrderBy(name => name));
            }
            Host.Uninstall();
        });
    }

    [Fact]
    public void InstallRefusesWhatFailsItsChecks()
    {
        Host.Ui(() =>
        {
            Host.Uninstall();
            Host.Own("moritz");
            Release release = Host.Publish("0.16.0", Host.Game);
            var serializer = new JavaScriptSerializer();
            var envelope = serializer.Deserialize<Envelope>(Encoding.UTF8.GetString(Host.Pump(Store.Fetch(Store.Origins[0] + "/api/library/releases/latest.json", 100000, CancellationToken.None))));
            // Changes the version inside the signed payload without re-signing it, so Verify must
            // reject the signature.
            envelope.payload = Convert.ToBase64String(Encoding.UTF8.GetBytes(Encoding.UTF8.GetString(Convert.FromBase64String(envelope.payload)).Replace("0.16.0", "0.16.9")));
            Assert.Equal("Die Release-Signatur ist ungültig.", Assert.Throws<InvalidDataException>(() => Store.Verify(serializer.Serialize(envelope))).Message);

            byte[] chunk = Host.Server.Objects[release.chunks[0].sha256];
            // Flipping the lowest bit of every byte breaks the chunk's hash, so Install reports a
            // corrupted download.
            Host.Server.Objects[release.chunks[0].sha256] = chunk.Select(b => (byte)(b ^ 1)).ToArray();
            var broken = Assert.Throws<InvalidDataException>(() => Host.Pump(Store.Install(release, Store.Origins[0], (n, text) => { }, CancellationToken.None)));
            Assert.Equal("Download beschädigt.", broken.Message);
            Host.Server.Objects[release.chunks[0].sha256] = chunk;

            string folder = Path.Combine(Path.GetTempPath(), "pelnenor-tests", "extract");
            // A wrong top folder and a path with .. are invalid content, and a package without the
            // data file is incomplete. The folder suffix is the entry count, so both one-entry
            // packages extract into extract1.
            foreach (var package in new[] { new[] { "Anderes/datei.txt" }, new[] { "PelneNor/../datei.txt" }, new[] { "PelneNor/PelneNor.exe", "PelneNor/UnityPlayer.dll" } })
            {
                string zip = Path.Combine(Path.GetTempPath(), "pelnenor-tests", "paket.zip");
                File.WriteAllBytes(zip, Host.Package(package));
                var error = Assert.Throws<InvalidDataException>(() => Store.Extract(zip, Directory.CreateDirectory(folder + package.Length).FullName, (n, text) => { }, CancellationToken.None));
                Assert.Equal(package.Length == 2 ? "Unvollständiges Spielpaket." : "Ungültiger Paketinhalt.", error.Message);
            }

            // A newer installed version makes Install refuse the older release and leave
            // current.txt unchanged.
            Host.Install("0.17.0");
            var older = Assert.Throws<InvalidDataException>(() => Host.Pump(Store.Install(release, Store.Origins[0], (n, text) => { }, CancellationToken.None)));
            Assert.Equal("Eine neuere Version ist installiert.", older.Message);
            Assert.Equal("0.17.0", Current);
            Host.Uninstall();
        });
    }

    [Fact]
    public void LauncherUpdatesItselfOnlyToANewerBuild()
    {
        Host.Ui(() =>
        {
            string marker = Path.Combine(Path.GetTempPath(), "pelnenor-tests", "gestartet.txt"), build = Path.Combine(Path.GetTempPath(), "pelnenor-tests", "neu.exe");
            var options = new CompilerParameters { GenerateExecutable = true, OutputAssembly = build };
            var result = new Microsoft.CSharp.CSharpCodeProvider().CompileAssemblyFromSource(options,
                "[assembly: System.Reflection.AssemblyVersion(\"1.1.0.0\")] class Neu { static void Main(string[] a) { System.IO.File.WriteAllText(@\"" + marker + "\", string.Join(\" \", a)); } }");
            Assert.Empty(result.Errors);
            Host.Server.PublishLauncher(build);
            Assert.True(Host.Pump(LauncherUpdates.StartIfNew(CancellationToken.None)));
            // Waits up to 200 × 50 ms, 10 seconds, for the marker, then a little longer so its
            // text is complete.
            for (int wait = 0; wait < 200 && !File.Exists(marker); wait++) Thread.Sleep(50);
            Thread.Sleep(200);
            // The new build is started with the update flag and this process's id.
            Assert.Equal("--after-launcher-update " + Process.GetCurrentProcess().Id, File.ReadAllText(marker));
            Host.Server.PublishLauncher(Store.Self);
            // The running launcher's own file is not newer, so nothing is started.
            Assert.False(Host.Pump(LauncherUpdates.StartIfNew(CancellationToken.None)));
        });
    }

    [Fact]
    public void FinishRemoveTakesAwayWhatRegisterWrote()
    {
        Host.Install("0.16.0");
        Store.Register("0.16.0");
        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PelneNor.lnk");
        Assert.Contains("Arguments=--play", File.ReadAllText(desktop));
        // Starts a shell that backgrounds a one-second sleep and prints its process id, which is
        // handed to FinishRemove.
        var shell = Process.Start(new ProcessStartInfo("sh", "-c 'sleep 1 & echo $!'") { UseShellExecute = false, RedirectStandardOutput = true });
        Store.FinishRemove(int.Parse(shell.StandardOutput.ReadLine()));
        Assert.False(File.Exists(Store.App));
        Assert.False(Directory.Exists(Path.Combine(Store.Root, "versions")));
        Assert.False(File.Exists(desktop));
        Assert.False(File.Exists(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "SelroRel - Launcher.lnk")));
        Assert.Null(Registry.CurrentUser.OpenSubKey(Store.UninstallKey));
    }

    [Fact]
    public void MigrationRepointsTheLegacyShortcut()
    {
        string desktop = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "PelneNor.lnk");
        var shell = new WScript.Shell();
        var legacy = shell.CreateShortcut(desktop);
        // The legacy shortcut points straight at a game version's exe with its own arguments;
        // migration points it at the launcher, with no arguments and Store.Root as working folder.
        legacy.TargetPath = Store.Game("0.15.1");
        legacy.Arguments = "-alt";
        legacy.Save();
        LauncherUpdates.MigrateLegacyEntry();
        var migrated = shell.CreateShortcut(desktop);
        Assert.Equal(Store.App, migrated.TargetPath);
        Assert.Equal("", migrated.Arguments);
        Assert.Equal(Store.Root, migrated.WorkingDirectory);
        File.Delete(desktop);
    }
}
