/*
 * Serializable payload carrying a client's reported state: status, logged-on user, signature and
 * client versions, host and network settings, domain membership, OS, group and organizational-unit
 * path, and add-on component state.
 */
namespace DALRITRO.Server.WindowsService
{
	using System;
	using DALRITRO.Server.Model;

	[Serializable]
	public class MessageRequest
	{
		public StatusEnum ClientStatus { get; set; }
		public String LogonUser { get; set; }
		public String SignatureVersion { get; set; }
		public String SignatureUpdateDate { get; set; }
		public String ClientVersion { get; set; }
		public String HostName { get; set; }
		public String MacAddress { get; set; }
		public String IPAddress { get; set; }
		public String SubnetMask { get; set; }
		public String DefaultGateway { get; set; }
		public String PreferredDNS { get; set; }
		public String AlternateDNS { get; set; }
		public String Domain { get; set; }
		/// <summary>
		/// The nullable members can be left unset. IsOnlyForSendStatus, by contrast, defaults to
		/// false.
		/// </summary>
		public Guid? DomainId { get; set; }
		public bool? IsDomainOrWorkgroup { get; set; }
		public String OS { get; set; }
		public String ServicePack { get; set; }
		public bool? PMEnabled { get; set; }
		/// <summary>
		/// Marks a request that carries only a status update.
		/// </summary>
		public bool IsOnlyForSendStatus { get; set; }
		public Guid? GroupID { get; set; }
		public string OUFullPath { get; set; }

		public string ManagedClientVersion { get; set; }
		public bool? IsMbaeActive { get; set; }
		public string MBAEVersion { get; set; }

		public bool? IsMelretroActive { get; set; }
		public string MELRETROVersion { get; set; }
	}
}
