/*
 * Runs custom install steps through the .NET installer framework: before installing it records the
 * target folder and derives a data folder, and during install it upgrades an existing database and
 * creates a marker file. After commit it creates shortcuts, writes registry values, starts the
 * installed executable, copies version info into common application data and sends an install
 * report over HTTP. On uninstall it deletes the shortcuts and the executable. The target folder
 * travels from Context.Parameters into AppPath, DataPath and the saved-state dictionary, which
 * OnCommitted reads back for logging. Failures in the commit and registry steps are swallowed or
 * appended to a log file.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.IO;
using System.Net;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Microsoft.VisualBasic.Devices;
using Microsoft.VisualBasic;


namespace CustomSetup
{
    /// <summary>
    /// RunInstaller(true) lets the install tooling find and run this class when it scans the
    /// assembly.
    /// </summary>
    [RunInstaller(true)]
    public class Installer : System.Configuration.Install.Installer
    {
        
        public Installer()
        {
            InitializeComponent();
        }

        /// <summary>
        /// Set in OnBeforeInstall as the target folder plus "\DATA\", then read by TestOldInstall
        /// and CheckAndUpgradeDatabase during Install.
        /// </summary>
        string DataPath;
        const string COMPANY = "BELNOVEL TECHNOLOGY";
        const string website = "https://setup.example";
        public static string AppPath;
        public override void Install(System.Collections.IDictionary stateSaver)
        {
            // base.Install raises OnBeforeInstall first, so DataPath is already set when
            // CheckAndUpgradeDatabase runs below.
            base.Install(stateSaver);
            AppPath = Context.Parameters["targetdir"] ;
            CheckAndUpgradeDatabase();
        }

        protected override void OnBeforeInstall(System.Collections.IDictionary savedState)
        {
            
            base.OnBeforeInstall(savedState);
            AppPath = Context.Parameters["targetdir"] ;
            // Stored in the saved state so OnCommitted can find the folder for its error log; Add
            // throws if the key is already present.
            savedState.Add("AppPath", AppPath);
            DataPath = AppPath + @"\DATA\";
            
        }

        public override void Uninstall(System.Collections.IDictionary savedState)
        {
            base.Uninstall(savedState);

            // Parameters is a case-insensitive StringDictionary, so "TARGETDIR" finds the same
            // value as "targetdir".
            string appDir  = Context.Parameters["TARGETDIR"];

            string dDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory);
            string shortcutLocation = System.IO.Path.Combine( dDesktop, "Congregation Secretary's Assistant Plus.lnk" );

            if (File.Exists(shortcutLocation))
            {
                File.Delete(shortcutLocation);
            }

            // The Start Menu shortcut is looked for in a subfolder named after COMPANY under the
            // common Start Menu.
            dDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + @"\" + COMPANY;
            shortcutLocation = System.IO.Path.Combine(dDesktop, "Congregation Secretary's Assistant Plus.lnk");
            if (File.Exists(shortcutLocation))
            {
                File.Delete(shortcutLocation);
            }


            if (File.Exists( System.IO.Path.Combine( appDir , @"csap.exe")))
            {
                File.Delete( appDir + @"\csap.exe");
            }
            
        }

        
        public void MakeShortCuts(string appFolder)
        {
            // The verbatim interpolated string keeps its line breaks, so the shortcut description
            // is several lines long, starting with the target path.
            string Description = $@"{appFolder}
Starts CSA Plus. 
You can always call for assistance 
on 0800 000 0000
Or visit support.example";
            
            string shortcutName = "Congregation Secretary's Assistant Plus.lnk";
            string shDesktop = Environment.GetFolderPath(Environment.SpecialFolder.CommonDesktopDirectory) + Path.DirectorySeparatorChar;
            IWshRuntimeLibrary.WshShell shell = new IWshRuntimeLibrary.WshShell();
            string shortcutAddress = shDesktop + shortcutName;
            IWshRuntimeLibrary.IWshShortcut shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(shortcutAddress);
            shortcut.Description = Description;
            shortcut.Hotkey = "Ctrl+Shift+C";
            // TargetPath receives the appFolder argument unchanged, so callers pass the executable
            // path here, not a folder.
            shortcut.TargetPath = appFolder;
            shortcut.Save();
            shortcut = null;

            string startMenuPath = Environment.GetFolderPath(Environment.SpecialFolder.CommonStartMenu) + Path.DirectorySeparatorChar;
            if (!Directory.Exists(startMenuPath))
            {
                Directory.CreateDirectory(startMenuPath);
            }
            // The same shell object makes a second shortcut with identical settings directly in
            // the common Start Menu root.
            shortcut = (IWshRuntimeLibrary.IWshShortcut)shell.CreateShortcut(startMenuPath + shortcutName);
            shortcut.Description = Description;
            shortcut.Hotkey = "Ctrl+Shift+C";
            shortcut.TargetPath = appFolder;
            shortcut.Save();
            
        }


        protected override void OnCommitting(System.Collections.IDictionary savedState)
        {
            base.OnCommitting(savedState);
        }

        protected override void OnCommitted(System.Collections.IDictionary savedState)
        {
            base.OnCommitted(savedState);

            
            
            string exePath = "";

            string appDir = Context.Parameters["TARGETDIR"];
            
            try
            {                
                
                
                
                // TARGETDIR is expected to end with a separator, e.g. "C:\App\" + "csap.exe" gives
                // "C:\App\csap.exe"; the Replace then collapses any doubled separator.
                exePath = appDir + "csap.exe";


                exePath = exePath.Replace(@"\\", @"\");
                
                if (File.Exists(exePath))
                {
                    // Shortcuts, registry values, the program launch and the removal of csa.exe
                    // happen only when the executable was actually installed.
                    Helper.MakeShortCuts(exePath);

                    SetRegistryValues();
                    #region here
                    System.Diagnostics.Process.Start(exePath);
                    if (File.Exists(appDir + @"\csa.exe"))
                    {
                        File.Delete(appDir + @"\csa.exe");
                    }
                    #endregion
                }

                
                
                string installDir = Context.Parameters["TARGETDIR"];
                string versionFile = installDir + @"\Files\VersionInfo.json";
                
                // Runs whether or not the executable was found; its result is not checked.
                UpdateVersionInfo(versionFile);

                #region http reporting
                // Loads the installed executable so its LicenceManager.GetSystemInfo can supply
                // machine details; if the file is missing this throws and the outer catch logs it.
                Assembly assembly = Assembly.UnsafeLoadFrom(exePath);

                // Get the class object to work with via reflection
                var classLicenceManager = assembly.GetType("csa.Registration.LicenceManager", true);

                // Get the method object
                MethodInfo methodGetSystemInfo = classLicenceManager.GetMethod("GetSystemInfo");

                // Create an instance of the class object
                object classInstance = Activator.CreateInstance(classLicenceManager);

                // invoke
                Dictionary<string, string> systemInfo = (Dictionary<string, string>)methodGetSystemInfo.Invoke(classInstance, null);
                
                // A missing "SystemProductName" or "OS" key throws KeyNotFoundException, which
                // ends the report and is logged by the outer catch.
                string machine = systemInfo["SystemProductName"];
                string os = systemInfo["OS"];
                
                // Combines the current culture's long date with its short time, e.g. "Monday, 6
                // May 2024 14:05".
                string time = System.DateTime.Now.ToLongDateString()  + " " + DateAndTime.Now.ToShortTimeString();
                string uri = $"{website}/install-log?os={os}&system={machine}&time={time}";
                Computer MyComputer = new Computer();
                // The full report URI is placed on the clipboard before the request is sent.
                MyComputer.Clipboard.SetText(uri);

                // initialize request
                ServicePointManager.Expect100Continue = true;
                // Forces TLS 1.2 for this process before the request is created.
                ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;              


                HttpWebResponse response = null;
                WebRequest request = WebRequest.Create(uri);
                request.Method = "GET";

                try
                {
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (Exception exx)
                {
                    // Only errors whose message mentions "the remote" are kept locally; the report
                    // is then written as "os;machine;time" to installTemp.txt, and that file path
                    // replaces the URI on the clipboard.
                    if (exx.Message.ToLower().Contains("the remote"))
                    {
                        string tempFile = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\installTemp.txt";
                        using (StreamWriter sw = new StreamWriter(tempFile))
                        {
                            MyComputer.Clipboard.SetText(tempFile);
                            string msg = $"{os};{machine};{time}";
                            sw.Write(msg);
                        }
                    }
                }

                #endregion




            }
            catch (Exception e)
            {
                // Relies on OnBeforeInstall having stored "AppPath"; if it is absent this lookup
                // throws out of the catch block.
                Log("\r\n" + e.Message,savedState["AppPath"].ToString());
                Log("\r\n" + e.StackTrace,savedState["AppPath"].ToString());
            }
            

        }

        public static void Log(string message,string appPath)
        {
            try
            {
                // Drops the last six characters of appPath, so "C:\Apps\Tool\Binary" puts
                // installLog.log in "C:\Apps\Tool"; a path shorter than six characters throws and
                // is silently ignored.
                string logPath = appPath.Substring(0, appPath.Length - 6) + @"\installLog.log";

                if (!File.Exists(logPath))
                {
                    FileStream stream =  File.Create(logPath);
                    stream.Flush(true);
                    stream.Close();
                }

                String text = "";
                // Appends by reading the whole file and rewriting it with the new message after a
                // newline.
                using (StreamReader reader = new StreamReader(logPath))
                {
                    text = reader.ReadToEnd();
                }

                using (StreamWriter writer = new StreamWriter(logPath))
                {
                    writer.AutoFlush = true;
                    writer.Write(text + Environment.NewLine + message);
                    writer.Close();
                }
            }
            catch (Exception)
            {
            }
            
        }


        void CheckAndUpgradeDatabase()
        {
            

            //check if previous installation exists
            bool oldInstall = TestOldInstall();

            // An empty marker file at this fixed ProgramData path is created if it does not exist
            // yet.
            string path = @"C:\ProgramData\Belnovel Technology\Congregation Secretary's Assistant\DBName.dat";
            if (oldInstall)
            {
                //upgrade database
                DatabaseUpgraderOct2023 upgrader = new DatabaseUpgraderOct2023(DataPath + "FSDB.csa");
                upgrader.UpgradeDatabase();
                
            }


            if (!File.Exists(path))
            {
                var dirInfo = new FileInfo(path);

                Directory.CreateDirectory(dirInfo.Directory.FullName);
                // AppendText creates the empty file and is disposed at once, releasing the handle.
                using (File.AppendText(path)) { }
            } 
            

        }

        bool TestOldInstall()
        {
            return File.Exists(DataPath + @"FSDB.csa") ;
        }


        private static void SetRegistryValues()
        {
            DateTime dt = DateTime.Now;

            
            Microsoft.Win32.RegistryKey key =null;

            try
            {
                // If any key in the chain is missing, OpenSubKey returns null and the next call
                // throws, which is caught and leaves key null.
                key = Registry.Users.OpenSubKey(".DEFAULT").OpenSubKey("Software").OpenSubKey("CSA").OpenSubKey("CsaPlus");
            }
            catch { }
            //  Check if registry value already exists on this machine
            //
            if (key == null)
            {
                key = Registry.Users.CreateSubKey(".DEFAULT").CreateSubKey("Software").CreateSubKey("CSA").CreateSubKey("CsaPlus");
                // InstDte is written only when the key did not exist, so a reinstall keeps the
                // first install date, stored as the DateTime.ToBinary number in text form.
                key.SetValue("InstDte", dt.ToBinary().ToString(), RegistryValueKind.String);

            }

            //
            // CSA Plus drive detection
            // This has to be done with admin rights, so its part of the setup program
            //
            try
            {
                key = Registry.Users.CreateSubKey(".DEFAULT").CreateSubKey(@"SOFTWARE").CreateSubKey(Application.CompanyName).
                    CreateSubKey("Congregation Secretary's Assistant Plus").CreateSubKey("UseDrive", RegistryKeyPermissionCheck.ReadWriteSubTree);
                // A bool passed without a value kind is stored as the string "False".
                key.SetValue("value", false);


                //  Fresh CPR added for CSA plus
                //
                key = Registry.Users.CreateSubKey(".DEFAULT").CreateSubKey(@"SOFTWARE").CreateSubKey(Application.CompanyName).
                    CreateSubKey("Congregation Secretary's Assistant Plus").CreateSubKey("FreshCPR", RegistryKeyPermissionCheck.ReadWriteSubTree);
                
                // Source starts empty under FreshCPR; any registry failure in this block is
                // swallowed.
                key.SetValue("Source", string.Empty, RegistryValueKind.String); 

            }
            catch { }
        }




        // Copy version info

        public bool UpdateVersionInfo(string file)
        {
            string executableDir = Context.Parameters["TARGETDIR"];

            // Target folder under common application data; CreateDirectory does nothing if it
            // already exists.
            string localInfoDir =  Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData) + @"\Belnovel Technology\csap\";
            

            string localInfoFile = localInfoDir + @"VersionInfo.json";

            try
            {
                // The folder is made on a first install; an existing copy is overwritten.
                Directory.CreateDirectory(localInfoDir);
                File.Copy(file, localInfoFile, true);
                return true;
            }
            catch ( Exception e)
            {
                // On failure the error is logged using the TARGETDIR path and false is returned.
                Log(e.Message, executableDir);
            }
            return false;
        }





        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Component Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
        }

        #endregion
    }
}
