using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.ServiceProcess;
using System.Text;

namespace SC.Common
{
    public static partial class Utility
    {
        private static readonly string[] Interpreters = { "mono", "mono-sgen", "cli", "sh", "bash", "dash", "python", "python3" };

        /// <summary>
        /// Runs a program hidden and waits for it; a start failure or a non-zero exit code is logged.
        /// </summary>
        public static void ExecuteProgram(string fileName, string arguments)
        {
            int exitCode = ExecuteProgramWithExitCode(fileName, arguments);
            if (exitCode != 0)
            {
                Logger.Instance.Info("{0} {1} exited with code {2}", fileName, arguments, exitCode);
            }
        }

        /// <summary>
        /// Runs a program hidden and waits up to <paramref name="timeoutMinutes"/>. Throws when it cannot start,
        /// does not end in time (it is then killed) or ends with a non-zero exit code.
        /// </summary>
        public static void ExecuteProgram(string fileName, string arguments, int timeoutMinutes)
        {
            using (Process process = StartHidden(fileName, arguments, null, false))
            {
                if (!process.WaitForExit(timeoutMinutes * 60000))
                {
                    process.Kill();
                    throw new System.TimeoutException(string.Format("{0} did not end within {1} minutes.", fileName, timeoutMinutes));
                }
                if (process.ExitCode != 0)
                {
                    throw new Exception(string.Format("{0} exited with code {1}.", fileName, process.ExitCode));
                }
            }
        }

