/*
 * Wraps the license gateway's form-encoded HTTP interface, which returns JSON. The outer
 * GatewayCall reads omWebRequest.GatewayVersion on every call. Only when that is 1901 does it
 * build a Gateway_1901.GatewayCall for InfoHelper's server URI and forward activation,
 * deactivation or confirmation to it. Each Gateway_1901 operation builds a query that
 * CreateAndParseRequest extends with language, mode and required version. DoHttpRequest posts it
 * and turns the reply's ReturnMessage into a JsonReturnType, and the same text is then
 * deserialized into a typed JsonMessage subclass. Callers check the status first and read
 * ReturnMessage.ErrorText or Result second.
 */
using System;
using System.Text;
using System.Web.Script.Serialization;
using LicenseManager.WIBU;

namespace LicenseManager.Communication
{
    /// <summary>
    /// Common reply envelope: DoHttpRequest and IsJSONFormat treat a reply without a ReturnMessage
    /// object as a format error, so every typed reply below inherits from this class.
    /// </summary>
    public class JsonMessage
    {
        public JsonReturnMessage ReturnMessage;
        public class JsonReturnMessage
        {
            /// <summary>
            /// Zero means success; any other value is an error, and only
            /// GatewayReturnCodes.LCGW_ERROR_INTERNALSERVERERROR is told apart as a server error.
            /// </summary>
            public uint ReturnCode;
            public string ErrorText;
            public uint InternalErrorCode;
            public string InternalErrorText;
            public string Version;
        }
    }

    /// <summary>
    /// Dispatches on the gateway version and turns typed replies into plain strings for callers. A
    /// fresh Gateway_1901.GatewayCall is created per call, so its Language and Comment stay at
    /// their constructor defaults ("en" and empty) for requests made from here.
    /// </summary>
    public class GatewayCall
    {

        /// <summary>
        /// Refreshed from omWebRequest.GatewayVersion at the start of each public method; it only
        /// selects the branch inside that call.
        /// </summary>
        int gatewayVersion;

        /// <summary>
        /// Returns the decoded license update in update. Before sending, GetCmActId may rewrite
        /// context. On a non-Ok status update stays empty and errorMessage carries the server's
        /// ErrorText when a reply was parsed. With any version other than 1901 the status stays
        /// UnknownError.
        /// </summary>
        public JsonReturnType DoActivation(
            string ticket,
            uint firmCode,
            string context,
            string serial,
            string ticketLicenseIds,
            System.Net.NetworkCredential ProxyUser,
            out string update,
            out string errorMessage)
        {
            JsonReturnType status = JsonReturnType.UnknownError;

            gatewayVersion = omWebRequest.GatewayVersion;
            errorMessage = "";
            update = "";
            if (gatewayVersion == 1901)
            {
                Communication.Gateway_1901.GatewayCall call = new Communication.Gateway_1901.GatewayCall(Helper.InfoHelper.GetServerURI);

                Communication.Gateway_1901.JsonUpdate getLicenses = null;

                // context is passed by ref because GetCmActId replaces it with a base64 form for
                // serials starting "131-". This call must come before DoActivation so that the
                // rewritten value is the one sent.
                string cmActId = GetCmActId(firmCode, serial, ref context);

                status = call.DoActivation(ticket, firmCode, serial, context, ticketLicenseIds, cmActId, ProxyUser, out getLicenses);

                System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();

                if (status != JsonReturnType.Ok)
                {
                    // getLicenses is null when the transport failed or the reply did not
                    // deserialize. When it is set, ReturnMessage is present, because DoHttpRequest
                    // already returns ServerFormatError for replies that lack it.
                    if (getLicenses != null)
                    {
                        errorMessage = getLicenses.ReturnMessage.ErrorText;
                        traceError("DoActivation", errorMessage, ticket + " " + firmCode.ToString() + " " + serial + " " + ticketLicenseIds + " " + getLicenses.ReturnMessage.ErrorText);
                    }
                    return status;
                }

                // Result.content holds the update base64-encoded; it is decoded to bytes and read
                // back as ASCII text, so "QUJD" becomes "ABC".
                update = encoding.GetString(Convert.FromBase64String(getLicenses.Result.content));
            }
            else
            {
                errorMessage = "Gateway version not supported.";
            }

            return status;
        }

