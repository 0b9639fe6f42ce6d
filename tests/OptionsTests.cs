/*
 * Checks how CMMain keeps its options and activation codes in the registry, mostly by writing with
 * one CMMain and reading back with a fresh one. Codes are held as an XOR-encoded lmc value under
 * the machine key and the user key. Options sit under TestEnvironment.CONFIGURATION_KEY or under
 * the CodeMeter runtime's WIBU-SYSTEMS keys. xUnit builds a new instance per test and disposes it
 * afterwards, and both the constructor and Dispose clear the configuration and WIBU-SYSTEMS, so
 * each test starts from empty keys.
 */
namespace LicenseManager.Tests
{
    using System;
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Text;
    using System.Threading.Tasks;
    using LicenseManager.Model;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// The options and the activation codes that CMMain keeps in the registry (the window's Options and Start tabs).
    /// </summary>
    public class OptionsTests : IDisposable
    {
        private const string CODES_KEY = @"SOFTWARE\JALBETRA\common";
        private const string WIBU_KEY = @"SOFTWARE\WIBU-SYSTEMS";
        private const string WIBU_SERVER_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion";

        public OptionsTests()
        {
            TestEnvironment.ClearConfiguration();
            Registry.LocalMachine.DeleteSubKeyTree(WIBU_KEY, false);
        }

        public void Dispose()
        {
            TestEnvironment.ClearConfiguration();
            Registry.LocalMachine.DeleteSubKeyTree(WIBU_KEY, false);
        }

        /// <summary>
        /// Returns null when the value or its key is missing; integers come back boxed, which the
        /// equality checks against int literals rely on.
        /// </summary>
        private static object Configuration(string valueName)
        {
            return Registry.GetValue(TestEnvironment.CONFIGURATION_KEY, valueName, null);
        }

        private static byte[] Encode(string codes)
        {
            // XOR with 170 on each ASCII byte gives the form the lmc value is expected in;
            // applying it twice gives back the input.
            return Encoding.ASCII.GetBytes(codes).Select(b => (byte)(b ^ 170)).ToArray();
        }

        [Fact]
        public void ActivationCodes_SavedEncoded_MergedWithUserCodes_RemovedCodeGone()
        {
            CMMain model = new CMMain();
            model.AddActivationCode(new CMActivationCode("AAAAA-11111", true, null));
            model.AddActivationCode(new CMActivationCode("BBBBB-22222", false, null));
            // The expected value shows the stored format: each code is prefixed with F for a
            // favourite or a space otherwise and ends with a semicolon, with a space between
            // codes.
            Assert.Equal(Encode("FAAAAA-11111; BBBBB-22222;"), Registry.LocalMachine.OpenSubKey(CODES_KEY).GetValue("lmc"));

            // The user key holds one code of its own, not a favourite, and a duplicate of the
            // machine's second code.
            Registry.CurrentUser.CreateSubKey(CODES_KEY).SetValue("lmc", Encode(" CCCCC-33333; BBBBB-22222;"));
            CMMain reread = new CMMain();
            reread.GetActivationCodesFromRegistry();
            CMActivationCode[] codes = reread.CMContainers.Cast<CMActivationCode>().ToArray();
            // Machine codes come first, then the user code not already known. The duplicate
            // appears once, and only the machine's favourite flag is set.
            Assert.Equal(new[] { "AAAAA-11111", "BBBBB-22222", "CCCCC-33333" }, codes.Select(c => c.Name));
            Assert.Equal(new[] { true, false, false }, codes.Select(c => c.IsFavorite));

            // as MainVM.RemoveActivationCode
            reread.CMContainers.Remove(codes[1]);
            reread.SaveActivationCodesToRegistry();
            // Saving deletes the user-level value, yet a fresh model still reads CCCCC-33333, so
            // the saved list carries the merged codes without the removed one.
            Assert.Null(Registry.CurrentUser.OpenSubKey(CODES_KEY).GetValue("lmc"));
            CMMain third = new CMMain();
            third.GetActivationCodesFromRegistry();
            Assert.Equal(new[] { "AAAAA-11111", "CCCCC-33333" }, third.CMContainers.Select(c => c.Name));
        }

