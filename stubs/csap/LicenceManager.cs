// Stand-in for the installed program, csap.exe, which the setup installs and which is not part of
// this project. The custom action starts it, and loads it to read the system info for its install
// report; that is all it does here.
using System;
using System.Collections.Generic;
using System.IO;

namespace csa.Registration
{
    public class LicenceManager
    {
        /// <summary>The machine's product name where the system exposes it, else its name; and the OS version.</summary>
        public Dictionary<string, string> GetSystemInfo()
        {
            const string productFile = "/sys/class/dmi/id/product_name";
            string product = File.Exists(productFile) ? File.ReadAllText(productFile).Trim() : "";
            return new Dictionary<string, string>
            {
                ["SystemProductName"] = product.Length > 0 ? product : Environment.MachineName,
                ["OS"] = Environment.OSVersion.VersionString
            };
        }
    }

    static class Program
    {
        static void Main() { }
    }
}
