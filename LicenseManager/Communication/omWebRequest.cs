/*
 * Holds process-wide communication state for the activation server. The static constructor caches
 * the system proxy and sets ServicePointManager options once per process. IsInternetAvailable
 * caches the connectivity and proxy results and sets GatewayVersion to 1901 on success; the
 * gateway callers dispatch on that value, which is 0 until a check succeeds. doWebRequest posts a
 * form-encoded query and passes any readable reply to IsJSONFormat, which maps its ReturnMessage
 * to a JsonReturnType.
 */
using System;
using System.IO;
using System.Text;
using System.Net;
using LicenseManager.Helper;
using System.Diagnostics;
using System.Web.Script.Serialization;
using LicenseManager.WIBU;

namespace LicenseManager.Communication
{
    /// <summary>
    /// Acticvation Server Communication
    /// </summary>
    public static class omWebRequest
    {
        #region public
        
        /// <summary>
        /// Set only inside IsInternetAvailable and only to 1901 on success; a later failed check
        /// leaves the previous value.
        /// </summary>
        public static int GatewayVersion { get; private set; }
        #endregion

        #region private
        /// <summary>
        /// Together with _proxyRequired, caches the last completed check; null means no check has
        /// finished yet.
        /// </summary>
        private static bool? _isInternetAvailable;
        private static bool? _proxyRequired;
        /// <summary>
        /// Read once and shared by every doWebRequest, so credentials assigned through a request's
        /// Proxy remain on this object for later requests.
        /// </summary>
        private static System.Net.IWebProxy systemProxy;
        #endregion

        static omWebRequest()
        {
            systemProxy = WebRequest.GetSystemWebProxy();
            // With Expect: 100-continue off, POST bodies are sent at once instead of after the
            // server's interim reply.
            ServicePointManager.Expect100Continue = false;
            // Make last getpublickey and getLicense possible, when
            // 5 PLC connections are not finished yet.
            ServicePointManager.DefaultConnectionLimit = 10;
        }

        /// <summary>
        /// With makeNewRequest false and both caches filled, returns the cached values without
        /// network access. Otherwise InfoHelper's check decides, and an exception is traced and
        /// counts as not available. Both results are cached afterwards and the elapsed time is
        /// traced.
        /// </summary>
        public static bool IsInternetAvailable(out bool ProxyRequired, bool makeNewRequest, string user, string password)
        {
            var stopWatch = Stopwatch.StartNew();
            if (!makeNewRequest && _isInternetAvailable != null && _proxyRequired != null)
            {
                ProxyRequired = (bool)_proxyRequired;
                return (bool)_isInternetAvailable;
            }
            // ProxyRequired must be definitely assigned before the try, since the call there may
            // throw; the cached value, or false, is the fallback.
            if (_proxyRequired != null)
            {
                ProxyRequired = (bool)_proxyRequired;
            }
            else
            {
                ProxyRequired = false;
            }
            bool result = false;
            try
            {
                result = InfoHelper.IsInternetAviable(out ProxyRequired, makeNewRequest, user, password);
            }
            catch (Exception ex)
            {
                Trace.TraceError("omWebRequest.IsInternetAvailable() - Exception");
                TraceHelper.TraceException(ex);
            }
            if (result)
            {
                GatewayVersion = 1901;
            }
            stopWatch.Stop();
            Trace.WriteLine(string.Format("omWebRequest.IsInternetAvailable(out ProxyRequired) - Result: {0}, ProxyRequired: {1} Time: {2}ms.", result, ProxyRequired, stopWatch.ElapsedMilliseconds));
            _proxyRequired = ProxyRequired;
            _isInternetAvailable = result;

            return result;
        }

