/*
 * Creates two shortcuts, on the user's desktop and in the Start Menu, both opening the given
 * executable with the same description and hotkey.
 */
using System;
using System.IO;

namespace CustomSetup
{
    public class Helper
    {
        public static void MakeShortCuts(string executable)
        {
            // Drops the last nine characters of the path. For example, "C:\Prog\ABCDE.exe" gives
            // "C:\Prog\".
            string curDir = executable.Substring(0, executable.Length - 9);
            string description = String.Format("Location:{0}\r\nStarts CSA Plus. \r\nYou can always call for assistance \r\non 08000000000\r\nOr visit http://csa.example", curDir);
            string shortcutName = @"Congregation Secretary's Assistant Plus.lnk";
            // Adding a trailing separator lets the shortcut file name be appended directly.
            object shDesktop = Environment.GetFolderPath(Environment.SpecialFolder.Desktop) + Path.DirectorySeparatorChar;

            IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
            string shortcutLocation = shDesktop + shortcutName;
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutLocation);

            shortcut.Description = description;
            shortcut.Hotkey = "Ctrl+Shift+C";
            shortcut.TargetPath = executable;
            shortcut.Save();
            shortcut = null;

            string startMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.StartMenu) + Path.DirectorySeparatorChar;

            // The Start Menu folder is created if it is missing, so that Save has somewhere to
            // write.
            if (!Directory.Exists(startMenuPath))
                Directory.CreateDirectory(startMenuPath);
            // Uses the same shell object again. The second shortcut gets the same settings as the
            // desktop one.
            shortcut = shell.CreateShortcut(startMenuPath + shortcutName);

            shortcut.Description = description;
            shortcut.Hotkey = "Ctrl+Shift+C";
            shortcut.TargetPath = executable;
            shortcut.Save();
        }
    }
}
