using System.Data;
using System.Security.Cryptography;
using WorkerServiceACM_V5;
using Xunit;

namespace WorkerServiceACM_V5.Tests
{
    public class RuleTests
    {
        [Fact]
        public void ExtractValueFromDnTakesTheFirstValueOfTheKey()
        {
            Assert.Equal("1001", Worker.ExtractValueFromDn("cn=1001,ou=identities,dc=plasec", "cn"));
            Assert.Equal("R1", Worker.ExtractValueFromDn("ou=roles,CN=R1", "cn"));
            Assert.Equal(string.Empty, Worker.ExtractValueFromDn("ou=roles,dc=plasec", "cn"));
        }

        [Fact]
        public void TimestampsConvertBothWaysAndMalformedOnesGiveMinValue()
        {
            DateTime time = Worker.ConvertToDateTime("20240320100000Z");
            Assert.Equal(new DateTime(2024, 3, 20, 10, 0, 0), time);
            Assert.Equal("20240320100000Z", Worker.ConvertToString(time));
            Assert.Equal(DateTime.MinValue, Worker.ConvertToDateTime("2024-03-20 10:00"));
        }

        [Fact]
        public void MaxModifyTimestampOfAnEmptyTableIsTheYear2000()
        {
            var table = new DataTable();
            table.Columns.Add("modifyTimestamp", typeof(DateTime));
            Assert.Equal(new DateTime(2000, 1, 1), Worker.GetMaxModifyTimestampFromDataTable(table));
            table.Rows.Add(new DateTime(2024, 3, 20));
            table.Rows.Add(new DateTime(2023, 1, 1));
            Assert.Equal(new DateTime(2024, 3, 20), Worker.GetMaxModifyTimestampFromDataTable(table));
        }

        [Fact]
        public void LicenseValidatorRefusesAnotherDevicesLicenceAndMalformedOnes()
        {
            string deviceId = DeviceIdentifier.GetDeviceIdentifier();
            Assert.False(LicenseValidator.ValidateLicense("device=another-machine;users=0020", "c2lnbmF0dXJl", "a2V5", deviceId));
            Assert.Throws<FormatException>(() => LicenseValidator.ValidateLicense(deviceId + "0020", "not base64!", "a2V5", deviceId));
            Assert.ThrowsAny<CryptographicException>(() => LicenseValidator.ValidateLicense(deviceId + "0020", "c2lnbmF0dXJl", "a2V5", deviceId));
        }
    }
}
