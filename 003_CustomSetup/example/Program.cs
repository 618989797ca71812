using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;

/// <summary>
/// Does Windows Installer's part and no more: copies the installed program's files into the target
/// folder, then runs the custom action's Install and Commit with one saved state; with /u, Uninstall.
/// </summary>
static class Program
{
    static int Main(string[] args)
    {
        if (args.Length < 1)
        {
            Console.Error.WriteLine("usage: CustomSetupExample.exe <target folder> [/u]");
            return 1;
        }
        // Windows Installer passes TARGETDIR ending with a separator.
        string target = Path.GetFullPath(args[0]).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var installer = new CustomSetup.Installer { Context = new InstallContext(null, new[] { "/targetdir=" + target }) };
        var savedState = new Hashtable();
        if (args.Contains("/u"))
        {
            installer.Uninstall(savedState);
            Console.WriteLine("Uninstalled from " + target);
            return 0;
        }

        string here = AppDomain.CurrentDomain.BaseDirectory;
        Directory.CreateDirectory(Path.Combine(target, "Files"));
        File.Copy(Path.Combine(here, "csap.exe"), Path.Combine(target, "csap.exe"), true);
        File.Copy(Path.Combine(here, "Files", "VersionInfo.json"), Path.Combine(target, "Files", "VersionInfo.json"), true);
        installer.Install(savedState);
        installer.Commit(savedState);
        Console.WriteLine("Installed into " + target);
        return 0;
    }
}
