/*
 * Drives CMActivationCode and OM_WIBU against the local licence gateway that TestEnvironment
 * starts, and checks how CMAsset reads a ticket reply. In the gateway tests, the ticket check, the
 * activation and the return all end in the gateway's refusal. Those tests call
 * OM_WIBU.IsInternetAvailable before any gateway call; after that check,
 * omWebRequest.GatewayVersion reads 1901. The reply tests need no environment: AssetsOfReply
 * deserializes one fixed JSON reply, wraps each licence in a CMProductLicense and groups the
 * licences into assets by AssetID, and each test reads some of those assets. ContextFileTests also
 * uses License to build a single licence.
 */
namespace LicenseManager.Tests
{
    using System.Collections.Generic;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Web.Script.Serialization;
    using CodeMeter;
    using LicenseManager.Communication;
    using LicenseManager.Communication.Gateway_1901;
    using LicenseManager.Model;
    using LicenseManager.WIBU;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// Activation codes: checked, activated and returned against the refusing gateway stand-in,
    /// and a ticket's reply (as the gateway would send it) turned into licences and assets.
    /// </summary>
    public class ActivationCodeTests
    {
        /// <summary>
        /// Ticket behind every activation code built in this class; the local gateway refuses it
        /// with LCGW_ERROR_TICKETNOTFOUND, as the first test asserts.
        /// </summary>
        private const string TICKET = "ABCDE-FGHIJ-KLMNO-PQRST-UVWXY";

        [Fact]
        public async Task CheckActivationCode_RefusedByGateway_IsLoadedButNotValid()
        {
            // TestEnvironment clears the configuration, starts the gateway on a free port and
            // points ServerURI and InternetTestAdress at it; disposing it closes the gateway and
            // clears the configuration again.
            using (new TestEnvironment())
            {
                CMActivationCode code = new CMActivationCode(TICKET, false, null);
                int loadChanged = 0;
                code.LoadChanged += (s, e) => loadChanged++;

                // A refused check still completes the load. LoadChanged fires twice and IsLoaded
                // ends true; only IsValid and the empty asset list show the refusal. The gateway's
                // return code is kept in JsonTicketInformation, which must be cast to reach
                // ReturnMessage.
                await code.LoadActivationCodeAsync(null, null);

                Assert.Equal(2, loadChanged);
                Assert.True(code.IsLoaded);
                Assert.False(code.IsValid);
                Assert.Empty(code.Assets);
                Assert.Equal((uint)GatewayReturnCodes.LCGW_ERROR_TICKETNOTFOUND, ((JsonTicketInformation)code.JsonTicketInformation).ReturnMessage.ReturnCode);
            }
        }

        [Fact]
        public void InternetCheck_TestPageAnswers_NothingListening()
        {
            using (new TestEnvironment())
            {
                bool proxyRequired;
                // The test address answers, so the check succeeds with no proxy, and afterwards
                // the gateway version reads 1901.
                Assert.True(OM_WIBU.IsInternetAvailable(out proxyRequired, true, null, null));
                Assert.False(proxyRequired);
                Assert.Equal(1901, omWebRequest.GatewayVersion);

                // FreePort releases the port it finds, so nothing listens at this address and the
                // same check must report no internet.
                Registry.SetValue(TestEnvironment.CONFIGURATION_KEY, "InternetTestAdress", string.Format("http://127.0.0.1:{0}/", TestEnvironment.FreePort()));
                Assert.False(OM_WIBU.IsInternetAvailable(out proxyRequired, true, null, null));
            }
        }

