/*
 * Drives the CustomSetup.Installer custom action the way Windows Installer does. Its context
 * carries a targetdir pointing into a temp folder, and Install, Commit or Uninstall run with a
 * state Hashtable. The tests touch real machine state: a marker file under ProgramData, the
 * default user's registry hive, and the desktop and Start menu shortcuts. So each test clears what
 * it later checks. Install upgrades an older database found in DATA. Commit makes shortcuts,
 * writes registry values, removes csa.exe and copies VersionInfo.json. Failures are written to a
 * log beside the target folder.
 */
using System;
using System.Collections;
using System.Configuration.Install;
using System.IO;
using System.Linq;
using Installer = CustomSetup.Installer;
using Microsoft.Win32;
using Xunit;

namespace BackEnd.Tests
{
    public class InstallerTests
    {
        /// <summary>
        /// Absolute path of the marker file. The install test deletes it first, so finding it
        /// afterwards shows Install wrote it.
        /// </summary>
        const string Marker = @"C:\ProgramData\Belnovel Technology\Congregation Secretary's Assistant\DBName.dat";
        readonly string _root = Db.TempFolder();
        // Install logs go beside the target folder: its last six characters ("/Inst/") are dropped.
        string Target => Path.Combine(_root, "Inst") + Path.DirectorySeparatorChar;
        /// <summary>
        /// installLog.log sits in the root, next to the Inst folder rather than inside it.
        /// </summary>
        string Log => Path.Combine(_root, "installLog.log");

        /// <summary>Windows Installer's part: the custom action with TARGETDIR in its context.</summary>
        Installer Host() => new Installer { Context = new InstallContext(null, new[] { "/targetdir=" + Target }) };

        void CopyProgram()
        {
            // csap.exe and Files\VersionInfo.json are taken from the test output folder, so they
            // must be deployed beside the test assembly.
            string here = AppDomain.CurrentDomain.BaseDirectory;
            Directory.CreateDirectory(Path.Combine(Target, "Files"));
            File.Copy(Path.Combine(here, "csap.exe"), Path.Combine(Target, "csap.exe"));
            File.Copy(Path.Combine(here, "Files", "VersionInfo.json"), Path.Combine(Target, "Files", "VersionInfo.json"));
        }

        /// <summary>
        /// Lists the .lnk files on the desktop and in the Start menu, skipping any of those folders
        /// that does not exist.
        /// </summary>
        static string[] Shortcuts() =>
            new[] { Environment.SpecialFolder.Desktop, Environment.SpecialFolder.StartMenu }
                .Select(f => Environment.GetFolderPath(f) + Path.DirectorySeparatorChar)
                .Where(Directory.Exists).SelectMany(d => Directory.GetFiles(d, "*.lnk")).ToArray();

        [Fact]
        public void InstallUpgradesTheOlderDatabaseAndLeavesTheMarker()
        {
            Directory.CreateDirectory(Path.Combine(Target, "DATA"));
            // Puts an older FSDB.csa with one member into the target's DATA folder.
            string old = UpgraderTests.OldDatabase(Path.Combine(Target, "DATA"), (object)UpgraderTests.Pub("Ann Smith", 4));

            // File.Delete does nothing when the marker is already absent.
            File.Delete(new FileInfo(Marker).FullName);

            Host().Install(new Hashtable());

            string mdb = Path.Combine(Target, "DATA", "FSDB.mdb");
            // Joining Firstname and Surname must give back the full name, which shows the upgrade
            // split it into two columns.
            Assert.Equal("Ann Smith", string.Join(" ", Db.Query(mdb, "SELECT Firstname, Surname FROM Pub").Rows[0].ItemArray));
            // The older .csa file is gone after the upgrade.
            Assert.False(File.Exists(old));
            Assert.True(File.Exists(new FileInfo(Marker).FullName));
        }

        [Fact]
        public void InstallWithoutAnOlderDatabaseUpgradesNothing()
        {
            Directory.CreateDirectory(Path.Combine(Target, "DATA"));
            Host().Install(new Hashtable());
            // With no older file in DATA, Install creates nothing there, not even FSDB.mdb.
            Assert.Empty(Directory.GetFiles(Path.Combine(Target, "DATA")));
        }