        /// <summary>
        /// Confirms that the update identified by context was applied. Only the status and, on
        /// failure, the server's ErrorText reach the caller; the confirmation's Result is not
        /// passed back.
        /// </summary>
        public JsonReturnType ConfirmUpdate(
            string context,
            System.Net.NetworkCredential ProxyUser,
            out string errorMessage)
        {
            errorMessage = "";
            JsonReturnType status = JsonReturnType.UnknownError;

            gatewayVersion = omWebRequest.GatewayVersion;
            if (gatewayVersion == 1901)
            {
                Communication.Gateway_1901.GatewayCall call = new Communication.Gateway_1901.GatewayCall(Helper.InfoHelper.GetServerURI);

                Communication.Gateway_1901.JsonConfirmation confirm;

                status = call.ConfirmLicenseUpdate(context, ProxyUser, out confirm);
                if (status != JsonReturnType.Ok)
                {
                    if (confirm != null)
                    {
                        errorMessage = confirm.ReturnMessage.ErrorText;
                        traceError("ConfirmUpdate", errorMessage, "");
                    }
                    return status;
                }
                
            }
            else
            {
                errorMessage = "Unknown gateway version.";
            }

            return status;
        }

        /// <summary>
        /// Unlike DoActivation, the caller supplies cmActId and context is sent as given, without
        /// GetCmActId rewriting. The arguments are reordered to match Gateway_1901.DoDeactivation,
        /// which takes cmActId before serial.
        /// </summary>
        public JsonReturnType DoDeactivation(
            string ticket,
            uint firmCode,
            string context,
            string serial,
            string ticketLicenseIds,
            string cmActId,
            System.Net.NetworkCredential ProxyUser,
            out string update,
            out string errorMessage)
        {
            JsonReturnType status = JsonReturnType.UnknownError;

            gatewayVersion = omWebRequest.GatewayVersion;
            errorMessage = "";
            update = "";
            if (gatewayVersion == 1901)
            {
                Communication.Gateway_1901.GatewayCall call =
                    new Communication.Gateway_1901.GatewayCall(LicenseManager.Helper.InfoHelper.GetServerURI);

                Communication.Gateway_1901.JsonUpdate getLicenses;

                status = call.DoDeactivation(ticket, firmCode, context, ticketLicenseIds, cmActId, serial, ProxyUser, out getLicenses);
                // Only an Ok reply is decoded. For transport failures getLicenses stays null,
                // hence the null check before ErrorText is read.
                if (status == JsonReturnType.Ok)
                {
                    // decode license update from base64
                    System.Text.ASCIIEncoding encoding = new System.Text.ASCIIEncoding();
                    update = encoding.GetString(Convert.FromBase64String(getLicenses.Result.content));
                }
                else if (getLicenses != null)
                {
                    errorMessage = getLicenses.ReturnMessage.ErrorText;
                    traceError("DoDeactivation", errorMessage, "");
                }



            }
            else
            {
                errorMessage = "Unknown gateway version.";
            }

            return status;
        }

        /// <summary>
        /// CmActId of the container type that the firm code and the serial name (the context of a legacy 320 byte container is sent base64 encoded).
        /// </summary>
        internal static string GetCmActId(uint firmCode, string serial, ref string context)
        {
            string cmActId = "";
            // Unlisted firm codes, and the first listed one, leave CmActId empty. For the offline
            // code the serial prefix decides: "3-" gives "1000", "130-" and "131-" give "2000",
            // and any other prefix gives "". Only "131-" also replaces context with
            // InfoHelper.Base64Encode(context). serial must not be null for that firm code, since
            // StartsWith is called on it.
            switch (firmCode)
            {
                case 101795:            // LS
                    {
                        cmActId = "";
                        break;
                    }
                case 5000668:          // online CmAct
                    {
                        cmActId = "0001";
                        break;
                    }
                case 6000143:          // offline CmAct
                    {
                        if (serial.StartsWith("3-"))
                            cmActId = "1000";               // new 32 byte
                        if (serial.StartsWith("130-"))
                            cmActId = "2000";               // legacy 32 byte
                        if (serial.StartsWith("131-"))
                        {
                            cmActId = "2000";               // legacy 320 byte -> refurbished
                            context = Helper.InfoHelper.Base64Encode(context);
                        }
                        break;
                    }
            }
            return cmActId;
        }

