/*
 * Installs the service to run as LocalSystem with automatic start and a dependency on MSDTC. It
 * traces each of the eight install, commit, rollback and uninstall events of this installer and of
 * its two child installers to a log file. After the whole uninstall it runs its own assembly with
 * "/uninstall" and logs that process's output until it exits. Every trace call appends one line to
 * the file chosen by GetLogPath.
 */
namespace DALRITRO.Server.WindowsService
{
	using System;
	using System.Collections;
	using System.ComponentModel;
	using System.Configuration.Install;
	using System.Diagnostics;
	using System.IO;
	using System.Reflection;
	using System.ServiceProcess;
	using System.Text;
	using System.Timers;

	using Timer = System.Timers.Timer;

	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		/// <summary>
		/// Left null by InitializeComponent; Dispose releases it only when it has been set.
		/// </summary>
		private IContainer components = null;
		private ServiceProcessInstaller managementServiceProcessInstaller;
		private ServiceInstaller managementServiceInstaller;

		/// <summary>
		/// Fallback log file in the temp folder, used when no msilog parameter is supplied.
		/// </summary>
		private readonly string _defaultLogFile = Path.Combine(Path.GetTempPath(), "PELMEZA_InstallUtil.txt");

		public ProjectInstaller()
		{
			InitializeComponent();
		}


		#region Installer Event Handler
		/// <summary>
		/// Every handler in this region appends one trace line, and only the project-level
		/// AfterUninstall handler does anything more.
		/// </summary>
		void ProjectInstaller_AfterInstall(object sender, InstallEventArgs e)
		{
			Trace("ProjectInstaller completed install");
		}

		void ProjectInstaller_AfterRollback(object sender, InstallEventArgs e)
		{
			Trace("ProjectInstaller completed rollback");
		}

		void ProjectInstaller_AfterUninstall(object sender, InstallEventArgs e)
		{
			Trace("ProjectInstaller completed uninstall");
			// Runs after the child installers have finished uninstalling. Failures inside are
			// caught and traced, so they do not leave this handler.
			UnredeemLicenses();
		}

		void ProjectInstaller_BeforeInstall(object sender, InstallEventArgs e)
		{
			Trace("ProjectInstaller beginning install");
		}

		void ProjectInstaller_BeforeRollback(object sender, InstallEventArgs e)
		{
			Trace("ProjectInstaller beginning rollback");
		}

		void ProjectInstaller_BeforeUninstall(object sender, InstallEventArgs e)
		{
			Trace("ProjectInstaller beginning uninstall");
		}

		void ProjectInstaller_Committed(object sender, InstallEventArgs e)
		{
			Trace("ProjectInstaller completed commit");
		}

		void ProjectInstaller_Committing(object sender, InstallEventArgs e)
		{
			Trace("ProjectInstaller beginning commit");
		}

		void managementServiceInstaller_BeforeInstall(object sender, InstallEventArgs e)
		{
			Trace("managementServiceInstaller beginning install");
		}

		void managementServiceInstaller_BeforeRollback(object sender, InstallEventArgs e)
		{
			Trace("managementServiceInstaller beginning rollback");
		}

		void managementServiceInstaller_BeforeUninstall(object sender, InstallEventArgs e)
		{
			Trace("managementServiceInstaller beginning uninstall");
		}

		void managementServiceInstaller_AfterInstall(object sender, InstallEventArgs e)
		{
			Trace("managementServiceInstaller completed install");
		}

		void managementServiceInstaller_AfterRollback(object sender, InstallEventArgs e)
		{
			Trace("managementServiceInstaller completed rollback");
		}

		void managementServiceInstaller_AfterUninstall(object sender, InstallEventArgs e)
		{
			Trace("managementServiceInstaller completed uninstall");
		}

		void managementServiceInstaller_Committing(object sender, InstallEventArgs e)
		{
			Trace("managementServiceInstaller beginning commit");
		}

		void managementServiceInstaller_Committed(object sender, InstallEventArgs e)
		{
			Trace("managementServiceInstaller completed commit");
		}

		void managementServiceProcessInstaller_AfterInstall(object sender, InstallEventArgs e)
		{
			Trace("managementServiceProcessInstaller completed install");
		}

		void managementServiceProcessInstaller_AfterRollback(object sender, InstallEventArgs e)
		{
			Trace("managementServiceProcessInstaller completed rollback");
		}

		void managementServiceProcessInstaller_AfterUninstall(object sender, InstallEventArgs e)
		{
			Trace("managementServiceProcessInstaller completed uninstall");
		}

		void managementServiceProcessInstaller_BeforeInstall(object sender, InstallEventArgs e)
		{
			Trace("managementServiceProcessInstaller beginning install");
		}

		void managementServiceProcessInstaller_BeforeRollback(object sender, InstallEventArgs e)
		{
			Trace("managementServiceProcessInstaller beginning rollback");
		}

		void managementServiceProcessInstaller_BeforeUninstall(object sender, InstallEventArgs e)
		{
			Trace("managementServiceProcessInstaller beginning uninstall");
		}

