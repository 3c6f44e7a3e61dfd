using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.IO;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using PelneNor.Distribution;
using SelroRel.StandIn;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

/// <summary>The test host: its own home folders (test.runsettings), the server stand-in and the browser stand-in.</summary>
static class Host
{
    internal static readonly Server Server;
    /// <summary>
    /// Work queued by Ui and run in order on the single window thread.
    /// </summary>
    static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();

    static Host()
    {
        // Refuses to run outside the test home, so the registrations, shortcuts and installs the
        // tests make stay under it.
        if (!Environment.GetEnvironmentVariable("HOME").StartsWith("/tmp/pelnenor-tests/")) throw new InvalidOperationException("Tests run only with tests/test.runsettings.");
        // The stub script sits four folders above the test output folder.
        Environment.SetEnvironmentVariable("BROWSER", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/browser.sh")));
        Server = new Server(new Uri(Store.Origins[0]).Port);
        // Windows Forms needs an STA thread, and controls must be used on the thread that made
        // them; being a background thread, it does not keep the process alive.
        Thread ui = new Thread(() => { foreach (Action next in work.GetConsumingEnumerable()) next(); }) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
    }

    internal static async Task SignIn(string user)
    {
        Environment.SetEnvironmentVariable("SELROREL_USER", user);
        // false asks for a plain sign-in; the takeover path (true) is tested in
        // AccountKeyBackupAndSwitch.
        await AccountLogin.Login(false);
    }

    /// <summary>Runs a test's body on the one window thread, as the launcher's windows all live on Main's thread.</summary>
    internal static void Ui(Action body)
    {
        Exception failure = null;
        using (ManualResetEventSlim done = new ManualResetEventSlim())
        {
            // done is set in finally, so a failing body cannot leave the caller waiting; the error
            // is rethrown on the caller with its original stack.
            work.Add(() => { try { body(); } catch (Exception error) { failure = error; } finally { done.Set(); } });
            done.Wait();
        }
        if (failure != null) System.Runtime.ExceptionServices.ExceptionDispatchInfo.Capture(failure).Throw();
    }

    /// <summary>Signs the user in and has the account own PelneNor: the balance comes from the test's own call on the stand-in.</summary>
    internal static void Own(string user)
    {
        Pump(SignIn(user));
        // Credits exactly the 899 that the buy request names.
        Server.Credit(user, 899);
        Pump(Membership.Request("buy", "pelnenor:899:EUR"));
    }

    /// <summary>Puts placeholder files of an installed version where Store.Installed looks.</summary>
    internal static void Install(string version)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(Store.Game(version)));
        // An empty file stands in for the game; current.txt holds the installed version name.
        File.WriteAllText(Store.Game(version), "");
        File.WriteAllText(Path.Combine(Store.Root, "current.txt"), version);
    }

    internal static void Uninstall()
    {
        Store.RemoveTree(Path.Combine(Store.Root, "versions"));
        File.Delete(Path.Combine(Store.Root, "current.txt"));
    }

    /// <summary>Serves a game package of the given entries (each with placeholder bytes) as the latest release.</summary>
    internal static Release Publish(string version, params string[] entries)
    {
        Server.Publish(Package(entries), version);
        return Store.Verify(Encoding.UTF8.GetString(Pump(Store.Fetch(Store.Origins[0] + "/api/library/releases/latest.json", 100000, CancellationToken.None))));
    }
    internal static readonly string[] Game = { "PelneNor/PelneNor.exe", "PelneNor/UnityPlayer.dll", "PelneNor/PelneNor_Data/globalgamemanagers" };
    internal static byte[] Package(params string[] entries)
    {
        using (MemoryStream buffer = new MemoryStream())
        {
            // The archive is disposed before ToArray, since the zip's central directory is written
            // only on dispose.
            using (ZipArchive zip = new ZipArchive(buffer, ZipArchiveMode.Create))
                foreach (string entry in entries) using (Stream stream = zip.CreateEntry(entry).Open()) stream.Write(Encoding.UTF8.GetBytes(entry), 0, entry.Length);
            return buffer.ToArray();
        }
    }

    /// <summary>Opens the launcher window as Main does and waits for its first version check.</summary>
    internal static Launcher Open()
    {
        Launcher launcher = new Launcher();
        launcher.Show();
        DateTime end = DateTime.UtcNow.AddSeconds(60);
        // An enabled timer marks the end of the first version check; after 60 seconds the window
        // is returned anyway.
        while (!Field<System.Windows.Forms.Timer>(launcher, "timer").Enabled && DateTime.UtcNow < end) { Application.DoEvents(); Thread.Sleep(5); }
        return launcher;
    }

    /// <summary>Handles the next modal windows (dialogs, message boxes) in turn, as a user would.</summary>
    internal static void Answer(params Action<Form>[] steps)
    {
        Queue<Action<Form>> next = new Queue<Action<Form>>(steps);
        Form last = null;
        System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) =>
        {
            // last keeps a dialog from being answered twice while its step is still pending;
            // BeginInvoke runs the step after the tick returns.
            Form form = Application.OpenForms.Cast<Form>().LastOrDefault(open => open.Modal && open.Visible);
            if (form == null || form == last) return;
            last = form;
            form.BeginInvoke(next.Dequeue(), form);
            // The timer is disposed once every step has been handed out.
            if (next.Count == 0) timer.Dispose();
        };
        timer.Start();
    }
    internal static void Click(Control parent, string text)
    {
        parent.Controls.OfType<Button>().First(button => button.Text == text).PerformClick();
    }

    /// <summary>Runs the window's messages until the task ends, as Application.Run would.</summary>
    internal static T Pump<T>(Task<T> task) { Pump((Task)task); return task.Result; }
    internal static void Pump(Task task)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(60);
        // After 60 seconds pumping stops; GetResult rethrows a failed task's own exception rather
        // than an AggregateException.
        while (!task.IsCompleted && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
        task.GetAwaiter().GetResult();
    }

    internal static T Field<T>(object owner, string name)
    {
        // A renamed field makes GetField return null, so this fails with a NullReferenceException.
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    internal static object Call(object owner, string name, params object[] arguments)
    {
        return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, arguments);
    }
}
