using System;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using DALRITRO.Server.Model;
using SC.Common.Collections;
using SC.Common.SCHelper;
using Xunit;

namespace DALRITRO.Server.WindowsService.Tests
{
    public class PermissionTests
    {
        private static readonly FunctionEnum[] AllFunctions = Enum.GetValues(typeof(FunctionEnum)).Cast<FunctionEnum>().ToArray();

        [Fact]
        public void MinusOneAndThePowerUserMaskGrantEveryRightAndNoMaskGrantsNone()
        {
            var everyRight = new AdminPermission(-1);
            var powerUser = new AdminPermission(AdminPermissionTemplate.PowerUser.Permission);
            var none = new AdminPermission();

            Assert.All(AllFunctions, f => Assert.True(everyRight.HasPermission(f)));
            Assert.All(AllFunctions, f => Assert.True(powerUser.HasPermission(f)));
            Assert.All(AllFunctions, f => Assert.False(none.HasPermission(f)));
        }

        [Fact]
        public void EachBitGrantsOnlyItsOwnFunction()
        {
            foreach (FunctionEnum granted in AllFunctions)
            {
                var permission = new AdminPermission(1L << (int)granted);
                Assert.All(AllFunctions, f => Assert.Equal(f == granted, permission.HasPermission(f)));
            }
        }

        [Fact]
        public void LicenceDictionaryComesBackFromXml()
        {
            var dictionary = new SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo>
            {
                { LicenseTypeEnum.DrabeRia3, new ProductLicenseInfo { ProductCode = "A", LocalSeatCount = 3 } },
                { LicenseTypeEnum.DrabeRiaRAPID, null }
            };
            var serializer = new XmlSerializer(typeof(SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo>));
            var writer = new StringWriter();
            serializer.Serialize(writer, dictionary);

            var copy = (SerializableDictionary<LicenseTypeEnum, ProductLicenseInfo>)serializer.Deserialize(new StringReader(writer.ToString()));

            Assert.Equal(2, copy.Count);
            Assert.Equal(3, copy[LicenseTypeEnum.DrabeRia3].LocalSeatCount);
            Assert.Equal("A", copy[LicenseTypeEnum.DrabeRia3].ProductCode);
            Assert.Null(copy[LicenseTypeEnum.DrabeRiaRAPID]);
        }
    }
}