        /// <summary>
        /// Runs a program hidden (in <paramref name="workingDirectory"/> when given), waits and returns its exit
        /// code; -1 when it cannot start (logged).
        /// </summary>
        public static int ExecuteProgramWithExitCode(string fileName, string arguments, string workingDirectory = null)
        {
            try
            {
                using (Process process = StartHidden(fileName, arguments, workingDirectory, false))
                {
                    process.WaitForExit();
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error running {0} {1}: {2}", fileName, arguments, ex);
                return -1;
            }
        }

        /// <summary>
        /// Runs a program hidden and returns what it wrote (output, then error output).
        /// </summary>
        public static string GetProgramExecuteResult(string fileName, string arguments)
        {
            int exitCode;
            return GetProgramExecuteResult(fileName, arguments, out exitCode);
        }

        /// <summary>
        /// Runs a program hidden and returns what it wrote (output, then error output) and its exit code;
        /// "" and -1 when it cannot start (logged).
        /// </summary>
        public static string GetProgramExecuteResult(string fileName, string arguments, out int exitCode)
        {
            try
            {
                using (Process process = StartHidden(fileName, arguments, null, true))
                {
                    // Read without the thread pool, which a stopping server no longer runs (the tools
                    // called here write little to their error output).
                    string output = process.StandardOutput.ReadToEnd();
                    string error = process.StandardError.ReadToEnd();
                    process.WaitForExit();
                    exitCode = process.ExitCode;
                    return output + error;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error running {0} {1}: {2}", fileName, arguments, ex);
                exitCode = -1;
                return string.Empty;
            }
        }

        /// <summary>
        /// Starts a program and does not wait for it.
        /// </summary>
        public static void StartProgram(string fileName, string arguments)
        {
            StartHidden(fileName, arguments, null, false).Dispose();
        }

        private static Process StartHidden(string fileName, string arguments, string workingDirectory, bool redirect)
        {
            var info = new ProcessStartInfo(fileName, arguments ?? string.Empty)
            {
                UseShellExecute = false,
                CreateNoWindow = true,
                RedirectStandardOutput = redirect,
                RedirectStandardError = redirect
            };
            if (!string.IsNullOrEmpty(workingDirectory))
            {
                info.WorkingDirectory = workingDirectory;
            }
            // A Windows path names its folders with '\': where no file has that name here, it is read with '/'.
            string unixPath = fileName.Replace('\\', '/');
            if (Environment.OSVersion.Platform == PlatformID.Unix && unixPath != fileName && !File.Exists(fileName) && File.Exists(unixPath))
            {
                info.FileName = fileName = unixPath;
            }
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (Environment.OSVersion.Platform == PlatformID.Unix && (extension == ".bat" || extension == ".cmd"))
            {
                // A Windows batch file runs through the shell here: its one-line commands read the same.
                // Encoding.Default (UTF-8 here) starts a written batch file with a byte-order mark, which the
                // shell would read as part of the first command: it is dropped.
                byte[] script = File.ReadAllBytes(fileName);
                if (script.Length >= 3 && script[0] == 0xEF && script[1] == 0xBB && script[2] == 0xBF)
                {
                    File.WriteAllBytes(fileName, script.Skip(3).ToArray());
                }
                info.FileName = "/bin/sh";
                info.Arguments = "\"" + Path.GetFullPath(fileName) + "\" " + info.Arguments;
            }
            return Process.Start(info);
        }

        /// <summary>
        /// Program Files folder for 32-bit programs, from the environment as on Windows ("ProgramFiles(x86)",
        /// else "ProgramFiles").
        /// </summary>
        public static string ProgramFilesx86()
        {
            return Environment.GetEnvironmentVariable("ProgramFiles(x86)")
                ?? Environment.GetEnvironmentVariable("ProgramFiles")
                ?? Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
        }

        /// <summary>
        /// Whether a process of that name (program file name without extension, any case) runs.
        /// </summary>
        public static bool IsRunningProcess(string processName)
        {
            return GetProcessIds(processName).Any();
        }

        /// <summary>
        /// Kills every process of that name (program file name without extension) but this one.
        /// </summary>
        public static void CloseProcess(string processName)
        {
            int self = Process.GetCurrentProcess().Id;
            foreach (int id in GetProcessIds(processName).Where(id => id != self))
            {
                try
                {
                    using (Process process = Process.GetProcessById(id))
                    {
                        process.Kill();
                    }
                }
                catch (Exception ex)
                {
                    Logger.Instance.Debug("Could not close process {0} ({1}): {2}", processName, id, ex.Message);
                }
            }
        }

        /// <summary>
        /// Stands in for the Windows TCP table: name of the process listening on the TCP port, "" when none.
        /// Reads the listening socket from /proc/net/tcp(6) and its owner from /proc/&lt;pid&gt;/fd. This process's
        /// own listeners answer "System", as HttpListener's ports (HTTP.sys) do on Windows; a listener whose owner
        /// cannot be seen answers "unknown".
        /// </summary>
        public static string GetProcessNameByPort(int port)
        {
            var sockets = new HashSet<string>();
            foreach (string table in new[] { "/proc/net/tcp", "/proc/net/tcp6" })
            {
                if (!File.Exists(table))
                {
                    continue;
                }
                foreach (string line in File.ReadAllLines(table).Skip(1))
                {
                    // sl local_address rem_address st ... inode: state 0A is LISTEN, the port is hex after ':'.
                    string[] fields = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (fields.Length > 9 && fields[3] == "0A"
                        && Convert.ToInt32(fields[1].Substring(fields[1].IndexOf(':') + 1), 16) == port)
                    {
                        sockets.Add("socket:[" + fields[9] + "]");
                    }
                }
            }
            if (sockets.Count == 0)
            {
                return string.Empty;
            }
            var buffer = new byte[256];
            int self = Process.GetCurrentProcess().Id;
            foreach (int id in GetProcessIds(null))
            {
                string[] descriptors;
                try
                {
                    descriptors = Directory.GetFiles("/proc/" + id + "/fd");
                }
                catch (Exception)
                {
                    continue;
                }
                foreach (string descriptor in descriptors)
                {
                    int length = readlink(descriptor, buffer, buffer.Length);
                    if (length > 0 && sockets.Contains(Encoding.ASCII.GetString(buffer, 0, length)))
                    {
                        return id == self ? "System" : (GetProcessName(id) ?? "unknown");
                    }
                }
            }
            return "unknown";
        }

        [DllImport("libc", SetLastError = true)]
        private static extern int readlink(string path, byte[] buffer, int size);

        /// <summary>
        /// Stands in for the Windows reserved/excluded port list: whether the port is in this machine's reserved
        /// local ports (/proc/sys/net/ipv4/ip_local_reserved_ports, e.g. "8080,9000-9010").
        /// </summary>
        public static bool CheckPortIsRegistered(int port)
        {
            const string reserved = "/proc/sys/net/ipv4/ip_local_reserved_ports";
            if (!File.Exists(reserved))
            {
                return false;
            }
            foreach (string item in File.ReadAllText(reserved).Split(new[] { ',', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string[] range = item.Trim().Split('-');
                int low, high;
                if (int.TryParse(range[0], out low) && int.TryParse(range[range.Length - 1], out high) && port >= low && port <= high)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Ids of the processes with that name (all processes for null), read from /proc.
        /// </summary>
        private static IEnumerable<int> GetProcessIds(string processName)
        {
            foreach (string directory in Directory.GetDirectories("/proc"))
            {
                int id;
                if (int.TryParse(Path.GetFileName(directory), out id)
                    && (processName == null || string.Compare(GetProcessName(id), processName, true) == 0))
                {
                    yield return id;
                }
            }
        }

        /// <summary>
        /// Name of a process as Windows gives it: its program file without extension; for a program run through
        /// mono or a shell, the file it runs ("mono x.exe" is "x"). Null when the process is gone.
        /// </summary>
        private static string GetProcessName(int id)
        {
            try
            {
                string[] argv = File.ReadAllText("/proc/" + id + "/cmdline").Split(new[] { '\0' }, StringSplitOptions.RemoveEmptyEntries);
                if (argv.Length == 0)
                {
                    return File.ReadAllText("/proc/" + id + "/comm").Trim();
                }
                string program = FileNameOf(argv[0]);
                int script = Array.FindIndex(argv, 1, arg => !arg.StartsWith("-"));
                // "sh -c command" and "python -m module" run no script file.
                if (Interpreters.Contains(program) && script > 0 && argv[script - 1] != "-c" && argv[script - 1] != "-m")
                {
                    program = FileNameOf(argv[script]);
                }
                int dot = program.LastIndexOf('.');
                return dot > 0 ? program.Substring(0, dot) : program;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static string FileNameOf(string path)
        {
            // Windows-style paths too: "Tools\x.exe" is "x.exe".
            return path.Substring(path.LastIndexOfAny(new[] { '/', '\\' }) + 1);
        }

        /// <summary>
        /// Stands in for the Windows service manager: a service is an init script /etc/init.d/&lt;name&gt;.
        /// </summary>
        public static bool ServiceExists(string serviceName)
        {
            return File.Exists(ServiceScript(serviceName));
        }

        /// <summary>
        /// Program of a service: here its init script (see <see cref="ServiceExists"/>); null when there is none.
        /// </summary>
        public static string GetServiceExeFilePath(string serviceName)
        {
            return ServiceExists(serviceName) ? ServiceScript(serviceName) : null;
        }

        /// <summary>
        /// Status of a service from its init script's "status" (LSB: 0 running, 3 stopped); null when the service
        /// does not exist or the status is unknown.
        /// </summary>
        public static ServiceControllerStatus? GetServiceStatus(string serviceName)
        {
            if (!ServiceExists(serviceName))
            {
                return null;
            }
            int exitCode = ExecuteProgramWithExitCode(ServiceScript(serviceName), "status");
            if (exitCode == 0)
            {
                return ServiceControllerStatus.Running;
            }
            return exitCode == 3 ? ServiceControllerStatus.Stopped : (ServiceControllerStatus?)null;
        }

        /// <summary>
        /// Stops a service through its init script.
        /// </summary>
        public static void StopService(string serviceName)
        {
            ExecuteProgramWithExitCode(ServiceScript(serviceName), "stop");
        }

        /// <summary>
        /// Sets whether a service starts with the machine (update-rc.d): Disabled and Manual disable it, Automatic
        /// enables it.
        /// </summary>
        public static void SetServiceStartType(string serviceName, ServiceStartMode startMode)
        {
            ExecuteProgramWithExitCode("update-rc.d", serviceName + (startMode == ServiceStartMode.Automatic ? " enable" : " disable"));
        }

        private static string ServiceScript(string serviceName)
        {
            return "/etc/init.d/" + serviceName;
        }

        /// <summary>
        /// The user logged on at this computer (remote-computer jobs). Stands in for the Windows console session's
        /// user: the first user "who" lists here; null when nobody is logged on.
        /// </summary>
        public static LogonUser GetLogonUser()
        {
            string name = GetProgramExecuteResult("who", string.Empty).Split('\n')
                .Select(line => line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                .Where(fields => fields.Length > 0).Select(fields => fields[0]).FirstOrDefault();
            return name == null ? null : new LogonUser { UserName = name };
        }

        /// <summary>
        /// Runs a program under the logged-on user's logon and returns its exit code (remote-computer jobs); a
        /// batch file gets <paramref name="arguments"/> as %1. Waits up to <paramref name="timeout"/> minutes (-1
        /// when it runs longer or nobody is logged on).
        /// </summary>
        public static int ExecuteProgramUnderLogonUser(string fileName, string arguments, int timeout)
        {
            LogonUser logonUser = GetLogonUser();
            return logonUser == null ? -1 : ExecuteProgramAs(logonUser.UserName, fileName, arguments, timeout);
        }

        /// <summary>
        /// Runs a program as another user (a new logon) and returns its exit code (remote-computer jobs); a batch
        /// file gets <paramref name="arguments"/> as %1. Stands in for LogonUser and CreateProcessAsUser: only an
        /// account of this machine (domain "", "." or this machine's name) whose password matches its /etc/shadow
        /// hash logs on; any other gives 1326 (ERROR_LOGON_FAILURE). Waits up to <paramref name="timeout"/> minutes.
        /// </summary>
        public static int ExecuteProgramUnderUser(string fileName, string arguments, string domain, string userName, string password, int timeout)
        {
            bool isLocal = string.IsNullOrEmpty(domain) || domain == "." || string.Compare(domain, Environment.MachineName, true) == 0;
            string shadow = isLocal && File.Exists("/etc/shadow") ? File.ReadAllLines("/etc/shadow")
                .Select(line => line.Split(':')).Where(f => f.Length > 1 && f[0] == userName).Select(f => f[1]).FirstOrDefault() : null;
            if (shadow == null || !shadow.StartsWith("$") || password == null || Marshal.PtrToStringAnsi(crypt(password, shadow)) != shadow)
            {
                Logger.Instance.Info("Logon of {0}\\{1} failed: the user name or password is incorrect.", domain, userName);
                return 1326;
            }
            return ExecuteProgramAs(userName, fileName, arguments, timeout);
        }

        [DllImport("libcrypt.so.1")]
        private static extern IntPtr crypt(string key, string setting);

        private static int ExecuteProgramAs(string userName, string fileName, string arguments, int timeoutMinutes)
        {
            string program = fileName;
            string programArguments = arguments;
            string extension = Path.GetExtension(fileName).ToLowerInvariant();
            if (extension == ".bat" || extension == ".cmd")
            {
                // The callers' batch files hold one command line with %1 in place of the argument.
                string line = File.ReadAllText(fileName, Encoding.Default).Replace("%1", arguments).Trim();
                int end = line.StartsWith("\"") ? line.IndexOf('"', 1) : line.IndexOf(' ');
                program = end < 0 ? line.Trim('"') : line.Substring(0, end).Trim('"');
                programArguments = end < 0 ? string.Empty : line.Substring(end + 1).Trim();
            }
            try
            {
                Process process;
                if (string.Compare(userName, Environment.UserName, true) == 0)
                {
                    process = StartHidden(program, programArguments, null, false);
                }
                else
                {
                    // runuser (as root) starts it as that user.
                    process = Process.Start(new ProcessStartInfo("runuser", string.Format("-u {0} -- \"{1}\" {2}", userName, program, programArguments))
                    {
                        UseShellExecute = false,
                        CreateNoWindow = true
                    });
                }
                using (process)
                {
                    if (!process.WaitForExit(timeoutMinutes * 60000))
                    {
                        process.Kill();
                        return -1;
                    }
                    return process.ExitCode;
                }
            }
            catch (Exception ex)
            {
                Logger.Instance.Error(ex, "Error running {0} as {1}: {2}", fileName, userName, ex);
                return -1;
            }
        }
    }
}