        /// <summary>
        /// Writes one trace line. For example, ("ConfirmUpdate", "x", "") produces "ERROR:
        /// ConfirmUpdate : x context" because context follows the word directly.
        /// </summary>
        private void traceError(string functionName, string errorMessage, string context)
        {
            System.Diagnostics.Trace.WriteLine(String.Format("ERROR: {0} : {1} context{2}", functionName, errorMessage, context));
        }


    }

    namespace Gateway_1901
    {
        /// <summary>
        /// Client for one gateway server. Each public method builds the query for one endpoint
        /// script and hands it to CreateAndParseRequest, which posts it to urlServer +
        /// "gateways_195/" + script. urlServer is concatenated as is, so it must end with "/" for
        /// the path to form.
        /// </summary>
        public class GatewayCall
        {
            private String UrlGatewayName = "gateways_195/";
            private String UrlGetTicketInformation = "doGetTicketInformation2.php";
            private String UrlGetLicenses = "doLicenseUpdate2.php";
            private String UrlGetConfirmLicenseUpdate = "doConfirmLicenseUpdate2.php";
            private String UrlGetLicenseInformationFile = "doGetLicenseInformationFile2.php";
            private String UrlGetLicenseUpdateAgain = "doGetLicenseUpdateAgain2.php";

            private string urlServer = "";

            private string lang = "";
            private string comment = "";
            /// <summary>
            /// Sent as requiredversion on every request, alongside lang and modus=gateway.
            /// </summary>
            private string requiredVersion = "1901";

            public GatewayCall(string urlServer)
            {
                this.urlServer = urlServer;
                this.lang = "en";
                this.comment = "";
            }

            /// <summary>
            /// Only GetLicenseUpdate puts comment into its query, so setting it affects later
            /// update requests on this instance.
            /// </summary>
            public string Comment
            {
                set { comment = value; }
                get { return (comment); }
            }
            /// <summary>
            /// Sent as lang on every request; the constructor sets "en".
            /// </summary>
            public string Language
            {
                set { lang = value; }
                get { return (lang); }
            }
            /// <summary>
            /// Result lists the ticket's licenses together with the container types that appear in
            /// the reply.
            /// </summary>
            public JsonReturnType GetTicketInformation(
                string ticket,
                System.Net.NetworkCredential ProxyUser,
                out JsonTicketInformation ticketInformation)
            {
                string query = String.Format("id={0}",
                    ticket);

                return (CreateAndParseRequest<JsonTicketInformation>(UrlGetTicketInformation, query, ProxyUser, out ticketInformation));

            }


            /// <summary>
            /// Reorders its arguments for GetLicenseUpdate, which expects context, licensesIds,
            /// cmActId and then serial. It sends lcaction "get" with an empty old serial.
            /// </summary>
            public JsonReturnType DoActivation(
                string ticket,
                uint firmCode,
                string serial,
                string context,
                string licensesIds,
                string cmActId,
                System.Net.NetworkCredential ProxyUser,
                out JsonUpdate getLicenses)
            {
                return GetLicenseUpdate(ticket, firmCode, context, licensesIds, cmActId, serial, "", ProxyUser, "get", out getLicenses);
            }

            /// <summary>
            /// Same request as activation but with an empty serial and lcaction "reactivate".
            /// </summary>
            public JsonReturnType DoReactivation(
                string ticket,
                uint firmCode,
                string context,
                string licensesIds,
                string cmActId,
                System.Net.NetworkCredential ProxyUser,
                out JsonUpdate getLicenses)
            {
                return GetLicenseUpdate(ticket, firmCode, context, licensesIds, cmActId, "", "", ProxyUser, "reactivate", out getLicenses);
            }

            public JsonReturnType DoDeactivation(
                string ticket,
                uint firmCode,
                string context,
                string licensesIds,
                string cmActId,
                string serial,
                System.Net.NetworkCredential ProxyUser,
                out JsonUpdate getLicenses)
            {
                return GetLicenseUpdate(ticket, firmCode, context, licensesIds, cmActId, serial, "", ProxyUser, "deactivate", out getLicenses);
            }
            
            /// <summary>
            /// Needs no ticket, license ids or serial; only firm code, context and CmActId are
            /// sent, with lcaction "autoupdate".
            /// </summary>
            public JsonReturnType DoAutoUpdate(
                uint firmCode,
                string context,
                string cmActId,
                System.Net.NetworkCredential ProxyUser,
                out JsonUpdate getLicenses)
            {
                return GetLicenseUpdate("", firmCode, context, "", cmActId, "", "", ProxyUser, "autoupdate", out getLicenses);
            }
            
