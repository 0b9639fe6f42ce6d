/*
 * Gathers facts about the machine, the current user and the application for logging and licensing,
 * reading the environment, the Windows principal, DNS and the registry. The admin, UAC and
 * IP-address results are computed once, stored in static fields and returned from them for the
 * rest of the process; the internet check is cached too but can be forced again. Configuration
 * settings all come from one registry key through GetConfigurationValue, which falls back to a
 * supplied default when the value is absent or reading fails. Failures are logged through
 * TraceHelper and turned into defaults instead of being thrown. A one-second dispatcher timer
 * polls the drive count and raises DrivesChanged while at least one handler is attached.
 */
namespace LicenseManager.Helper
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Security.Principal;
    using System.Windows.Threading;
    using Microsoft.Win32;

    public static class InfoHelper
    {
        #region consts and fields
        /// <summary>
        /// Default address fetched by IsInternetAviable; the InternetTestAdress registry setting
        /// overrides it, and the body it returns must contain the marker text checked there.
        /// </summary>
        private const string INTERNET_TEST_ADRESS = "http://203.0.113.10";
        /// <summary>
        /// Used by GetServerURI only when the ServerURI setting is absent or unreadable.
        /// </summary>
        private const string SERVER_URI = "https://lc.codemeter.com/YOUR_FIRM_CODE/";
        /// <summary>
        /// Includes the hive name because Registry.GetValue takes the full path;
        /// GetConfigurationValue reads every setting from this key.
        /// </summary>
        private const string CONFIGURATION_KEY = "HKEY_LOCAL_MACHINE\\SOFTWARE\\JALBETRA\\common\\Configuration";
        private const string APP_NAME = "LicenseManager";
        private const string SERVICEPACK_VALUENAME = "ServicePack";
        /// <summary>
        /// Nullable caches for the properties below: no value means not yet computed, so the first
        /// read does the work and every later read returns the stored result.
        /// </summary>
        private static bool? isAdmin;
        private static bool? isUACEnabled;
        private static string[] ipAddresses;
        /// <summary>
        /// IsInternetAviable answers from cache only when both this and _proxyRequired have a
        /// value.
        /// </summary>
        private static bool? _isInternetAviable;
        private static bool? _proxyRequired;
        #endregion

        #region Properties
        public static string ComputerName
        {
            get
            {
                return Environment.MachineName;
            }
        }

        public static string UserName
        {
            get
            {
                return string.Format("{0}\\{1}",
                                    Environment.UserDomainName,
                                    Environment.UserName);
            }
        }

        public static bool IsUserAdmin
        {
            get
            {
                // On first read the default false is stored before the check, so if the principal
                // lookup throws, false is cached and returned from then on.
                if (!isAdmin.HasValue)
                {
                    // default value false
                    isAdmin = false;
                    try
                    {
                        // check if user is in admin group
                        // Basically just WindowsBuiltInRole.Administrator is checked, but the exceptions are good to catch
                        WindowsPrincipal principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());
                        // Under UAC a filtered token is not in the Administrators role, so this is
                        // true only for an elevated process when UAC is on.
                        isAdmin = principal.IsInRole(WindowsBuiltInRole.Administrator);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Trace.TraceError("InfoHelper.IsUserAdmin - Exception");
                        TraceHelper.TraceException(ex);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("InfoHelper.IsUserAdmin - Exception");
                        TraceHelper.TraceException(ex);
                    }

                    // Logged only when first computed, since later reads skip this block.
                    Trace.WriteLine(string.Format("InfoHelper.IsUserAdmin - Result: {0}", isAdmin.Value));
                }

                return isAdmin.Value;
            }
        }

        public static bool IsUACEnabled
        {
            get
            {
                if (!isUACEnabled.HasValue)
                {
                    // default value false
                    isUACEnabled = false;
                    // getting UAC flag
                    try
                    {
                        // Below major version 6 the registry isn't read and o stays an empty
                        // string, which fails the int test below, so the result stays false.
                        int version = Environment.OSVersion.Version.Major;
                        object o = string.Empty;
                        if (version >= 6)
                        {
                            // Registry.GetValue returns null when the key or value is missing and
                            // a boxed int for a DWORD, hence the type test; any value other than
                            // 1, including 0, reports UAC as disabled.
                            o = Registry.GetValue("HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Windows\\CurrentVersion\\Policies\\System", "EnableLUA", null);
                        }

                        // o == null UAC is disabled
                        // o == 1 UAC is enabled
                        if (o != null && o is int && (int)o == 1)
                        {
                            isUACEnabled = true;
                        }
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        Trace.TraceError("InfoHelper.IsUACEnabled - GET: Exception");
                        TraceHelper.TraceException(ex);
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("InfoHelper.IsUACEnabled - GET: Exception");
                        TraceHelper.TraceException(ex);
                    }

                    Trace.WriteLine(string.Format("InfoHelper.IsUACEnabled - Result: {0}", isUACEnabled.Value));
                }

                return isUACEnabled.Value;
            }
        }

        public static string[] IPAddresses
        {
            get
            {
                // The loopback address is stored first as the fallback, so if DNS resolution
                // throws the array still holds one entry.
                if (ipAddresses == null)
                {
                    // default value
                    ipAddresses = new string[] { "127.0.0.1" };
                    try
                    {
                        // An empty host name resolves the local machine; only IPv4 entries are
                        // kept, so the result can be an empty array, which TraceHelper's header
                        // handles through FirstOrDefault.
                        ipAddresses = Dns.GetHostEntry(string.Empty).AddressList
                           .Where(adress => (adress.AddressFamily == AddressFamily.InterNetwork)) // only IPv4 adresses
                           .Select(adress => (adress.ToString())).ToArray();          // convert to string    
                    }
                    catch (Exception ex)
                    {
                        Trace.TraceError("InfoHelper.IPAddresses - GET: Exception");
                        TraceHelper.TraceException(ex);
                    }

                    Trace.WriteLine(string.Format("InfoHelper.IPAddresses - Result: {0}", string.Join(", ", ipAddresses)));
                }

                return ipAddresses;
            }
        }

        /// <summary>
        /// Base address of the license gateway (setting "ServerURI").
        /// </summary>
        public static string GetServerURI
        {
            // The as cast gives null when the registry holds a non-string value under ServerURI.
            get { return GetConfigurationValue("ServerURI", SERVER_URI) as string; }
        }

        /// <summary>
        /// These flags are read from the registry on every access, not cached; each is on only when
        /// its value is a DWORD equal to 1.
        /// </summary>
        public static bool IsVerboseLoggingEnabled
        {
            get { return IsConfigurationFlagSet("VerboseLogging"); }
        }

        public static bool IsUserModeEnabled
        {
            get { return IsConfigurationFlagSet("UserMode"); }
        }

        public static bool IsFileBasedUpdateEnabled
        {
            get { return IsConfigurationFlagSet("FileBasedUpdate"); }
        }

        public static bool IsRemoteProgrammingEnabled
        {
            get { return IsConfigurationFlagSet("RemoteProgramming"); }
        }

        /// <summary>
        /// Fetches the test address and looks for a marker in the body; ProxyRequired becomes true
        /// when a proxy answers 407. With makeNewRequest false and both results cached, no request
        /// is sent. user and password are applied only when an earlier call already flagged a
        /// proxy, so credentials take effect on a second call with makeNewRequest true.
        /// </summary>
        public static bool IsInternetAviable(out bool ProxyRequired, bool makeNewRequest, string user, string password)
        {
            Stopwatch sw = Stopwatch.StartNew();
            if (!makeNewRequest && _isInternetAviable.HasValue && _proxyRequired.HasValue)
            {
                ProxyRequired = _proxyRequired.Value;
                return _isInternetAviable.Value;
            }

            // ProxyRequired starts from the previous result and below can only become true, so
            // once a proxy need has been seen it stays reported even if later requests fail for
            // other reasons.
            if (_proxyRequired.HasValue)
            {
                ProxyRequired = _proxyRequired.Value;
            }
            else
            {
                ProxyRequired = false;
            }

            bool isAviable = false;

            try
            {
                // A non-string InternetTestAdress value makes the cast yield null, Create then
                // throws, and the outer catch leaves the result false.
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(GetConfigurationValue("InternetTestAdress", INTERNET_TEST_ADRESS) as string);
                req.Method = "GET";
                req.ContentType = "text/xml";
                req.ContentLength = 0;
                // Uses the proxy configured in the system settings for the current user.
                req.Proxy = WebRequest.GetSystemWebProxy();
                req.UseDefaultCredentials = true;
                req.ServicePoint.Expect100Continue = false;
                // Closes the connection after this probe instead of keeping it pooled.
                req.KeepAlive = false;

                // add proxy credentials if required
                if (_proxyRequired.HasValue && _proxyRequired.Value)
                {
                    req.Proxy.Credentials = new NetworkCredential(user, password);
                }

                try
                {
                    string result;
                    using (WebResponse response = req.GetResponse())
                    using (Stream stream = response.GetResponseStream())
                    using (StreamReader sr = new StreamReader(stream))
                    {
                        result = sr.ReadToEnd();
                    }

                    // A page that loads but lacks the marker, such as a proxy error page, counts
                    // as no internet.
                    if (result.Contains("It works!"))
                    {
                        // Internet is aviable
                        isAviable = true;
                    }
                    else
                    {
                        Trace.TraceError("InfoHelper.IsInternetAviable() - Wrong response!");
                    }
                }
                catch (WebException webEx)
                {
                    var response = webEx.Response as HttpWebResponse;

                    // HTTP 407 means a proxy answered, so the network path exists but credentials
                    // are missing or wrong; isAviable still stays false.
                    if (response != null && response.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                    {
                        ProxyRequired = true;
                        // Internet connection is available,
                        // but proxy settings is wrong, or proxy authentification is missing
                    }
                    else
                    {
                        // we don't know the internet condition, the request faild by another exception
                        Trace.TraceError("InfoHelper.IsInternetAviable() - Exception");
                        TraceHelper.TraceException(webEx);
                    }
                    // The error response is closed in both branches to release its connection.
                    response?.Close();
                }
            }
            catch (Exception ex)
            {
                Trace.TraceError("InfoHelper.IsInternetAviable() - Exception");
                TraceHelper.TraceException(ex);
            }

            sw.Stop();

            Trace.WriteLine(string.Format("InfoHelper.IsInternetAviable(out ProxyRequired) - Result: {0}, ProxyRequired: {1} Time: {2}ms.", isAviable, ProxyRequired, sw.ElapsedMilliseconds));

            // Stored even after a failure, so a later call with makeNewRequest false returns this
            // false result without retrying.
            _proxyRequired = ProxyRequired;
            _isInternetAviable = isAviable;
            return isAviable;
        }
        #endregion

        #region Other Helpers
        /// <summary>
        /// Registry.GetValue returns null when the key is missing and the default when only the
        /// value is missing, so the ?? covers both; exceptions such as access denial are logged and
        /// also give the default.
        /// </summary>
        private static object GetConfigurationValue(string valueName, object defaultValue)
        {
            try
            {
                return Registry.GetValue(CONFIGURATION_KEY, valueName, defaultValue) ?? defaultValue;
            }
            catch (Exception ex)
            {
                Trace.TraceError(string.Format("InfoHelper.GetConfigurationValue({0}) - Exception", valueName));
                TraceHelper.TraceException(ex);
            }

            return defaultValue;
        }

        private static bool IsConfigurationFlagSet(string valueName)
        {
            // Default 0 makes an absent flag read as off; a string "1" or any other non-DWORD
            // value also counts as off.
            object value = GetConfigurationValue(valueName, 0);
            return value is int && (int)value == 1;
        }

        public static string Base64Encode(string plainText)
        {
            // Encodes the UTF-8 bytes of the text as Base64; a null argument makes GetBytes throw,
            // as nothing guards it.
            return Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(plainText));
        }

        /// <summary>
        /// With PUBLIC set to C:\Users\Public and no registry value, this returns
        /// C:\Users\Public\Documents\ plus the vendor folder and TMP; if PUBLIC is unset,
        /// Path.Combine throws on null and the catch falls back to the user's temp path. The folder
        /// is not created here.
        /// </summary>
        public static string GetTmpDir()
        {
            // if the key is not present, then the default value is C:\Users\Public\Documents\JALBETRA\
            try
            {
                string publicPath = Environment.GetEnvironmentVariable("PUBLIC");
                string defaultValue = Path.Combine(publicPath, "Documents\\JALBETRA");
                // Names Wow6432Node directly, the 32-bit registry view on 64-bit Windows, whereas
                // CONFIGURATION_KEY does not.
                string key = @"SOFTWARE\Wow6432Node\JALBETRA\common\Configuration";
                // A missing key (null) or a non-string value falls back to the default path.
                string stdPath = Registry.GetValue("HKEY_LOCAL_MACHINE\\" + key, "GlobalWorkingSpace", defaultValue) as string ?? defaultValue;
                return Path.Combine(stdPath, "TMP");
            }
            catch
            {
                string stdPath = Path.GetTempPath();        // C:\Users\username\AppData\Local\Temp\
                return Path.Combine(stdPath, "JALBETRA");
            }
        }

        /// <summary>
        /// Returns the name of the version subkey whose Path value equals, ignoring case, the
        /// running executable's location; empty when nothing matches or anything throws. If several
        /// subkeys match, the last one enumerated wins.
        /// </summary>
        public static string GetApplicationVersion()
        {
            string result = string.Empty;
            try
            {
                string pathOfApplication = Assembly.GetEntryAssembly().Location;
                pathOfApplication = pathOfApplication.ToLower();
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\JALBETRA\{0}", APP_NAME), false))
                {
                    if (regKey != null)
                    {
                        string[] values = regKey.GetSubKeyNames();
                        string subPath;
                        foreach (string s in values)
                        {
                            subPath = string.Empty;
                            using (RegistryKey subKey = regKey.OpenSubKey(s))
                                subPath = subKey.GetValue("Path") as string;
                            if (!string.IsNullOrEmpty(subPath) && pathOfApplication.ToLower() == subPath.ToLower())
                            {
                                result = s;
                            }
                        }
                    }
                }
            }
            catch
            {
            }

            return result;
        }

        /// <summary>
        /// Reads ServicePack under the version subkey found by GetApplicationVersion; the result is
        /// null, not empty, when the value is missing or isn't a string.
        /// </summary>
        public static string GetServicePack()
        {
            string result = string.Empty;
            string version = GetApplicationVersion();
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(string.Format(@"SOFTWARE\JALBETRA\{0}\{1}", APP_NAME, version), false))
                {
                    if (regKey != null)
                    {
                        result = regKey.GetValue(SERVICEPACK_VALUENAME) as string;
                    }
                }
            }
            catch
            {
            }

            return result;
        }
        #endregion

        #region Events
        /// <summary>
        /// Number of attached DrivesChanged handlers; the timer runs while it is above zero.
        /// </summary>
        private static int drivesChangedEventCounter = 0;
        private static event EventHandler drivesChanged;

        /// <summary>
        /// Created on the first subscription and then reused; Stop only pauses it.
        /// </summary>
        private static DispatcherTimer fileSystemWatchTimer;

        /// <summary>
        /// A drive count change seen on one tick is raised on the next tick, so handlers fire one
        /// to two seconds after the change and several changes in one second collapse into one
        /// event. driveCount and isChanged are captured by the lambda from the first call; later
        /// calls only restart the same timer.
        /// </summary>
        private static void startFileSystemWatch()
        {
            int driveCount = DriveInfo.GetDrives().Length;
            bool isChanged = false;

            if (fileSystemWatchTimer == null)
            {
                // DispatcherTimer binds to the calling thread's dispatcher, so ticks, and the
                // handlers they raise, run on that thread and only while it pumps messages.
                fileSystemWatchTimer = new DispatcherTimer();
                fileSystemWatchTimer.Interval = TimeSpan.FromSeconds(1);
                fileSystemWatchTimer.Tick += new EventHandler(delegate (object s, EventArgs e)
                {
                    if (isChanged && drivesChanged != null)
                    {
                        isChanged = false;
                        drivesChanged(null, EventArgs.Empty);
                    }

                    int newDriveCount = DriveInfo.GetDrives().Length;
                    if (driveCount != newDriveCount)
                    {
                        isChanged = true;
                        driveCount = newDriveCount;
                    }
                });
            }

            fileSystemWatchTimer.Start();
        }

        public static event EventHandler DrivesChanged
        {
            add
            {
                drivesChanged += value;

                // Counted per add, so adding the same handler twice needs two removes before the
                // timer stops.
                ++drivesChangedEventCounter;
                if (drivesChangedEventCounter == 1)
                {
                    // Start File System Wtach
                    startFileSystemWatch();
                }
            }

            remove
            {
                drivesChanged -= value;

                --drivesChangedEventCounter;
                if (drivesChangedEventCounter <= 0)
                {
                    // Stop File System Wtach
                    fileSystemWatchTimer.Stop();
                    // Clamping to zero keeps extra removes from making the next add miss the start
                    // at count 1.
                    drivesChangedEventCounter = 0;
                }
            }
        }
        #endregion
    }
}
