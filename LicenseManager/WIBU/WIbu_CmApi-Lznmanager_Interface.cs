/*
 * Wraps the CodeMeter runtime API for the license manager. It lists dongles and CmActLicense
 * containers, handles phone activation, merges license information into a new CmActLicense,
 * exports context and imports update data, and deletes a container. Communication posts form data
 * to the license server and classifies the JSON reply. The container methods open a handle with
 * CmAccess2 in direct mode, call the runtime and release the handle. Methods aimed at one
 * container first turn a "mask-serial" string into BoxMask and SerialNumber through
 * StringToSerial.
 */
using CodeMeter;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections;
using System.Net;

namespace LicenseManager.WIBU
{
    /// <summary>
    /// Inside LicenseManager.WIBU the name CodeMeter resolves to this class, so
    /// CodeMeter.CmContainerType there means the enum below.
    /// </summary>
    public static class CodeMeter
    {
        /// <summary>
        /// In GetCmContainer, CmDongle selects boxes that report no CmActLicense info. CmActLicense
        /// selects boxes whose license info matches a firm code and product ID.
        /// </summary>
        public enum CmContainerType
        {
            CmDongle,
            CmActLicense
        }
        #region GetCmContainer
        public static String[] GetCmDongles()
        {
            // The firm code 0 and "" are ignored for dongles, because GetCmContainer compares them
            // only for CmActLicense.
            return GetCmContainer(CmContainerType.CmDongle, 0, "");
        }
        public static String[] GetCmActLicenses( UInt32 FirmCode, String CodeMeterActId)
        {
            return GetCmContainer(CmContainerType.CmActLicense, FirmCode, CodeMeterActId);
        }
        #endregion
        #region CodeMeter.Phone 
        public static class Phone
        {
            public static String GetInstallationId(String Serial)
            {
                Api CodeMeterApi = new Api();
                CmAccess2 CodeMeterAccess = new CmAccess2();
                // A serial without exactly one hyphen gives mask 0 and serial 0. Non-numeric parts
                // throw from parsing, outside any try block here.
                CodeMeterAccess.BoxMask = StringToSerial(Serial).Mask;
                CodeMeterAccess.SerialNumber = StringToSerial(Serial).Serial;
                // RefTime and ReadOnly are added to whatever Ctrl already holds.
                CodeMeterAccess.Ctrl |= CmAccess.Option.RefTime | CmAccess.Option.ReadOnly;

                HCMSysEntry CmHandle = CodeMeterApi.CmAccess2(CmAccessOption.Direct, CodeMeterAccess);
                // A null handle skips the runtime call and leads straight to the "" result.
                if (CmHandle != null)
                {
                    try
                    {
                        CmActActivation info = new CmActActivation();
                        // info is passed in and replaced by the out copy, whose InstallationId
                        // holds the result.
                        if (CodeMeterApi.CmActLicenseControl(CmHandle, CmActLicenseControlOption.PhoneGetInstallationId, info, out info) == true)
                        {
                            // The handle is released here because returning skips the release
                            // after the try block. A false result or an exception reaches that
                            // later release instead.
                            CodeMeterApi.CmRelease(CmHandle);
                            return info.InstallationId;
                        }
                    }
                    catch
                    {
                    }
                    CodeMeterApi.CmRelease(CmHandle);
                }
                // "" stands for every failure: no handle, a false result, or an exception.
                return "";
            }
            public static Boolean ActivateLicense(String Serial, String ActivationCode)
            {
                Api CodeMeterApi = new Api();
                CmAccess2 CodeMeterAccess = new CmAccess2();
                Boolean result = false;

                CodeMeterAccess.BoxMask = StringToSerial(Serial).Mask;
                CodeMeterAccess.SerialNumber = StringToSerial(Serial).Serial;
                CodeMeterAccess.Ctrl |= CmAccess.Option.RefTime | CmAccess.Option.ReadOnly;
                HCMSysEntry CmHandle = CodeMeterApi.CmAccess2(CmAccessOption.Direct, CodeMeterAccess);
                if (CmHandle != null)
                {
                    try
                    {
                        // The activation code is sent as its ASCII bytes; Encoding.ASCII turns any
                        // non-ASCII character into '?'.
                        byte[] ACodes = System.Text.Encoding.ASCII.GetBytes(ActivationCode);
                        result = CodeMeterApi.CmActLicenseControl(CmHandle, CmActLicenseControlOption.PhoneActivate, ACodes);
                        CodeMeterApi.CmRelease(CmHandle);
                        return result;
                    }
                    catch
                    {
                    }
                    // Reached only when the runtime call threw, so the handle is still released.
                    CodeMeterApi.CmRelease(CmHandle);
                }
                return false;
            }
        }
        #endregion
        #region RegisterCmActContainerBuffer
        public static Boolean RegisterCmActContainerBuffer( String LicenseInformationFile, UInt32 FirmCode, String CodeMeterActId, out String NewSerial)
        {
            NewSerial = null;
            Api CodeMeterApi = new Api();
            CmAccess2 CodeMeterAccess = new CmAccess2();
            Boolean Result = false;

            // Shared is added, and unlike the per-container methods no BoxMask or SerialNumber is
            // set.
            CodeMeterAccess.Ctrl |= CmAccess.Option.RefTime | CmAccess.Option.ReadOnly | CmAccess.Option.Shared;
            HCMSysEntry CmHandle = CodeMeterApi.CmAccess2(CmAccessOption.Direct, CodeMeterAccess);
            if (CmHandle != null)
            {
                // Matching serials are captured before the merge so the new container can be found
                // afterwards as the difference.
                String[] beforeSerials = GetCmActLicenses(FirmCode, CodeMeterActId);

                try
                {
                    // A failed Base64 decode or a runtime exception lands in the empty catch and
                    // leaves Result false.
                    Byte[] ACodes = Convert.FromBase64String(LicenseInformationFile);
                    Result = CodeMeterApi.CmActLicenseControl(CmHandle, CmActLicenseControlOption.MergeActivationInformation, ACodes);
                }
                catch { }
                // The handle is released before the second scan, which opens its own handles.
                CodeMeterApi.CmRelease(CmHandle);
                if (Result)
                {
                    String[] SerialsAfterRegister = GetCmActLicenses(FirmCode, CodeMeterActId);
                    // The first serial missing from the earlier list is taken. With ["3-10"]
                    // before and ["3-10", "3-11"] after, NewSerial is "3-11". If several are new,
                    // only the first in sorted order is reported.
                    foreach (String afterSerial in SerialsAfterRegister)
                    {
                        Boolean found = false;
                        foreach (String beforeSerial in beforeSerials)
                        {
                            if (beforeSerial == afterSerial)
                            {
                                found = true;
                                break;
                            }
                        }
                        if (found == false)
                        {
                            NewSerial = afterSerial;
                            break;
                        }
                    }
                }
                // A merge that succeeded but added no new matching container still returns false.
                if (NewSerial == null)
                    return false;
                return Result;
            }
            return false;
        }
        #endregion
        #region RegisterCmActContainerFile
        public static Boolean RegisterCmActContainerFile( String FileName, UInt32 FirmCode, String CodeMeterActId, out String newSerial)
        {
            newSerial = null;
            try
            {
                Byte[] ACodes;
                // The whole file is read into memory and passed on as Base64, which the buffer
                // method decodes back to the same bytes. Any failure, including a missing file,
                // returns false with newSerial null.
                using (FileStream fileStream = new FileStream(FileName, FileMode.Open, FileAccess.Read))
                {
                    ACodes = new Byte[fileStream.Length];
                    fileStream.Read(ACodes, 0, (Int32)fileStream.Length);
                }
                return RegisterCmActContainerBuffer(Convert.ToBase64String(ACodes), FirmCode,CodeMeterActId,out newSerial);
            }
            catch
            {
            }
            return false;
        }
        #endregion
        #region GetRemoteContextBuffer
        public static bool GetRemoteContextBuffer( String Serial, UInt32 FirmCode, out String CmRemoteContext)
        {
            Api CodeMeterApi = new Api();
            CmAccess2 CodeMeterAccess = new CmAccess2();
            CodeMeterAccess.BoxMask = StringToSerial(Serial).Mask;
            CodeMeterAccess.SerialNumber = StringToSerial(Serial).Serial;
            CodeMeterAccess.Ctrl |= CmAccess.Option.RefTime | CmAccess.Option.ReadOnly;
            HCMSysEntry CmHandle = CodeMeterApi.CmAccess2(CmAccessOption.Direct, CodeMeterAccess);
            if (CmHandle != null)
            {
                // The runtime call takes an array of firm codes; only this one is passed.
                UInt32[] aFirmCodes = new UInt32[1];
                aFirmCodes[0] = FirmCode;
                Boolean result = CodeMeterApi.CmGetRemoteContextBuffer(CmHandle, CmGetContextFileOption.ContextFileTypeC2C, aFirmCodes, out CmRemoteContext);
                CodeMeterApi.CmRelease(CmHandle);
                return result;
            }
            // The out value must be set on this path, and "" here means no handle was obtained.
            CmRemoteContext = "";
            return false;
        }
        #endregion
        #region GetRemoteContextFile
        public static Boolean GetRemoteContextFile( String Serial, UInt32 FirmCode, String FileName)
        {
            String Buffer = "";
            Boolean Result = GetRemoteContextBuffer(Serial, FirmCode, out Buffer);
            if (Result == true)
            {
                try
                {
                    // Rewrites one fixed identifier from lowercase to uppercase hex letters and
                    // leaves the rest of the text unchanged before saving it as ASCII.
                    Buffer = Buffer.Replace("00020006-0001-1100-8005-0000c06b5161", "00020006-0001-1100-8005-0000C06B5161");
                    System.IO.File.WriteAllText(FileName, Buffer, Encoding.ASCII);
                }
                catch
                {
                    // A failed write turns the result false even though the context was read.
                    Result = false;
                }
            }
            return Result;
        }
        #endregion
        #region SetRemoteUpdateBuffer
        public static Boolean SetRemoteUpdateBuffer(string CmRemoteUpdate, out string newSerial)
        {
            newSerial = "";
            Api CodeMeterApi = new Api();
            CmAccess2 CodeMeterAccess = new CmAccess2();
            // As in the merge, Shared is added and no container serial is set.
            CodeMeterAccess.Ctrl |= CmAccess.Option.RefTime | CmAccess.Option.ReadOnly | CmAccess.Option.Shared;
            HCMSysEntry CmHandle = CodeMeterApi.CmAccess2(CmAccessOption.Direct, CodeMeterAccess);
            if (CmHandle != null)
            {
                CmFas[] newFas = new CmFas[0];
                Boolean result = CodeMeterApi.CmExecuteRemoteUpdate(CmHandle, CmExecuteRemoteUpdateOption.ExecuteUpdate, CmRemoteUpdate, null, out newFas);
                // A serial is reported only when exactly one container comes back; otherwise
                // newSerial stays "". Mask 3 and serial 11 give "3-11", the form StringToSerial
                // parses.
                if (newFas.Length == 1)
                {
                    newSerial = String.Format("{0}-{1}", newFas[0].Mask, newFas[0].Serial);
                }
                CodeMeterApi.CmRelease(CmHandle);
                return result;
            }
            return false;
        }
        #endregion
        #region SetRemoteUpdateFile
        public static Boolean SetRemoteUpdateFile( String FileName)
        {
            Boolean Result = false;
            try
            {
                string newSerial;
                // The file is read as text and the reported serial is discarded. A read exception
                // yields false.
                Result = SetRemoteUpdateBuffer(System.IO.File.ReadAllText(FileName), out newSerial);
            }
            catch (Exception)
            {
                Result = false;
            }
            return Result;
        }
        #endregion
        #region RemoveCmActContainer
        public static Boolean RemoveCmActContainer(String Serial)
        {
            Api CodeMeterApi = new Api();
            CmAccess2 CodeMeterAccess = new CmAccess2();

            Boolean Result = false;

            CodeMeterAccess.BoxMask = StringToSerial(Serial).Mask;
            CodeMeterAccess.SerialNumber = StringToSerial(Serial).Serial;
            CodeMeterAccess.Ctrl |= CmAccess.Option.RefTime | CmAccess.Option.ReadOnly;
            HCMSysEntry CmHandle = CodeMeterApi.CmAccess2(CmAccessOption.Direct, CodeMeterAccess);
            if (CmHandle != null)
            {
                try
                {
                    // If the delete call throws, Result stays false, and the handle is still
                    // released below.
                    Result = CodeMeterApi.CmActLicenseControl(CmHandle, CmActLicenseControlOption.DeleteByFilter, 1);
                }
                catch
                {
                }
                CodeMeterApi.CmRelease(CmHandle);
                return Result;
            }
            return false;
        }
        #endregion
        #region Private