            /// <summary>
            /// Sends firmcode 0 with empty id, license ids, CmActId and serial. Only context and
            /// the old serial (as oldcmactserial) carry values, with lcaction "containerrestore".
            /// </summary>
            public JsonReturnType DoContainerRestore(
                string ticket,
                string context,
                string oldCmActSerial,
                System.Net.NetworkCredential ProxyUser,
                out JsonUpdate getLicenses)
            {
                return GetLicenseUpdate("", 0, context, "", "", "", oldCmActSerial, ProxyUser, "containerrestore", out getLicenses);
            }
            
            /// <summary>
            /// Posts only the context to the confirmation script; the reply's Result.Status is the
            /// server's confirmation flag.
            /// </summary>
            public JsonReturnType ConfirmLicenseUpdate(
                string context,
                System.Net.NetworkCredential ProxyUser,
                out JsonConfirmation confirmation)
            {
                string query = String.Format("context={0}",
                    context);
                
                return  (CreateAndParseRequest<JsonConfirmation>(UrlGetConfirmLicenseUpdate, query, ProxyUser, out confirmation));
                
            }
            
            /// <summary>
            /// Sends only firm code and CmActId, so firmCode 5 and "0001" give
            /// "firmcode=5&amp;cmactid=0001" before the common parameters are appended.
            /// </summary>
            public JsonReturnType GetLicenseInformationFile(
                uint firmCode,
                string cmActId,
                System.Net.NetworkCredential ProxyUser,
                out JsonUpdate update)
            {
                string query = String.Format("firmcode={0}&cmactid={1}",
                    firmCode,
                    cmActId);
                
                return  (CreateAndParseRequest<JsonUpdate>(UrlGetLicenseInformationFile, query, ProxyUser, out update));

            }
            
            public JsonReturnType DoLicenseUpdateAgain(
                string ticket,
                string serial,
                System.Net.NetworkCredential ProxyUser,
                out JsonUpdate update)
            {
                // base64=0 is used that the server gives us the license as XML code instead as base64.
                string query = String.Format("id={0}&cmserial={1}&base64=0",
                    ticket,
                    serial);
                return (CreateAndParseRequest<JsonUpdate>(UrlGetLicenseUpdateAgain, query, ProxyUser, out update));
            }
            
            /// <summary>
            /// The placeholders are numbered out of order, and {4} (cmActId) is placed after
            /// oldcmactserial. Take ticket "T", firm code 7, context "c", ids "1", CmActId "2000",
            /// serial "s", an empty old serial, type "get" and an empty comment. The query is then
            /// id=T&amp;firmcode=7&amp;context=c&amp;ticketlicenseids=1&amp;lcaction=get&amp;cmserial=s&amp;oldcmactserial=&amp;cmactid=2000&amp;comment=.
            /// Values are inserted without URL encoding.
            /// </summary>
            private JsonReturnType GetLicenseUpdate(
                string ticket,
                uint firmCode,
                string context,
                string licensesIds,
                string cmActId,
                string serial,
                string oldCmActSerial,
                System.Net.NetworkCredential ProxyUser,
                string licenseUpdateType,
                out JsonUpdate update)
            {

                string query = String.Format("id={0}&firmcode={1}&context={2}&ticketlicenseids={3}&lcaction={5}&cmserial={6}&oldcmactserial={7}&cmactid={4}&comment={8}",
                    ticket,
                    firmCode,
                    context,
                    licensesIds,
                    cmActId,
                    licenseUpdateType,
                    serial,
                    oldCmActSerial,
                    comment);

                return (CreateAndParseRequest<JsonUpdate>(UrlGetLicenses, query, ProxyUser, out update));
            }

