// Stand-in for the Windows shell's WScript.Shell shortcut object, which Mono cannot activate:
// only what RiftSetup's Program.Shortcut calls. Save() writes the shortcut as plain text, one Name=value line a property.
using System.IO;

namespace WScript
{
    public class Shell
    {
        public Shortcut CreateShortcut(string path) { return new Shortcut(path); }
    }

    public class Shortcut
    {
        readonly string path;
        public Shortcut(string path) { this.path = path; }
        public string TargetPath { get; set; }
        public string IconLocation { get; set; }
        public string WorkingDirectory { get; set; }

        /// <summary>
        /// Writes Name=value text lines; WScript writes a binary shell link file instead.
        /// </summary>
        public void Save()
        {
            File.WriteAllLines(path, new[] { "TargetPath=" + TargetPath, "IconLocation=" + IconLocation, "WorkingDirectory=" + WorkingDirectory });
        }
    }
}