        [Fact]
        public async Task ActivateAndReturn_OntoDongle_EndAtRefusal()
        {
            using (new TestEnvironment())
            {
                bool proxyRequired;
                // The result is not checked. The call runs before the activation, as in the
                // internet check test, which leaves the gateway version at 1901.
                OM_WIBU.IsInternetAvailable(out proxyRequired, true, null, null);
                CMActivationCode code = new CMActivationCode(TICKET, false, null);
                // A local dongle built from box info alone; DongleTests shows that this box mask
                // supports FirmCode_6, the firm code requested below.
                CMDongle dongle = new CMDongle(new CmBoxInfo { BoxMask = 3, SerialNumber = 1234567 });
                // toActivate offers only Activate and toReturn only Deactivate; the test expects
                // toReturn to still read as activated after its failed return.
                CMProductLicense toActivate = License(7, "hyperMILL [HM/A1/1/null]", JsonLicense.Action.Activate);
                CMProductLicense toReturn = License(8, "Module [M/A2/1/null]", JsonLicense.Action.Deactivate);
                List<object> states = new List<object>();
                // The UserState of each progress report is recorded in order, to show how far the
                // activation got.
                code.ProgressChanged += (s, e) => states.Add(e.UserState);

                // A nonzero result means failure. The recorded states show that the activation got
                // as far as requesting the remote context and then ended in Error, and the licence
                // stays unactivated.
                Assert.NotEqual(0, await code.ActivateAsync(new[] { toActivate }, dongle, (uint)CMContainer.omFirmCodes.FirmCode_6, null));
                Assert.False(toActivate.IsActivated);
                Assert.Equal(new object[] { ActivateLicenseState.Start, ActivateLicenseState.GettingRemoteContext, ActivateLicenseState.Error }, states);

                Assert.NotEqual(0, await code.ReturnAsync(new[] { toReturn }, dongle, (uint)CMContainer.omFirmCodes.FirmCode_6, null));
                Assert.True(toReturn.IsActivated);
            }
        }

        /// <summary>
        /// Builds one licence from a JsonLicense with no container types, so it carries only the
        /// id, the name and the action mask. The name must keep the bracket form Name
        /// [code/asset/quantity/IDs] that the model splits up, with null meaning no IDs.
        /// </summary>
        internal static CMProductLicense License(uint id, string name, JsonLicense.Action actions)
        {
            JsonLicense license = new JsonLicense { Id = id, Name = name, ActionMask = (uint)actions, CmContainerTypeIds = new uint[0] };
            return new CMProductLicense(license, new JsonCmContainerType[0]);
        }