            /// <summary>
            /// Three outcomes return early with jsonObject left at default(T), which is null for
            /// the reply classes here: ServerNotFound, TemporarilyUnreachable and
            /// ServerFormatError. ServerError and ClientError replies are still deserialized so
            /// callers can read ReturnMessage.ErrorText. A deserialization exception replaces any
            /// status with UnknownError.
            /// </summary>
            private JsonReturnType CreateAndParseRequest<T>(string function, string query, System.Net.NetworkCredential ProxyUser, out T jsonObject)
            {
                string response;
                string message;

                string url = urlServer + UrlGatewayName + function;
                query = query + "&lang=" + lang + "&modus=gateway&requiredversion=" + requiredVersion;

                // An out parameter must be assigned before the early returns below.
                jsonObject = default(T);

                if (LicenseManager.Helper.InfoHelper.IsVerboseLoggingEnabled) System.Diagnostics.Trace.WriteLine(String.Format("DEBUG: CreateAndParseRequest query \"{0}\".", url + " ? " + query));

                JsonReturnType status = DoHttpRequest(url, query, ProxyUser, out response, out message);

                if (LicenseManager.Helper.InfoHelper.IsVerboseLoggingEnabled && response != null) System.Diagnostics.Trace.WriteLine(String.Format("DEBUG: CreateAndParseRequest response \"{0}\".", response));

                if (status == JsonReturnType.ServerNotFound || status == JsonReturnType.TemporarilyUnreachable || status == JsonReturnType.ServerFormatError)
                {
                    return status;
                }
                try
                {
                    var ser = new JavaScriptSerializer();
                    jsonObject = ser.Deserialize<T>(response);

                }
                catch
                {
                    return JsonReturnType.UnknownError;
                }

                return status;
            }

            /// <summary>
            /// A failure while writing the request is ServerNotFound. A readable reply is judged by
            /// its ReturnMessage: missing or unparsable gives ServerFormatError, code 0 gives Ok,
            /// the internal-server-error code gives ServerError, and any other code gives
            /// ClientError. An HTTP 503 is TemporarilyUnreachable. Other WebExceptions are
            /// ServerNotFound, with the error body or a fixed text in message. The system proxy is
            /// used, with ProxyUser as its credentials when given.
            /// </summary>
            private JsonReturnType DoHttpRequest(string url, string query, System.Net.NetworkCredential ProxyUser, out string response, out string message)
            {
                response = "";
                message = "";
                // for unknown reason lm_machine sends "+" as "%20", instead expected "%2B" 
                query = query.Replace("+", "%2B");

                System.Net.HttpWebRequest Request = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(url);

                Request.Method = "POST";
                // ContentLength must equal the bytes written below; ASCII text encodes to one byte
                // per character, so "id=ab" is 5.
                Request.ContentLength = query.Length;
                Request.ContentType = "application/x-www-form-urlencoded";
                Request.Proxy = System.Net.WebRequest.GetSystemWebProxy();
                Request.Timeout = 900000;   // 900s timeout (milliseconds) intead of 100s default

                if (ProxyUser != null)
                {
                    Request.Proxy.Credentials = ProxyUser;
                }

                try
                {
                    Request.GetRequestStream().Write(System.Text.Encoding.ASCII.GetBytes(query), 0, query.Length);
                    Request.GetRequestStream().Close();
                }
                catch (Exception e)
                {
                    message = e.Message;
                    return JsonReturnType.ServerNotFound;
                }
                try
                {
                    System.IO.StreamReader reader = new System.IO.StreamReader(Request.GetResponse().GetResponseStream());
                    response = reader.ReadToEnd();
                    reader.Close();
                    Request.GetResponse().Close();

                    try
                    {
                        var ser = new JavaScriptSerializer();
                        // The same text is deserialized again by the caller into its typed reply;
                        // here only the envelope matters.
                        var jsonmessage = ser.Deserialize<JsonMessage>(response);

                        if (jsonmessage.ReturnMessage == null)
                        {
                            return JsonReturnType.ServerFormatError;
                        }

                        if (jsonmessage.ReturnMessage.ReturnCode == 0)
                            return JsonReturnType.Ok;

                        if (jsonmessage.ReturnMessage.ReturnCode == GatewayReturnCodes.LCGW_ERROR_INTERNALSERVERERROR)
                            return JsonReturnType.ServerError;

                        return JsonReturnType.ClientError;
                    }
                    catch
                    {
                        return JsonReturnType.ServerFormatError;
                    }
                }
                catch (System.Net.WebException ex)
                {
                    // The cast sits in a try because ex.Response need not be an HttpWebResponse.
                    // Only 503 is told apart; any other error body becomes message.
                    if (ex.Response != null)
                    {
                        try
                        {
                            if (((System.Net.HttpWebResponse)ex.Response).StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                            {
                                return JsonReturnType.TemporarilyUnreachable;
                            }
                        }
                        catch { }
                        System.IO.StreamReader reader = new System.IO.StreamReader(ex.Response.GetResponseStream());
                        message = reader.ReadToEnd();
                    }
                    else
                    {
                        message = "Error: Reading response from Server failed!";
                    }

                    return JsonReturnType.ServerNotFound;
                }
            }

        }