        /// <summary>
        /// Uses the cached proxy, default credentials, no keep-alive and disposed streams, and
        /// traces each failure. A write failure or an exception without a response gives
        /// ServerNotFound. A 503 gives TemporarilyUnreachable. A body that was read goes to
        /// IsJSONFormat. Any other HTTP error puts its body in Message and ends as UnknownError.
        /// </summary>
        internal static JsonReturnType doWebRequest(string Url, string Query, out string Response, out string Message, NetworkCredential ProxyUser)
        {
            Response = "";
            Message = "";
            // for unknown reason lm_machine sends "+" as "%20", instead expected "%2B" 
            Query = Query.Replace("+", "%2B");

            HttpWebRequest Request = (HttpWebRequest)WebRequest.Create(Url);

            Request.Method = "POST";
            Request.ContentLength = Query.Length;
            Request.ContentType = "application/x-www-form-urlencoded";
            Request.Proxy = systemProxy;
            Request.UseDefaultCredentials = true;
            // Each request closes its connection instead of returning it to the pool.
            Request.KeepAlive = false;
            Request.Timeout = 900000;   // 900s timeout (milliseconds) intead of 100s default

            if (ProxyUser != null)
            {
                Request.Proxy.Credentials = ProxyUser;
            }

            if (InfoHelper.IsVerboseLoggingEnabled) Trace.WriteLine(String.Format("DEBUG: doWebRequest requesting \"{0}\".", Url + "?" + Query));

            try
            {
                using (var stream = Request.GetRequestStream())
                {
                    stream.Write(Encoding.ASCII.GetBytes(Query), 0, Query.Length);
                }
            }
            catch (Exception e)
            {
                Message = e.Message;

                Trace.WriteLine(String.Format("ERROR: doWebRequest exception \"{0}\".", Message));

                return JsonReturnType.ServerNotFound;
            }
            try
            {

                using (WebResponse webResponse = Request.GetResponse())
                {
                    using (Stream stream = webResponse.GetResponseStream())
                    {
                        using (StreamReader reader = new StreamReader(stream))
                        {
                            Response = reader.ReadToEnd();
                        }
                    }
                }
                if (InfoHelper.IsVerboseLoggingEnabled) Trace.WriteLine(String.Format("DEBUG: doWebRequest response \"{0}\".", Response));
                return IsJSONFormat(Response);
            }
            catch (WebException ex)
            {
                if (ex.Response != null)
                {
                    using (HttpWebResponse errorResponse = (HttpWebResponse)ex.Response)
                    {
                        try
                        {
                            if (errorResponse.StatusCode == HttpStatusCode.ServiceUnavailable)
                            {
                                Trace.WriteLine(String.Format("ERROR: doWebRequest server temporarly unreachable."));
                                return JsonReturnType.TemporarilyUnreachable;
                            }

                            using (Stream stream = ex.Response.GetResponseStream())
                            {
                                using (StreamReader reader = new StreamReader(stream))
                                {
                                    Message = reader.ReadToEnd();
                                    Trace.WriteLine(String.Format("ERROR: doWebRequest \"{0}\".", Message));
                                }
                            }
                        }
                        catch { }
                    }
                }
                else
                {
                    Message = "Error: Reading response from Server failed!";
                    Trace.WriteLine(String.Format("ERROR: doWebRequest \"{0}\".", Message));
                    return JsonReturnType.ServerNotFound;
                }
            }
            // Reached only after a WebException that carried a response other than 503, whether or
            // not its body could be read.
            return JsonReturnType.UnknownError;
        }

        /// <summary>
        /// A missing envelope or unparsable text gives ServerFormatError, and code 0 gives Ok. The
        /// internal-server-error code gives ServerError with the texts traced. Any other code gives
        /// ClientError with the code traced in hex, so 26 prints as 0x1A.
        /// </summary>
        internal static JsonReturnType IsJSONFormat(string Response)
        {
            try
            {
                var ser = new JavaScriptSerializer();
                var jsonmessage = ser.Deserialize<JsonMessage>(Response);
                if (jsonmessage.ReturnMessage == null)
                {
                    Trace.WriteLine(String.Format("ERROR: JSON format error."));
                    return JsonReturnType.ServerFormatError;
                }
                if (jsonmessage.ReturnMessage.ReturnCode == 0)
                    return JsonReturnType.Ok;
                if (jsonmessage.ReturnMessage.ReturnCode == GatewayReturnCodes.LCGW_ERROR_INTERNALSERVERERROR)
                {
                    Trace.WriteLine(String.Format("ERROR: JSON server error"));
                    Trace.WriteLine(String.Format("ErrorText: {0}", jsonmessage.ReturnMessage.ErrorText));
                    Trace.WriteLine(String.Format("InternalErrorText: {0}", jsonmessage.ReturnMessage.InternalErrorText));
                    Trace.WriteLine(String.Format("Version: {0}", jsonmessage.ReturnMessage.Version));
                    return JsonReturnType.ServerError;
                }
                Trace.WriteLine(String.Format("ERROR: JSON client error 0x{0:X}", jsonmessage.ReturnMessage.ReturnCode));
                Trace.WriteLine(String.Format("ErrorText: {0}", jsonmessage.ReturnMessage.ErrorText));
                Trace.WriteLine(String.Format("InternalErrorText: {0}", jsonmessage.ReturnMessage.InternalErrorText));
                Trace.WriteLine(String.Format("Version: {0}", jsonmessage.ReturnMessage.Version));

                return JsonReturnType.ClientError;
            }
            catch
            {
                Trace.WriteLine(String.Format("ERROR: JSON exception."));
                return JsonReturnType.ServerFormatError;
            }
        }
    }
}
