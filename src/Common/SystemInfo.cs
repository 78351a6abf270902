using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace SC.Common
{
    /// <summary>
    /// Facts about this computer's system for the install registration.
    /// </summary>
    public static class SystemInfo
    {
        /// <summary>
        /// Name and version of the operating system (PRETTY_NAME of /etc/os-release where there is one).
        /// </summary>
        public static string GetOSVersion()
        {
            const string osRelease = "/etc/os-release";
            string line = File.Exists(osRelease)
                ? File.ReadAllLines(osRelease).FirstOrDefault(l => l.StartsWith("PRETTY_NAME="))
                : null;
            return line != null ? line.Substring("PRETTY_NAME=".Length).Trim('"') : Environment.OSVersion.VersionString;
        }

        /// <summary>
        /// Processor architecture of the operating system (X86, X64, Arm, Arm64).
        /// </summary>
        public static string GetProcessorArchitecture()
        {
            return RuntimeInformation.OSArchitecture.ToString();
        }

        /// <summary>
        /// Culture name of the system ("en-US"; the current culture's where the system has none).
        /// </summary>
        public static string GetLanguage()
        {
            string name = CultureInfo.InstalledUICulture.Name;
            return name.Length > 0 ? name : CultureInfo.CurrentCulture.Name;
        }

        /// <summary>
        /// File system of the disk holding the given root ("" when unknown).
        /// </summary>
        public static string GetDiskFileSystem(string driveRoot)
        {
            try
            {
                return new DriveInfo(driveRoot).DriveFormat;
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }
    }
}