        /// <summary>
        /// Gives the 1901 reply types the common ReturnMessage through inheritance.
        /// </summary>
        public class JsonMessage : LicenseManager.Communication.JsonMessage
        {
        }
        /// <summary>
        /// JavaScriptSerializer fills these public fields from JSON members of the same names.
        /// </summary>
        public class JsonCmContainerType
        {
            public uint Id;
            public uint FirmCode;
            public string CmActId;
            public string CmContainerType;
            public string Name;
            public UInt16 SortWeight;
        }

        /// <summary>
        /// ActionMask is a bit set of Action flags, and each Action* property tests one bit. A mask
        /// of 0x05 makes ActionActivate and ActionReactivate true and all other Action* properties
        /// false.
        /// </summary>
        public class JsonLicense
        {
            public uint Id;
            public string Name;
            public string ItemId;
            public uint ActionMask;

            public uint[] CmContainerTypeIds;
            public string CmContainer;
            /// <summary>
            /// Nullable, so a null or missing JSON value stays null instead of becoming 0.
            /// </summary>
            public uint? ActivationDate;
            public uint? ReplacedLicense;

            public enum Action
            {
                Activate = 0x01,
                Deactivate = 0x02,
                Reactivate = 0x04,
                Confirm = 0x08,
                SplitLicenses = 0x10,
                SplitUnits = 0x20,
                AutoUpdate = 0x40,
                Withdraw = 0x80,
                ToBeReplaced = 0x0100,
                Replace = 0x0200
            }

            public bool ActionActivate { get { return IsActionPossible(JsonLicense.Action.Activate); } }
            public bool ActionDeactivate { get { return IsActionPossible(JsonLicense.Action.Deactivate); } }
            public bool ActionReactivate { get { return IsActionPossible(JsonLicense.Action.Reactivate); } }
            public bool ActionConfirm { get { return IsActionPossible(JsonLicense.Action.Confirm); } }
            public bool ActionSplitLicenses { get { return IsActionPossible(JsonLicense.Action.SplitLicenses); } }
            public bool ActionSplitUnits { get { return IsActionPossible(JsonLicense.Action.SplitUnits); } }
            public bool ActionAutoUpdate { get { return IsActionPossible(JsonLicense.Action.AutoUpdate); } }
            public bool ActionWithdraw { get { return IsActionPossible(JsonLicense.Action.Withdraw); } }
            public bool ActionToBeReplaced { get { return IsActionPossible(JsonLicense.Action.ToBeReplaced); } }
            public bool ActionReplace { get { return IsActionPossible(JsonLicense.Action.Replace); } }

            /// <summary>
            /// Requires every bit of the flag to be set. Each Action value is a single bit, so this
            /// is a plain bit test; mask 0x0300 yields ToBeReplaced and Replace.
            /// </summary>
            private bool IsActionPossible(JsonLicense.Action action)
            {
                return ((ActionMask & (uint)action) == (uint)action);
            }
        }

        public class JsonTicket
        {
            public string Id;
            public JsonLicense[] licenses;
            public bool tempBlocked;
        }

        public class JsonTicketInformation : JsonMessage
        {
            public JsonTicketInformationResult Result;
            public class JsonTicketInformationResult
            {
                public JsonCmContainerType[] cmContainerTypes;
                public JsonTicket[] tickets;
            }
        }
        
        /// <summary>
        /// content carries the license update. The outer GatewayCall base64-decodes it, while
        /// DoLicenseUpdateAgain asks the server for it unencoded.
        /// </summary>
        public class JsonUpdate : JsonMessage
        {
            public JsonUpdateResult Result;
            public class JsonUpdateResult
            {
                public string content;
                public uint length;
                public string md5;
            }
        }
        
        
        public class JsonConfirmation : JsonMessage
        {
            public JsonConfirmationResult Result;
            public class JsonConfirmationResult
            {
                public bool Status;
            }
        }



    }
}
