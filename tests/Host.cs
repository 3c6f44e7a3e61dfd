using System;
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

    static Host()
    {
        if (!Environment.GetEnvironmentVariable("HOME").StartsWith("/tmp/pelnenor-tests/")) throw new InvalidOperationException("Tests run only with tests/test.runsettings.");
        Directory.CreateDirectory(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory));
        Environment.SetEnvironmentVariable("BROWSER", Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/browser.sh")));
        Server = new Server(new Uri(Store.Origins[0]).Port);
    }

    internal static async Task SignIn(string user)
    {
        Environment.SetEnvironmentVariable("SELROREL_USER", user);
        await AccountLogin.Login(false);
    }

    /// <summary>Runs the window's messages until the task ends, as Application.Run would.</summary>
    internal static T Pump<T>(Task<T> task) { Pump((Task)task); return task.Result; }
    internal static void Pump(Task task)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(60);
        while (!task.IsCompleted && DateTime.UtcNow < end) { Application.DoEvents(); System.Threading.Thread.Sleep(5); }
        task.GetAwaiter().GetResult();
    }

    internal static T Field<T>(object owner, string name)
    {
        return (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);
    }

    internal static object Call(object owner, string name, params object[] arguments)
    {
        return owner.GetType().GetMethod(name, BindingFlags.Instance | BindingFlags.NonPublic).Invoke(owner, arguments);
    }
}
