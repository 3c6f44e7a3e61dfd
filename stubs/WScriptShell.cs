// Stand-in for the Windows shell's COM object WScript.Shell, which Mono cannot activate.
// Built into the launcher only off Windows; there Type.GetType("WScript.Shell") finds it before the ProgID.
// A shortcut is kept as a small text file of "Name=Value" lines at the path it was created for.
using System.IO;

namespace WScript
{
    public sealed class Shell
    {
        public Shortcut CreateShortcut(string path)
        {
            Shortcut shortcut = new Shortcut { Path = path };
            if (File.Exists(path))
            {
                foreach (string line in File.ReadAllLines(path))
                {
                    int split = line.IndexOf('=');
                    if (split > 0) typeof(Shortcut).GetProperty(line.Substring(0, split)).SetValue(shortcut, line.Substring(split + 1));
                }
            }
            return shortcut;
        }
    }

    public sealed class Shortcut
    {
        internal string Path;
        public string TargetPath { get; set; }
        public string Arguments { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }

        public void Save()
        {
            Directory.CreateDirectory(System.IO.Path.GetDirectoryName(System.IO.Path.GetFullPath(Path)));
            File.WriteAllLines(Path, new[] { "TargetPath=" + TargetPath, "Arguments=" + Arguments, "WorkingDirectory=" + WorkingDirectory, "IconLocation=" + IconLocation });
        }
    }
}