        [Fact]
        public void LicenseWarningPeriod_DefaultSetAndWrongValueReplaced()
        {
            CMMain model = new CMMain();
            // The period defaults to 14; a value that is not a number is replaced by 14 and
            // written back as an integer.
            Assert.Equal(14, model.GetLicenseWarningPeriod());
            Assert.True(model.SetLicenseWarningPeriod(30));
            Assert.Equal(30, model.GetLicenseWarningPeriod());

            Registry.SetValue(TestEnvironment.CONFIGURATION_KEY, "LicenseWarningPeriod", "no number");
            Assert.Equal(14, model.GetLicenseWarningPeriod());
            Assert.Equal(14, Configuration("LicenseWarningPeriod"));
        }

        [Fact]
        public void BaseProduct_AndShopViewerReadBackAsZero()
        {
            CMMain model = new CMMain();
            Assert.True(model.SetBaseProduct(100001));
            Assert.Equal(100001u, model.GetBaseProduct());
            Assert.False(model.StartAsShopViewer);

            // Setting the camob base product switches to shop viewer mode and makes GetBaseProduct
            // read 0; the mode persists, as a fresh model shows.
            Assert.True(model.SetBaseProduct(CMMain.CAMOB_BASE_PRODUCT));
            Assert.True(model.StartAsShopViewer);
            Assert.Equal(0u, model.GetBaseProduct());
            Assert.True(new CMMain().StartAsShopViewer);
        }

        [Fact]
        public void HCSBundleAndApiLists_RoundTripAndCadViewerRules()
        {
            CMMain model = new CMMain();
            // Two bundles are selected and one API option is cleared. The written bundle list
            // starts with base, and the API list holds only the cleared option.
            model.HCSBundleListOptions["solids"].IsSelected = true;
            model.HCSBundleListOptions["TDM"].IsSelected = true;
            model.HCSApiListOptions["-330000"].IsSelected = false;
            Assert.True(model.WriteHCSBundleListToRegistry(103000));
            Assert.True(model.WriteHCSApiListToRegistry());
            Assert.Equal("base,solids,TDM", Configuration("BundleList"));
            Assert.Equal("-330000", Configuration("ApiList"));

            CMMain reread = new CMMain();
            // A fresh model reads back the base product and the selections; with 103000 as the
            // base product, every bundle option is enabled.
            Assert.Equal(103000u, reread.ReadHCSBundleListFromRegistry());
            Assert.Equal(new[] { "solids", "TDM" }, reread.HCSBundleListOptions.Where(o => o.Value.IsSelected).Select(o => o.Key));
            Assert.Equal(new[] { false, true }, reread.HCSApiListOptions.Values.Select(o => o.IsSelected));
            Assert.True(reread.HCSBundleListOptions.Values.All(o => o.IsEnabled));

            // With 103002 as the base product, no bundle option and no API option is enabled.
            Assert.True(model.WriteHCSBundleListToRegistry(103002));
            Assert.Equal(103002u, reread.ReadHCSBundleListFromRegistry());
            Assert.False(reread.HCSBundleListOptions.Values.Any(o => o.IsEnabled) || reread.HCSApiListOptions.Values.Any(o => o.IsEnabled));

            // The camob base product is written as the single name camob and reads back as
            // DEFAULT_BASE_PRODUCT.
            Assert.True(model.WriteHCSBundleListToRegistry(CMMain.CAMOB_BASE_PRODUCT));
            Assert.Equal("camob", Configuration("BundleList"));
            Assert.Equal(CMMain.DEFAULT_BASE_PRODUCT, reread.ReadHCSBundleListFromRegistry());

            // The default, camob and 103002 base products require the bundle options to be reset;
            // 103000 leaves the API options alone.
            Assert.True(new[] { CMMain.DEFAULT_BASE_PRODUCT, CMMain.CAMOB_BASE_PRODUCT, 103002u }.All(model.HCSBundleListOptionsMustBeReset));
            Assert.False(model.HCSApiListOptionsMustBeReset(103000));
        }