        #region GetCmContainer
        /// <summary>
        /// One shared handle lists all boxes. Each box is then opened read-only to fetch its
        /// CmActLicense info, and the matches come back sorted as "mask-serial".
        /// </summary>
        private static String[] GetCmContainer(CmContainerType cmType, UInt32 FirmCode, String CodeMeterActId)
        {
            Api CodeMeterApi = new Api();
            CmAccess2 CodeMeterAccess = new CmAccess2();
            CodeMeterAccess.Ctrl |= CmAccess.Option.Shared | CmAccess.Option.RefTime;
            HCMSysEntry CmHandle = CodeMeterApi.CmAccess2(CmAccessOption.Direct, CodeMeterAccess);

            // A null box list is treated as empty, giving an empty result.
            CmBoxInfo[] CodeMeterBoxes = CodeMeterApi.CmGetBoxes(CmHandle, CmGetBoxesOption.All) ?? new CmBoxInfo[0];
            CodeMeterApi.CmRelease(CmHandle);

            // The SortedList keeps its keys in order, and only the keys are used. Add throws on a
            // duplicate key.
            SortedList<String, String> serials = new SortedList<String, String>();

            for (int i = 0; i < CodeMeterBoxes.Length; i++)
            {
                CodeMeterAccess.SerialNumber = CodeMeterBoxes[i].SerialNumber;
                CodeMeterAccess.BoxMask = CodeMeterBoxes[i].BoxMask;
                // CodeMeterAccess is reused, and Ctrl is replaced by ReadOnly alone, dropping the
                // Shared and RefTime set above.
                CodeMeterAccess.Ctrl = CmAccess.Option.ReadOnly;
                HCMSysEntry currentHandleC = CodeMeterApi.CmAccess2(CmAccessOption.Direct, CodeMeterAccess);
                CmActLicenseInfo currentCMActLicense = (CmActLicenseInfo)CodeMeterApi.CmGetInfo(currentHandleC, CmGetInfoOption.ActLicenseInfo);
                CodeMeterApi.CmRelease(currentHandleC);
                // A null license info is what separates dongles from CmActLicense containers.
                if (currentCMActLicense != null)
                {
                    if (cmType == CmContainerType.CmActLicense)
                    {
                        String productString = currentCMActLicense.ProductIdMajor;
                        // The product string is the major ID, extended with "-minor" when the
                        // minor is not 0. Major "10" with minor 2 gives "10-2", which must equal
                        // CodeMeterActId exactly.
                        if (currentCMActLicense.ProductIdMinor != 0)
                        {
                            productString = String.Format("{0}-{1}", currentCMActLicense.ProductIdMajor, currentCMActLicense.ProductIdMinor);
                        }
                        if ((productString == CodeMeterActId) && (currentCMActLicense.FirmCode == FirmCode))
                        {
                            serials.Add(String.Format("{0}-{1}", CodeMeterBoxes[i].BoxMask, CodeMeterBoxes[i].SerialNumber), "");
                        }
                    }
                }
                else if (cmType == CmContainerType.CmDongle)
                {
                    serials.Add(String.Format("{0}-{1}", CodeMeterBoxes[i].BoxMask, CodeMeterBoxes[i].SerialNumber), "");
                }
            }
            String[] result = new String[serials.Count];
            // Keys come out in string order, so "3-10" precedes "3-9".
            for (int count = 0; count < serials.Count; count++)
            {
                result[count] = serials.Keys[count];
            }
            return result;
        }
        #endregion

