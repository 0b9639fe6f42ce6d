/*
 * Checks how CMDongle, CMServerDongle and CMSoftKey derive their supported firm codes, and how
 * SelectFirmCode picks one of the firm codes it is offered. It also checks how CMAsset and
 * CMClientAccessInfo read the CodeMeter runtime's box entry and network info structures. Once
 * AvailableFirmCodes is set, selection is limited to it, and for a server dongle it becomes the
 * supported list. The loading test runs CMMain.LoadDonglesAsync on a dongle added by hand, without
 * a TestEnvironment.
 */
namespace LicenseManager.Tests
{
    using System;
    using System.Collections.Generic;
    using System.Threading.Tasks;
    using CodeMeter;
    using LicenseManager.Model;
    using Xunit;

    /// <summary>
    /// Which firm codes a dongle supports and which one an activation takes.
    /// </summary>
    public class DongleTests
    {
        /// <summary>
        /// Constants, so that the firm codes can appear in the InlineData attribute arguments
        /// below.
        /// </summary>
        private const uint FC1 = (uint)CMContainer.omFirmCodes.FirmCode_1;
        private const uint FC5 = (uint)CMContainer.omFirmCodes.FirmCode_5;
        private const uint FC6 = (uint)CMContainer.omFirmCodes.FirmCode_6;

        /// <summary>
        /// Each case offers FC1, FC5 and FC6 in that order. The pick is FC6 whenever the box
        /// supports it, even where FC1 is also supported and offered first, and an unsupported firm
        /// code alone gives 0.
        /// </summary>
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
            // Available firm codes narrow the choice: this box mask supports FC6, but FC6 is not
            // available, so FC1 is picked, and FC6 offered alone gives 0.
            CMDongle dongle = new CMDongle(new CmBoxInfo { BoxMask = 0x03, SerialNumber = 1 });
            dongle.AvailableFirmCodes = new List<uint> { FC1 };
            Assert.Equal(FC1, dongle.SelectFirmCode(new List<uint> { FC6, FC1 }));
            Assert.Equal(0u, dongle.SelectFirmCode(new List<uint> { FC6 }));

            // A server dongle is remote and is named by its server, followed by the box mask and
            // serial in parentheses; it supports only its available firm codes.
            CMServerDongle server = new CMServerDongle(new CmBoxInfo { BoxMask = 0x03, SerialNumber = 2 }, "server");
            server.AvailableFirmCodes = new List<uint> { FC5 };
            Assert.True(server.IsRemote());
            Assert.Equal("server (3-2)", server.Name);
            Assert.Equal(new List<uint> { FC5 }, server.SupportedFirmCodes);

            // A soft key with the box mask that gives a dongle only FC1 supports FC5 and FC6
            // instead.
            Assert.Equal(new List<uint> { FC5, FC6 }, new CMSoftKey(new CmBoxInfo { BoxMask = 0x02 }).SupportedFirmCodes);
        }

        [Fact]
        public async Task LoadDongles_UnderStandIn_LoadedWithoutLicences()
        {
            CMMain model = new CMMain();
            CMDongle dongle = new CMDongle(new CmBoxInfo { BoxMask = 0x80, SerialNumber = 3 });
            model.CMContainers.Add(dongle);
            int loadChanged = 0;
            dongle.LoadChanged += (s, e) => loadChanged++;

            // Loading raises LoadChanged once and leaves the dongle loaded with no assets and no
            // available firm codes; TurnOffDongleLEDs is expected to return without throwing.
            await model.LoadDonglesAsync();
            model.TurnOffDongleLEDs();

            Assert.True(dongle.IsLoaded);
            Assert.Equal(1, loadChanged);
            Assert.Empty(dongle.Assets);
            Assert.Empty(dongle.AvailableFirmCodes);
        }

        [Fact]
        public void BoxEntryAndClientAccess_AsTheRuntimeGivesThem()
        {
            // Each field of ExpirationTime carries over to the same field of ExpirationDate, and
            // the licence quantity is taken as given.
            CmBoxEntry2 entry = new CmBoxEntry2 { ProductCode = 100001, LicenseQuantity = 3 };
            entry.ExpirationTime = new CmTime { SecondsSince01_01_2000 = 1, Year = 2030, Month = 3, Day = 4, Hours = 5, Minutes = 6, Seconds = 7 };
            CMAsset asset = new CMAsset(entry);
            Assert.Equal(new DateTime(2030, 3, 4, 5, 6, 7), asset.ExpirationDate);
            Assert.Equal(3u, asset.LicenseQuantity);
            Assert.False(asset.IsExpired);

            // With this quantity flag set, LicenseQuantity reads 0 even though the entry holds 3,
            // and an expiration time left at its default gives DateTime.MinValue.
            CMAsset infinite = new CMAsset(new CmBoxEntry2 { LicenseQuantity = 3, LicenseQuantityFlags = 0x0400 });
            Assert.Equal(0u, infinite.LicenseQuantity);
            Assert.Equal(DateTime.MinValue, infinite.ExpirationDate);

            CmNetInfoUserExt netInfo = new CmNetInfoUserExt { AccessMode = 0x300, ClientAddress = "192.0.2.5" };
            // The computer name is read from the square brackets of the user-defined text, and the
            // note is the text before them, without the trailing space.
            netInfo.Credential.UserDefinedText = "Night shift [PC-17]";
            CMClientAccessInfo access = new CMClientAccessInfo(netInfo);
            Assert.Equal(CMAccessMode.StationShare, access.Mode);
            Assert.Equal("PC-17", access.ComputerName);
            Assert.Equal("Night shift", access.Note);
        }
    }
}
