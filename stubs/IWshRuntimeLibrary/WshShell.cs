// Stand-in for Windows Script Host's COM library (IWshRuntimeLibrary), which exists only on
// Windows. A shortcut is saved as a small text file at its path, holding its target, description
// and hotkey. Only the members that CustomSetup calls.
using System.IO;

namespace IWshRuntimeLibrary
{
    public interface IWshShortcut
    {
        string Description { get; set; }
        string Hotkey { get; set; }
        string TargetPath { get; set; }
        void Save();
    }

    public class WshShell
    {
        public IWshShortcut CreateShortcut(string pathLink) => new WshShortcut(pathLink);

        class WshShortcut : IWshShortcut
        {
            readonly string _path;

            public WshShortcut(string path) { _path = path; }

            public string Description { get; set; }
            public string Hotkey { get; set; }
            public string TargetPath { get; set; }

            /// <summary>Windows' own folders always exist, so a missing folder is made.</summary>
            public void Save()
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(_path)));
                File.WriteAllText(_path, $"[Shortcut]\nTarget={TargetPath}\nHotkey={Hotkey}\nDescription={Description?.Replace("\r", "").Replace("\n", " ")}\n");
            }
        }
    }
}
