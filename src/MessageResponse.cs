/*
 * Serializable reply to a client: a policy summary, optional commands, a status, signature
 * details, a group and an optional server address that clients may be told to adopt.
 */
namespace DALRITRO.Server.WindowsService
{
	using System;
	using System.Collections.Generic;
	using DALRITRO.Server.Model;

	[Serializable]
	public class MessageResponse
	{
		public String PolicySummary { get; set; }
		public List<ClientCommandInfo> CommandList { get; set; }
		public StatusEnum ClientStatus { get; set; }
		public String SignatureVersion { get; set; }
		public Guid? GroupID { get; set; }
		public String SignaturePath { get; set; }

		public string ServerAddress { get; set; }
		public bool ForceClientsToUseUpdatedServerAddress { get; set; }

		/// <summary>
		/// Strings start empty rather than null, except ServerAddress. CommandList is null until
		/// commands exist, and the status starts as Working.
		/// </summary>
		public MessageResponse()
		{
			this.PolicySummary = string.Empty;
			this.CommandList = null;
			this.ClientStatus = StatusEnum.Working;
			this.SignatureVersion = string.Empty;
			this.ServerAddress = null;
		}
	}
}
