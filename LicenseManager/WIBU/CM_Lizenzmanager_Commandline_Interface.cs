/*
 * Defines the reply shapes of the license server's JSON calls, plus the JsonCall methods that post
 * each request and deserialize its reply. Each JsonCall method appends a fixed script name to the
 * server base address and sends form fields through Communication.doWebRequest. It returns that
 * call's JsonReturnType, with the parsed reply in an out parameter. Transport and format failures
 * return at once and leave the out value null. Every other outcome, including server and client
 * errors, is still deserialized so the caller can read the reply.
 */
using LicenseManager.WIBU;
using System;
using System.Net;

namespace LicenseManager.WIBU
{
    /// <summary>
    /// JavaScriptSerializer fills these properties from the JSON members of the same names, so
    /// renaming a property stops it from being filled.
    /// </summary>
    public class JsonGetTicketInformation : JsonMessage
    {
        public JsonGetTicketInformationResult Result { get; set; }

        public class JsonGetTicketInformationResult
        {
            public String ticketIdentification { get; set; }
            public String customerIdentification { get; set; }
            public String clientIdentification { get; set; }
            public String creationDate { get; set; }
            public Boolean tempBlocked { get; set; }
            public String orderIdentification { get; set; }
            public Int64 orderId { get; set; }
            /// <summary>
            /// JsonHelper.getFirmCodes walks this array and each licensingSystem inside it to build
            /// the firm-code and activation-ID pairs.
            /// </summary>
            public JsonTicketLicense[] ticketLicense { get; set; }
            public Int32 ticketLicenseCount { get; set; }

            public class JsonTicketLicense
            {
                public Int32 ticketLicenseId { get; set; }
                public String name { get; set; }
                public String itemIdentification { get; set; }
                public Boolean returnAllowed { get; set; }
                public String returnType { get; set; }
                public Boolean splitAllowed { get; set; }
                public String activationType { get; set; }
                public Int32 activationCountCurrent { get; set; }
                public String nextActivation { get; set; }
                public JsonLicensingSystem[] licensingSystem { get; set; }
                public JsonActivation[] activation { get; set; }
                public Int32 splitLicenseQuantity { get; set; }
                public Boolean licensingSystemSwitchAllowed { get; set; }
                public Boolean canBeActivated { get; set; }

                public class JsonActivation
                {
                    public Int32 activationId { get; set; }
                    public String activationStatus { get; set; }
                    public String cmBoxSerial { get; set; }
                    public String comment { get; set; }
                    public Int64 firmCode { get; set; }
                    public String activationDate { get; set; }
                    public String kind { get; set; }
                }

                public class JsonLicensingSystem
                {
                    public Int32 id { get; set; }
                    public String name { get; set; }
                    /// <summary>
                    /// firmCode is UInt32 here, the same type as CmContainerTypeDetails.FirmCode,
                    /// while JsonActivation.firmCode is Int64.
                    /// </summary>
                    public UInt32 firmCode { get; set; }
                    public Int32 activationCountMax { get; set; }
                    public String telephoneId { get; set; }
                    public Int32 activationCountCurrent { get; set; }
                    /// <summary>
                    /// When this holds exactly one scheme, its cmActId becomes the activation ID
                    /// that getFirmCodes pairs with firmCode.
                    /// </summary>
                    public JsonActivationScheme[] activationScheme { get; set; }
                    public String canBeActivated { get; set; }

                    public class JsonActivationScheme
                    {
                        public String name { get; set; }
                        public String cmActId { get; set; }
                        public String activationMethod { get; set; }
                        public String[] operatingSystem { get; set; }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The getLicenses reply holds the update context as text, plus md5 and length fields that go
    /// with it.
    /// </summary>
    public class JsonGetLicenses : JsonMessage
    {
        public JsonGetLicensesResult Result { get; set; }

        public class JsonGetLicensesResult
        {
            public String updateContext { get; set; }
            public String md5 { get; set; }
            public UInt32 length { get; set; }
        }
    }

    /// <summary>
    /// The returnLicenses reply has the same three fields as the getLicenses reply.
    /// </summary>
    public class JsonReturnLicenses : JsonMessage
    {
        public JsonReturnLicensesResult Result { get; set; }

        public class JsonReturnLicensesResult
        {
            public String updateContext { get; set; }
            public String md5 { get; set; }
            public UInt32 length { get; set; }
        }
    }