		void managementServiceProcessInstaller_Committing(object sender, InstallEventArgs e)
		{
			Trace("managementServiceProcessInstaller beginning commit");
		}

		void managementServiceProcessInstaller_Committed(object sender, InstallEventArgs e)
		{
			Trace("managementServiceProcessInstaller completed commit");
		}
		#endregion

		/// <summary>
		/// Starts this same assembly with "/uninstall" and no window, with its output and error
		/// streams redirected, then blocks until it exits. Launch failures and a non-zero exit code
		/// are only traced.
		/// </summary>
		void UnredeemLicenses()
		{
			// this is a pretty ridiculous hack to make sure the right user context is in place to properly unredeem the licenses
			var sInfo = new ProcessStartInfo(Assembly.GetExecutingAssembly().Location, "/uninstall");
			sInfo.WorkingDirectory = Path.GetDirectoryName(sInfo.FileName);
			// UseShellExecute must be false for the output and error redirection to work.
			sInfo.UseShellExecute = false;
			sInfo.RedirectStandardOutput = true;
			sInfo.RedirectStandardError = true;
			sInfo.CreateNoWindow = true;
			Trace("About to unredeem licenses using command: {0} {1}", sInfo.FileName, sInfo.Arguments);
			try
			{
				var p = Process.Start(sInfo);
				// A null process is traced, and the method then finishes as if the run were done.
				if (p == null)
				{
					Trace("Failed to launch {0} to unreeem licenses. The returned process was null.", sInfo.FileName);
				}
				else
				{
					// Output arrives line by line on another thread. A null Data value signals the
					// end of the stream and is not traced.
					p.OutputDataReceived += (sendingProcess, line) =>
					{
						if (line.Data != null)
						{
							Trace("Output: {0}", line.Data);
						}
					};
					p.ErrorDataReceived += (sendingProcess, line) =>
					{
						if (line.Data != null)
						{
							Trace("Error:  {0}", line.Data);
						}
					};
					// Reading both streams asynchronously keeps the child from blocking on a full
					// pipe while this method waits.
					p.BeginOutputReadLine();
					p.BeginErrorReadLine();
					// Waits in 30-second slices and traces each time a slice expires. There is no
					// overall time limit.
					while (!p.HasExited && !p.WaitForExit((int)TimeSpan.FromSeconds(30).TotalMilliseconds))
					{
						Trace("Still waiting on {0}", sInfo.FileName);
					}
					Trace("{0} exit code: {1}", sInfo.FileName, p.ExitCode);
					if (p.ExitCode != 0)
					{
						Trace("The exit code suggests something went wrong. There may be more information in the logs for that process. We'll have to continue on.");
					}
				}
				Trace("Finished unredeeming licenses.");
			}
			catch (Exception ex)
			{
				Trace("There was a problem unredeeming licenses. We'll have to continue on. The error was: {0}", ex);
			}
		}

		/// <summary>
		/// Uses the msilog installer parameter when it is present and non-empty, and the
		/// temp-folder default otherwise.
		/// </summary>
		string GetLogPath()
		{
			if (Context != null && Context.Parameters != null)
			{
				if (Context.Parameters.ContainsKey("msilog"))
				{
					if (!string.IsNullOrEmpty(Context.Parameters["msilog"]))
					{
						return Context.Parameters["msilog"];
					}
				}
			}

			return _defaultLogFile;
		}

		/// <summary>
		/// Opens the log for append on every call, with ReadWrite sharing so another writer can
		/// hold the file open. It writes a UTF-16 line made of the action parameter, the assembly
		/// file name, a millisecond timestamp and the message without trailing CR/LF.
		/// </summary>
		void Trace(string message)
		{
			string action = string.Empty;
			if(Context != null && Context.Parameters != null)
			{
				if(Context.Parameters.ContainsKey("action"))
				{
					action = " " + Context.Parameters["action"];
				}
			}

			using (var file = File.Open(this.GetLogPath(), FileMode.Append, FileAccess.Write, FileShare.ReadWrite))
			using (var writer = new StreamWriter(file, Encoding.Unicode))
				writer.WriteLine("***{0} {1} *** {2:yyyy-MM-dd HH:mm:ss.fff} {3}", action, Path.GetFileName(Assembly.GetExecutingAssembly().Location), DateTime.Now, message.TrimEnd(new[] { '\r', '\n' }));
		}

		/// <summary>
		/// Formats the arguments first. Calls with a message alone go to the single-string
		/// overload, so braces in literal messages are not parsed.
		/// </summary>
		void Trace(string format, params object[] args)
		{
			Trace(string.Format(format, args));
		}

		/// <summary>
		/// Recursively traces a value: dictionaries and arrays are expanded, and other values print
		/// their type name and text. A dictionary holding an array traces the dictionary header at
		/// four spaces and the array header at eight, so each nesting level adds four spaces.
		/// </summary>
		void WriteValue(object value, string indent = "")
		{
			// to see what the assorted bits of context are: http://msdn.microsoft.com/en-us/library/aa372014(v=vs.85).aspx

			var dict = value as IDictionary;
			if(dict != null)
			{
				WriteIDictionary(dict, indent + "    ");
			}
			else
			{
				var array = value as Array;
				if(array != null)
				{
					WriteArray(array, indent + "    ");
				}
				else
				{
					Trace("{0}Value ({1}): {2}", indent, value.GetType().Name, value);
				}
			}
		}

