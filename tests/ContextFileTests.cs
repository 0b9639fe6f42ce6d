/*
 * Reads a dongle's context file into a CMContextFile through CMMain.ReadContextFile and takes it
 * through the file-based update against the local gateway. WriteContextFile writes a new randomly
 * named file in the temp folder on each call, so each read uses a fresh file. The reading test
 * checks the box info, then checks that a container already in CMContainers or a missing file
 * yields null. The second test checks that a refusing gateway neither adds the file nor writes an
 * update file beside it.
 */
namespace LicenseManager.Tests
{
    using System.IO;
    using System.Threading.Tasks;
    using LicenseManager.Communication.Gateway_1901;
    using LicenseManager.Model;
    using LicenseManager.WIBU;
    using Xunit;

    /// <summary>
    /// The file-based update of a dongle on another machine through its context file (*.WibuCmRaC).
    /// </summary>
    public class ContextFileTests
    {
        /// <summary>
        /// Each box field is one key=value line under [CmContainer]. Each public key is split over
        /// numbered entries, which the reader joins in order as hex, as the byte assertions below
        /// show.
        /// </summary>
        private static string WriteContextFile()
        {
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName() + ".WibuCmRaC");
            File.WriteAllText(path, "[CmContainer]\nBoxMask=3\nSerialNumber=1234567\nMajorVersion=2\nMinorVersion=7\nBoxKeyId=5\nUserKeyId=6\n"
                + "BoxPublicKey01=0A0B\nBoxPublicKey02=0C0D0E\nSerialPublicKey01=1F\nSerialPublicKey02=2F3F\n");
            return path;
        }

        [Fact]
        public void ReadContextFile_BoxInfoFromFile_KnownContainerAndMissingFileGiveNull()
        {
            CMMain model = new CMMain();
            string errorMessage;
            CMContextFile contextFile = model.ReadContextFile(WriteContextFile(), out errorMessage);

            // InternalName is the box mask, a dash and the serial number, the same form as
            // CmContainer in a ticket reply.
            Assert.Null(errorMessage);
            Assert.Equal("3-1234567", contextFile.InternalName);
            Assert.Equal(new object[] { (ushort)3, 1234567u, (byte)2, (byte)7, (ushort)5, (ushort)6 },
                new object[] { contextFile.BoxInfo.BoxMask, contextFile.BoxInfo.SerialNumber, contextFile.BoxInfo.MajorVersion, contextFile.BoxInfo.MinorVersion, contextFile.BoxInfo.BoxKeyId, contextFile.BoxInfo.UserKeyId });
            Assert.Equal(new byte[] { 0x0A, 0x0B, 0x0C, 0x0D, 0x0E }, contextFile.BoxInfo.BoxPublicKey);
            Assert.Equal(new byte[] { 0x1F, 0x2F, 0x3F }, contextFile.BoxInfo.SerialPublicKey);

            model.CMContainers.Add(contextFile);
            // A second file for a container already in CMContainers gives null and no error
            // message; a missing file gives null with an error message.
            Assert.Null(model.ReadContextFile(WriteContextFile(), out errorMessage));
            Assert.Null(errorMessage);

            Assert.Null(model.ReadContextFile(Path.Combine(Path.GetTempPath(), "missing.WibuCmRaC"), out errorMessage));
            Assert.NotNull(errorMessage);
        }

        [Fact]
        public async Task AddAndActivateOntoContextFile_RefusedByGateway()
        {
            using (new TestEnvironment())
            {
                bool proxyRequired;
                OM_WIBU.IsInternetAvailable(out proxyRequired, true, null, null);
                CMMain model = new CMMain();
                string errorMessage;
                CMContextFile contextFile = model.ReadContextFile(WriteContextFile(), out errorMessage);

                // The refused addition returns nonzero and leaves the file out of CMContainers.
                Assert.NotEqual(0, await model.AddContextFile(contextFile));
                Assert.DoesNotContain(contextFile, model.CMContainers);

                CMProductLicense license = ActivationCodeTests.License(7, "hyperMILL [HM/A1/1/null]", JsonLicense.Action.Activate);
                CMActivationCode code = new CMActivationCode("ABCDE-FGHIJ-KLMNO-PQRST-UVWXY", false, null);
                // When the gateway refuses an activation onto a context file, the result is
                // ClientError. No update file path is set, and no .WibuCmRaU file is written next
                // to the context file.
                Assert.Equal((int)JsonReturnType.ClientError, await code.ActivateAsync(new[] { license }, contextFile, (uint)CMContainer.omFirmCodes.FirmCode_6, null));
                Assert.False(license.IsActivated);
                Assert.Equal(string.Empty, contextFile.UpdateFilePath);
                Assert.False(File.Exists(Path.ChangeExtension(contextFile.FilePath, ".WibuCmRaU")));
            }
        }
    }
}