    /// <summary>
    /// The sendReceipt reply carries only a Boolean Status.
    /// </summary>
    public class JsonSendReceipt : JsonMessage
    {
        public JsonSendReceiptResult Result { get; set; }

        public class JsonSendReceiptResult
        {
            public Boolean Status { get; set; }
        }
    }

    /// <summary>
    /// The getLicenseInformationFile reply carries the file content as a string, plus md5 and
    /// length fields.
    /// </summary>
    public class JsonGetLicenseInformationFile : JsonMessage
    {
        public JsonGetLicenseInformationFileResult Result { get; set; }

        public class JsonGetLicenseInformationFileResult
        {
            public String licenseInformationFile { get; set; }
            public String md5 { get; set; }
            public UInt32 length { get; set; }
        }
    }

    /// <summary>
    /// The getLicenseUpdateAgain reply has the same three fields as the getLicenses reply.
    /// </summary>
    public class JsonUpdateAgain : JsonMessage
    {
        public JsonUpdateAgainResult Result { get; set; }

        public class JsonUpdateAgainResult
        {
            public String updateContext { get; set; }
            public String md5 { get; set; }
            public UInt32 length { get; set; }
        }
    }

    /// <summary>
    /// Each method builds its form body with String.Format. The values go in as given, apart from
    /// doWebRequest turning '+' into "%2B", so a value containing '&amp;' or '=' would split or add
    /// form fields.
    /// </summary>
    public static class JsonCall
    {
        /// <summary>
        /// These names are appended to urlServer with no separator, so urlServer must end with '/'.
        /// For example, a base ending in "/lic/" gives ".../lic/getTicketInformation.php".
        /// </summary>
        private static String UrlGetTicketInformation = "getTicketInformation.php";
        private static String UrlGetLicenses = "getLicenses.php";
        private static String UrlReturnLicenses = "returnLicenses.php";
        private static String UrlGetSendReceipt = "sendReceipt.php";
        private static String UrlGetLicenseInformationFile = "getLicenseInformationFile.php";
        private static String UrlGetLicenseUpdateAgain = "getLicenseUpdateAgain.php";

        public static JsonReturnType GetTicketInformation(String ticket, String urlServer, out JsonGetTicketInformation ticketInformation, NetworkCredential ProxyUser)
        {
            String url = urlServer + UrlGetTicketInformation;
            // Sends the ticket and lang=en.
            String query = String.Format("id={0}&lang=en", ticket);
            ticketInformation = null;
            String response, message;
            JsonReturnType returnType = Communication.doWebRequest(url, query, out response, out message, ProxyUser);
            // These three results come without a usable JSON body, so the out value stays null.
            // Ok, ServerError, ClientError and UnknownError fall through to parsing.
            if ((JsonReturnType.ServerNotFound == returnType) || (JsonReturnType.TemporarilyUnreachable == returnType) || (JsonReturnType.ServerFormatError == returnType))
            {
                return returnType;
            }
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // A body that is not JSON or does not fit the type throws, and the result becomes
                // UnknownError, replacing even Ok.
                ticketInformation = jsonSerializer.Deserialize<JsonGetTicketInformation>(response);
            }
            catch
            {
                returnType = JsonReturnType.UnknownError;
            }
            return returnType;
        }

        public static JsonReturnType GetLicenses(String ticket, UInt32 firmCode, String context, String ticketLicenseIds, String urlServer, out JsonGetLicenses getLicenses, NetworkCredential ProxyUser)
        {
            String url = urlServer + UrlGetLicenses;
            // ticketLicenseIds goes in as one string, so whatever list format it holds is passed
            // through unchanged.
            String query = String.Format("id={0}&firmcode={1}&context={2}&ticketlicenseids={3}&lang=en", ticket, firmCode, context, ticketLicenseIds);
            getLicenses = null;
            String response, message;
            JsonReturnType returnType = Communication.doWebRequest(url, query, out response, out message, ProxyUser);
            // Same early exit as the ticket call: no body worth parsing, so the out value stays
            // null.
            if ((JsonReturnType.ServerNotFound == returnType) || (JsonReturnType.TemporarilyUnreachable == returnType) || (JsonReturnType.ServerFormatError == returnType))
            {
                return returnType;
            }
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                getLicenses = jsonSerializer.Deserialize<JsonGetLicenses>(response);
            }
            catch
            {
                // A parse failure overrides whatever doWebRequest returned.
                returnType = JsonReturnType.UnknownError;
            }
            return returnType;
        }