        #region StringToSerial
        /// <summary>
        /// Mask is 16-bit and Serial 32-bit, so a larger number in either part throws
        /// OverflowException from Parse.
        /// </summary>
        private struct CmSerial
        {
            public UInt16 Mask;
            public UInt32 Serial;
        }

        /// <summary>
        /// Splits on '-' and needs exactly two parts: "3-1234567" gives mask 3 and serial 1234567.
        /// </summary>
        private static CmSerial StringToSerial(String serial)
        {
            CmSerial result;
            String[] values = serial.Split(new char[] { '-' });
            if (2 == values.Length)
            {
                result.Mask = UInt16.Parse(values[0]);
                result.Serial = UInt32.Parse(values[1]);
                return result;
            }

            result.Mask = 0;
            result.Serial = 0;
            return result;

        }

        #endregion

        #endregion
    }

    /// <summary>
    /// Sends one form-encoded POST per call and maps the outcome to a JsonReturnType. The response
    /// body goes to Response and error text goes to Message.
    /// </summary>
    internal static class Communication
    {
        // Turn off default .NET expecting-100-continue behavior
        static Communication()
        {
            // The system proxy is read once and shared by every request.
            systemProxy = WebRequest.GetSystemWebProxy();
            System.Net.ServicePointManager.Expect100Continue = false;
            // How many connections shall we create before reusing them?
            System.Net.ServicePointManager.DefaultConnectionLimit = 10;
        }
        private static System.Net.IWebProxy systemProxy;
        internal static JsonReturnType doWebRequest(String Url, String Query, out String Response, out String Message,NetworkCredential ProxyUser)
        {
            Response = "";
            Message = "";
            // Only '+' is escaped, because form decoding would read a raw '+' as a space.
            Query = Query.Replace("+", "%2B");

            HttpWebRequest request = (HttpWebRequest)WebRequest.Create(Url);
            request.Method = "POST";
            // ContentLength counts characters, which matches the byte count only because the body
            // is written as ASCII.
            request.ContentLength = Query.Length;
            request.ContentType = "application/x-www-form-urlencoded";

            request.Proxy = systemProxy;
            request.UseDefaultCredentials = true;
            request.KeepAlive = false;
            // The timeout is 15 × 60 × 1000 = 900,000 ms, or fifteen minutes.
            request.Timeout = 15 * 60 * 1000;

            if (ProxyUser != null)
            {
                // The credentials are set on the shared proxy object, so they remain on it for
                // later requests.
                request.Proxy.Credentials = ProxyUser; 
            }

            try // Send Request and Read Response back
            {
                // Any exception while opening or writing the request stream is reported as
                // ServerNotFound, with the exception text in Message.
                using (Stream PostData = request.GetRequestStream())
                    PostData.Write(Encoding.ASCII.GetBytes(Query), 0, Query.Length);
            }
            catch (Exception ex)
            {
                Message = ex.Message;
                System.Diagnostics.Trace.WriteLine(String.Format("ERROR: doWebRequest exception \"{0}\".", Message));
                return JsonReturnType.ServerNotFound;
            }
            try
            {
                using (WebResponse webResponse = request.GetResponse())
                using (Stream webStream = webResponse.GetResponseStream())
                using (StreamReader reader = new StreamReader(webStream))
                    Response = reader.ReadToEnd();
                // A successful body is not simply Ok; its JSON return code decides the result.
                return IsJSONFormat(Response);
            }
            catch (WebException webException)
            {
                if (webException.Response != null)
                {
                    using (HttpWebResponse httpWebResponse = (HttpWebResponse)webException.Response)
                    {
                        try
                        {
                            // A 503 status gives TemporarilyUnreachable. Errors while checking the
                            // status are ignored and the body is read instead.
                            if (httpWebResponse.StatusCode == System.Net.HttpStatusCode.ServiceUnavailable)
                            {
                                System.Diagnostics.Trace.WriteLine(String.Format("ERROR: doWebRequest server temporarly unreachable."));
                                return JsonReturnType.TemporarilyUnreachable;
                            }
                        }
                        catch { }
                        // For any other HTTP error, the error body goes to Message and the method
                        // falls through to UnknownError.
                        using (Stream errorStream = webException.Response.GetResponseStream())
                        using (StreamReader reader = new StreamReader(errorStream))
                            Message = reader.ReadToEnd();
                    }
                }
                else
                {
                    // A WebException without a response, such as a timeout, counts as
                    // ServerNotFound.
                    Message = "Error: Reading response from Server failed!";
                    System.Diagnostics.Trace.WriteLine(String.Format("ERROR: doWebRequest \"{0}\".", Message));
                    return JsonReturnType.ServerNotFound;
                }
            }
            // Reached only after the HTTP-error path has read the error body.
            return JsonReturnType.UnknownError;
        }

