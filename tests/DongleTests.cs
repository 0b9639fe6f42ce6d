namespace LicenseManager.Tests
{
    using System.Collections.Generic;
    using CodeMeter;
    using LicenseManager.Model;
    using Xunit;

    /// <summary>
    /// Which firm codes a dongle supports and which one an activation takes.
    /// </summary>
    public class DongleTests
    {
        private const uint FC1 = (uint)CMContainer.omFirmCodes.FirmCode_1;
        private const uint FC5 = (uint)CMContainer.omFirmCodes.FirmCode_5;
        private const uint FC6 = (uint)CMContainer.omFirmCodes.FirmCode_6;

        [Theory]
        [InlineData(0x02, new uint[] { FC1 }, FC1)]             // CM20
        [InlineData(0x03, new uint[] { FC1, FC6 }, FC6)]        // static virtual
        [InlineData(0x80, new uint[] { FC5 }, FC5)]             // CM40
        [InlineData(0x81, new uint[] { FC6 }, FC6)]             // mobile
        [InlineData(0x20, new uint[] { FC1, FC5, FC6 }, FC6)]   // other
        public void SupportedFirmCodes_ByBoxMask(ushort boxMask, uint[] supported, uint selected)
        {
            CMDongle dongle = new CMDongle(new CmBoxInfo { BoxMask = boxMask, SerialNumber = 1 });

            Assert.Equal(supported, dongle.SupportedFirmCodes);
            Assert.Equal(selected, dongle.SelectFirmCode(new List<uint> { FC1, FC5, FC6 }));
            Assert.Equal(0u, dongle.SelectFirmCode(new List<uint> { 4711 }));
        }

        [Fact]
        public void SelectFirmCode_TakesAvailableFirmCode_RemoteDongleSupportsOnlyThose()
        {
            CMDongle dongle = new CMDongle(new CmBoxInfo { BoxMask = 0x03, SerialNumber = 1 });
            dongle.AvailableFirmCodes = new List<uint> { FC1 };
            Assert.Equal(FC1, dongle.SelectFirmCode(new List<uint> { FC6, FC1 }));
            Assert.Equal(0u, dongle.SelectFirmCode(new List<uint> { FC6 }));

            CMServerDongle server = new CMServerDongle(new CmBoxInfo { BoxMask = 0x03, SerialNumber = 2 }, "server");
            server.AvailableFirmCodes = new List<uint> { FC5 };
            Assert.True(server.IsRemote());
            Assert.Equal("server (3-2)", server.Name);
            Assert.Equal(new List<uint> { FC5 }, server.SupportedFirmCodes);

            Assert.Equal(new List<uint> { FC5, FC6 }, new CMSoftKey(new CmBoxInfo { BoxMask = 0x02 }).SupportedFirmCodes);
        }
    }
}
