using System;
using System.Linq;
using System.Reflection;
using System.Xml;
using DALRITRO.Server.WindowsService;
using SC.Common.SCHelper;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
	public class ResourceTests
	{
		[Fact]
		public void Resources_AreEmbeddedUnderTheDesignerNamesAndFormat()
		{
			var missing = typeof(GlobalStrings).GetProperties(BindingFlags.Static | BindingFlags.NonPublic)
				.Where(p => p.PropertyType == typeof(string) && p.GetValue(null) == null)
				.Select(p => p.Name).ToList();
			Assert.Empty(missing);

			Assert.Equal("The client communication port is already in use by the process nginx.",
				string.Format(GlobalStrings.PortOccupied_Message, "nginx", "client communication"));

			// IISExpressHelper.StartIISExpress fills the template with the client path, web root, port and protocol.
			var config = new XmlDocument();
			config.LoadXml(string.Format(Resource.applicationhosttemplate, "/web/client", "/web", 8080, "http"));
			Assert.Equal("*:8080:", config.SelectSingleNode("//binding/@bindingInformation").Value);
		}

		[Fact]
		public void NotificationTemplates_ExistForEachAlertTypeTheSendersUse()
		{
			// NotificationSender reads EMAIL_NOTIFICATION_<(long)alert type>_SUBJECT/_CONTENT; each sender replaces its placeholders.
			var placeholders = new[]
			{
				new[] { "DATABASE_SIZE_LIMIT", "%DATABASE_SIZE%", "%DATABASE_MAX_SIZE%" },
				new[] { "MBAE_POLICY_ENABLED_CHANGED", "%POLICY_NAME%", "%PROTECTION_STATUS%" },
				new[] { "MELRETRO_Protection_Status_Changed", "%POLICY_NAME%", "%PROTECTION_STATUS%" },
				new[] { "SOLSALIX_Protection_Status_Changed", "%POLICY_NAME%", "%PROTECTION_STATUS%" },
				new[] { "MBAE_THREAT_DETECTED", "%THREAT_DETAILS%", "%TOTAL_COUNT%" },
				new[] { "MELRETRO_Threat_detected", "%THREAT_DETAILS%", "%TOTAL_COUNT%" },
				new[] { "SOLSALIX_Threat_detected", "%THREAT_DETAILS%", "%TOTAL_COUNT%" },
				new[] { "Client_push_install_or_uninstall", "%OPERATION%", "%CLIENT_NAME%" },
				new[] { "Server_address_changed", "%SERVER_ADDRESS_DETAILS%" },
				new[] { "Server_start" },
				new[] { "SOLSALIX_MELRETRO_Signature_Update_Failure", "%DAYS%" },
			};

			foreach (var alert in placeholders)
			{
				long number = Convert.ToInt64(Enum.Parse(typeof(AlertTypeEnum), alert[0]));
				string subject = GlobalStrings.ResourceManager.GetString("EMAIL_NOTIFICATION_" + number + "_SUBJECT", GlobalStrings.Culture);
				string content = GlobalStrings.ResourceManager.GetString("EMAIL_NOTIFICATION_" + number + "_CONTENT", GlobalStrings.Culture);
				Assert.False(string.IsNullOrEmpty(subject), alert[0] + " has no subject");
				Assert.True(content != null && alert.Skip(1).All(content.Contains), alert[0] + " content lacks its placeholders");
			}
		}
	}
}