        public static JsonReturnType ReturnLicenses(String ticket, UInt32 firmCode, String context, String ticketLicenseIds, String urlServer, out JsonReturnLicenses returnLicenses, NetworkCredential ProxyUser)
        {
            String url = urlServer + UrlReturnLicenses;
            // Posts the same four fields as GetLicenses, but to the return script.
            String query = String.Format("id={0}&firmcode={1}&context={2}&ticketlicenseids={3}&lang=en", ticket, firmCode, context, ticketLicenseIds);
            returnLicenses = null;
            String response, message;
            JsonReturnType returnType = Communication.doWebRequest(url, query, out response, out message, ProxyUser);
            if ((JsonReturnType.ServerNotFound == returnType) || (JsonReturnType.TemporarilyUnreachable == returnType) || (JsonReturnType.ServerFormatError == returnType))
            {
                return returnType;
            }
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                returnLicenses = jsonSerializer.Deserialize<JsonReturnLicenses>(response);
            }
            catch
            {
                returnType = JsonReturnType.UnknownError;
            }
            return returnType;
        }

        public static JsonReturnType SendReceipt(String ticket, UInt32 firmCode, String context, String ticketLicenseIds, String urlServer, out JsonSendReceipt sendReceipt, NetworkCredential ProxyUser)
        {
            String url = urlServer + UrlGetSendReceipt;
            // Posts the same four fields again, to the receipt script.
            String query = String.Format("id={0}&firmcode={1}&context={2}&ticketlicenseids={3}&lang=en", ticket, firmCode, context, ticketLicenseIds);
            sendReceipt = null;
            String response, message;
            JsonReturnType returnType = Communication.doWebRequest(url, query, out response, out message, ProxyUser);
            if ((JsonReturnType.ServerNotFound == returnType) || (JsonReturnType.TemporarilyUnreachable == returnType) || (JsonReturnType.ServerFormatError == returnType))
            {
                return returnType;
            }
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                sendReceipt = jsonSerializer.Deserialize<JsonSendReceipt>(response);
            }
            catch
            {
                returnType = JsonReturnType.UnknownError;
            }
            return returnType;
        }

        public static JsonReturnType GetLicenseInformationFile(String ticket, UInt32 firmCode, String ticketLicenseIds, String urlServer, out JsonGetLicenseInformationFile getLicenseInformationFile, NetworkCredential ProxyUser)
        {
            String url = urlServer + UrlGetLicenseInformationFile;
            // Unlike the three calls above, no context field is sent; only ticket, firm code and
            // ticket license IDs are.
            String query = String.Format("id={0}&firmcode={1}&ticketlicenseids={2}&lang=en", ticket, firmCode, ticketLicenseIds);
            getLicenseInformationFile = null;
            String response, message;
            JsonReturnType returnType = Communication.doWebRequest(url, query, out response, out message, ProxyUser);
            if ((JsonReturnType.ServerNotFound == returnType) || (JsonReturnType.TemporarilyUnreachable == returnType) || (JsonReturnType.ServerFormatError == returnType))
            {
                return returnType;
            }
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                getLicenseInformationFile = jsonSerializer.Deserialize<JsonGetLicenseInformationFile>(response);
            }
            catch
            {
                returnType = JsonReturnType.UnknownError;
            }
            return returnType;
        }

        public static JsonReturnType GetLicenseUpdateAgain(String ticket, String serial, String urlServer, out JsonUpdateAgain updateAgain, NetworkCredential ProxyUser)
        {
            String url = urlServer + UrlGetLicenseUpdateAgain;
            // Only id and serial are sent here, without lang=en.
            String query = String.Format("id={0}&serial={1}", ticket, serial);
            updateAgain = null;
            String response, message;
            JsonReturnType returnType = Communication.doWebRequest(url, query, out response, out message, ProxyUser);
            // The same three early-exit results apply to every call in this class.
            if ((JsonReturnType.ServerNotFound == returnType) || (JsonReturnType.TemporarilyUnreachable == returnType) || (JsonReturnType.ServerFormatError == returnType))
            {
                return returnType;
            }
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                updateAgain = jsonSerializer.Deserialize<JsonUpdateAgain>(response);
            }
            catch
            {
                returnType = JsonReturnType.UnknownError;
            }
            return returnType;
        }
    }
}
