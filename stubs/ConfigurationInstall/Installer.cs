// Stand-in for the .NET Framework's System.Configuration.Install, the base of the custom action.
// Mono ships the assembly, but its Installer.Install and Commit are empty (no handler is raised)
// and its InstallContext keeps the "/" of "/name=value" in the name. Compiled as source into
// CustomSetup; only the members that it and its host call.
using System.Collections;
using System.Collections.Specialized;
using System.ComponentModel;

namespace System.Configuration.Install
{
    public class InstallContext
    {
        /// <summary>Takes "/name=value" or "-name=value"; names are matched in any case.</summary>
        public InstallContext(string logFilePath, string[] commandLine)
        {
            foreach (string argument in commandLine ?? new string[0])
            {
                string option = argument.TrimStart('/', '-');
                int equals = option.IndexOf('=');
                Parameters[equals < 0 ? option : option.Substring(0, equals)] = equals < 0 ? "" : option.Substring(equals + 1);
            }
        }

        public StringDictionary Parameters { get; } = new StringDictionary();
    }

    public class Installer : Component
    {
        public InstallContext Context { get; set; }

        public virtual void Install(IDictionary stateSaver)
        {
            if (stateSaver == null) throw new ArgumentException("The saved state dictionary is null.", nameof(stateSaver));
            OnBeforeInstall(stateSaver);
            OnAfterInstall(stateSaver);
        }

        public virtual void Commit(IDictionary savedState)
        {
            OnCommitting(savedState);
            OnCommitted(savedState);
        }

        public virtual void Uninstall(IDictionary savedState)
        {
            OnBeforeUninstall(savedState);
            OnAfterUninstall(savedState);
        }

        protected virtual void OnBeforeInstall(IDictionary savedState) { }
        protected virtual void OnAfterInstall(IDictionary savedState) { }
        protected virtual void OnCommitting(IDictionary savedState) { }
        protected virtual void OnCommitted(IDictionary savedState) { }
        protected virtual void OnBeforeUninstall(IDictionary savedState) { }
        protected virtual void OnAfterUninstall(IDictionary savedState) { }
    }
}