        /// <summary>
        /// One successful reply (return code 0) with two container types and one ticket. Its nine
        /// licences fall into six assets, A1 to A6, by the second bracket field. CmContainer gives
        /// the box mask and serial a licence is activated on, in the same form as a container's
        /// InternalName in ContextFileTests.
        /// </summary>
        private const string TICKET_REPLY = @"{""ReturnMessage"":{""ReturnCode"":0},""Result"":{
            ""cmContainerTypes"":[{""Id"":1,""FirmCode"":6000143,""CmActId"":""1000""},{""Id"":2,""FirmCode"":101795}],
            ""tickets"":[{""Id"":""T1"",""tempBlocked"":false,""licenses"":[
                {""Id"":1,""Name"":""hyperMILL Classic [HMC/A1/3/IDS]"",""ItemId"":""I1"",""ActionMask"":1,""CmContainerTypeIds"":[1,2]},
                {""Id"":2,""Name"":""Module [M/A2/1/null]"",""ActionMask"":10,""CmContainerTypeIds"":[1],""CmContainer"":""3-1234567""},
                {""Id"":3,""Name"":""Withdrawn [W/A3/1/null]"",""ActionMask"":130,""CmContainerTypeIds"":[1],""CmContainer"":""3-1""},
                {""Id"":4,""Name"":""Old [O/A4/1/null]"",""ActionMask"":2,""CmContainerTypeIds"":[1],""CmContainer"":""3-4""},
                {""Id"":5,""Name"":""New [N/A4/1/null]"",""ActionMask"":1,""CmContainerTypeIds"":[1]},
                {""Id"":6,""Name"":""Replaced [R/A5/1/null]"",""ActionMask"":266,""CmContainerTypeIds"":[1],""CmContainer"":""3-5""},
                {""Id"":7,""Name"":""Replacement [R/A5/1/null]"",""ActionMask"":522,""CmContainerTypeIds"":[1],""CmContainer"":""3-6""},
                {""Id"":8,""Name"":""Twin [T/A6/1/null]"",""ActionMask"":1,""CmContainerTypeIds"":[1]},
                {""Id"":9,""Name"":""Twin [T/A6/1/null]"",""ActionMask"":1,""CmContainerTypeIds"":[1]}
            ]}]}}";

        /// <summary>
        /// The assets of the reply, built as OM_WIBU.LoadActivationCode builds them.
        /// </summary>
        private static Dictionary<string, CMAsset> AssetsOfReply()
        {
            // Each licence receives the whole list of container types, and its firm codes are
            // looked up there by CmContainerTypeIds.
            JsonTicketInformation reply = new JavaScriptSerializer().Deserialize<JsonTicketInformation>(TICKET_REPLY);
            // Owner for the assets only; it is never loaded, so the reply alone decides the
            // assets' state.
            CMActivationCode code = new CMActivationCode(TICKET, false, null);
            List<CMProductLicense> licenses = reply.Result.tickets.SelectMany(t => t.licenses)
                .Select(l => new CMProductLicense(l, reply.Result.cmContainerTypes)).ToList();
            // Licences that share an AssetID become one CMAsset, so A4, A5 and A6 each hold two
            // licences and the other assets one.
            return licenses.GroupBy(x => x.AssetID).ToDictionary(g => g.Key, g => new CMAsset(code, g.ToList()));
        }

        [Fact]
        public void TicketReply_NameWithCode_FillsAssetAndFirmCodes()
        {
            // A1 has one licence. From HMC/A1/3/IDS it takes NameCode HMC, quantity 3 and IDs IDS,
            // and it takes its Name from the text before the bracket.
            CMAsset asset = AssetsOfReply()["A1"];

            Assert.Equal("hyperMILL Classic", asset.Name);
            Assert.Equal("HMC", asset.NameCode);
            Assert.Equal(3u, asset.LicenseQuantity);
            Assert.Equal("IDS", asset.IDs);
            // Container type ids 1 and 2 are looked up in cmContainerTypes, which gives their firm
            // codes in the order of the ids.
            Assert.Equal(new uint[] { 6000143, 101795 }, asset.FirmCodes);
            Assert.True(asset.CanActivate);
            Assert.False(asset.CanUpdate || asset.CanReturn || asset.IsActivated || asset.MustBeReturned);
            // With only activation offered and nothing activated, the asset counts as closed, and
            // ActivatedTo is an empty string rather than null.
            Assert.True(asset.IsClosed);
            Assert.Equal(string.Empty, asset.ActivatedTo);
        }

        [Fact]
        public void TicketReply_ActionMask_DecidesActivatedReturnAndConfirm()
        {
            Dictionary<string, CMAsset> assets = AssetsOfReply();

            // A2 has a CmContainer and a mask that offers a return, so it reads as activated on
            // 3-1234567 and open; its null IDs field reads back as an empty string.
            CMAsset unconfirmed = assets["A2"];
            Assert.True(unconfirmed.IsActivated && unconfirmed.CanReturn);
            Assert.False(unconfirmed.CanActivate || unconfirmed.IsClosed);
            Assert.Equal("3-1234567", unconfirmed.ActivatedTo);
            Assert.Equal(string.Empty, unconfirmed.IDs);

            // A3's mask marks it as one that must be returned. Returning stays allowed, while
            // activating and updating do not.
            CMAsset withdrawn = assets["A3"];
            Assert.True(withdrawn.MustBeReturned && withdrawn.CanReturn);
            Assert.False(withdrawn.CanActivate || withdrawn.CanUpdate);
        }

        [Fact]
        public void TicketReply_TwoLicensesOfOneAsset_UpdateReplaceOrIgnored()
        {
            Dictionary<string, CMAsset> assets = AssetsOfReply();

            // A4 pairs an activated licence (id 4, on 3-4) with an unactivated one (id 5). The
            // asset can be updated and activated, and it takes its Name from the new licence and
            // ActivatedTo from the old one. The two getters return each licence.
            CMAsset update = assets["A4"];
            Assert.True(update.CanUpdate && update.CanActivate);
            Assert.Equal("New", update.Name);
            Assert.Equal("3-4", update.ActivatedTo);
            Assert.Equal(4, update.GetActiveLicense().LicenseId);
            Assert.Equal(5, update.GetLicenseToActivate().LicenseId);

            // A5 holds two licences, activated on 3-5 and 3-6. The Replacement licence wins for
            // Name and ActivatedTo, no update is offered, and the asset stays open.
            CMAsset replaced = assets["A5"];
            Assert.Equal("Replacement", replaced.Name);
            Assert.Equal("3-6", replaced.ActivatedTo);
            Assert.False(replaced.CanUpdate || replaced.IsClosed);

            // A6 holds two licences that differ only in their ids, and neither is activated, so
            // the asset gets no name and can be neither activated nor seen as activated.
            CMAsset twins = assets["A6"];
            Assert.Null(twins.Name);
            Assert.False(twins.CanActivate || twins.IsActivated);
        }
    }
}