        /// <summary>The program's settings key under each company name in the default user's software.</summary>
        static string[] SettingsKeys() =>
            (Registry.Users.OpenSubKey(@".DEFAULT\SOFTWARE")?.GetSubKeyNames() ?? new string[0])
                .Select(company => $@".DEFAULT\SOFTWARE\{company}\Congregation Secretary's Assistant Plus\")
                .Where(key => Registry.Users.OpenSubKey(key) != null).ToArray();

        [Fact]
        public void CommitMakesShortcutsWritesTheRegistryRemovesCsaAndCopiesVersionInfo()
        {
            CopyProgram();
            File.WriteAllText(Path.Combine(Target, "csa.exe"), "old");
            // Passing false ignores a missing key, so the test starts without any InstDte value.
            Registry.Users.DeleteSubKeyTree(@".DEFAULT\Software\CSA", false);
            // Every existing settings key is removed, so the Single call below shows Commit wrote
            // exactly one.
            foreach (string key in SettingsKeys()) Registry.Users.DeleteSubKeyTree(key);
            string versionFolder = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Belnovel Technology\csap\";
            // Removing the version folder means the final check shows that Commit copied the file.
            if (Directory.Exists(versionFolder)) Directory.Delete(versionFolder, true);
            var state = new Hashtable();
            var installer = Host();

            installer.Install(state);
            // Commit gets the same state Hashtable that Install received, matching the order
            // Windows Installer calls them in.
            installer.Commit(state);

            // Each .lnk file is read as text and searched for the Target= fragment with the full
            // path of csap.exe.
            Assert.Contains(Shortcuts(), s => File.ReadAllText(s).Contains("Target=" + Target + "csap.exe"));
            string installDate = (string)Registry.Users.OpenSubKey(@".DEFAULT\Software\CSA\CsaPlus").GetValue("InstDte");
            // InstDte holds a DateTime.ToBinary value as a decimal string. Only the day is
            // compared, so the time of the run does not matter.
            Assert.Equal(DateTime.Today, DateTime.FromBinary(long.Parse(installDate)).Date);
            string settings = SettingsKeys().Single();
            // The UseDrive value must be "False", and FreshCPR's Source an empty string.
            Assert.Equal("False", Registry.Users.OpenSubKey(settings + "UseDrive").GetValue("value"));
            Assert.Equal("", Registry.Users.OpenSubKey(settings + "FreshCPR").GetValue("Source"));
            // The csa.exe stub written above must be removed.
            Assert.False(File.Exists(Path.Combine(Target, "csa.exe")));
            Assert.True(File.Exists(versionFolder + "VersionInfo.json"));
        }

        [Fact]
        public void CommitWithoutTheProgramLogsTheFailureAndMakesNoShortcut()
        {
            // Existing shortcuts are deleted first, so an empty list afterwards reflects this
            // Commit alone.
            foreach (string shortcut in Shortcuts()) File.Delete(shortcut);
            // The target folder exists but holds no csap.exe.
            Directory.CreateDirectory(Target);
            var state = new Hashtable();
            var installer = Host();

            installer.Install(state);
            installer.Commit(state);

            Assert.Empty(Shortcuts());
            // The load of the missing program fails, and its trace is logged.
            Assert.Contains("LoadFrom", File.ReadAllText(Log));
        }

        [Fact]
        public void UninstallRemovesTheProgram()
        {
            CopyProgram();
            // Uninstall with an empty state must delete csap.exe from the target folder.
            Host().Uninstall(new Hashtable());
            Assert.False(File.Exists(Path.Combine(Target, "csap.exe")));
        }

        [Fact]
        public void LogKeepsEarlierLines()
        {
            Installer.Log("first", Target);
            Installer.Log("second", Target);
            // Each call writes a newline and then the message, so the file starts with a newline
            // and keeps the earlier line.
            Assert.Equal(Environment.NewLine + "first" + Environment.NewLine + "second", File.ReadAllText(Log));
        }
    }
}