		void WriteArray(Array array, string indent = "")
		{
			Trace("{0}Enumerating array ({1} items)", indent, array.Length);
			foreach(var value in array)
			{
				WriteValue(value, indent);
			}
		}

		void WriteIDictionary(IDictionary dict, string indent = "")
		{
			Trace("{0}Enumerating dictionary ({1} items)", indent, dict.Count);
			// Each key is traced at the dictionary's indent, and its value then nests one level
			// deeper if it is itself a collection.
			foreach(var key in dict.Keys)
			{
				Trace("{0}Key ({1}): {2}", indent, key.GetType().Name, key);
				WriteValue(dict[key], indent);
			}
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null))
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		private void InitializeComponent()
		{
			this.managementServiceProcessInstaller = new ServiceProcessInstaller();
			this.managementServiceInstaller = new ServiceInstaller();
			// 
			// managementServiceProcessInstaller
			// 
			this.managementServiceProcessInstaller.Account = ServiceAccount.LocalSystem;
			this.managementServiceProcessInstaller.Password = null;
			this.managementServiceProcessInstaller.Username = null;
			this.managementServiceProcessInstaller.Committed += new InstallEventHandler(this.managementServiceProcessInstaller_Committed);
			this.managementServiceProcessInstaller.AfterInstall += new InstallEventHandler(this.managementServiceProcessInstaller_AfterInstall);
			this.managementServiceProcessInstaller.AfterRollback += new InstallEventHandler(this.managementServiceProcessInstaller_AfterRollback);
			this.managementServiceProcessInstaller.AfterUninstall += new InstallEventHandler(this.managementServiceProcessInstaller_AfterUninstall);
			this.managementServiceProcessInstaller.Committing += new InstallEventHandler(this.managementServiceProcessInstaller_Committing);
			this.managementServiceProcessInstaller.BeforeInstall += new InstallEventHandler(this.managementServiceProcessInstaller_BeforeInstall);
			this.managementServiceProcessInstaller.BeforeRollback += new InstallEventHandler(this.managementServiceProcessInstaller_BeforeRollback);
			this.managementServiceProcessInstaller.BeforeUninstall += new InstallEventHandler(this.managementServiceProcessInstaller_BeforeUninstall);
			// 
			// managementServiceInstaller
			// 
			this.managementServiceInstaller.Description = "Allows central management and remote installation of Draberia Anti-Malware and Anti-Exploit";
			this.managementServiceInstaller.DisplayName = "Draberia Management Service";
			this.managementServiceInstaller.ServiceName = "mbMgmtSvc";
			this.managementServiceInstaller.ServicesDependedOn = new string[] { "MSDTC" };
			this.managementServiceInstaller.StartType = ServiceStartMode.Automatic;
			this.managementServiceInstaller.Committed += new InstallEventHandler(this.managementServiceInstaller_Committed);
			this.managementServiceInstaller.AfterInstall += new InstallEventHandler(this.managementServiceInstaller_AfterInstall);
			this.managementServiceInstaller.AfterRollback += new InstallEventHandler(this.managementServiceInstaller_AfterRollback);
			this.managementServiceInstaller.AfterUninstall += new InstallEventHandler(this.managementServiceInstaller_AfterUninstall);
			this.managementServiceInstaller.Committing += new InstallEventHandler(this.managementServiceInstaller_Committing);
			this.managementServiceInstaller.BeforeInstall += new InstallEventHandler(this.managementServiceInstaller_BeforeInstall);
			this.managementServiceInstaller.BeforeRollback += new InstallEventHandler(this.managementServiceInstaller_BeforeRollback);
			this.managementServiceInstaller.BeforeUninstall += new InstallEventHandler(this.managementServiceInstaller_BeforeUninstall);
			// 
			// ProjectInstaller
			// 
			this.Installers.AddRange(new Installer[] {
				this.managementServiceProcessInstaller,
				this.managementServiceInstaller});
			this.Committed += new InstallEventHandler(this.ProjectInstaller_Committed);
			this.AfterInstall += new InstallEventHandler(this.ProjectInstaller_AfterInstall);
			this.AfterRollback += new InstallEventHandler(this.ProjectInstaller_AfterRollback);
			this.AfterUninstall += new InstallEventHandler(this.ProjectInstaller_AfterUninstall);
			this.Committing += new InstallEventHandler(this.ProjectInstaller_Committing);
			this.BeforeInstall += new InstallEventHandler(this.ProjectInstaller_BeforeInstall);
			this.BeforeRollback += new InstallEventHandler(this.ProjectInstaller_BeforeRollback);
			this.BeforeUninstall += new InstallEventHandler(this.ProjectInstaller_BeforeUninstall);
		}
	}
}
