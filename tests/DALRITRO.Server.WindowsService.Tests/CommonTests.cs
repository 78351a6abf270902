using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Security.Cryptography;
using DALRITRO.Server.Model;
using SC.Common;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
	public class CommonTests
	{
		[Fact]
		public void CompareVersionAutoPadding_LooksAtThreeNumbersAndPadsMissingOnes()
		{
			Assert.Equal(0, Utility.CompareVersionAutoPadding("1.2", "1.2.0.7"));
			Assert.True(Utility.CompareVersionAutoPadding("1.10.0", "1.9.5") > 0);
			Assert.True(Utility.CompareVersionAutoPadding("10.50.1600", "10.50.2500.0") < 0);
		}

		[Fact]
		public void CompareSignatureVersion_ComparesNumbersAndTakesAMissingVersionAsOldest()
		{
			Assert.True(Utility.CompareSignatureVersion("1.0.100", "1.0.99") > 0);
			Assert.Equal(0, Utility.CompareSignatureVersion("v1.2", "1.2.0"));
			Assert.True(Utility.CompareSignatureVersion("2024.05.13.01", null) > 0);
			Assert.True(Utility.CompareSignatureVersion("install failed", "1.0") < 0);
		}

		[Fact]
		public void ValidateNotificationInfo_AcceptsAddressesAndRefusesAMalformedRecipient()
		{
			var info = new Notification();
			info.EmailNotification.SmtpServer.Port = 25;
			info.EmailNotification.EmailFormat.SenderEmail = "server@mail.example.com";
			info.EmailNotification.Recipients = " admin.x@example.com;ops@example.org";

			AppHelper.ValidateNotificationInfo(info);
			info.EmailNotification.Recipients = "admin@example.com;admin@@example.com";
			var ex = Assert.ThrowsAny<Exception>(() => AppHelper.ValidateNotificationInfo(info));
			Assert.Contains("Recipients", ex.Message);
		}

		[Fact]
		public void AESEncryption_RoundTripsOnlyWithTheSameSessionKey()
		{
			byte[] key = new Hash().SHA1AlgorithmWithSalt("session-1");
			string cipher = new AESEncryption().Encrypt("p@ss wörd", key);

			Assert.NotEqual("p@ss wörd", cipher);
			Assert.Equal("p@ss wörd", new AESEncryption().Decrypt(cipher, new Hash().SHA1AlgorithmWithSalt("session-1")));
			string other;
			try
			{
				other = new AESEncryption().Decrypt(cipher, new Hash().SHA1AlgorithmWithSalt("session-2"));
			}
			catch (CryptographicException)
			{
				other = null;
			}
			Assert.NotEqual("p@ss wörd", other);
		}

		[Fact]
		public void DecryptConnectionString_GivesBackTheStoredPassword()
		{
			var stored = new SqlConnectionStringBuilder { DataSource = "db1", UserID = "sa", Password = new AESEncryption().Encrypt("secret") };

			SqlConnectionStringBuilder clear = ConfigFileHelper.DecryptConnectionString(stored);

			Assert.Equal("secret", clear.Password);
			Assert.Equal("db1", clear.DataSource);
		}

		[Fact]
		public void GetServerAccount_ReadsPushInstallConfKeepingDefaultsForMissingKeys()
		{
			string file = Path.Combine(AppHelper.Path, "PushInstall.conf");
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
				File.Delete(file);
			}
		}

		[Fact]
		public void ConfigFileHelper_SetAppSettingIsOnDiskAtOnce()
		{
			string file = Path.GetTempFileName();
			try
			{
				File.WriteAllText(file, "<configuration><appSettings /></configuration>");
				new ConfigFileHelper(file, true).SetAppSetting("Group", "g1");

				var saved = new Dictionary<string, string> { { "Group", null } };
				new ConfigFileHelper(file, true).GetAppSettings(saved);
				Assert.Equal("g1", saved["Group"]);
			}
			finally
			{
				File.Delete(file);
			}
		}

		[Fact]
		public void ServiceConfigFileHelper_KeepsTheConsoleSessionTimeoutInTheServiceConfig()
		{
			string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
			Directory.CreateDirectory(folder);
			try
			{
				File.WriteAllText(Path.Combine(folder, "DALRITRO.Server.WindowsService.exe.config"), "<configuration><appSettings /></configuration>");
				var helper = new ServiceConfigFileHelper(folder);
				int before = helper.GetConsoleSessionTimeout();

				helper.SetConsoleSessionTimeout(600);

				Assert.Equal(1800, before);
				Assert.Equal(600, new ServiceConfigFileHelper(folder).GetConsoleSessionTimeout());
			}
			finally
			{
				Directory.Delete(folder, true);
			}
		}
	}
}
