using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LicenseManager.Model;
using System.Diagnostics;
using System.Net;
using CodeMeter;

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
		private const uint CtrlProductCodeName = 1024;
		private const uint CtrlLicenseeToCompany = 65600;


		/// <summary>
        /// Searches connected Dongles and returns a list with all founded dongles.
        /// Additional the dongle-status are evaluated.
        /// </summary>
        /// <returns></returns>
        static public List<CMDongle> GetDongles()
        {
            Trace.WriteLine("OM_WIBU.GetDongles()");
            Trace.Indent();
            Stopwatch watch = Stopwatch.StartNew();
            
            List<CMDongle> dongles = new List<CMDongle>();
            try
            {
                Api api = new Api();
                CmAccess2 ac = new CmAccess2();
                ac.Ctrl = ac.Ctrl | CtrlFlag80000;
                ac.Ctrl = ac.Ctrl | CtrlNoUserLimit;
                HCMSysEntry sessionDefaultMC = api.CmAccess2(AccessLocal, ac);
                Trace.WriteLine(string.Format("OM_WIBU.GetDongles() dongles found in {0}ms", watch.ElapsedMilliseconds));

                CmBoxInfo[] cmDongles = api.CmGetBoxes(sessionDefaultMC, BoxesDongles);
                CmBoxInfo[] cmSoftkeys = api.CmGetBoxes(sessionDefaultMC, BoxesSoftkeys);
                api.CmRelease(sessionDefaultMC);
                Trace.WriteLine(string.Format("OM_WIBU.GetDongles() {0} dongles and {1} softkeys found in {2}ms", cmDongles.Length, cmSoftkeys.Length, watch.ElapsedMilliseconds));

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
            
            if (dongle == null)
            {
                throw new ArgumentNullException("dongle");
            }
            if (dongle.BoxInfo == null)
            {
                throw new ArgumentException("Property \"boxInfo\" must be set to a valid value");
            }
            bool retVal = true;
            
            Api api = new Api();
            CmAccess2 ac = new CmAccess2();
            ac.Ctrl = ac.Ctrl | CtrlFlag80000;
            ac.Ctrl = ac.Ctrl | CtrlNoUserLimit;
            ac.Ctrl = ac.Ctrl | CtrlForce;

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
                var boxEntries = api.CmGetBoxContents2(sessionMCBox, getBoxContentsOption, dongle.FirmCode, dongle.BoxInfo);
                foreach (CmBoxEntry2 boxEntry in boxEntries)
                {
                    if (boxEntry.ProductCode != 0)
                    {
                        CMAsset asset = new CMAsset(boxEntry);                        

                        try
                        {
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

                            CmBoxEntry2 boxEntry2 = api.CmGetInfo(sessionProductCode, InfoProductEntry) as CmBoxEntry2;
                            CmEntryData[] userData = api.CmGetInfo(sessionProductCode, InfoUserData) as CmEntryData[];
                            api.CmRelease(sessionProductCode);

                            if (boxEntry2 != null)
                            {
                                // Period
                                asset.MaintenancePeriod = ConvertFromcmTime(boxEntry2.MaintenancePeriodEnd);
                            }
                            bool foundName = false;
                            if (userData != null)
                            {
                                foreach (CmEntryData ud in userData)
                                {
                                    if (ud.Ctrl == CtrlProductCodeName)
                                    {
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
                            if (!foundName)
                            {
                                Trace.WriteLine("No Name for product found.");
                                Trace.WriteLine(string.Format("   CMContainer: {0}, ProductCode: {1}", dongle.Name, asset.ProductCode));
                                asset.Name = "-";
                            }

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
					Stopwatch watch2 = Stopwatch.StartNew();
					CmAccess2 ac2 = new CmAccess2();
					ac2.Ctrl |= CtrlNoUserLimit;
					ac2.FirmCode = dongle.FirmCode;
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
					api.CmRelease(sessionNetinfo);
					watch2.Stop();
					Trace.WriteLine(String.Format("OM_WIBU.GetDongleInfo({0}) Get ClientAccesses finished after {1}ms", dongle.Name, watch2.ElapsedMilliseconds));
				}
			}
			catch (Exception e)
            {
                retVal = false;
                Trace.WriteLine("ERROR: Reading dongle data not successfull.");
                Trace.Indent();
                Trace.WriteLine(string.Format("CMContainer: {0}", dongle.Name));
                TraceHelper.TraceException(e);
                Trace.Unindent();
            }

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
            string maskedTicketID = activationCode.Name.Substring(0, 5).PadRight(activationCode.Name.Length-5, '.');
            Trace.WriteLine(string.Format("OM_WIBU.GetActivationCodeInfo({0})", maskedTicketID));

            try
            {
				Stopwatch watch = Stopwatch.StartNew();
				JsonGetTicketInformation jsonTicketInfo = null;
				JsonReturnType returnCode = JsonCall.GetTicketInformation(activationCode.Name, URL_server, out jsonTicketInfo, ProxyUser);
				activationCode.JsonTicketInformation = jsonTicketInfo;
                
                watch.Stop();
                if (returnCode == JsonReturnType.Success)
                {
                    activationCode.IsBlocked = jsonTicketInfo.Result.tempBlocked;

                    List<CMProductLicense> licenses = new List<CMProductLicense>();
                    foreach (JsonGetTicketInformation.JsonGetTicketInformationResult.JsonTicketLicense jsonLicense in jsonTicketInfo.Result.ticketLicense)
                    {
                        CMProductLicense license = new CMProductLicense(jsonLicense);
                        licenses.Add(license);
                    }

                    var cd = licenses.GroupBy(x => x.AssetID);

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
					activationCode.IsValid = false;
                    Trace.WriteLine(string.Format("ERROR: OM_WIBU.GetActivationCodeInfo({0}) finished with errors. Duration: {1}ms", maskedTicketID, watch.ElapsedMilliseconds));
                    Trace.Indent();
                    Trace.WriteLine("ERROR: Getting activation-code data not successfull.");

                    Trace.WriteLine(string.Format("ReturnCode: {0}", returnCode.ToString()));
                    if (jsonTicketInfo != null) Trace.WriteLine(string.Format("ErrorText: {0}", jsonTicketInfo.ReturnMessage.ErrorText));
					Trace.Unindent();
                }
                return returnCode;
            }
            catch (Exception e)
            {
                Trace.WriteLine(string.Format("ERROR: OM_WIBU.GetActivationCodeInfo({0}) finished Exception.", maskedTicketID));
                Trace.Indent();
                TraceHelper.TraceException(e);
                Trace.Unindent();
                return JsonReturnType.UnknownError;
            }
		}

		static public void AutoprocessReceiptsAsync(CMActivationCode activationCode, CMDongle dongle, NetworkCredential proxyUser)
		{
			string maskedTicketID = activationCode.Name.Substring(0, 5).PadRight(activationCode.Name.Length - 5, '.');
			Trace.WriteLine(string.Format("OM_WIBU.AutoprocessReceipts({0})", maskedTicketID));
			string boxSerial = string.Format("{0}-{1}", dongle.BoxInfo.BoxMask, dongle.BoxInfo.SerialNumber);

			// get update again licenses
			JsonUpdateAgain updateAgain = null;
			if (JsonCall.GetLicenseUpdateAgain(activationCode.Name, boxSerial, URL_server, out updateAgain, proxyUser) == JsonReturnType.Success)
			{
				string buffer;
				CodeMeter.SetRemoteUpdateBuffer(updateAgain.Result.updateContext, out buffer);
			}

			// send active licenses receipts
			if (activationCode.JsonTicketInformation != null && !activationCode.IsClosed())
			{
				string requestBuffer;
				CodeMeter.GetRemoteContextBuffer(boxSerial, dongle.FirmCode, out requestBuffer);
				foreach (var license in activationCode.JsonTicketInformation.Result.ticketLicense)
				{
					foreach (var activation in license.activation)
					{
						if (activation.activationStatus != "closed" && activation.activationStatus != "closed_by_support")
						{
							try
							{
								Trace.WriteLine(string.Format("INFO: OM_WIBU.AutoprocessReceipts({0}) Send receipt for {1}", maskedTicketID, license.name));
								JsonSendReceipt jsonSendReceipt = null;
								JsonReturnType returnCodeReceipt = JsonCall.SendReceipt(activationCode.JsonTicketInformation.Result.ticketIdentification.Trim(), dongle.FirmCode, requestBuffer, license.ticketLicenseId.ToString(), URL_server, out jsonSendReceipt, proxyUser);
								if (returnCodeReceipt != JsonReturnType.Success)
								{
									Trace.WriteLine(string.Format("ERROR: OM_WIBU.AutoprocessReceipts({0}) Failed to send receipt for {1} with message {2}", maskedTicketID, license.name, jsonSendReceipt.ReturnMessage.ErrorText));
								}
							}
							catch (Exception ex)
							{
								Trace.WriteLine(string.Format("ERROR: OM_WIBU.AutoprocessReceipts({0}) Exception at send receipt for {1}  exception", maskedTicketID, license.name));
								TraceHelper.TraceException(ex);
							}
						}
					}
				}
			}
			else
			{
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
					if(!temp_serverNames.Contains(server)) temp_serverNames.Insert(0, server);
				}

				CmAccess2 ac = new CmAccess2();
				ac.Ctrl = ac.Ctrl | CtrlFlag80000;
				ac.Ctrl = ac.Ctrl | CtrlNoUserLimit;

				var serverSerials = new List<string>();
				// iterate all serverNames for existence
				foreach (string serverName in temp_serverNames)
				{
					ac.Servername = serverName;

					HCMSysEntry sessionNetwork = api.CmAccess2(AccessLan, ac);
					// get connected unprotected keys
					CmBoxInfo[] connectedKeys = api.CmGetBoxes(sessionNetwork, BoxesAll);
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

		static public DateTime ConvertFromcmTime(CmTime cmTime)
        {
            if (cmTime.SecondsSince01_01_2000 == 0) return DateTime.MinValue;

            return new DateTime((int)cmTime.Year, (int)cmTime.Month, (int)cmTime.Day, (int)cmTime.Hours, (int)cmTime.Minutes, (int)cmTime.Seconds);
        }

        /// <summary>
        /// Activates a product-license
        /// </summary>
        /// <param name="ticketID"></param>
        /// <param name="dongle"></param>
        /// <param name="ticketLicenseId"></param>
        /// <param name="assetName"></param>
        /// <param name="ProxyUser"></param>
        /// <returns>Error-Code</returns>
        static public int ActivateLicense(string ticketID, CMDongle dongle, int ticketLicenseId, string assetName, NetworkCredential ProxyUser)
        {
            if (string.IsNullOrEmpty(ticketID))
            {
                throw new ArgumentNullException("ticketID");
            }
            if (dongle == null)
            {
                throw new ArgumentNullException("dongle");
            }
            if (string.IsNullOrEmpty(assetName))
            {
                throw new ArgumentNullException("assetName");
            }
            string boxSerial = string.Format("{0}-{1}", dongle.BoxInfo.BoxMask, dongle.BoxInfo.SerialNumber);
            string maskedTicketID = ticketID.Substring(0, 5).PadRight(ticketID.Length - 5, '.');

            Stopwatch watch = Stopwatch.StartNew();
            Trace.WriteLine("OM_WIBU.ActivateLicenses(ticket, boxSerial, ticketLicenseIds, callback).");
            Trace.Indent();
            Trace.WriteLine(string.Format("ActivationCode: {0}", maskedTicketID));
            Trace.WriteLine(string.Format("Dongle:         {0}", boxSerial));
            Trace.WriteLine(string.Format("License:        {0}, {1}", ticketLicenseId.ToString(), assetName));
            Trace.Unindent();


            string serverSerial = boxSerial;
            // get remote context from dongle
            try
            {
                string requestBuffer;
                if (!CodeMeter.GetRemoteContextBuffer(serverSerial, dongle.FirmCode, out requestBuffer))
                {
                    traceActivateError("Error at getting remote context", boxSerial, ticketLicenseId, maskedTicketID, string.Empty);
                    return -1;
                }

                // get license from webserver
                JsonGetLicenses jsonLicenseInformation;
                JsonReturnType returnCodeLicense = JsonCall.GetLicenses(ticketID, dongle.FirmCode, requestBuffer, ticketLicenseId.ToString(), URL_server, out jsonLicenseInformation, ProxyUser);
                if (returnCodeLicense != JsonReturnType.Success)
                {
                    traceActivateError("Error at getting license from server", boxSerial, ticketLicenseId, maskedTicketID, returnCodeLicense.ToString());
                    return jsonLicenseInformation.ReturnMessage.ReturnCode;
                }

                // set update context into dongle wia usb
                string responseBuffer;
                if (!CodeMeter.SetRemoteUpdateBuffer(jsonLicenseInformation.Result.updateContext, out responseBuffer))
                {
                    traceActivateError("Error at setting remote update", boxSerial, ticketLicenseId, maskedTicketID, string.Empty);
                    return -1;
                }

                // get sendReceipt Context from dongle
                if (!CodeMeter.GetRemoteContextBuffer(responseBuffer, dongle.FirmCode, out requestBuffer))
                {
                    traceActivateError("Error at getting context for receipt", boxSerial, ticketLicenseId, maskedTicketID, string.Empty);
                    return -1;
                }

                // send receipt to server
                JsonSendReceipt jsonSendReceipt;
                JsonReturnType returnCodeReceipt = JsonCall.SendReceipt(ticketID, dongle.FirmCode, requestBuffer, ticketLicenseId.ToString(), URL_server, out jsonSendReceipt, ProxyUser);
                if (returnCodeReceipt != JsonReturnType.Success)
                {
                    traceActivateError("Error at sending receipt", boxSerial, ticketLicenseId, maskedTicketID, returnCodeReceipt.ToString());
                    return jsonSendReceipt.ReturnMessage.ReturnCode;
                }
            }
            catch (Exception e)
            {
                traceActivateError("Exception", boxSerial, ticketLicenseId, maskedTicketID, string.Empty);
                TraceHelper.TraceException(e);
                return -1;
            }
            watch.Stop();
            Trace.WriteLine(string.Format("OM_WIBU.ActivateLicenses(...). Finished in {0}ms", watch.ElapsedMilliseconds));
            return 0;

        }

        /// <summary>
        /// Return a product-license
        /// </summary>
        /// <param name="ticketID"></param>
        /// <param name="dongle"></param>
        /// <param name="ticketLicenseId"></param>
        /// <param name="assetName"></param>
        /// <param name="ProxyUser"></param>
        /// <returns></returns>
        static public int ReturnLicense(string ticketID, CMDongle dongle, int ticketLicenseId, string assetName, NetworkCredential ProxyUser)
        {
            if (string.IsNullOrEmpty(ticketID))
            {
                throw new ArgumentNullException("ticketID");
            }
            if (dongle == null)
            {
                throw new ArgumentNullException("dongle");
            }
            if (string.IsNullOrEmpty(assetName))
            {
                throw new ArgumentNullException("ticketLicenseName");
            }
            string maskedTicketID = ticketID.Substring(0, 5).PadRight(ticketID.Length - 5, '.');
            string boxSerial = string.Format("{0}-{1}", dongle.BoxInfo.BoxMask, dongle.BoxInfo.SerialNumber);

            Stopwatch watch = Stopwatch.StartNew();
            Trace.WriteLine("OM_WIBU.ReturnLicenses(ticket, boxSerial, ticketLicenseIds, callback).");
            Trace.Indent();
            Trace.WriteLine(string.Format("ActivationCode: {0}", maskedTicketID));
            Trace.WriteLine(string.Format("Dongle:         {0}", boxSerial));
            Trace.WriteLine(string.Format("License:        {0}, {1}", ticketLicenseId.ToString(), assetName));
            Trace.Unindent();


			string serverSerial = boxSerial;
			try
            {
				// get remote context from dongle
				string requestBuffer;
                if (!CodeMeter.GetRemoteContextBuffer(serverSerial, dongle.FirmCode, out requestBuffer))
                {
                    traceReturnError("Error at getting remote context", boxSerial, ticketLicenseId, maskedTicketID, string.Empty);
                    return -1;
                }

                // get license from webserver
                JsonReturnLicenses jsonLicenseInformation;
                JsonReturnType returnCodeLicense = JsonCall.ReturnLicenses(ticketID, dongle.FirmCode, requestBuffer, ticketLicenseId.ToString(), URL_server, out jsonLicenseInformation, ProxyUser);
                if (returnCodeLicense != JsonReturnType.Success)
                {
                    if (jsonLicenseInformation != null && jsonLicenseInformation.ReturnMessage.ReturnCode == 403046413)
                    {
                        traceReturnError("Failed to return. The last action isn't complete yet. Restart LicenseManager!", boxSerial, ticketLicenseId, maskedTicketID, returnCodeLicense.ToString());
                    }
                    else
                    {
                        traceReturnError("Error at getting license from server", boxSerial, ticketLicenseId, maskedTicketID, returnCodeLicense.ToString());
                    }
                    return jsonLicenseInformation != null ? jsonLicenseInformation.ReturnMessage.ReturnCode : -1;
                }

                // set update context into dongle wia usb
                string responseBuffer;
                if (!CodeMeter.SetRemoteUpdateBuffer(jsonLicenseInformation.Result.updateContext, out responseBuffer))
                {
                    traceReturnError("Error at setting remote update", boxSerial, ticketLicenseId, maskedTicketID, string.Empty);
                    return -1;
                }

                // get sendReceipt Context from dongle
                if (!CodeMeter.GetRemoteContextBuffer(responseBuffer, dongle.FirmCode, out requestBuffer))
                {
                    traceReturnError("Error at getting context for receipt", boxSerial, ticketLicenseId, maskedTicketID, string.Empty);
                    return -1;
                }
                
                // send receipt to server
                JsonSendReceipt jsonSendReceipt;
                JsonReturnType returnCodeReceipt = JsonCall.SendReceipt(ticketID, dongle.FirmCode, requestBuffer, ticketLicenseId.ToString(), URL_server, out jsonSendReceipt, ProxyUser);
                if (returnCodeReceipt != JsonReturnType.Success)
                {
                    traceReturnError("Error at sending receipt", boxSerial, ticketLicenseId, maskedTicketID, returnCodeReceipt.ToString());
                    return jsonSendReceipt.ReturnMessage.ReturnCode;
				}
            }
            catch (Exception e)
            {
                traceReturnError("Exception", boxSerial, ticketLicenseId, maskedTicketID, string.Empty);
                TraceHelper.TraceException(e);
                return -1;
            }
            watch.Stop();
            Trace.WriteLine(string.Format("OM_WIBU.ReturnLicenses(...). Finished in {0}ms", watch.ElapsedMilliseconds));
            return 0;
		}

		// ----------------
		private static void traceActivateError(string errorMessage, string boxSerial, int ticketLicenseId, string maskedTickedID, string jsonResult)
        {
            Trace.Indent();
            if (!string.IsNullOrEmpty(jsonResult))
            {
                Trace.WriteLine(string.Format("JsonReturnType: {0}", jsonResult));
            }
            Trace.Unindent();

            Trace.WriteLine(string.Format("ERROR: OM_WIBU.ActivateLicenses(...). {0}", errorMessage));
        }

        private static void traceReturnError(string errorMessage, string boxSerial, int ticketLicenseId, string maskedTickedID, string jsonResult)
        {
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
