using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace SC.Common
{
    /// <summary>
    /// Static helpers of the server: versions, files and folders, accounts (this file); processes, services and
    /// ports (Utility.Processes.cs); addresses, certificates and mail (Utility.Network.cs).
    /// </summary>
    public static partial class Utility
    {
        /// <summary>
        /// Compares two dotted versions on their first three numbers (major, minor, revision), a missing number
        /// counting as 0: "1.2" equals "1.2.0.9". Returns a CompareTo-style sign.
        /// </summary>
        public static int CompareVersionAutoPadding(string version1, string version2)
        {
            long[] a = ParseVersionPadded(version1);
            long[] b = ParseVersionPadded(version2);
            for (int i = 0; i < 3; i++)
            {
                int result = a[i].CompareTo(b[i]);
                if (result != 0)
                {
                    return result;
                }
            }
            return 0;
        }

        private static long[] ParseVersionPadded(string version)
        {
            var parts = new long[3];
            string[] items = (version ?? string.Empty).Split('.');
            for (int i = 0; i < 3 && i < items.Length; i++)
            {
                Match match = Regex.Match(items[i], @"^\s*(\d{1,18})");
                parts[i] = match.Success ? long.Parse(match.Groups[1].Value) : 0;
            }
            return parts;
        }

        /// <summary>
        /// Compares two signature versions number by number (every run of digits in the text, so "v1.2",
        /// "1.2" and "1.2.0" are equal). A version without digits (null, empty, other text) is older than any
        /// other. Returns &gt; 0 when <paramref name="version1"/> is newer.
        /// </summary>
        public static int CompareSignatureVersion(string version1, string version2)
        {
            List<string> a = SignatureNumbers(version1);
            List<string> b = SignatureNumbers(version2);
            if (a.Count == 0 || b.Count == 0)
            {
                return (a.Count > 0 ? 1 : 0) - (b.Count > 0 ? 1 : 0);
            }
            for (int i = 0; i < Math.Max(a.Count, b.Count); i++)
            {
                string x = i < a.Count ? a[i] : "0";
                string y = i < b.Count ? b[i] : "0";
                // Numbers of any length: the longer one (without leading zeros) is bigger, else compare the digits.
                int result = x.Length != y.Length ? x.Length.CompareTo(y.Length) : string.CompareOrdinal(x, y);
                if (result != 0)
                {
                    return Math.Sign(result);
                }
            }
            return 0;
        }

        private static List<string> SignatureNumbers(string version)
        {
            return Regex.Matches(version ?? string.Empty, @"\d+").Cast<Match>()
                .Select(m => m.Value.TrimStart('0').Length == 0 ? "0" : m.Value.TrimStart('0')).ToList();
        }

        /// <summary>
        /// Whether the text is a whole number (Int32).
        /// </summary>
        public static bool IsInteger(string value)
        {
            int number;
            return int.TryParse(value, out number);
        }

        /// <summary>
        /// Display text of a SOLSALIX threat operation: "" is "None", "Success" is "Quarantine", others as they are.
        /// </summary>
        public static string GetThreatOperation(string operation)
        {
            if (string.IsNullOrEmpty(operation))
            {
                return "None";
            }
            return string.Compare(operation, "Success", true) == 0 ? "Quarantine" : operation;
        }

        /// <summary>
        /// Size of a file in bytes.
        /// </summary>
        public static long GetFileLength(string path)
        {
            return new FileInfo(path).Length;
        }

        /// <summary>
        /// File version of a program file (null when it has none).
        /// </summary>
        public static string GetFileVersion(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).FileVersion;
        }

        /// <summary>
        /// Product version of a program file (null when it has none).
        /// </summary>
        public static string GetProductVersion(string path)
        {
            return FileVersionInfo.GetVersionInfo(path).ProductVersion;
        }

        /// <summary>
        /// Deletes a file; errors are logged and swallowed.
        /// </summary>
        public static void DeleteFileWithNoException(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Could not delete file {0}: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// Deletes a folder with everything in it; errors are logged and swallowed.
        /// </summary>
        public static void DeleteDirectoryWithNoException(string path)
        {
            DeleteDirectoryWithNoException(path, true, false);
        }

        /// <summary>
        /// Empties a folder, and deletes the folder itself when <paramref name="deleteSelf"/> is set; with
        /// <paramref name="filesOnly"/> only the files directly in it go. Errors are logged and swallowed.
        /// </summary>
        public static void DeleteDirectoryWithNoException(string path, bool deleteSelf, bool filesOnly)
        {
            try
            {
                if (!Directory.Exists(path))
                {
                    return;
                }
                if (deleteSelf && !filesOnly)
                {
                    Directory.Delete(path, true);
                    return;
                }
                foreach (string file in Directory.GetFiles(path))
                {
                    DeleteFileWithNoException(file);
                }
                if (!filesOnly)
                {
                    foreach (string directory in Directory.GetDirectories(path))
                    {
                        DeleteDirectoryWithNoException(directory, true, false);
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Debug("Could not delete folder {0}: {1}", path, ex.Message);
            }
        }

        /// <summary>
        /// Copies a folder tree into another folder, overwriting files already there.
        /// </summary>
        public static void CopyDirectory(string sourcePath, string targetPath)
        {
            Directory.CreateDirectory(targetPath);
            foreach (string file in Directory.GetFiles(sourcePath))
            {
                File.Copy(file, Path.Combine(targetPath, Path.GetFileName(file)), true);
            }
            foreach (string directory in Directory.GetDirectories(sourcePath))
            {
                CopyDirectory(directory, Path.Combine(targetPath, Path.GetFileName(directory)));
            }
        }

        /// <summary>
        /// Stands in for the Windows ACL grant to Everyone: gives every user read and write access (chmod a+rw).
        /// </summary>
        public static void SetFileAccessToAnyone(string path)
        {
            if (File.Exists(path) || Directory.Exists(path))
            {
                ExecuteProgramWithExitCode("chmod", "a+rw \"" + path + "\"");
            }
        }

        /// <summary>
        /// Stands in for the Windows ACL grant to SYSTEM: the service account's equivalent here, root, already has
        /// access to every file, so nothing is changed.
        /// </summary>
        public static void SetFileAccessToSystem(string path)
        {
        }

        /// <summary>
        /// Splits a domain account, "DOMAIN\user" or "user@domain", into user and domain. True when it names a
        /// domain other than this computer ("." or the machine name mean a local account).
        /// </summary>
        public static bool IsDomainUser(string account, out string userName, out string domainName)
        {
            userName = account ?? string.Empty;
            domainName = string.Empty;
            int index = userName.IndexOf('\\');
            if (index >= 0)
            {
                domainName = userName.Substring(0, index);
                userName = userName.Substring(index + 1);
            }
            else if ((index = userName.LastIndexOf('@')) >= 0)
            {
                domainName = userName.Substring(index + 1);
                userName = userName.Substring(0, index);
            }
            return domainName.Length > 0 && domainName != "."
                && string.Compare(domainName, Environment.MachineName, true) != 0;
        }

        /// <summary>
        /// Compares two account names whatever their form: the user parts ignoring case, then, when both name a
        /// domain, the domains' first labels ("DOM\user" equals "user@dom.local"). 0 means the same account.
        /// </summary>
        public static int CompareDomainAccountName(string account1, string account2)
        {
            string user1, domain1, user2, domain2;
            IsDomainUser(account1, out user1, out domain1);
            IsDomainUser(account2, out user2, out domain2);
            int result = string.Compare(user1, user2, true);
            if (result != 0 || domain1.Length == 0 || domain2.Length == 0)
            {
                return result;
            }
            return string.Compare(domain1.Split('.')[0], domain2.Split('.')[0], true);
        }

        /// <summary>
        /// Whether a logon name is acceptable: not blank, at most 256 characters, none of " / [ ] : ; | = , + * ? &lt; &gt;.
        /// </summary>
        public static bool VerifyUserName(string userName)
        {
            return !string.IsNullOrWhiteSpace(userName) && userName.Length <= 256
                && userName.IndexOfAny("\"/[]:;|=,+*?<>".ToCharArray()) < 0;
        }

        /// <summary>
        /// Logs a message of the main timer: {0} in <paramref name="format"/> takes <paramref name="suffix"/>.
        /// At midnight it is Info, otherwise Debug.
        /// </summary>
        public static void LogServiceTimeMessage(bool isMidnight, string format, string suffix)
        {
            string message = string.Format(format, suffix);
            if (isMidnight)
            {
                Logger.Instance.Info(message);
            }
            else
            {
                Logger.Instance.Debug(message);
            }
        }
    }
}
