/*
 * Stand-in for the Windows Script Host object WScript.Shell, which is part of Windows. It holds
 * only what Registration.Shortcut calls. A link here is a plain text file whose lines are the
 * target, the working folder and the icon; an existing link gives its target back.
 */
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

[ProgId("WScript.Shell")]
public sealed class WScriptShell {
    public Link CreateShortcut(string path) => new Link(path);

    public sealed class Link {
        readonly string path;
        public Link(string file) {
            path = file;
            if (File.Exists(file)) TargetPath = File.ReadLines(file).FirstOrDefault();
        }
        public string TargetPath { get; set; }
        public string WorkingDirectory { get; set; }
        public string IconLocation { get; set; }
        public void Save() => File.WriteAllLines(path, new[] { TargetPath, WorkingDirectory, IconLocation });
    }
}
