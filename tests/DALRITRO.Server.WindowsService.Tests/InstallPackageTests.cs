using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common.SCHelper;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    /// <summary>
    /// The client install package (#17) in its three forms, through CreateClientInstallPackage, with the package
    /// template (src/PackageTemplate) and the msi2xml stand-ins put where the server reads and runs them.
    /// </summary>
    public class InstallPackageTests
    {
        private readonly SCWebService _service = new SCWebService();
        private readonly string _admin = Session.Current.CreateSession("Admin", new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A"), -1, new List<Guid>(), "127.0.0.1");
        private readonly ClientGroupInfo _group = new ClientGroupInfo { ID = Guid.NewGuid(), GroupName = "G" };
        private readonly PolicyInfo _policy = new PolicyInfo { PolicyContent = new PolicyContentInfo { x_ID = Guid.NewGuid(), Name = "P", IsEnabled = true } };

        public InstallPackageTests()
        {
            string root = AppDomain.CurrentDomain.BaseDirectory;
            while (!Directory.Exists(Path.Combine(root, "src/PackageTemplate")))
            {
                root = Path.GetDirectoryName(root.TrimEnd('/'));
            }
            Directory.CreateDirectory(AppHelper.PackageTemplatePath);
            foreach (string file in Directory.GetFiles(Path.Combine(root, "src/PackageTemplate")))
            {
                File.Copy(file, Path.Combine(AppHelper.PackageTemplatePath, Path.GetFileName(file)), true);
            }
            foreach (string tool in new[] { "msi2xml.exe", "xml2msi.exe" })
            {
                string target = Path.Combine(AppHelper.Path, @"Tools\msi2xml\" + tool);
                File.Copy(Path.Combine(root, "stubs/msi2xml", tool), target, true);
                Process.Start("chmod", "755 \"" + target + "\"").WaitForExit();
            }
            PolicyCache.Current.ModifyPolicyInCache(_policy.PolicyContent);
        }

        private byte[] Create(string sessionID, bool isSingleExeFile, bool isSingleMsiFile)
        {
            return _service.CreateClientInstallPackage(sessionID, isSingleExeFile, isSingleMsiFile, _policy, _group, true, true, false, false);
        }

        private static string Setting(ZipArchiveEntry file, string key)
        {
            using (Stream stream = file.Open())
            {
                return XDocument.Load(stream).Descendants("add").Single(e => (string)e.Attribute("key") == key).Attribute("value").Value;
            }
        }

        [Fact]
        public void LooseFiles_ZipHoldsThePolicyAndTheSettingsAsked()
        {
            using (var zip = new ZipArchive(new MemoryStream(Create(_admin, false, false))))
            {
                Assert.Equal(16, zip.Entries.Count);
                ZipArchiveEntry coreinst = zip.GetEntry("coreinst.xml"), scComm = zip.GetEntry("SCComm.xml");
                Assert.Equal(new[] { "1", "1", "0", "0" }, new[] { "NoStartMenuIcon", "EnableSOLSALIX", "EnableMBAE", "EnableMELRETRO" }.Select(key => Setting(coreinst, key)));
                Assert.Equal(_group.ID.ToString(), Setting(scComm, "Group"));
                Assert.Equal(_policy.PolicyContent.x_ID.ToString(), Setting(scComm, "Policy"));
                Assert.Contains(_policy.PolicyContent.x_ID.ToString(), new StreamReader(zip.GetEntry("policy.xml").Open()).ReadToEnd());
                Assert.NotNull(zip.GetEntry("solsalix.check.database"));
            }
        }

        [Fact]
        public void AnAdminWithoutTheRightIsRefused()
        {
            string noRight = Session.Current.CreateSession("viewer", Guid.NewGuid(), 1L << (int)FunctionEnum.ViewInformation, new List<Guid>(), "127.0.0.1");
            Assert.Throws<SoapException>(() => Create(noRight, false, false));
        }

        [Fact]
        public void SingleExe_EmbedsEveryFileAsAResource()
        {
            using (var zip = new ZipArchive(new MemoryStream(Create(_admin, true, false))))
            using (var exe = new ZipArchive(zip.GetEntry("ClientSetup.exe").Open()))
            {
                Assert.Equal(16, exe.Entries.Count);
                Assert.Equal(_group.ID.ToString(), Setting(exe.GetEntry("CUSTOM/SCCOMM.XML"), "Group"));
            }
        }

        [Fact]
        public void SingleMsi_RunsMsi2xmlInTheTempFolder()
        {
            string msi = _service.CreateClientInstallPackage(false, true, _policy, _group.ID, true, true, false, false).Single();
            Assert.Equal("ClientSetup.msi", Path.GetFileName(msi));
            Assert.True(File.Exists(Path.ChangeExtension(msi, ".xml")));
        }
    }
}
