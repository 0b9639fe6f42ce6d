/*
 * Reads CodeMeter containers through the CodeMeter Api, fills the program's dongle, asset and
 * activation-code model objects, and activates or returns licenses through a web gateway.
 * GetDongles and GetServers find local and network containers. LoadDongle then reads each
 * container's products, user data and, for server containers, the stations connected to them.
 * LoadActivationCode fetches ticket data from the gateway and groups its licenses into assets.
 * ActivateLicense and ReturnLicense share updateLicenses, which runs remote context, gateway
 * update, writing the update and receipt in that order, reporting each step through the static
 * ProgressChanged event. Methods that use the Api create their own Api instance and sessions, so
 * the event is the only state they share.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LicenseManager.Model;
using System.Diagnostics;
using System.Net;
using System.ComponentModel;
using System.IO;
using CodeMeter;
using LicenseManager.Communication;
using Gateway_1901 = LicenseManager.Communication.Gateway_1901;

using LicenseManager.Helper;

namespace LicenseManager.WIBU
{
	/// <summary>
    /// This class provides data about the connected CodeMeter devices (dongles)
    /// </summary>
    static public class OM_WIBU
    {
        private const string URL_server = "https://lc.codemeter.com/YOUR_FIRM_CODE/gateways/";
		private const string URL_getTicketInformation = URL_server + "getTicketInformation.php";
		private const string URL_getLicenses = URL_server + "getLicenses.php";
		private const string URL_sendReceipt = URL_server + "sendReceipt.php";

		/// <summary>
		/// Numeric option values cast into the CodeMeter enum types. The access, box-list,
		/// box-content and info calls below pass them, and the Ctrl flags are OR-ed together, so
		/// several can be set at once.
		/// </summary>
		private const CmAccessOption AccessLocal = (CmAccessOption)0;
		private const CmAccessOption AccessLan = (CmAccessOption)1;
		private const CmAccess.Option CtrlNoUserLimit = (CmAccess.Option)0x00000100;
		private const CmAccess.Option CtrlForce = (CmAccess.Option)0x00010000;
		private const CmAccess.Option CtrlFlag80000 = (CmAccess.Option)0x00080000;
		private const CmGetBoxesOption BoxesAll = (CmGetBoxesOption)0;
		private const CmGetBoxesOption BoxesDongles = (CmGetBoxesOption)1;
		private const CmGetBoxesOption BoxesSoftkeys = (CmGetBoxesOption)4;
		private const CmGetBoxContentsOption BoxContentsLicenses = (CmGetBoxContentsOption)3;
		private const CmGetInfoOption InfoUserData = (CmGetInfoOption)4;
		private const CmGetInfoOption InfoNetInfoUserExt = (CmGetInfoOption)22;
		private const CmGetInfoOption InfoProductEntry = (CmGetInfoOption)51;
		private const CmGetServersOption ServersAll = (CmGetServersOption)48;
		/// <summary>
		/// Compared against CmEntryData.Ctrl in LoadDongle: the first value marks a user-data entry
		/// holding the product's name text, the second an entry holding licensee data.
		/// </summary>
		private const uint CtrlProductCodeName = 1024;
		private const uint CtrlLicenseeToCompany = 65600;

		/// <summary>
		/// Raised at each step of ActivateLicense and ReturnLicense, the UserState names the step (ActivateLicenseState).
		/// </summary>
		static public event ProgressChangedEventHandler ProgressChanged;

		/// <summary>
		/// Sender is null because the class is static, and the progress percentage is always 0;
		/// listeners must read the step from UserState, which carries the ActivateLicenseState
		/// value.
		/// </summary>
		private static void raiseProgressChanged(ActivateLicenseState state)
		{
			ProgressChanged?.Invoke(null, new ProgressChangedEventArgs(0, state));
		}

		static public bool IsInternetAvailable(out bool proxyRequired)
		{
			// Shortcut that asks without forcing a new request and without proxy credentials.
			return IsInternetAvailable(out proxyRequired, false, null, null);
		}

		/// <summary>
		/// Checks the internet connection, the gateway version is recorded by omWebRequest.
		/// </summary>
		static public bool IsInternetAvailable(out bool proxyRequired, bool makeNewRequest, string user, string password)
		{
			return omWebRequest.IsInternetAvailable(out proxyRequired, makeNewRequest, user, password);
		}

		/// <summary>
        /// Searches connected Dongles and returns a list with all founded dongles.
        /// Additional the dongle-status are evaluated.
        /// </summary>
        /// <returns></returns>
        static public List<CMDongle> GetDongles()
        {
            // Trace output is indented for the whole search; the matching Unindent sits outside
            // the try, so the indent level stays balanced even when the search fails.
            Trace.WriteLine("OM_WIBU.GetDongles()");
            Trace.Indent();
            Stopwatch watch = Stopwatch.StartNew();
            
            List<CMDongle> dongles = new List<CMDongle>();
            try
            {
                Api api = new Api();
                CmAccess2 ac = new CmAccess2();
                // Only local access is used here, so network servers are not included; GetServers
                // handles those.
                ac.Ctrl = ac.Ctrl | CtrlFlag80000;
                ac.Ctrl = ac.Ctrl | CtrlNoUserLimit;
                HCMSysEntry sessionDefaultMC = api.CmAccess2(AccessLocal, ac);
                Trace.WriteLine(string.Format("OM_WIBU.GetDongles() dongles found in {0}ms", watch.ElapsedMilliseconds));

                CmBoxInfo[] cmDongles = api.CmGetBoxes(sessionDefaultMC, BoxesDongles);
                CmBoxInfo[] cmSoftkeys = api.CmGetBoxes(sessionDefaultMC, BoxesSoftkeys);
                // The session is released as soon as both box lists are read; the model objects
                // below are built only from the returned CmBoxInfo arrays.
                api.CmRelease(sessionDefaultMC);
                Trace.WriteLine(string.Format("OM_WIBU.GetDongles() {0} dongles and {1} softkeys found in {2}ms", cmDongles.Length, cmSoftkeys.Length, watch.ElapsedMilliseconds));

                // Hardware dongles are added first as CMDongle, then softkeys as CMSoftKey, so
                // callers get both kinds in one list with dongles before softkeys.
                foreach (CmBoxInfo cmDongle in cmDongles)
                {
                    CMDongle dongle = new CMDongle(cmDongle);
                    dongles.Add(dongle);
                }
				foreach (CmBoxInfo cmDongle in cmSoftkeys)
				{
					CMSoftKey dongle = new CMSoftKey(cmDongle);
					dongles.Add(dongle);
				}

			}
			catch (Exception e)
            {
                // On any failure the error is only traced and the list is still returned, either
                // empty or holding what was added before the exception.
                Trace.WriteLine("ERROR: Searching Dongles data not successfull.");
                Trace.Indent();
                TraceHelper.TraceException(e);
                Trace.Unindent();
            }
            watch.Stop();
            Trace.Unindent();
            Trace.WriteLine(string.Format("OM_WIBU.GetDongles() finished. Duration: {0}ms", watch.ElapsedMilliseconds));
            return dongles;
        }

        /// <summary>
        /// Load Assets in container
        /// </summary>
        /// <param name="dongle"></param>
        /// <returns></returns>
        static public Boolean LoadDongle(CMDongle dongle)
        {
            Trace.WriteLine(string.Format("OM_WIBU.GetDongleInfo({0})", dongle.Name));
            Stopwatch watch = Stopwatch.StartNew();
            
            // Both the container and its BoxInfo are required, because BoxInfo selects the box for
            // every CmGetBoxContents2 call below.
            if (dongle == null)
            {
                throw new ArgumentNullException("dongle");
            }
            if (dongle.BoxInfo == null)
            {
                throw new ArgumentException("Property \"boxInfo\" must be set to a valid value");
            }
            // Turns false when reading any single product, or the whole container, fails; partial
            // results stay in dongle.Assets either way.
            bool retVal = true;
            
            Api api = new Api();
            CmAccess2 ac = new CmAccess2();
            ac.Ctrl = ac.Ctrl | CtrlFlag80000;
            ac.Ctrl = ac.Ctrl | CtrlNoUserLimit;
            // Unlike GetDongles, this also sets CtrlForce on the container session.
            ac.Ctrl = ac.Ctrl | CtrlForce;

			// The container session is opened before the try and released after the catch, so it
			// is released both on success and after a caught error. Server containers are reached
			// over the LAN by name, all others locally.
			HCMSysEntry sessionMCBox;
            if (dongle is CMServerDongle)
            {
                Trace.WriteLine(string.Format("OM_WIBU.GetDongleInfo({0}). Dongle is server-dongle", dongle.Name));
                ac.Servername = ((CMServerDongle)dongle).ServerName;
                sessionMCBox = api.CmAccess2(AccessLan, ac);
            }
            else
                sessionMCBox = api.CmAccess2(AccessLocal, ac);
            

            try
            {
                CmGetBoxContentsOption getBoxContentsOption = BoxContentsLicenses;
                List<CmBoxEntry2> boxEntries = new List<CmBoxEntry2>();
                List<uint> availableFirmCodes = new List<uint>();
                // Each firm code in CMContainer.OM_FirmCodes is queried separately. Only codes
                // that return at least one entry are kept in AvailableFirmCodes, which the netInfo
                // loop below walks again.
                foreach (uint firmCode in CMContainer.OM_FirmCodes)
                {
                    CmBoxEntry2[] firmCodeEntries = api.CmGetBoxContents2(sessionMCBox, getBoxContentsOption, firmCode, dongle.BoxInfo);
                    if (firmCodeEntries != null && firmCodeEntries.Length > 0)
                    {
                        availableFirmCodes.Add(firmCode);
                        boxEntries.AddRange(firmCodeEntries);
                    }
                }
                dongle.AvailableFirmCodes = availableFirmCodes;
                foreach (CmBoxEntry2 boxEntry in boxEntries)
                {
                    // Entries with product code 0 are skipped and never become assets.
                    if (boxEntry.ProductCode != 0)
                    {
                        CMAsset asset = new CMAsset(boxEntry);                        

                        // Each product has its own try, so a failure on one product sets retVal to
                        // false and skips only that asset; the remaining products are still read.
                        try
                        {
                            // A second, product-level session is opened with the entry's firm
                            // code, product code and item reference, because product entry details
                            // and user data are read per product through CmGetInfo.
                            CmAccess2 ac2 = new CmAccess2();
                            ac2.Ctrl |= CtrlNoUserLimit;
                            ac2.Ctrl |= CtrlForce;
                            ac2.FirmCode = boxEntry.FirmCode;
                            ac2.ProductCode = boxEntry.ProductCode;
                            ac2.ProductItemReference = boxEntry.ProductItemRef;
                            HCMSysEntry sessionProductCode;
                            if (dongle is CMServerDongle)
                            {
                                ac2.Servername = ((CMServerDongle)dongle).ServerName;
                                sessionProductCode = api.CmAccess2(AccessLan, ac2);
                            }
                            else
                                sessionProductCode = api.CmAccess2(AccessLocal, ac2);

                            // Both results are read with "as" casts, so an unexpected result type
                            // becomes null and is handled by the null checks below rather than
                            // throwing.
                            CmBoxEntry2 boxEntry2 = api.CmGetInfo(sessionProductCode, InfoProductEntry) as CmBoxEntry2;
                            CmEntryData[] userData = api.CmGetInfo(sessionProductCode, InfoUserData) as CmEntryData[];
                            api.CmRelease(sessionProductCode);

                            if (boxEntry2 != null)
                            {
                                // Period
                                asset.MaintenancePeriod = ConvertFromCmTime(boxEntry2.MaintenancePeriodEnd);
                            }
                            // Only the first name entry is used for the asset; later name entries
                            // for the same product are only traced.
                            bool foundName = false;
                            if (userData != null)
                            {
                                foreach (CmEntryData ud in userData)
                                {
                                    if (ud.Ctrl == CtrlProductCodeName)
                                    {
                                        // DataLen is taken as a count of UTF-16 characters, so
                                        // twice that many bytes are decoded; for example, DataLen
                                        // 10 takes 20 bytes and yields 10 characters.
                                        string nameWithCode = Encoding.Unicode.GetString(ud.Data.Take((int)ud.DataLen * 2).ToArray());
                                        if (foundName)
                                        {
                                            Trace.WriteLine("More then one text for product found.");
                                            Trace.WriteLine(string.Format("   CMContainer: {0}, ProductCode: {1}, Value: \"{2}\"", dongle.Name, asset.ProductCode, nameWithCode));
                                        }
                                        else
                                        {
                                            asset.SetInfosFromNameWithCode(nameWithCode);
                                            foundName = true;
                                        }
                                    }
                                    else if (ud.Ctrl == CtrlLicenseeToCompany)
                                    {
                                        string companyWithAd = Encoding.ASCII.GetString(ud.Data.Take((int)ud.DataLen * 2).ToArray());
                                        companyWithAd = companyWithAd.Remove(0, 7).Trim('\0', '\"');
                                        if ("null" == companyWithAd) companyWithAd = "";
                                    }
                                }
                            }
                            // A product without any name entry is still added, with "-" as its
                            // name.
                            if (!foundName)
                            {
                                Trace.WriteLine("No Name for product found.");
                                Trace.WriteLine(string.Format("   CMContainer: {0}, ProductCode: {1}", dongle.Name, asset.ProductCode));
                                asset.Name = "-";
                            }

                            // The asset is added only after all its data has been read; when an
                            // exception occurs above, this line is not reached.
                            dongle.Assets.Add(asset);
                        }
                        catch (Exception exc)
                        {
                            retVal = false;
                            Trace.WriteLine("ERROR: Reading product data not successfull.");
                            Trace.Indent();
                            Trace.WriteLine(string.Format("CMContainer: {0}, ProductCode: {1}", dongle.Name, asset.ProductCode));
                            TraceHelper.TraceException(exc);
                            Trace.Unindent();
                        }
                    }
                }

				//									main server with licensing data	, netInfo Data, client adress
				// -----------------------------------------------------------------------------------------------------------------------------
				//client with license      	machineX.domain.local                                                        with IP 203.0.113.4
				//server with covering		main.domain.local			................................ netInfo Data case 1:  203.0.113.4  		
				//server without licensing	no.domain.local				............................... netInfo Data case 2


				//     why netInfo query
				// --------------------------------------------------
				// netInfo covers all cases
				// 
				// normal server access case
				//																master query

				// single access for local-server
				// ---------------------
				//	No netInfo entry

				// station share for local-server
				// ---------------------
				// netInfo entry with Client-Address=Server-Address

				// single access for server
				// ------------------
				//	No netInfo entry

				// station share for server with covering license for client
				// --------------------
				// netInfo entry with Client-Address = Server-Address

				// station share for server without covering license for client
				// --------------------
				// netInfo entry with Client-Address = Client-Address

				if (dongle is CMServerDongle) //active machine is server with licensing data
				{
					// Client access data is gathered only for server containers, with one LAN
					// session per firm code that had entries.
					foreach (uint firmCode in dongle.AvailableFirmCodes)
					{
						Stopwatch watch2 = Stopwatch.StartNew();
						CmAccess2 ac2 = new CmAccess2();
						ac2.Ctrl |= CtrlNoUserLimit;
						ac2.FirmCode = firmCode;
						ac2.Servername = ((CMServerDongle)dongle).ServerName;
						HCMSysEntry sessionNetinfo = api.CmAccess2(AccessLan, ac2);


						// get netInfo about connected stations
						CmNetInfoUserExt[] netInfos = api.CmGetInfo(sessionNetinfo, InfoNetInfoUserExt) as CmNetInfoUserExt[];
						if (netInfos != null)
						{
							foreach (CmNetInfoUserExt netInfo in netInfos)
							{
								//					C_Share					+			NoShare
								if (netInfo.AccessMode == 0x00000200 || netInfo.AccessMode == 0x00000300) //netInfo case 1
								{
									// collect license entries for netInfo
									// own product code and own product item refernce

									var licenseForNetinfo = dongle.Assets.Where(asset => asset.ProductItemRef == netInfo.ProductItemRef && asset.ProductCode == netInfo.ProductCode);
									// netInfo for server without licensing -> therefore not good
									if (licenseForNetinfo.Count() == 1)
									{
										CMAsset license = licenseForNetinfo.First();
										CMClientAccessInfo cai = new CMClientAccessInfo(netInfo);
										// add netInfo to licenseEntry only if no doubled entry with same IP
										if (cai.Mode != CMAccessMode.StationShare || !license.ClientAccessInfos.Any((x => ((x.Mode == CMAccessMode.StationShare) && (x.ClientAdress == cai.ClientAdress)))))
											license.ClientAccessInfos.Add(cai);
									}
								}
							}
						}
						// Each netInfo session is released before the next firm code opens its
						// own.
						api.CmRelease(sessionNetinfo);
						watch2.Stop();
						Trace.WriteLine(String.Format("OM_WIBU.GetDongleInfo({0}) Get ClientAccesses finished after {1}ms", dongle.Name, watch2.ElapsedMilliseconds));
					}
				}
			}
			catch (Exception e)
            {
                // A failure outside the per-product try also ends the netInfo loop; assets already
                // added stay on the dongle.
                retVal = false;
                Trace.WriteLine("ERROR: Reading dongle data not successfull.");
                Trace.Indent();
                Trace.WriteLine(string.Format("CMContainer: {0}", dongle.Name));
                TraceHelper.TraceException(e);
                Trace.Unindent();
            }

            // Releases the container session opened before the try, on both the success path and
            // the caught-error path.
            api.CmRelease(sessionMCBox);
            watch.Stop();
            Trace.WriteLine(string.Format("OM_WIBU.GetDongleInfo({0}) finished after {1}ms", dongle.Name, watch.ElapsedMilliseconds));
            return retVal;
        }

        /// <summary>
        /// Load the activationcode information from server
        /// </summary>
        /// <param name="activationCode"></param>
        /// <returns></returns>
        static public JsonReturnType LoadActivationCode(CMActivationCode activationCode, NetworkCredential ProxyUser)
        {
            if (activationCode == null)
            {
                throw new ArgumentNullException("activationCode");
            }
            if (string.IsNullOrEmpty(activationCode.Name))
            {
                throw new ArgumentException("Property \"Name\" must be set to a valid value");
            }
            // Keeps the first five characters and pads the rest with dots for the trace; a
            // 12-character name, for example, becomes five characters plus two dots.
            string maskedTicketID = activationCode.Name.Substring(0, 5).PadRight(activationCode.Name.Length-5, '.');
            Trace.WriteLine(string.Format("OM_WIBU.GetActivationCodeInfo({0})", maskedTicketID));

            try
            {
				Stopwatch watch = Stopwatch.StartNew();
				Gateway_1901.JsonTicketInformation jsonTicketInfo = null;
				// The gateway call reports its outcome as a JsonReturnType and hands the parsed
				// ticket data back through the out parameter; the data is stored on the activation
				// code even when the call does not return Ok.
				JsonReturnType returnCode = new Gateway_1901.GatewayCall(InfoHelper.GetServerURI).GetTicketInformation(activationCode.Name, ProxyUser, out jsonTicketInfo);
				activationCode.JsonTicketInformation = jsonTicketInfo;
                
                watch.Stop();
                if (returnCode == JsonReturnType.Ok)
                {
                    // The code counts as blocked when any of its tickets is temporarily blocked.
                    activationCode.IsBlocked = jsonTicketInfo.Result.tickets.Any(ticket => ticket.tempBlocked);

                    List<CMProductLicense> licenses = new List<CMProductLicense>();
                    // Licenses from all tickets are flattened into one list, each built with the
                    // response's container types.
                    foreach (Gateway_1901.JsonTicket ticket in jsonTicketInfo.Result.tickets)
                    {
                        foreach (Gateway_1901.JsonLicense jsonLicense in ticket.licenses)
                        {
                            CMProductLicense license = new CMProductLicense(jsonLicense, jsonTicketInfo.Result.cmContainerTypes);
                            licenses.Add(license);
                        }
                    }

                    // Licenses sharing an AssetID form one group, and each group becomes one
                    // asset, so one asset may carry several licenses.
                    var cd = licenses.GroupBy(x => x.AssetID);

                    // Assets are rebuilt from scratch on every successful load; assets flagged as
                    // deleted are left out.
                    activationCode.Assets.Clear();
                    foreach (var g in cd)
                    {
                        CMAsset asset = new CMAsset(activationCode, g.ToList());
                        if (!asset.IsDeleted) activationCode.Assets.Add(asset);
                    }
                    Trace.WriteLine(string.Format("OM_WIBU.GetActivationCodeInfo({0}) finished. Duration: {1}ms", maskedTicketID, watch.ElapsedMilliseconds));
				}
                else
				{
					// Any non-Ok result marks the activation code as invalid; the ticket data set
					// above is kept.
					activationCode.IsValid = false;
                    Trace.WriteLine(string.Format("ERROR: OM_WIBU.GetActivationCodeInfo({0}) finished with errors. Duration: {1}ms", maskedTicketID, watch.ElapsedMilliseconds));
                    Trace.Indent();
                    Trace.WriteLine("ERROR: Getting activation-code data not successfull.");

                    Trace.WriteLine(string.Format("ReturnCode: {0}", returnCode.ToString()));
                    if (jsonTicketInfo != null) Trace.WriteLine(string.Format("ErrorText: {0}", jsonTicketInfo.ReturnMessage.ErrorText));
					Trace.Unindent();
                }
                // The gateway result is passed on unchanged, so callers can tell which gateway
                // error occurred.
                return returnCode;
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("ERROR: OM_WIBU.GetActivationCodeInfo({0}) finished Exception.", maskedTicketID));
                Trace.Indent();
                TraceHelper.TraceException(e);
                Trace.Unindent();
                // Exceptions are not rethrown; callers get UnknownError, and the activation code
                // keeps whatever was set before the failure.
                return JsonReturnType.UnknownError;
            }
		}

		/// <summary>
		/// Runs two independent steps in order: first it asks the gateway to repeat pending license
		/// updates for the box and writes them into it, then, for a loaded and not-closed
		/// activation code, it sends the box's current context to the gateway as a receipt.
		/// </summary>
		static public void AutoprocessReceiptsAsync(CMActivationCode activationCode, CMDongle dongle, uint firmCode, NetworkCredential proxyUser)
		{
			string maskedTicketID = activationCode.Name.Substring(0, 5).PadRight(activationCode.Name.Length - 5, '.');
			Trace.WriteLine(string.Format("OM_WIBU.AutoprocessReceipts({0})", maskedTicketID));
			// Box serials are written as mask and serial number joined by a dash, for example mask
			// 3 and serial 1234 give "3-1234".
			string boxSerial = string.Format("{0}-{1}", dongle.BoxInfo.BoxMask, dongle.BoxInfo.SerialNumber);
			Gateway_1901.GatewayCall call = new Gateway_1901.GatewayCall(InfoHelper.GetServerURI);

			// get update again licenses
			Gateway_1901.JsonUpdate updateAgain = null;
			// The update buffer is written only when the gateway returns Ok; otherwise this step
			// is skipped without a trace, and the receipt step still runs.
			if (call.DoLicenseUpdateAgain(activationCode.Name, boxSerial, proxyUser, out updateAgain) == JsonReturnType.Ok)
			{
				string buffer;
				CodeMeter.SetRemoteUpdateBuffer(updateAgain.Result.content, out buffer);
			}

			// send active licenses receipts
			if (activationCode.JsonTicketInformation != null && !activationCode.IsClosed())
			{
				string requestBuffer;
				// The receipt is the box's remote context read after the update step for the given
				// firm code.
				CodeMeter.GetRemoteContextBuffer(boxSerial, firmCode, out requestBuffer);
				try
				{
					Trace.WriteLine(string.Format("INFO: OM_WIBU.AutoprocessReceipts({0}) Send receipt for {1}", maskedTicketID, boxSerial));
					Gateway_1901.JsonConfirmation confirmation = null;
					JsonReturnType returnCodeReceipt = call.ConfirmLicenseUpdate(requestBuffer, proxyUser, out confirmation);
					if (returnCodeReceipt != JsonReturnType.Ok)
					{
						Trace.WriteLine(string.Format("ERROR: OM_WIBU.AutoprocessReceipts({0}) Failed to send receipt for {1} with message {2}", maskedTicketID, boxSerial, confirmation.ReturnMessage.ErrorText));
					}
				}
				catch (Exception ex)
				{
					Trace.WriteLine(string.Format("ERROR: OM_WIBU.AutoprocessReceipts({0}) Exception at send receipt for {1}  exception", maskedTicketID, boxSerial));
					TraceHelper.TraceException(ex);
				}
			}
			else
			{
				// Reached both when no ticket information was loaded and when the activation code
				// is closed.
				Trace.WriteLine(string.Format("ERROR OM_WIBU.AutoprocessReceipts({0}): Failed to load ActivationCode", maskedTicketID));
			}
		}

		/// <summary>
		/// the stored servers will be checked about existence also.
		/// </summary>
		/// <returns></returns>
		static public List<CMServerDongle> GetServers(List<string> additionalServers)
		{
			Trace.WriteLine("OM_WIBU.GetServers()");
			Stopwatch watch = Stopwatch.StartNew();
			//sort servernames by: known internet-domains (".de"), [Node].Domain (with dot), [Node]:Realm[:LongNode] (dots)
			List<CMServerDongle> serverDongles = new List<CMServerDongle>();
			try
			{
				Api api = new Api();
				var temp_serverNames = api.CmGetServers(ServersAll).ToList();
				List<string> serverNames1 = new List<string>();
				List<string> serverNames2 = new List<string>();
				List<string> serverNames3 = new List<string>();
				foreach (string server in temp_serverNames)
                {
					if (server.Split('.').Length == 4) serverNames2.Add(server);
					else if (server.Split(':').Length >= 5) serverNames3.Add(server);
					else serverNames1.Add(server);
				}
				temp_serverNames.Clear();
				temp_serverNames.AddRange(serverNames1);
				temp_serverNames.AddRange(serverNames2);
				temp_serverNames.AddRange(serverNames3);

				// Up to now discovered servers,
				foreach (string server in additionalServers)
                {
					// Extra servers that are not already listed are placed in front one by one, so
					// they end up in reverse order; for extras A and B, the list starts B, A.
					if(!temp_serverNames.Contains(server)) temp_serverNames.Insert(0, server);
				}

				CmAccess2 ac = new CmAccess2();
				ac.Ctrl = ac.Ctrl | CtrlFlag80000;
				ac.Ctrl = ac.Ctrl | CtrlNoUserLimit;

				// Boxes are deduplicated by their mask-serial string. A box seen on several
				// servers is added once, under the first server in the ordered list that reports
				// it, so the ordering above decides which server name it gets.
				var serverSerials = new List<string>();
				// iterate all serverNames for existence
				foreach (string serverName in temp_serverNames)
				{
					ac.Servername = serverName;

					// The same CmAccess2 object is reused, with only Servername changed for each
					// server.
					HCMSysEntry sessionNetwork = api.CmAccess2(AccessLan, ac);
					// get connected unprotected keys
					CmBoxInfo[] connectedKeys = api.CmGetBoxes(sessionNetwork, BoxesAll);
					// A server that returns no box list adds nothing.
					if (connectedKeys != null)
					{
						foreach (var key in connectedKeys)
						{
							// Server device
							string keySerialString = string.Format("{0}-{1}", key.BoxMask, key.SerialNumber);
							if (!serverSerials.Contains(keySerialString))
							{
								serverSerials.Add(keySerialString);
								CMServerDongle serverInformation = new CMServerDongle(key, serverName);
								serverDongles.Add(serverInformation);
							}
						}
					}
				}
			}
			catch (Exception e)
			{
				Trace.WriteLine("ERROR:OM_WIBU.GetServers() Searching License-Servers data not successfull.");
				Trace.Indent();
				TraceHelper.TraceException(e);
				Trace.Unindent();
			}
			watch.Stop();
			Trace.WriteLine(string.Format("OM_WIBU.GetServers() finished. Duration: {0}ms", watch.ElapsedMilliseconds));
			return serverDongles;
		}

		/// <summary>
		/// Zero seconds since the CodeMeter epoch means the time is not set and maps to
		/// DateTime.MinValue; any other value is built from its calendar fields, down to whole
		/// seconds.
		/// </summary>
		static public DateTime ConvertFromCmTime(CmTime cmTime)
        {
            if (cmTime.SecondsSince01_01_2000 == 0) return DateTime.MinValue;

            return new DateTime((int)cmTime.Year, (int)cmTime.Month, (int)cmTime.Day, (int)cmTime.Hours, (int)cmTime.Minutes, (int)cmTime.Seconds);
        }

        /// <summary>
        /// Activates product-licenses
        /// </summary>
        /// <param name="ticketID"></param>
        /// <param name="dongle">dongle or context file that gets the licenses</param>
        /// <param name="firmCode"></param>
        /// <param name="ticketLicenseIds">license ids separated by ';'</param>
        /// <param name="ProxyUser"></param>
        /// <returns>Error-Code</returns>
        static public int ActivateLicense(string ticketID, CMDongle dongle, uint firmCode, string ticketLicenseIds, NetworkCredential ProxyUser)
        {
            // Returns 0 on success, -1 for a local CodeMeter or file failure, or the gateway's
            // JsonReturnType as an int when the gateway refuses.
            return updateLicenses(true, ticketID, dongle, firmCode, ticketLicenseIds, ProxyUser);
        }

        /// <summary>
        /// Return product-licenses
        /// </summary>
        /// <param name="ticketID"></param>
        /// <param name="dongle">dongle or context file that holds the licenses</param>
        /// <param name="firmCode"></param>
        /// <param name="ticketLicenseIds">license ids separated by ';'</param>
        /// <param name="ProxyUser"></param>
        /// <returns>Error-Code</returns>
        static public int ReturnLicense(string ticketID, CMDongle dongle, uint firmCode, string ticketLicenseIds, NetworkCredential ProxyUser)
        {
            // Uses the same return codes as ActivateLicense: 0, -1 or the gateway's JsonReturnType
            // as an int.
            return updateLicenses(false, ticketID, dongle, firmCode, ticketLicenseIds, ProxyUser);
        }

        /// <summary>
        /// Activates (activate = true) or returns product-licenses: remote context, update from the gateway,
        /// update into the dongle, context again and receipt to the gateway.
        /// </summary>
        private static int updateLicenses(bool activate, string ticketID, CMDongle dongle, uint firmCode, string ticketLicenseIds, NetworkCredential ProxyUser)
        {
            if (string.IsNullOrEmpty(ticketID))
            {
                throw new ArgumentNullException("ticketID");
            }
            if (dongle == null)
            {
                throw new ArgumentNullException("dongle");
            }
            string boxSerial = string.Format("{0}-{1}", dongle.BoxInfo.BoxMask, dongle.BoxInfo.SerialNumber);
            // Masked the same way as in LoadActivationCode: the first five characters followed by
            // dots.
            string maskedTicketID = ticketID.Substring(0, 5).PadRight(ticketID.Length - 5, '.');
            string methodName = activate ? "ActivateLicenses" : "ReturnLicenses";
            // The error tracer is chosen once, so every failure path below raises the Error
            // progress state and writes the activate or return wording.
            Action<string, string, string, string, string> traceError = activate ? (Action<string, string, string, string, string>)traceActivateError : traceReturnError;

            Stopwatch watch = Stopwatch.StartNew();
            Trace.WriteLine(string.Format("OM_WIBU.{0}(ticket, boxSerial, ticketLicenseIds, callback).", methodName));
            Trace.Indent();
            Trace.WriteLine(string.Format("ActivationCode: {0}", maskedTicketID));
            Trace.WriteLine(string.Format("Dongle:         {0}", boxSerial));
            Trace.WriteLine(string.Format("License:        {0}, FirmCode: {1}", ticketLicenseIds, firmCode));
            Trace.Unindent();
            // Progress steps arrive in this order: Start, GettingRemoteContext,
            // GettingLicenseFromServer, SettingRemoteUpdateFile, then for non-file containers
            // GettingReceipt and SendingReceipt, then FinishedSuccessfull; any failure ends with
            // Error instead.
            raiseProgressChanged(ActivateLicenseState.Start);

            string serverSerial = boxSerial;
            // get remote context from dongle
            try
            {
                string requestBuffer;
                // A context file supplies its stored context; a real container is read through
                // CodeMeter for the given firm code.
                if (!getRemoteContext(dongle, serverSerial, firmCode, out requestBuffer))
                {
                    traceError("Error at getting remote context", boxSerial, ticketLicenseIds, maskedTicketID, string.Empty);
                    return -1;
                }

                // get license from webserver
                raiseProgressChanged(ActivateLicenseState.GettingLicenseFromServer);
                string update, errorMessage;
                JsonReturnType returnCodeLicense;
                if (activate)
                {
                    returnCodeLicense = new GatewayCall().DoActivation(ticketID, firmCode, requestBuffer, serverSerial, ticketLicenseIds, ProxyUser, out update, out errorMessage);
                }
                else
                {
                    // The request buffer is passed by ref, so the deactivation below receives it
                    // as GetCmActId left it, together with the returned ID.
                    string cmActId = GatewayCall.GetCmActId(firmCode, serverSerial, ref requestBuffer);
                    returnCodeLicense = new GatewayCall().DoDeactivation(ticketID, firmCode, requestBuffer, serverSerial, ticketLicenseIds, cmActId, ProxyUser, out update, out errorMessage);
                }
                // Gateway failures return the JsonReturnType value as an int, which keeps them
                // apart from the -1 used for local failures.
                if (returnCodeLicense != JsonReturnType.Ok)
                {
                    traceError("Error at getting license from server " + errorMessage, boxSerial, ticketLicenseIds, maskedTicketID, returnCodeLicense.ToString());
                    return (int)returnCodeLicense;
                }

                // set update context into dongle wia usb
                string responseBuffer;
                // For a real container, the out value from writing the update is passed to
                // GetRemoteContextBuffer below in place of the serial.
                if (!setRemoteUpdate(dongle, update, out responseBuffer))
                {
                    traceError("Error at setting remote update", boxSerial, ticketLicenseIds, maskedTicketID, string.Empty);
                    return -1;
                }

                // a context file's receipt is its next context (SendFileContext)
                if (!(dongle is CMContextFile))
                {
                    // get sendReceipt Context from dongle
                    raiseProgressChanged(ActivateLicenseState.GettingReceipt);
                    // The context read after the update is what the gateway receives as proof that
                    // the update was applied.
                    if (!CodeMeter.GetRemoteContextBuffer(responseBuffer, firmCode, out requestBuffer))
                    {
                        traceError("Error at getting context for receipt", boxSerial, ticketLicenseIds, maskedTicketID, string.Empty);
                        return -1;
                    }

                    // send receipt to server
                    raiseProgressChanged(ActivateLicenseState.SendingReceipt);
                    JsonReturnType returnCodeReceipt = new GatewayCall().ConfirmUpdate(requestBuffer, ProxyUser, out errorMessage);
                    if (returnCodeReceipt != JsonReturnType.Ok)
                    {
                        traceError("Error at sending receipt " + errorMessage, boxSerial, ticketLicenseIds, maskedTicketID, returnCodeReceipt.ToString());
                        return (int)returnCodeReceipt;
                    }
                }
            }
            catch (Exception e)
            {
                // Any exception in the sequence ends with -1 after the Error progress state;
                // earlier steps are not undone.
                traceError("Exception", boxSerial, ticketLicenseIds, maskedTicketID, string.Empty);
                TraceHelper.TraceException(e);
                return -1;
            }
            watch.Stop();
            raiseProgressChanged(ActivateLicenseState.FinishedSuccessfull);
            Trace.WriteLine(string.Format("OM_WIBU.{0}(...). Finished in {1}ms", methodName, watch.ElapsedMilliseconds));
            return 0;
        }

        /// <summary>
        /// Remote context of the dongle, for a context file the context that the file holds.
        /// </summary>
        private static bool getRemoteContext(CMDongle dongle, string serial, uint firmCode, out string context)
        {
            // Raised for both kinds of container, so listeners see the same step sequence either
            // way.
            raiseProgressChanged(ActivateLicenseState.GettingRemoteContext);
            if (dongle is CMContextFile)
            {
                // No device access is needed here; the context comes from the already loaded file.
                context = ((CMContextFile)dongle).Context;
                return true;
            }

            return CodeMeter.GetRemoteContextBuffer(serial, firmCode, out context);
        }

        /// <summary>
        /// Sets the update into the dongle, for a context file the update is written into a file beside it (UpdateFilePath).
        /// </summary>
        private static bool setRemoteUpdate(CMDongle dongle, string update, out string newSerial)
        {
            raiseProgressChanged(ActivateLicenseState.SettingRemoteUpdateFile);
            if (dongle is CMContextFile)
            {
                CMContextFile contextFile = (CMContextFile)dongle;
                // For a file, the out value is its InternalName, because no device returns a new
                // value.
                newSerial = contextFile.InternalName;
                // The update is written next to the context file under the same name with a
                // .WibuCmRaU extension, for example licenses.ctx becomes licenses.WibuCmRaU; an
                // existing file of that name is overwritten.
                contextFile.UpdateFilePath = Path.ChangeExtension(contextFile.FilePath, ".WibuCmRaU");
                File.WriteAllText(contextFile.UpdateFilePath, update);
                return true;
            }

            return CodeMeter.SetRemoteUpdateBuffer(update, out newSerial);
        }

        /// <summary>
        /// Sends the context of a context file to the gateway, as receipt of an update that is applied off-line.
        /// </summary>
        /// <returns>0 if the gateway takes it</returns>
        static public int SendFileContext(CMContextFile contextFile, NetworkCredential proxyUser)
        {
            Trace.WriteLine(string.Format("OM_WIBU.SendFileContext({0})", contextFile.FilePath));
            string errorMessage;
            // Uses the same gateway confirmation as the receipt step in updateLicenses, but with
            // the file's stored context.
            JsonReturnType returnCode = new GatewayCall().ConfirmUpdate(contextFile.Context, proxyUser, out errorMessage);
            if (returnCode != JsonReturnType.Ok)
            {
                Trace.WriteLine(string.Format("ERROR: OM_WIBU.SendFileContext({0}). JsonReturnType: {1} {2}", contextFile.FilePath, returnCode, errorMessage));
            }

            // The JsonReturnType is returned as an int, so 0 means Ok only as far as Ok maps to 0.
            return (int)returnCode;
        }

        /// <summary>
        /// Turns on the LED of a local dongle.
        /// </summary>
        static public void TurnOnDongleLEDs(CMDongle dongle, DongleLED led)
        {
            Api api = new Api();
            CmAccess2 ac = new CmAccess2();
            ac.Ctrl = ac.Ctrl | CtrlNoUserLimit;
            // The box is chosen by mask and serial number over local access, so only locally
            // attached containers are reached.
            ac.BoxMask = dongle.BoxInfo.BoxMask;
            ac.SerialNumber = dongle.BoxInfo.SerialNumber;
            HCMSysEntry sessionBox = api.CmAccess2(AccessLocal, ac);
            // The result is false when no session was opened or setting the LED fails; it is only
            // traced, not returned.
            bool result = sessionBox != null && api.CmSetLed(sessionBox, (uint)led);
            api.CmRelease(sessionBox);
            Trace.WriteLine(string.Format("OM_WIBU.TurnOnDongleLEDs({0}, {1}) - Result: {2}", dongle.Name, led, result));
        }

		// ----------------
		private static void traceActivateError(string errorMessage, string boxSerial, string ticketLicenseIds, string maskedTickedID, string jsonResult)
        {
            // Raises the Error progress state before tracing, so listeners learn of the failure
            // even when tracing is off.
            raiseProgressChanged(ActivateLicenseState.Error);
            Trace.Indent();
            if (!string.IsNullOrEmpty(jsonResult))
            {
                Trace.WriteLine(string.Format("JsonReturnType: {0}", jsonResult));
            }
            Trace.Unindent();

            // The gateway result is printed indented first, then the error line itself; the box,
            // license and ticket arguments are passed but not written.
            Trace.WriteLine(string.Format("ERROR: OM_WIBU.ActivateLicenses(...). {0}", errorMessage));
        }

        private static void traceReturnError(string errorMessage, string boxSerial, string ticketLicenseIds, string maskedTickedID, string jsonResult)
        {
            // Same as traceActivateError except for the method name in the error line.
            raiseProgressChanged(ActivateLicenseState.Error);
            Trace.Indent();
            if (!string.IsNullOrEmpty(jsonResult))
            {
                Trace.WriteLine(string.Format("JsonReturnType: {0}", jsonResult));
            }
            Trace.Unindent();

            Trace.WriteLine(string.Format("ERROR: OM_WIBU.ReturnLicenses(...). {0}", errorMessage));
        }

    }
}
