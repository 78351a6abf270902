using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Web.Services.Protocols;
using System.Xml.Linq;
using DALRITRO.Server.Business;
using DALRITRO.Server.Model;
using SC.Common;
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
        /// <summary>
        /// A rights mask of -1 has every bit set. The refused session below has only the
        /// ViewInformation bit.
        /// </summary>
        private readonly string _admin = Session.Current.CreateSession("Admin", new Guid("77070BBE-A6C4-47B3-A61E-DEC2156F298A"), -1, new List<Guid>(), "127.0.0.1");
        private readonly ClientGroupInfo _group = new ClientGroupInfo { ID = Guid.NewGuid(), GroupName = "G" };
        private readonly PolicyInfo _policy = new PolicyInfo { PolicyContent = new PolicyContentInfo { x_ID = Guid.NewGuid(), Name = "P", IsEnabled = true } };

        public InstallPackageTests()
        {
            string root = TestSupport.RepositoryRoot();
            // The copies overwrite, so a rerun into the same folders works.
            Directory.CreateDirectory(AppHelper.PackageTemplatePath);
            foreach (string file in Directory.GetFiles(Path.Combine(root, "src/PackageTemplate")))
            {
                File.Copy(file, Path.Combine(AppHelper.PackageTemplatePath, Path.GetFileName(file)), true);
            }
            foreach (string tool in new[] { "msi2xml.exe", "xml2msi.exe" })
            {
                string target = Path.Combine(AppHelper.Path, @"Tools\msi2xml\" + tool);
                File.Copy(Path.Combine(root, "stubs/msi2xml", tool), target, true);
                // The server runs these tools, so the copies need the execute bit.
                Process.Start("chmod", "755 \"" + target + "\"").WaitForExit();
            }
            // The package reads the policy from the cache by its ID.
            PolicyCache.Current.ModifyPolicyInCache(_policy.PolicyContent);
        }

        private byte[] Create(string sessionID, bool isSingleExeFile, bool isSingleMsiFile)
        {
            // The last four flags come out in coreinst.xml as NoStartMenuIcon 1, EnableSOLSALIX 1,
            // EnableMBAE 0 and EnableMELRETRO 0.
            return _service.CreateClientInstallPackage(sessionID, isSingleExeFile, isSingleMsiFile, _policy, _group, true, true, false, false);
        }

        /// <summary>
        /// Unzips the package into a new folder and returns it.
        /// </summary>
        private static string Unzip(byte[] package)
        {
            // A fresh folder per call keeps the files of one package apart from another's.
            string folder = Path.Combine(AppHelper.TempPath, Guid.NewGuid().ToString("N"));
            WinZip.Decompress(package, folder);
            return folder;
        }

        private static string Setting(string file, string key)
        {
            // Single fails the test when the key is missing or is given twice.
            return XDocument.Load(file).Descendants("add").Single(e => (string)e.Attribute("key") == key).Attribute("value").Value;
        }

        [Fact]
        public void LooseFiles_ZipHoldsThePolicyAndTheSettingsAsked()
        {
            string folder = Unzip(Create(_admin, false, false));
            // The single exe carries these same 16 files as resources.
            Assert.Equal(16, Directory.GetFiles(folder).Length);
            string coreinst = Path.Combine(folder, "coreinst.xml"), scComm = Path.Combine(folder, "SCComm.xml");
            Assert.Equal(new[] { "1", "1", "0", "0" }, new[] { "NoStartMenuIcon", "EnableSOLSALIX", "EnableMBAE", "EnableMELRETRO" }.Select(key => Setting(coreinst, key)));
            Assert.Equal(_group.ID.ToString(), Setting(scComm, "Group"));
            Assert.Equal(_policy.PolicyContent.x_ID.ToString(), Setting(scComm, "Policy"));
            Assert.Contains(_policy.PolicyContent.x_ID.ToString(), File.ReadAllText(Path.Combine(folder, "policy.xml")));
            Assert.True(File.Exists(Path.Combine(folder, "solsalix.check.database")));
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
            string folder = Unzip(Create(_admin, true, false));
            // The exe opens as an archive of its resources. The package files come out under
            // CUSTOM with upper-cased names.
            WinZip.Decompress(Path.Combine(folder, "ClientSetup.exe"), Path.Combine(folder, "resources"));
            Assert.Equal(16, Directory.GetFiles(Path.Combine(folder, "resources/CUSTOM")).Length);
            Assert.Equal(_group.ID.ToString(), Setting(Path.Combine(folder, "resources/CUSTOM/SCCOMM.XML"), "Group"));
        }

        [Fact]
        public void SingleMsi_TheRebuiltMsiHoldsThePolicyAndTheSettingsAsked()
        {
            string folder = Unzip(Create(_admin, false, true));
            string msi = Path.Combine(folder, "msi");
            WinZip.Decompress(Path.Combine(folder, "ClientSetup.msi"), msi);
            // Inside the msi the files are stored under these key names. The checks match the ones
            // made on the loose files.
            string coreinst = Path.Combine(msi, "_DD152D40409E4F99B820C50FB39945D9"), scComm = Path.Combine(msi, "_D3FC1778667340D8BE3DE31EE267767B");
            Assert.Equal(new[] { "1", "1", "0", "0" }, new[] { "NoStartMenuIcon", "EnableSOLSALIX", "EnableMBAE", "EnableMELRETRO" }.Select(key => Setting(coreinst, key)));
            Assert.Equal(_group.ID.ToString(), Setting(scComm, "Group"));
            Assert.Equal(_policy.PolicyContent.x_ID.ToString(), Setting(scComm, "Policy"));
            Assert.Contains(_policy.PolicyContent.x_ID.ToString(), File.ReadAllText(Path.Combine(msi, "_AC60DE5211F24CDCBF74827E68EB4672")));
            // The stored version file holds the display form of the database version.
            Assert.Equal(SCHelper.GetSignatureDisplayVersion(AppHelper.DatabaseVersion), File.ReadAllText(Path.Combine(msi, "_8E735250C5EB498196FF19529F7BF3F2")));
        }
    }
}