        internal static JsonReturnType IsJSONFormat(String Response)
        {
            try
            {
                System.Web.Script.Serialization.JavaScriptSerializer jsonSerializer = new System.Web.Script.Serialization.JavaScriptSerializer();
                // Only ReturnMessage is checked, so any reply carrying it passes here whatever its
                // other fields hold.
                JsonMessage returnValue = jsonSerializer.Deserialize<JsonMessage>(Response);
                if (returnValue.ReturnMessage == null)
                {
                    System.Diagnostics.Trace.WriteLine(String.Format("ERROR: JSON format error."));
                    return JsonReturnType.ServerFormatError;
                }
                if (returnValue.ReturnMessage.ReturnCode == 0)
                {
                    return JsonReturnType.Ok;
                }
                // A zero code is success, the gateway's internal-server-error code gives
                // ServerError, and every other code gives ClientError.
                if (returnValue.ReturnMessage.ReturnCode == GatewayReturnCodes.LCGW_ERROR_INTERNALSERVERERROR)
                {
                    System.Diagnostics.Trace.WriteLine(String.Format("ERROR: JSON server error."));
                    return JsonReturnType.ServerError;
                }
                System.Diagnostics.Trace.WriteLine(String.Format("ERROR: JSON client error."));
                return JsonReturnType.ClientError;
            }
            catch
            {
                // Invalid JSON, or a top-level null that makes the member access throw, ends here
                // as ServerFormatError.
                System.Diagnostics.Trace.WriteLine(String.Format("ERROR: JSON exception."));
            }
            return JsonReturnType.ServerFormatError;
        }
    }
}