        [Fact]
        public void LicenseClientSpecificServerAndClientInfo()
        {
            CMMain model = new CMMain();
            Assert.False(model.GetIsLicenseClient());
            // Becoming a licence client writes AccessLan as 1.
            Assert.True(model.SetIsLicenseClient(true));
            Assert.True(model.GetIsLicenseClient());
            Assert.Equal(1, Configuration("AccessLan"));

            Assert.False(model.GetIsSpecificServerUsed());
            Assert.True(model.SetIsSpecificServerUsed(true));
            Assert.True(model.GetIsSpecificServerUsed());
            // Turning the specific server off deletes the LicenseServer value, so the getter reads
            // false again.
            Assert.True(model.SetIsSpecificServerUsed(false));
            Assert.Null(Configuration("LicenseServer"));
            Assert.False(model.GetIsSpecificServerUsed());

            Assert.Equal(string.Empty, model.GetLicenseClientInfo());
            Assert.True(model.SetLicenseClientInfo("Room 3"));
            // A fresh model reads the client info back.
            Assert.Equal("Room 3", new CMMain().GetLicenseClientInfo());
        }

        [Fact]
        public async Task ServerSearchList_WrittenExtraRemoved_BroadcastSkipped()
        {
            // as CodeMeter's installer leaves it
            RegistryKey searchList = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion\ServerSearchList");
            // Three existing entries, so the test can see that SetServerListAsync removes entries.
            for (int i = 1; i <= 3; i++)
            {
                searchList.CreateSubKey("Server" + i).SetValue("Address", "old" + i);
            }

            CMMain model = new CMMain();
            // Setting a list that holds the broadcast address returns false. LicenseServer keeps
            // both addresses joined by a comma, the search list ends with two entries, and reading
            // it gives only alpha.
            Assert.False(await model.SetServerListAsync(new ObservableCollection<string> { "alpha", "255.255.255.255" }, true));
            Assert.Equal("alpha,255.255.255.255", Configuration("LicenseServer"));
            // opened again: under Mono, the model closing its handle on this key closes ours too
            Assert.Equal(2, Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion\ServerSearchList").GetSubKeyNames().Length);
            Assert.Equal(new[] { "alpha" }, model.GetServerSearchList());
        }

        [Fact]
        public void LicenseServerFlag_NeedsLicenseServerFeature()
        {
            // IsNetworkServer is switched on; with the older runtime version, that alone counts as
            // a running server.
            Registry.SetValue(WIBU_SERVER_KEY, "IsNetworkServer", 1);
            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WIBU-SYSTEMS\CodeMeter", "RuntimeVersion", "6.81");
            Assert.True(new CMMain().GetServerRunning());

            Registry.SetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WIBU-SYSTEMS\CodeMeter", "RuntimeVersion", "7.10a");
            // With the newer runtime version the server also needs LicenseServerInstalled. At 1 it
            // counts as running; at 0 it does not, and IsNetworkServer is reset to 0.
            Registry.SetValue(TestEnvironment.CONFIGURATION_KEY, "LicenseServerInstalled", 1);
            Assert.True(new CMMain().GetServerRunning());

            Registry.SetValue(TestEnvironment.CONFIGURATION_KEY, "LicenseServerInstalled", 0);
            Assert.False(new CMMain().GetServerRunning());
            Assert.Equal(0, Registry.GetValue(WIBU_SERVER_KEY, "IsNetworkServer", null));
        }
    }
}
