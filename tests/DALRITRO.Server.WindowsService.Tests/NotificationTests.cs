using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Web.Services.Protocols;
using Dapper;
using DALRITRO.Server.Business;
using DALRITRO.Server.DataAccess;
using DALRITRO.Server.Model;
using DALRITRO.Server.WindowsService.Notification_;
using SC.Common;
using SC.Common.Syslog;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// Notification settings, mails and syslog, against scdb_test. The SMTP server is the stand-in
    /// python3-aiosmtpd (Debian package), storing the mails it receives in a maildir.
    /// </summary>
    public class NotificationTests : IDisposable
    {
        private readonly SmtpStandIn _smtp = new SmtpStandIn();
        private readonly string _sessionID = Session.Current.CreateSession("Admin", Guid.NewGuid(), -1, new List<Guid>(), "127.0.0.1");
        private readonly SCWebService _service = new SCWebService();

        public void Dispose()
        {
            // Notifications off again for the other tests of the process and the next run.
            var off = new Notification();
            new BusinessFacade().SetNotificationInfo(off);
            NotificationEngine.Current.UpdateConfig(off);
            _smtp.Dispose();
        }

        [Fact]
        public void SetNotificationInfo_RefusesAnEmptyRecipientAndStoresAValidOne()
        {
            Notification info = Settings(null);
            // An empty recipient list is refused with a SoapException whose message names the
            // "Recipients" setting.
            SoapException fault = Assert.Throws<SoapException>(() => _service.SetNotificationInfo(_sessionID, info));
            Assert.Equal(string.Format(GlobalStrings.NotificationSettingEmpty_Message, "Recipients"), fault.Message);

            info = Settings("ops@example.com");
            _service.SetNotificationInfo(_sessionID, info);

            Notification back = _service.GetNotificationInfo(_sessionID);
            Assert.Equal("ops@example.com", back.EmailNotification.Recipients);
            // The service hands the password back encrypted with the session key, while the
            // business layer below stores and returns it in plain text.
            Assert.Equal("smtp#Pass1", new AESEncryption().Decrypt(back.EmailNotification.SmtpServer.Password, Key()));
            Notification stored = new BusinessFacade().GetNotificationInfo();
            Assert.Equal(_smtp.Port, stored.EmailNotification.SmtpServer.Port);
            // Read straight from the business layer, so it is the plain password the console's
            // encryption wrapped.
            Assert.Equal("smtp#Pass1", stored.EmailNotification.SmtpServer.Password);
        }

        [Fact]
        public void SendTestEmail_DeliversAMail()
        {
            Notification info = Settings("ops@example.com");
            // A unique prefix lets WaitForMail pick this test's mail out of the maildir.
            string prefix = "T" + Guid.NewGuid().ToString("N");
            info.EmailNotification.EmailFormat.SubjectPrefix = prefix;

            _service.SendTestEmail(_sessionID, info);

            string mail = _smtp.WaitForMail(prefix, TimeSpan.FromSeconds(10));
            Assert.Contains("Subject: " + prefix + " Test Email", mail);
            Assert.Contains("This is a test e-mail", mail);
        }

        [Fact]
        public void ThreatsReportedByAnAgent_ArriveBatchedInOneMail()
        {
            // A display cap of 100 keeps all three threats in one alert mail.
            var threshold = new ThreatDetectedThreshold { MinAlertInterval = 1, MaxEventDisplayedPerAlert = 100, TrunkPeriod = 3600, MaxAlertPerTrunk = 10 };
            _service.SetThreatDetectedThreshold(_sessionID, threshold, AlertProducts.SOLSALIX);
            Assert.Equal(1, _service.GetThreatDetectedThreshold(_sessionID, AlertProducts.SOLSALIX).MinAlertInterval);
            // Quarantined threats only: the agent's operation text may carry spaces.
            Notification info = Settings("ops@example.com", SC.Common.SCHelper.AlertTypeEnum.SOLSALIX_Threat_detected);
            info.AlertList[0].Parameters.Add(new Parameter { Name = "Quarantine", Value = "True" });
            _service.SetNotificationInfo(_sessionID, info);

            string threat = AddThreats("SOLSALIX", " Success ", 3);

            // One mail lists the whole batch (other tests' threats may share it, so all are shown).
            string mail = _smtp.WaitForMail(threat, TimeSpan.FromSeconds(90));
            Assert.Contains(threat + ".1", mail);
            Assert.Contains(threat + ".2", mail);
            Assert.Contains(threat + ".3", mail);
            // Exactly one mail names the batch, so the three threats were not split over several
            // alerts.
            Assert.Equal(1, _smtp.CountMails(threat));
        }

        [Fact]
        public void MelretroThreatsOfTwoBatches_ArriveInOneMailWithOneHeaderAndTheirCount()
        {
            var threshold = new ThreatDetectedThreshold { MinAlertInterval = 1, MaxEventDisplayedPerAlert = 100, TrunkPeriod = 3600, MaxAlertPerTrunk = 10 };
            _service.SetThreatDetectedThreshold(_sessionID, threshold, AlertProducts.MELRETRO);
            _service.SetNotificationInfo(_sessionID, Settings("ops@example.com", SC.Common.SCHelper.AlertTypeEnum.MELRETRO_Threat_detected));

            string first = AddThreats("MELRETRO", "Blocked", 2);
            string second = AddThreats("MELRETRO", "Blocked", 2);

            string mail = _smtp.WaitForMail(second, TimeSpan.FromSeconds(90));
            Assert.Contains(first + ".1", mail);
            // Only table lines hold tabs: one header row and then one row per threat.
            string[] rows = mail.Split('\n').Where(line => line.Contains("\t")).ToArray();
            Assert.Single(rows, row => row.StartsWith("Time\tHostName"));
            // The count in the text excludes the header row, e.g. 4 tab lines give "detected 3
            // threat(s)".
            Assert.Contains("MELRETRO detected " + (rows.Length - 1) + " threat(s)", mail);
            // Gives a late second alert time to arrive before the count is taken.
            Thread.Sleep(3000);
            Assert.Equal(1, _smtp.CountMails(first));
        }

        /// <summary>
        /// An agent's batch of threats of the product (threat names "name.1" and on); returns the name.
        /// </summary>
        private static string AddThreats(string product, string operation, int count)
        {
            Guid clientID = Guid.NewGuid();
            string threat = "Trojan." + clientID.ToString("N");
            using (var connection = DataAccessHelper.OpenConnection())
            {
                connection.Execute("INSERT INTO \"ClientInfo\" (\"x_ID\", \"HostName\", \"GroupID\", \"x_PolicyID\") VALUES (@clientID, 'pc-threat', " +
                    "'484C2AD5-9588-44E8-9739-5EF5A515F95F', 'B40FB42E-694C-46FC-B370-14AEE634654E')", new { clientID });
            }
            // The client and its logs are deleted even when BatchAddSecurityLog throws, so the
            // test database keeps no leftovers.
            try
            {
                // The cache is reloaded so the service knows the client row just inserted.
                ClientCache.Current.Reload();
                var logs = Enumerable.Range(1, count).Select(i => new ClientSecurityLogInfo
                {
                    Source = product, HostName = "pc-threat", IPAddress = "10.0.0." + i, Time = DateTime.Now,
                    ThreatName = threat + "." + i, Operation = operation, ObjectScanned = @"C:\bad" + i + ".exe"
                }).ToList();
                new SCClientService().BatchAddSecurityLog(clientID, logs);
            }
            finally
            {
                using (var connection = DataAccessHelper.OpenConnection())
                {
                    connection.Execute("DELETE FROM \"ClientSecurityLogInfo\" WHERE \"ClientID\" = @clientID; DELETE FROM \"ClientInfo\" WHERE \"x_ID\" = @clientID", new { clientID });
                }
            }
            return threat;
        }

        [Fact]
        public void OutOfDateSignatures_MakeTheAlertArrive()
        {
            Notification info = Settings("ops@example.com", SC.Common.SCHelper.AlertTypeEnum.SOLSALIX_MELRETRO_Signature_Update_Failure);
            string prefix = "S" + Guid.NewGuid().ToString("N");
            info.EmailNotification.EmailFormat.SubjectPrefix = prefix;
            info.AlertList[0].Parameters.Add(new Parameter { Name = "SignatureOutdated", Value = "3" });
            _service.SetNotificationInfo(_sessionID, info);

            // LastCheckSignatureTime is process-wide static state, so it is saved here and
            // restored in the finally block.
            DateTime? saved = AppHelper.LastCheckSignatureTime;
            // Ten days back exceeds the threshold of 3 set above, and the mail reports "10 days".
            AppHelper.LastCheckSignatureTime = DateTime.Now.AddDays(-10);
            try
            {
                // The main timer's step, with no signature information stored.
                typeof(SCWindowsService).GetMethod("SendSignaturesOutofDateNotification", BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(new SCWindowsService(), new object[] { DateTime.Now, null });
            }
            finally
            {
                AppHelper.LastCheckSignatureTime = saved;
            }

            string mail = _smtp.WaitForMail(prefix, TimeSpan.FromSeconds(15));
            Assert.Contains("Subject: " + prefix + " Signature outdated", mail);
            Assert.Contains("has not been updated for 10 days", mail);
        }

        [Fact]
        public void SyslogConfiguredAtStart_SendsLogLinesToTheServer()
        {
            // Port 0 lets the system choose a free loopback port.
            using (var listener = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                // "T" plus 12 hex digits gives a 13-character name that is unique to this run, so
                // lines from other tests can be told apart.
                string application = "T" + Guid.NewGuid().ToString("N").Substring(0, 12);
                _service.SetSyslogConfiguration(_sessionID, new SyslogConfiguration
                {
                    Enabled = true, ServerAddress = "127.0.0.1", Port = ((IPEndPoint)listener.Client.LocalEndPoint).Port,
                    Protocol = SyslogProtocol.Udp, PayloadFormat = SyslogPayloadFormat.Rfc3164, Facility = 1, Severity = 6, ApplicationName = application
                });
                try
                {
                    typeof(SCWindowsService).GetMethod("InitializeSysloggerForApplication", BindingFlags.Instance | BindingFlags.NonPublic)
                        .Invoke(new SCWindowsService(), null);
                    Logger.Instance.Info("syslog test line " + application);

                    // When nothing arrives within 10 s, Receive throws and the test fails instead
                    // of hanging.
                    listener.Client.ReceiveTimeout = 10000;
                    string line;
                    // Other log lines may reach the listener first, so they are skipped.
                    do
                    {
                        IPEndPoint from = null;
                        line = Encoding.UTF8.GetString(listener.Receive(ref from));
                    }
                    while (!line.Contains("syslog test line " + application));
                    // The priority is facility × 8 + severity = 1 × 8 + 6 = 14.
                    Assert.StartsWith("<14>", line);
                    Assert.Contains(" " + application + ": ", line);
                }
                finally
                {
                    // The stored configuration and the process-wide logger are both reset, so
                    // later tests do not send to this closed port.
                    _service.SetSyslogConfiguration(_sessionID, new SyslogConfiguration { Enabled = false, Port = 514, Facility = 1, Severity = 6, ApplicationName = "DALRITRO" });
                    SysLogger.Instance.Configure(1, 6, "DALRITRO", SyslogProtocol.Udp, 514, null, false, SyslogPayloadFormat.Rfc3164);
                }
            }
        }

        private byte[] Key()
        {
            // The key is derived from the session ID, so only this session can decrypt passwords
            // encrypted with it.
            return new Hash().SHA1AlgorithmWithSalt(_sessionID);
        }

        /// <summary>
        /// Enabled settings pointing at the stand-in, the password encrypted with the session key as the console sends it.
        /// </summary>
        private Notification Settings(string recipients, params SC.Common.SCHelper.AlertTypeEnum[] alerts)
        {
            var info = new Notification { IsEnabled = true };
            info.EmailNotification.Recipients = recipients;
            info.EmailNotification.EmailFormat.SenderEmail = "server@example.com";
            info.EmailNotification.EmailFormat.SubjectPrefix = "Draberia Alert:";
            info.EmailNotification.SmtpServer.Server = "127.0.0.1";
            info.EmailNotification.SmtpServer.Port = _smtp.Port;
            // The console encrypts the password with the session key, and this does the same.
            info.EmailNotification.SmtpServer.Password = new AESEncryption().Encrypt("smtp#Pass1", Key());
            info.AlertList.AddRange(alerts.Select(a => new Alert { AlertType = (long)a, IsEnabled = true }));
            return info;
        }

        /// <summary>
        /// python3-aiosmtpd on a free loopback port, storing mails in a new maildir.
        /// </summary>
        private sealed class SmtpStandIn : IDisposable
        {
            /// <summary>
            /// Each instance gets its own maildir. xUnit creates a new instance per test, so mails
            /// from earlier tests never appear here.
            /// </summary>
            private readonly string _maildir = Path.Combine(Path.GetTempPath(), "smtp-" + Guid.NewGuid().ToString("N"));
            private readonly Process _process;

            public SmtpStandIn()
            {
                Port = TestSupport.FreePort();
                _process = TestSupport.StartStandIn(new ProcessStartInfo("/usr/bin/python3",
                    $"-m aiosmtpd -n -l 127.0.0.1:{Port} -c aiosmtpd.handlers.Mailbox {_maildir}") { UseShellExecute = false }, "127.0.0.1", Port);
            }

            public int Port { get; }

            public string WaitForMail(string text, TimeSpan timeout)
            {
                // Polls every 200 ms until the deadline and then throws TimeoutException.
                DateTime end = DateTime.Now + timeout;
                while (DateTime.Now < end)
                {
                    string mail = Mails().FirstOrDefault(m => m.Contains(text));
                    if (mail != null)
                    {
                        return mail;
                    }
                    Thread.Sleep(200);
                }
                throw new TimeoutException("No mail with " + text);
            }

            public int CountMails(string text)
            {
                return Mails().Count(m => m.Contains(text));
            }

            public void Dispose()
            {
                // Waiting for exit ensures the port is released before the next test starts its
                // server.
                _process.Kill();
                _process.WaitForExit();
            }

            /// <summary>
            /// The received mails, a base64 body decoded.
            /// </summary>
            private IEnumerable<string> Mails()
            {
                // The Mailbox handler delivers into "new". The folder exists only after the first
                // mail, so before that there are no mails.
                string folder = Path.Combine(_maildir, "new");
                if (!Directory.Exists(folder))
                {
                    return new string[0];
                }
                return Directory.GetFiles(folder).Select(file =>
                {
                    string raw = File.ReadAllText(file);
                    // Head and body are separated by the first empty line, which is written with
                    // LF line endings.
                    int split = raw.IndexOf("\n\n");
                    string head = raw.Substring(0, split);
                    string body = raw.Substring(split + 2);
                    // The body is decoded with its line breaks removed, so assertions can match
                    // the plain text.
                    return head.Contains("Content-Transfer-Encoding: base64")
                        ? head + "\n\n" + Encoding.UTF8.GetString(Convert.FromBase64String(body.Replace("\n", "").Replace("\r", "")))
                        : raw;
                }).ToList();
            }
        }
    }
}
