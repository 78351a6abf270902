/*
 * Manages an IIS Express process for the web application under a given folder. StartIISExpress
 * first prepares the framework's temporary ASP.NET folder. It then writes an
 * applicationhost.config from a resource template and launches the 32-bit IIS Express with that
 * file. StopIISExpress and IISExpressIsRunning act on every process of that image name, not only
 * the one started here.
 */
using System;
using System.IO;
using SC.Common;

namespace DALRITRO.Server.WindowsService
{
    /// <summary>
    /// IISExpressHelper
    /// </summary>
    internal class IISExpressHelper
    {
        /// <summary>
        /// Starts the IIS express.
        /// </summary>
        /// <param name="physicalPath">The physical path.</param>
        /// <param name="port">The port.</param>
        /// <param name="protocol">The protocol.</param>
        public static void StartIISExpress(string physicalPath, int port, string protocol)
        {
            SetAspNetTempPermissions();
            string file = Path.Combine(physicalPath, @"applicationhost.config");
            string webpath = Path.Combine(physicalPath, "WebApp");

            // When no WebApp folder exists, the site is looked for in SC.WebReports three levels
            // above physicalPath; for example, X\1\2\3 gives X\SC.WebReports.
            if (!Directory.Exists(webpath))
            {
                webpath = Path.Combine(Directory.GetParent(webpath).Parent.Parent.Parent.FullName, "SC.WebReports");
            }

            // physicalPath is reused here to hold the client folder, while the config file path
            // has already been taken from its first value.
            physicalPath = Path.Combine(webpath, "client");
            string template = Resource.applicationhosttemplate;
            // The template is filled with {0} the client folder, {1} the web folder, {2} the port
            // and {3} the protocol, and any existing file is overwritten.
            File.WriteAllText(file, String.Format(template, physicalPath, webpath, port, protocol));
            Utility.StartProgram(
                Path.Combine(Utility.ProgramFilesx86(), @"IIS Express\iisexpress.exe"),
                String.Format(@"/config:""{0}"" /systray:false", file));
        }

        /// <summary>
        /// Stops the IIS express.
        /// </summary>
        public static void StopIISExpress()
        {
            // /T also ends child processes, and /F forces them to close.
            Utility.ExecuteProgram("TASKKILL", "/F /IM iisexpress.exe /T");
        }

        /// <summary>
        /// IISs the express is running.
        /// </summary>
        /// <returns><c>true</c> if IIS Express is running, <c>false</c> otherwise.</returns>
        public static bool IISExpressIsRunning()
        {
            return Utility.IsRunningProcess("iisexpress");
        }

        /// <summary>
        /// Sets the ASP net temp permissions.
        /// </summary>
        private static void SetAspNetTempPermissions()
        {
            DirectoryInfo info = Directory.GetParent(typeof(object).Assembly.Location);
            // The folder of the core library is a version folder, and this builds the path of the
            // same version's Temporary ASP.NET Files under the sibling Framework folder.
            string path = Path.Combine(Path.Combine(Path.Combine(info.Parent.Parent.FullName, "Framework"), info.Name), "Temporary ASP.NET Files");

            if (!Directory.Exists(path))
            {
                try
                {
                    Directory.CreateDirectory(path);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Could not create ASP.NET temp directory ({0}): {1}", path, ex);
                }
            }

            // Permissions are set when the folder exists, whether it was already there or was just
            // created, and a failure is logged instead of stopping the start.
            if (Directory.Exists(path))
            {
                try
                {
                    Utility.SetFileAccessToSystem(path);
                }
                catch (Exception ex)
                {
                    Logger.Instance.Error(ex, "Could not set permissions on ASP.NET temp directory ({0}): {1}", path, ex);
                }
            }
        }
    }
}
