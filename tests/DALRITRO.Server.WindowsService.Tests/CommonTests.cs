using System;
using System.IO;
using DALRITRO.Server.Model;
using SC.Common;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
	public class CommonTests
	{
		[Fact]
		public void ValidateNotificationInfo_AcceptsAddressesAndRefusesAMalformedRecipient()
		{
			var info = new Notification();
			info.EmailNotification.SmtpServer.Port = 25;
			info.EmailNotification.EmailFormat.SenderEmail = "server@mail.example.com";
			// A leading space and ';'-separated addresses are accepted.
			info.EmailNotification.Recipients = " admin.x@example.com;ops@example.org";

			AppHelper.ValidateNotificationInfo(info);
			info.EmailNotification.Recipients = "admin@example.com;admin@@example.com";
			// One bad address fails the whole list, and the message names Recipients.
			var ex = Assert.ThrowsAny<Exception>(() => AppHelper.ValidateNotificationInfo(info));
			Assert.Contains("Recipients", ex.Message);
		}

		[Fact]
		public void GetServerAccount_ReadsPushInstallConfKeepingDefaultsForMissingKeys()
		{
			string file = Path.Combine(AppHelper.Path, "PushInstall.conf");
			// Only the user name is given, so the missing password comes back as "".
			File.WriteAllText(file, "<configuration><appSettings><add key=\"LocalProcessUserName\" value=\"svc\" /></appSettings></configuration>");
			try
			{
				string user, password;
				AppHelper.GetServerAccount(out user, out password);

				Assert.Equal("svc", user);
				Assert.Equal("", password);
			}
			finally
			{
				// Deleted even on failure, so other tests never read it.
				File.Delete(file);
			}
		}
	}
}
