/*
 * Serializable record of a client package's version, creation time and import time.
 */
namespace DALRITRO.Server.WindowsService
{
	using System;

	[Serializable]
	public class ClientPackageInfo
	{
		public String Version { get; set; }
		public DateTime CreateTime { get; set; }
		public DateTime ImportTime { get; set; }
	}
}
