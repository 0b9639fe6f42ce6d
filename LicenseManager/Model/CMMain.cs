using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using LicenseManager.Helper;
using Microsoft.Win32;
using System.Diagnostics;
using System.Net;
using LicenseManager.WIBU;
using System.ServiceProcess;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;

namespace LicenseManager.Model
{
    /// <summary>
    /// Holds all containers and reads and writes license settings under the configuration key:
    /// machine-wide for administrators, per user otherwise.
    /// </summary>
    public class CMMain
    {
        private const string WIBU_SERVER_REGKEY = @"SOFTWARE\WIBU-SYSTEMS\CodeMeter\Server\CurrentVersion";
        private const string WIBU_IS_SERVER_RUNNING_VALUENAME = "IsNetworkServer";

        private const string OM_ACCESSLAN_VALUENAME = "AccessLan";
        // Active only if OM_ACCESSLAN_VALUENAME value equal 1.
        private const string OM_LICENSESERVER_VALUENAME = "LicenseServer";           
        // Marked of Codemeter installation what etc/license_client.cfg exists too.
        private const string OM_LICENSESERVERINSTALLED_VALUENAME = "LicenseServerInstalled";
        private const string OM_LICENSEWARNINGPERIOD_VALUENAME = "LicenseWarningPeriod";
        //Save Base Products for:
        // - CimPlus
        // - CAM multitool
        // - Turning
        // - milling
        // - drilling CAD
        // - hyperMILL 
        private const string OM_BASEPRODUCT_VALUENAME = "BaseProduct";
        // Values MUST replace values for
        // - BundleList
        private const string OM_HCS_BUNDLE_LIST_VALUENAME = "BundleList";
        // - ApiList
        private const string OM_HCS_API_LIST_VALUENAME = "ApiList";
        private const string OM_LICENSECLIENINFO_VALUENAME = "LicenseClientInfo";

        private static uint HCS_BASE_PRODUCT_BASE = 103000; // To avoid CS0458 error
        private static uint HCS_BASE_PRODUCT_CAD_VIEWER = 103002; // To avoid CS0458 error
        private const string CODEMETER_SERVICE_NAME = "Codemeter.exe";

        public const uint DEFAULT_BASE_PRODUCT = 0;
        public const uint CAMOB_BASE_PRODUCT = 100003;
        private uint HCSBaseProduct;
        private const string CAMOB_BUNDLE_LIST_OPTION = "camob";
        private bool? startAsShopViewer = null;
        /// <summary>
        /// Read once from the BaseProduct value; a missing or unparseable value counts as 0, giving
        /// false. The setter changes only the cached flag and writes nothing to the registry.
        /// </summary>
        public bool StartAsShopViewer
        {
            get
            {
                if (!startAsShopViewer.HasValue)
                {
                    uint result = 0;
                    object value = GetValueInRegistry(OM_BASEPRODUCT_VALUENAME, null, false);
                    if (value != null)
                    {
                        UInt32.TryParse(value.ToString(), out result);
                    }
                    startAsShopViewer = result == CAMOB_BASE_PRODUCT;
                }
                return startAsShopViewer.Value;
            }
            set
            {
                startAsShopViewer = value;
            }
        }
        #region HCS bundle and api lists

        /// <summary>
        /// True for no base product (0), for CAMOB_BASE_PRODUCT and for the CAD viewer product.
        /// </summary>
        public bool HCSBundleListOptionsMustBeReset(uint prodCode)
        {
            return prodCode == DEFAULT_BASE_PRODUCT || CAMOB_BASE_PRODUCT == prodCode || HCS_BASE_PRODUCT_CAD_VIEWER == prodCode;
        }
        public bool HCSApiListOptionsMustBeReset(uint prodCode)
        {
            return HCSBundleListOptionsMustBeReset(prodCode);
        }
        /// <summary>
        /// The option name is not used: every option is enabled except under the CAD viewer
        /// product.
        /// </summary>
        public bool IsHCSBundleListOptionEnabled(string option, uint prodCode)
        {
            return HCS_BASE_PRODUCT_CAD_VIEWER != prodCode;
        }
        public bool IsHCSApiListOptionEnabled(string option, uint prodCode)
        {
            return IsHCSBundleListOptionEnabled(option, prodCode);
        }

        #endregion
        /// <summary>
        /// XORs each byte with 170 in place, which undoes the same XOR applied in
        /// SaveActivationCodesToRegistry, so the caller's array is changed. Entries are separated
        /// by ';' and empty entries are dropped.
        /// </summary>
        private static string[] GetCodes(byte[] bytes)
        {
            if (bytes == null)
                return new string[0];
            for (int i = 0; i < bytes.Length; i++)
            {
                bytes[i] = (byte)(bytes[i] ^ 170); // Decoding
            }

            return Encoding.ASCII.GetString(bytes).Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        }

        private Dictionary<uint, string> BaseProducts = new Dictionary<uint, string>()
        {
            {100000, "hyperMILL 2D Basic"},//hyperMILL (Base License including Thin Plus and 2d)
            {100001, "hyperMILL Classic"},//hyperMILL (Base License including Pro 20d and OptiPack 20d)
            {100002, "hyperMILL Expert"},//The Expert Bundle contains Medical Package, Module 3d, Pro 20d, Highspeed 20d, OptiPack 20d, Post Variant 20d, Machine Simulation 20d, Turn&Mill 20d.
            {100010, "hyperMILL 2D in Autodesk Inventor"},//hyperMILL for Autodesk Inventor Thin Plus (2.5D) + Basic
            {100011, "hyperMILL Classic in Autodesk Inventor"},//hyperMILL for Autodesk Inventor (Base License) including Pro 20d and OptiPack 20d
            {100012, "hyperMILL Expert in Autodesk Inventor"},//The Expert Bundle contains Medical Package, Module 3d, Pro 20d, Highspeed 20d, OptiPack 20d, Post Variant 20d, Machine Simulation 20d, Turn&Mill 20d.
            {100020, "hyperMILL 2D Basic for Solidworks"},//hyperMILL for SolidWorks Thin Plus (2.5D) + Basic
            {100021, "hyperMILL Classic for Solidworks"},//hyperMILL for SolidWorks (Base License) including Pro 20d and OptiPack 20d
            {100022, "hyperMILL Expert for Solidworks"},//The Expert Bundle contains Medical Package, Module 3d, Pro 20d, Highspeed 20d, OptiPack 20d, Post Variant 20d, Machine Simulation 20d, Turn&Mill 20d.
            {100030, "hyperMILL for thinkdesign 2D Basic"},//hyperMILL for thinkdesign Thin Plus (2.5D) + Basic
            {100031, "hyperMILL for thinkdesign Classic"},//hyperMILL for thinkdesign (Base License) including Pro 20d and OptiPack 20d
            {100032, "hyperMILL for thinkdesign Expert"},//The Expert Bundle contains Medical Package, Module 3d, Pro 20d, Highspeed 20d, OptiPack 20d, Post Variant 20d, Machine Simulation 20d, Turn&Mill 20d.
        };

        private readonly Dictionary<uint, string> HCSBaseProducts_LN_RV = new Dictionary<uint, string> {
            { HCS_BASE_PRODUCT_BASE, "base" },
            { HCS_BASE_PRODUCT_CAD_VIEWER, "cadviewer" }
        };

        private readonly Dictionary<string, uint> HCSBaseProducts_RV_LN = new Dictionary<string, uint>() {
            { "base", HCS_BASE_PRODUCT_BASE },
            { "cadviewer", HCS_BASE_PRODUCT_CAD_VIEWER },
        };

        public Dictionary<string, HCSStartupOption> HCSBundleListOptions = new Dictionary<string, HCSStartupOption>{
            { "solids",       new HCSStartupOption(false) },
            { "defo",         new HCSStartupOption(false) },
            { "electrode",    new HCSStartupOption(false) },
            { "ifwintool",    new HCSStartupOption(false) },
            { "ifzoller",     new HCSStartupOption(false) },
            { "TDM",          new HCSStartupOption(false) },
            { "214030",       new HCSStartupOption(false) },
            { "tireclock",    new HCSStartupOption(false) },
            { "301001",       new HCSStartupOption(false) },
            { "215030",       new HCSStartupOption(false) },
        };

        public Dictionary<string, HCSStartupOption> HCSApiListOptions = new Dictionary<string, HCSStartupOption>{
            { "-330000",      new HCSStartupOption(true) },
            { "-330100",      new HCSStartupOption(true) }
        };
        public List<CMContainer> CMContainers { get; set; }

        public string ProxyUser { get; set; }

        public string ProxyPass { get; set; }

        public Dictionary<uint, CMAsset> AvailableBaseProducts { get; set; }
        public Dictionary<uint, CMAsset> AvailableBaseProductsHCS { get; set; }



        public CMMain()
        {
            CMContainers = new List<CMContainer>();
            AvailableBaseProducts = new Dictionary<uint, CMAsset>();
            AvailableBaseProductsHCS = new Dictionary<uint, CMAsset>();
        }

        public bool ShopViewerLicenseAvailable { get; set; }

        public void AddActivationCode(CMContainer container)
        {
            CMContainers.Add(container);
            SaveActivationCodesToRegistry();
        }

        /// <summary>
        /// Each code is stored as one prefix character ('F' for favorite, a space otherwise), then
        /// the name, then ';'. For example, favorite "AB" gives "FAB;" before every byte is XORed
        /// with 170. The first container with a given name decides its favorite flag, and names are
        /// encoded as ASCII.
        /// </summary>
        public void SaveActivationCodesToRegistry()
        {
            Dictionary<string, bool> activationCodes = new Dictionary<string, bool>();

            foreach (CMContainer container in CMContainers)
            {
                if (container is CMActivationCode && !activationCodes.ContainsKey(container.Name))
                {
                    CMActivationCode ac = container as CMActivationCode;
                    activationCodes.Add(ac.Name, ac.IsFavorite);
                }
            }

            // Only administrators persist the list. The per-user copy is then deleted so
            // GetActivationCodesFromRegistry does not merge entries that are no longer in the
            // machine list.
            if (InfoHelper.IsUserAdmin)
            {
                try
                {
                    var list = new List<byte>();
                    foreach (var ac in activationCodes)
                    {
                        string prefix = ac.Value ? "F" : " ";
                        string data = $"{prefix}{ac.Key};";
                        list.AddRange(Encoding.ASCII.GetBytes(data));
                    }

                    for (int i = 0; i < list.Count; i++)
                    {
                        list[i] = (byte)(list[i] ^ 170); // Encoding
                    }

                    RegistryKey key = Registry.LocalMachine.OpenSubKey("SOFTWARE\\JALBETRA\\common", true);
                    if (key == null)
                        key = Registry.LocalMachine.CreateSubKey("SOFTWARE\\JALBETRA\\common");
                    key.SetValue("lmc", list.ToArray());
                    key.Close();

                    //Remove lost information from HKCU
                    using (RegistryKey localKey = Registry.CurrentUser.OpenSubKey("SOFTWARE\\JALBETRA\\common", true))
                    {
                        if (localKey != null)
                            localKey.DeleteValue("lmc", false);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("ERROR: InfoHelper.SaveActivationCodes()");
                    Trace.Indent();
                    TraceHelper.TraceException(ex);
                    Trace.Unindent();
                }

                return;
            }
            if (InfoHelper.IsUserModeEnabled)
            {
                Trace.WriteLine("WARNING: InfoHelper.SaveActivationCodes() - User Mode Enabled, ActivationCode not saved.");
                return;
            }
            Trace.WriteLine("ERROR: InfoHelper.SaveActivationCodes() - insufficent user rights.");
        }
        /// <summary>
        /// Sets or clears the wibu server running flag.
        /// </summary>
        /// <param name="value">Is set to true or false.</param>
        /// <returns><c>true</c> if success, <c>false</c> otherwise.</returns>
        public bool SetServerRunning(bool value)
        {
            bool isSuccess = false;
            try
            {
                uint runflag = value ? (uint)1 : (uint)0;

                // OpenSubKey returns null when the key is missing; the resulting exception is
                // caught and reported as false.
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CMMain.WIBU_SERVER_REGKEY, true))
                {
                    regKey.SetValue(WIBU_IS_SERVER_RUNNING_VALUENAME, runflag, RegistryValueKind.DWord);
                }
                isSuccess = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("ERROR: CMMain.SetServerRunning({0}). Exception.", value));
                Trace.Indent();
                TraceHelper.TraceException(ex);
                Trace.Unindent();
            }

            return isSuccess;
        }

        /// <summary>
        /// Restarts the CodeMeter service.
        /// </summary>
        /// <returns><c>true</c> if success, <c>false</c> otherwise.</returns>
        public async Task<bool> RestartCMServiceAsync()
        {
            //See ticket IFS-4560, IFS-4586
            //This timeout MUST be either:
            //   1. Reasonable and corresponding to the start/stop actions.
            //   2. Equal TimeSpan.MaxValue so that a potentially stuck service has the best possibility to close properly.
            TimeSpan timeout = new TimeSpan(0, 1, 0);
            bool restartResult = false;
            string currentMethodName = "CMMain.RestartCMServiceAsync";
            try
            {
                using (ServiceController service = new ServiceController())
                {
                    service.ServiceName = CODEMETER_SERVICE_NAME;
                    // A service in a pending state is neither Running nor Stopped, so nothing is
                    // done and false is returned.
                    if (service.Status == ServiceControllerStatus.Running)
                    {
                        //See IFS-4199
                        //IFS-4492 Move this synch. call to inside the async task to avoid interference with WPF dispatcher loop.
                        //Await until all containers are loaded (to minimize service restart time).
                        int elapsedMilliseconds = 0;
                        int delay = 50;
                        // Polls every 50 ms for at most 30000 ms, which is 600 checks. An empty
                        // container list passes at once.
                        while (!CMContainers.All(x => x.IsLoaded) && elapsedMilliseconds < 30000)
                        {
                            //This is NOT an arbitrary delay!
                            //CodeMeter does NOT behave well when starting and stopping rapidly.
                            //This delay prevents accidental rapid service stop/start actions while allowing a pending action to happen.
                            await Task.Delay(delay);
                            elapsedMilliseconds += delay;
                        }
                        if (elapsedMilliseconds >= 30000)
                        {
                            //We've reached timeout, proceed.
                            Trace.WriteLine($"{currentMethodName}: Not all containers are loaded");
                        }

                        // If the service cannot be stopped it stays Running, the start branch
                        // below is skipped and the result is false. A WaitForStatus timeout throws
                        // and is also reported as false.
                        if (service.CanStop)
                        {
                            Trace.WriteLine($"{currentMethodName}: Stopping CodeMeter service...");
                            //IFS-4199
                            //WibuSrv1150D134MEM has been reported as causing issues with HKU registry getting removed after opening a 7z file.
                            //Apparently there's no relation with setting a server restart here.
                            await Task.Run(() =>
                            {
                                //Stop the service.
                                service.Stop();
                                //Wait for the service to stop.
                                service.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
                            });
                        }
                    }
                    // Only this branch sets success, so true means the service was started here.
                    if (service.Status == ServiceControllerStatus.Stopped)
                    {
                        Trace.WriteLine($"{currentMethodName}: Starting CodeMeter service...");

                        //Start the service.
                        await Task.Run(() =>
                        {
                            service.Start();
                            //Wait for the service to start.
                            service.WaitForStatus(ServiceControllerStatus.Running, timeout);
                        });

                        //This delay is required to allow the service to properly resume work.
                        //If not all ContainerList requests (triggered from LoadDonglesAsync) should fail with invalid response.
                        await Task.Delay(2500);

                        //Set result status to success.
                        restartResult = true;
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"ERROR: {currentMethodName} Exception.");
                Trace.Indent();
                TraceHelper.TraceException(ex);
                Trace.Unindent();
            }
            return restartResult;
        }

        /// <summary>
        /// Restarts the server.
        /// </summary>
        /// <param name="isNetworkServer">Flag for starting as network server or not,</param>
        /// <returns><c>true</c> if success, <c>false</c> otherwise.</returns>
        public async Task<bool> SetIsNetworkServerAsync(bool isNetworkServer)
        {
            // Success only means CodeMeter.exe could be started. The exit code is not checked, and
            // the wait gives up after 120000 ms (2 minutes). A missing ExePath value yields a path
            // that fails at Start, reported as false.
            try {
                await Task.Run(() =>
                {
                    string cmuPath = Registry.GetValue(@"HKEY_LOCAL_MACHINE\" + CMMain.WIBU_SERVER_REGKEY, "ExePath", "INVALID_CMU_PATH").ToString();
                    Trace.WriteLine($"CodeMeter.exe path: {cmuPath}");
                    
                    using (var proc = new Process())
                    {
                        proc.StartInfo.FileName = cmuPath + "\\CodeMeter.exe";
                        proc.StartInfo.Arguments = (isNetworkServer ? "/n+" : "/n-");
                        proc.StartInfo.UseShellExecute = false;
                        proc.StartInfo.CreateNoWindow = true;
                        proc.StartInfo.RedirectStandardOutput = true;
                        proc.OutputDataReceived += (s, e) =>
                        {
                            if (null != e.Data)
                            {
                                Trace.WriteLine($"CodeMeter.exe: {e.Data}{Environment.NewLine}");
                            }
                        };
                        proc.Start();
                        // BeginOutputReadLine must follow Start; the handler then receives each
                        // output line until the process ends.
                        proc.BeginOutputReadLine();
                        proc.WaitForExit(120000);
                    }
                });
                return true;
            } catch (Exception ex) {
                Trace.WriteLine("ERROR: CMMain.SetIsNetworkServerAsync Exception.");
                Trace.Indent();
                TraceHelper.TraceException(ex);
                Trace.Unindent();
                return false;
            }
        }

        /// <summary>
        /// Gets the wibu server running flag.
        /// </summary>
        /// <returns><c>true</c> if server is running otherwise <c>false</c>.</returns>
        public bool GetServerRunning()
        {
            bool isRunning = false;
            try
            {
                int value = 0;
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CMMain.WIBU_SERVER_REGKEY))
                {
                    // The cast requires a DWORD value; any other kind throws and is reported as
                    // not running.
                    value = (int)regKey.GetValue(WIBU_IS_SERVER_RUNNING_VALUENAME, 0);
                }
                isRunning = value == 1;

                // License server feature needs "license_client.cfg" in the CodeMeter installation directory.
                // This file is only available with CodeMeter HotFix or Release.
                // The result of the test with a file generally accessible by different processes is saved into registry. 
                if (isRunning && !IsLicenseServerFeatureInstalled())
                {
                    // Only administrators can clear the stored flag; other users just get false.
                    if (InfoHelper.IsUserAdmin)
                        SetServerRunning(false);
                    isRunning = false;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: CMMain.GetServerRunning(). Exception.");
                Trace.Indent();
                TraceHelper.TraceException(ex);
                Trace.Unindent();
            }

            return isRunning;
        }
        /// <summary>
        /// Gets the server names.
        /// </summary>
        /// <returns>List&lt;System.String&gt;.</returns>
        public List<string> GetServerSearchList()
        {
            List<String> serverList = new List<string>();
            try
            {
                using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CMMain.WIBU_SERVER_REGKEY))
                {
                    string[] serverKeys = GetServerKeys();
                    int ServerNum = 1;
                    string ServerKey = String.Format("Server{0}", ServerNum);
                    // Entries are read as Server1, Server2 and so on, stopping at the first
                    // missing number, so Server1 and Server3 yield only Server1.
                    while (serverKeys.Contains(ServerKey, StringComparer.OrdinalIgnoreCase))
                    {
                        String serverName = GetServerName(ServerKey);
                        if ("255.255.255.255" != serverName) //this means "broadcast" aka ANY network license server
                        {
                            serverList.Add(serverName);
                        }
                        ServerKey = String.Format("Server{0}", ++ServerNum);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: CMMain.GetServerNames(}). Exception.");
                Trace.Indent();
                TraceHelper.TraceException(ex);
                Trace.Unindent();
            }

            return serverList;
        }

        private void SetServerName(String ServerKey, String ServerName)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CMMain.WIBU_SERVER_REGKEY, true))
            {
                using (RegistryKey serverKey = regKey.CreateSubKey(@"ServerSearchList\" + ServerKey))
                    serverKey.SetValue("Address", ServerName, RegistryValueKind.String);
            }
        }

        private String GetServerName(String ServerKey)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CMMain.WIBU_SERVER_REGKEY))
            using (RegistryKey serverKey = regKey.OpenSubKey(@"ServerSearchList\" + ServerKey))
                return serverKey.GetValue("Address") as string;
        }

        private String[] GetServerKeys()
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CMMain.WIBU_SERVER_REGKEY))
            using (RegistryKey listKey = regKey.OpenSubKey(@"ServerSearchList"))
                return listKey.GetSubKeyNames().OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToArray();
        }

        private void DeleteServerKey(String ServerKey)
        {
            using (RegistryKey regKey = Registry.LocalMachine.OpenSubKey(CMMain.WIBU_SERVER_REGKEY, true))
            using (RegistryKey listKey = regKey.OpenSubKey(@"ServerSearchList", true))
                listKey.DeleteSubKeyTree(ServerKey, false);
        }

        private string GetCMVersion()
        {
            return Registry.GetValue(@"HKEY_LOCAL_MACHINE\SOFTWARE\WIBU-SYSTEMS\CodeMeter", "RuntimeVersion", "" /*default*/).ToString();
        }

        private int GetCMMajorVersion()
        {
            return Int32.Parse(GetCMVersion().Split('.')[0]);
        }

        /// <summary>
        ///     Sets the server search list.
        /// </summary>
        /// <returns></returns>
        public async Task<bool> SetServerListAsync(ObservableCollection<string> serverList, bool updateLicenseServerRegistryValue)
        {
            bool isSuccess = true;

            // Stored as one comma-separated string, so {"a", "b"} gives "a,b". An empty list
            // stores "", which GetIsSpecificServerUsed still reads as set.
            if (updateLicenseServerRegistryValue)
            {
                string license_server = String.Join(",", serverList);
                isSuccess = SetValueInRegistry(OM_LICENSESERVER_VALUENAME, license_server, true, RegistryValueKind.String);
            }

            if (isSuccess)
            {
                try
                {
                    // Trailing entries in GetServerKeys order are removed until at most
                    // serverList.Count remain. Server1 to ServerN are then rewritten in list
                    // order.
                    List<string> serverKeys = new List<string>(GetServerKeys());
                    //Delete extra servers
                    while (serverKeys.Count > serverList.Count())
                    {
                        var index = serverKeys.Count - 1;
                        DeleteServerKey(serverKeys[index]);
                        serverKeys.RemoveAt(index);
                    }
                    //Add/Update servers
                    for (int i = 0; i < serverList.Count(); ++i)
                    {
                        SetServerName(String.Format("Server{0}", i + 1), serverList[i]);
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("ERROR: CMMain.SetServerList Exception.");
                    Trace.Indent();
                    TraceHelper.TraceException(ex);
                    Trace.Unindent();
                    isSuccess = false;
                }

                // The CodeMeter service is restarted only after both registry steps succeeded, so
                // it picks up the new list.
                if (isSuccess)
                {
                    isSuccess = await RestartCMServiceAsync();
                }
            }

            return isSuccess;
        }

        /// <summary>
        /// Sets a flag bit. Flags = false clears. Flags = true delete BroadcastSearch when LicenseServer value is not set.
        /// </summary>
        /// <param name="value">is BroadcastSearch on</param>
        public bool SetIsSpecificServerUsed(bool value)
        {
            // Only the presence of the value matters: true stores an empty string, and false
            // passes null, which deletes it.
            object data = value ? String.Empty : null;

            return SetValueInRegistry(OM_LICENSESERVER_VALUENAME, data, true, RegistryValueKind.String);
        }

        /// <summary>
        ///     Gets the LicenseSearchList flag value.
        /// </summary>
        /// <returns></returns>
        public bool GetIsSpecificServerUsed()
        {
            bool flag = false;
            var value = GetValueInRegistry(OM_LICENSESERVER_VALUENAME, null, true);
            if (value != null)
            {
                flag = true;
            }

            return flag;
        }

        /// <summary>
        /// sets or clears the server flag.
        /// </summary>
        /// <param name="value">Server flag value.</param>
        public bool SetIsLicenseClient(bool value)
        {
            // Admin-only: for other users nothing is written, yet SetValueInRegistry still reports
            // true.
            int data = value ? 1 : 0;

            return SetValueInRegistry(OM_ACCESSLAN_VALUENAME, data, true, RegistryValueKind.DWord);
        }

        /// <summary>
        /// Get the serving flag which specifies whether the lan license server is accessed.
        /// </summary>
        /// <returns><c> TRUE </c> if license safety mode (isLicense) is set, <c> FALSE </c> otherwise.</returns>
        public bool GetIsLicenseClient()
        {
            bool flag = false;
            var value = GetValueInRegistry(OM_ACCESSLAN_VALUENAME, 0, true);
            // A DWORD comes back as int; any other stored kind counts as false.
            if (value is int && (int)value == 1)
            {
                flag = true;
            }

            return flag;
        }

        /// <summary>
        ///     Sets the license warning period.
        /// </summary>
        /// <param name="value">The value.</param>
        /// <returns>System.Int32.</returns>
        public bool SetLicenseWarningPeriod(int value)
        {
            return SetValueInRegistry(OM_LICENSEWARNINGPERIOD_VALUENAME, value, true, RegistryValueKind.DWord);
        }

        /// <summary>
        ///     Gets the license warning period.
        /// </summary>
        /// <returns>System.Int32.</returns>
        public int GetLicenseWarningPeriod()
        {
            // 14 is used when the value is missing or cannot be parsed.
            var retWerte = 14;
            var value = GetValueInRegistry(OM_LICENSEWARNINGPERIOD_VALUENAME, 14, true);

            if (value is int)
            {
                retWerte = (int)value;
            }
            else
            {
                // A non-DWORD value, for example the string "7", is parsed and rewritten as a
                // DWORD. An unparseable one is replaced by 14.
                int parsed;
                if (int.TryParse(value.ToString(), out parsed))
                {
                    retWerte = parsed;
                }

                // Delete wrong value from registry
                SetLicenseWarningPeriod(retWerte);
            }

            return retWerte;
        }

        /// <summary>
        /// Removes the current user's copy, which GetValueInRegistry would otherwise prefer over
        /// the machine value for non-administrators. Non-administrators skip this and get true,
        /// since their own writes go to that same per-user key.
        /// </summary>
        private bool DeleteUserValueFromRegistry(string valueName)
        {
            bool isSuccess = true;
            if (InfoHelper.IsUserAdmin)
            {
                try
                {
                    RegistryKey regKey = Registry.CurrentUser.OpenSubKey(CMMain.OM_CONFIGURATION, true);
                    if (regKey != null)
                    {
                        if (regKey.GetValueNames().Contains(valueName))
                        {
                            regKey.DeleteValue(valueName, false);
                        }
                        regKey.Dispose();
                    }
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("ERROR: CMMain.DeleteUserValueFromRegistry() - Exception");
                    Trace.Indent();
                    TraceHelper.TraceException(ex);
                    Trace.Unindent();
                    isSuccess = false;
                }
            }

            return isSuccess;
        }

        /// <summary>
        ///     Sets the base product code.
        /// </summary>
        /// <param name="productCode">Product code for "base product".</param>
        /// <returns>s TRUE if the operation is successful otherwise false.</returns>
        public bool SetBaseProduct(uint productCode)
        {
            // first: delete user entry
            bool isSuccess = DeleteUserValueFromRegistry(OM_BASEPRODUCT_VALUENAME);

            if (isSuccess)
            {
                // The cached flag changes even if the following write fails. The code is stored as
                // a decimal string.
                StartAsShopViewer = productCode == CAMOB_BASE_PRODUCT;
                isSuccess = SetValueInRegistry(OM_BASEPRODUCT_VALUENAME, productCode.ToString(), false, RegistryValueKind.String);
            }

            return isSuccess;
        }

        /// <summary>
        ///     Gets the base product code.
        /// </summary>
        /// <returns>Returns the base product code on success otherwise 0.</returns>
        public uint GetBaseProduct()
        {
            uint result = 0;
            var value = GetValueInRegistry(OM_BASEPRODUCT_VALUENAME, null, false);
            if (value != null)
            {
                UInt32.TryParse(value.ToString(), out result);
            }

            // CAMOB_BASE_PRODUCT is never returned: it is reported as 0 and switches
            // StartAsShopViewer on instead.
            if (CMMain.CAMOB_BASE_PRODUCT == result)
            {
                StartAsShopViewer = true;
                result = 0;
            }

            return result;
        }

        #region HCS bundle and api list

        /// <summary>
        ///  Writes the the bundle list to the registry.
        /// </summary>
        /// <returns>TRUE if the operation is successful otherwise false.</returns>
        public bool WriteHCSBundleListToRegistry(uint? productCode = null)
        {
            string hcsBundleList = null;

            // Without productCode, the base product from the last read or write is used.
            if (productCode.HasValue)
            {
                HCSBaseProduct = productCode.Value;
            }

            // Compared against productCode, not HCSBaseProduct, so the CAMOB list is written only
            // when that code is passed in, and it holds no other options. In the other branch,
            // base product 103000 with "solids" and "TDM" selected gives "base,solids,TDM".
            if (CAMOB_BASE_PRODUCT == productCode)
            {
                hcsBundleList = CAMOB_BUNDLE_LIST_OPTION;
            }
            else if (HCSBaseProducts_LN_RV.ContainsKey(HCSBaseProduct))
            {
                hcsBundleList = HCSBaseProducts_LN_RV[HCSBaseProduct];
                foreach (KeyValuePair<string, HCSStartupOption> item in this.HCSBundleListOptions)
                {
                    // only write 'selected' items, since the bundle list determines the bundles/api's one under the ESPRIT MATRIX entry
                    if (item.Value.IsSelected)
                    {
                        hcsBundleList += "," + item.Key;
                    }
                }
            }

            // When neither branch applies, hcsBundleList is null, which deletes the stored value.
            bool isSuccess = DeleteUserValueFromRegistry(OM_HCS_BUNDLE_LIST_VALUENAME);
            if (isSuccess)
            {
                isSuccess = SetValueInRegistry(OM_HCS_BUNDLE_LIST_VALUENAME, hcsBundleList, false);
            }

            return isSuccess;
        }

        /// <summary>
        /// read and parses the bundle list from registry and sets all entries to "selected" and "enabled", depend on the type of the CMAsset (e.g. for Esprit/IPS, all items are "not selected" because that product is licensed for one bundle only)
        /// </summary>
        /// <returns>the currently selected HCS base product</returns>
        public uint ReadHCSBundleListFromRegistry()
        {
            HCSBaseProduct = DEFAULT_BASE_PRODUCT;

            foreach (KeyValuePair<string, HCSStartupOption> item in this.HCSBundleListOptions)
            {
                item.Value.IsSelected = false;
            }

            object value = GetValueInRegistry(OM_HCS_BUNDLE_LIST_VALUENAME, null, false);
            if (value != null)
            {
                string[] valueArr = value.ToString().Split(',');
                // The first entry must name a known base product ("base" or "cadviewer");
                // otherwise no option is selected and 0 is returned. Unknown later entries are
                // ignored, and names match case-sensitively.
                if (valueArr.Length > 0 && HCSBaseProducts_RV_LN.ContainsKey(valueArr[0]))
                {
                    HCSBaseProduct = HCSBaseProducts_RV_LN[valueArr[0]];
                    for (int i = 1; i < valueArr.Length; i++)
                    {
                        if (HCSBundleListOptions.ContainsKey(valueArr[i]))
                        {
                            HCSBundleListOptions[valueArr[i]].IsSelected = true;
                        }
                    }
                }
            }

            // The api list is read before the enabled flags below are set, so both lists are
            // enabled against the same base product.
            ReadHCSApiListFromRegistry();

            foreach (KeyValuePair<string, HCSStartupOption> item in this.HCSBundleListOptions)
            {
                item.Value.IsEnabled = IsHCSBundleListOptionEnabled(item.Key, HCSBaseProduct);
            }

            foreach (KeyValuePair<string, HCSStartupOption> item in this.HCSApiListOptions)
            {
                item.Value.IsEnabled = IsHCSApiListOptionEnabled(item.Key, HCSBaseProduct);
            }

            return HCSBaseProduct;
        }

        /// <summary>
        /// Writes the the api list to the registry.
        /// </summary>
        /// <remarks>
        /// Registry entry only contains 'deselected' items, e.g. ignor bundles/api's from the ESPRIT MATRIX entry, since this list is empty by default.
        /// </remarks>
        /// <returns>TRUE if succeeded</returns>
        public bool WriteHCSApiListToRegistry()
        {
            string hcsApiList = null;
            // With both options deselected this gives "-330000,-330100". With every option
            // selected the list stays null and the stored value is deleted.
            foreach (KeyValuePair<string, HCSStartupOption> item in this.HCSApiListOptions)
            {
                // only write 'deselected' items, since the api list is 'ignorebundles'
                if (!item.Value.IsSelected)
                {
                    hcsApiList = hcsApiList ?? "";
                    if (hcsApiList.Length > 0)
                    {
                        hcsApiList += ",";
                    }
                    hcsApiList += item.Key;
                }
            }

            bool isSuccess = DeleteUserValueFromRegistry(OM_HCS_API_LIST_VALUENAME);
            if (isSuccess)
            {
                isSuccess = SetValueInRegistry(OM_HCS_API_LIST_VALUENAME, hcsApiList, false);
            }
            return isSuccess;
        }

        /// <summary>
        /// read and parses the api list from registry and sets all entries to "selected"
        /// </summary>
        public void ReadHCSApiListFromRegistry()
        {
            // Options absent from the stored list stay selected, because the list names only
            // deselected ones.
            foreach (KeyValuePair<string, HCSStartupOption> item in this.HCSApiListOptions)
            {
                item.Value.IsSelected = true;
            }

            object value = GetValueInRegistry(OM_HCS_API_LIST_VALUENAME, null, false);
            if (value != null)
            {
                string[] valueArr = value.ToString().Split(',');
                for (int i = 0; i < valueArr.Length; i++)
                {
                    if (HCSApiListOptions.ContainsKey(valueArr[i]))
                    {
                        HCSApiListOptions[valueArr[i]].IsSelected = false;
                    }
                }
            }
        }

        #endregion


        public bool SetLicenseClientInfo(string licenseClientInfo)
        {
            return SetValueInRegistry(OM_LICENSECLIENINFO_VALUENAME, licenseClientInfo, false);
        }

        public string GetLicenseClientInfo()
        {
            object value = GetValueInRegistry(OM_LICENSECLIENINFO_VALUENAME, String.Empty, false);
            // A stored value of another kind yields null rather than a string.
            return value as string;
        }

        /// <summary>
        /// License server feature needs "license_client.cfg" in the CodeMeter installation directory.
        /// This file is only available with CodeMeter 2.30c HotFix (or higher).
        /// </summary>
        /// <returns></returns>
        public bool IsLicenseServerFeatureInstalled()
        {
            string ver = GetCMVersion();
            // Compares the first four characters as text, so "6.50a" gives "6.50", which is below
            // "6.90". An empty or short version falls through to the stored flag.
            if (ver.Length > 3)
            {
                ver = ver.Substring(0, 4);
                if (ver.CompareTo("6.90") < 0) //Version with only "admin.conf" files
                {
                    return true;
                }
            }

            bool flag = false;
            // Only a DWORD equal to 1 counts; a missing value or any other kind gives false.
            var value = GetValueInRegistry(OM_LICENSESERVERINSTALLED_VALUENAME, null, true);
            if (value is int)
            {
                int isTrue = (int)value;
                if (isTrue == 1)
                {
                    flag = true;
                }
            }

            return flag;
        }

        public async Task LoadDonglesAsync()
        {
            //Create a copy to prevent potential collection modified exception while iterating.
            CMContainer[] containers = CMContainers.Where(x => x is CMDongle).ToArray();
            // An exception from one dongle stops the loop and leaves the later dongles unloaded.
            for (int i = 0; i < containers.Length; i++)
            {
                //NOTE: Awaiting the individual calls ensures that FK_191/FK_131 dongles are NOT DNR misidentified.
                //Although we now know/believe DNR IS actually working (see min CM version to be >= 7.10a)
                //it is believed that this makes the process more reliable (see, for example, CodeMeter UniqueSessionId.)
                await ((CMDongle)containers[i]).LoadDongleAsync();
            }
        }

        public async Task LoadActivationCodesAsync(List<CMDongle> targetDongles)
        {
            //Create a copy to prevent potential collection modified exception while iterating.
            CMContainer[] containers = CMContainers.Where(x => x is CMActivationCode).ToArray();
            for (int i = 0; i < containers.Length; i++)
            {
                //NOTE: Awaiting the individual calls ensures that FK_191/FK_131 dongles are NOT DNR misidentified.
                //Although we now know/believe DNR IS actually working (see min CM version to be >= 7.10a)
                //it is believed that this makes the process more reliable (see, for example, CodeMeter UniqueSessionId.)
                await ((CMActivationCode)containers[i]).LoadActivationCodeAsync(null, targetDongles);
            }
        }

        public void GetDongles()
        {
            foreach (CMContainer container in CMContainers)
            {
                // Unsubscribing first keeps the handler from running several times for a container
                // that stays in the list. Removing a handler that was never added has no effect.
                container.LoadChanged -= dongle_LoadChanged;
            }
            CMContainers.RemoveAll(x => x is CMDongle);
            foreach (CMDongle container in OM_WIBU.GetDongles())
            {
                CMContainers.Add(container);
                container.LoadChanged += dongle_LoadChanged;
            }

            // Remote dongles from the configured servers are appended after the local ones.
            foreach (CMDongle container in OM_WIBU.GetServers(GetServerSearchList()))
            {
                container.LoadChanged += dongle_LoadChanged;
                CMContainers.Add(container);
            }
        }

        public void GetActivationCodesFromRegistry()
        {
            List<CMContainer> serverList = new List<CMContainer>();
            try
            {
                RegistryKey keyCU = Registry.CurrentUser.OpenSubKey("SOFTWARE\\JALBETRA\\common", false);
                RegistryKey keyLM = Registry.LocalMachine.OpenSubKey("SOFTWARE\\JALBETRA\\common", false);

                // With neither key present, the current activation codes are kept unchanged.
                if (keyCU == null && keyLM == null)
                    return;

                var codes = new List<string>();
                if (keyLM != null)
                {
                    byte[] bytesLM = keyLM.GetValue("lmc") as byte[];
                    keyLM.Close();
                    foreach (string code in GetCodes(bytesLM))
                    {
                        codes.Add(code);
                    }
                }
                // Machine entries come first, and per-user entries are added only if not already
                // present. The comparison includes the prefix character, so the same code with a
                // different favorite flag appears twice.
                if (keyCU != null)
                {
                    byte[] bytesCU = keyCU.GetValue("lmc") as byte[];
                    keyCU.Close();
                    string[] codesCU = GetCodes(bytesCU);
                    for (var i = 0; i < codesCU.Length; i++)
                    {
                        if (!codes.Contains(codesCU[i]))
                        {
                            codes.Add(codesCU[i]);
                        }
                    }
                }

                foreach (string code in codes)
                {
                    // The first character is the favorite prefix written by
                    // SaveActivationCodesToRegistry; the rest is the name.
                    serverList.Add(new CMActivationCode(code.Substring(1), (code[0] == 'F'), new NetworkCredential(ProxyUser, ProxyPass)));
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("ERROR: CMMain.LoadActivationCodesFromRegistry() - Exception");
                Trace.Indent();
                TraceHelper.TraceException(ex);
                Trace.Unindent();
            }
            // Runs even after an exception, so the activation codes are replaced by whatever was
            // collected before the failure.
            CMContainers.RemoveAll(x => x is CMActivationCode);
            foreach (CMContainer cmContainer in serverList)
            {
                CMContainers.Add(cmContainer);
            }
        }

        private void dongle_LoadChanged(object sender, EventArgs e)
        {
            // The lists are rebuilt only when a container finishes loading, from all loaded
            // containers; unloading alone does not clear them. The first asset found for a product
            // code is kept.
            if (sender is CMContainer && ((CMContainer)sender).IsLoaded)
            {
                AvailableBaseProducts.Clear();
                AvailableBaseProductsHCS.Clear();
                ShopViewerLicenseAvailable = false;
                foreach (CMContainer container in CMContainers.Where(x => x.IsLoaded))
                {
                    foreach (CMAsset asset in container.Assets)
                    {
                        if (BaseProducts.ContainsKey(asset.ProductCode))
                        {
                            if (!AvailableBaseProducts.ContainsKey(asset.ProductCode))
                            {
                                AvailableBaseProducts.Add(asset.ProductCode, asset);
                            }
                        }
                        if (HCSBaseProducts_LN_RV.ContainsKey(asset.ProductCode))
                        {
                            if (!AvailableBaseProductsHCS.ContainsKey(asset.ProductCode))
                            {
                                AvailableBaseProductsHCS.Add(asset.ProductCode, asset);
                            }
                        }
                        // Once an unexpired CAMOB_BASE_PRODUCT asset is seen, the flag stays true
                        // for the rest of the rebuild.
                        if (!ShopViewerLicenseAvailable)
                        {
                            ShopViewerLicenseAvailable = ((asset.ProductCode == CAMOB_BASE_PRODUCT) && !asset.IsExpired);
                        }
                    }
                }
            }
        }

        public void TurnOffDongleLEDs()
        {
            // The exact type check excludes subclasses such as CMContextFile, and remote dongles
            // are also skipped.
            foreach (var container in CMContainers.Where(c => c.GetType() == typeof(CMDongle) && !c.IsRemote()))
            {
                OM_WIBU.TurnOnDongleLEDs(container as CMDongle, DongleLED.RED_LED);
            }
        }

        /// <summary>
        /// Returns null both when a container with the same InternalName is already listed
        /// (errorMessage stays null) and on failure (errorMessage set).
        /// </summary>
        public CMContextFile ReadContextFile(string contextFilePath, out string errorMessage)
        {
            errorMessage = null;
            try
            {
                string c2vContent = System.IO.File.ReadAllText(contextFilePath).Replace("\r\n", "").Replace('\r', '\n');
                CMContextFile contextFile = new CMContextFile(contextFilePath, c2vContent);
                if (!CMContainers.Any(c => c.InternalName == contextFile.InternalName))
                {
                    return contextFile;
                }
            }
            catch (Exception ex)
            {
                errorMessage = ex.Message;
            }

            return null;
        }

        public async Task<int> AddContextFile(CMContextFile contextFile)
        {
            int result = await Task.Run(() => { return OM_WIBU.SendFileContext(contextFile, new NetworkCredential(ProxyUser, ProxyPass)); });
            // 0 means OM_WIBU.SendFileContext succeeded; any other result is returned without
            // adding the file. Activation codes are reloaded before the file joins the list.
            if (result == 0)
            {
                await LoadActivationCodesAsync(null);
                CMContainers.Add(contextFile);
                contextFile.LoadChanged += dongle_LoadChanged;
            }

            return result;
        }

        #region Configuration

        private static readonly string OM_CONFIGURATION = @"Software\JALBETRA\common\Configuration";
        /// <summary>
        /// Explicit 32-bit view path, kept in step with OM_CONFIGURATION on 64-bit processes.
        /// </summary>
        private static readonly string OM_CONFIGURATION_WOW64 = @"Software\Wow6432Node\JALBETRA\common\Configuration";

        /// <summary>
        /// A null value deletes the name. Administrators write the machine key, plus the
        /// Wow6432Node copy on a 64-bit process (IntPtr.Size == 8). Other users write their own key
        /// unless isOnlyAdmin is set, in which case nothing is written but true is still returned.
        /// False means an exception was logged.
        /// </summary>
        private static bool SetValueInRegistry(string valueName, object value, bool isOnlyAdmin, RegistryValueKind valueKind = RegistryValueKind.String, [CallerMemberName] string callerMemberName = "")
        {
            bool isSuccess = false;

            try
            {
                if (InfoHelper.IsUserAdmin)
                {
                    RegistryKey key = Registry.LocalMachine.OpenSubKey(OM_CONFIGURATION, true);
                    if (key == null)
                        key = Registry.LocalMachine.CreateSubKey(OM_CONFIGURATION);
                    if (value == null)
                    {
                        key.DeleteValue(valueName, false);
                    }
                    else
                    {
                        key.SetValue(valueName, value, valueKind);
                    }
                    key.Dispose();

                    if (IntPtr.Size == 8)
                    {
                        key = Registry.LocalMachine.OpenSubKey(OM_CONFIGURATION_WOW64, true);
                        if (key == null)
                            key = Registry.LocalMachine.CreateSubKey(OM_CONFIGURATION_WOW64);

                        if (value == null)
                        {
                            key.DeleteValue(valueName, false);
                        }
                        else
                        {
                            key.SetValue(valueName, value, valueKind);
                        }
                        key.Dispose();
                    }
                }
                else if (!isOnlyAdmin)
                {
                    RegistryKey key = Registry.CurrentUser.OpenSubKey(OM_CONFIGURATION, true);
                    if (key == null)
                        key = Registry.CurrentUser.CreateSubKey(OM_CONFIGURATION);
                    if (value == null)
                    {
                        key.DeleteValue(valueName, false);
                    }
                    else
                    {
                        key.SetValue(valueName, value, valueKind);
                    }
                    key.Dispose();
                }

                isSuccess = true;
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("ERROR: CMMain.SetValueInRegistry(valueName: {0}, value: {1}). Called from {2}. Exception.",
                                              valueName, value, callerMemberName));
                Trace.Indent();
                TraceHelper.TraceException(ex);
                Trace.Unindent();
            }

            return isSuccess;
        }

        /// <summary>
        /// Returns defaultValue when the value is absent or an exception occurs. For a
        /// non-administrator without isOnlyAdmin, a per-user value overrides the machine value.
        /// </summary>
        private static object GetValueInRegistry(string valueName, object defaultValue, bool isOnlyAdmin, [CallerMemberName] string callerMemberName = "")
        {
            object result = defaultValue;

            try
            {
                bool isUserAdmin = InfoHelper.IsUserAdmin;
                bool valueExists = false;
                RegistryValueKind valueKind = RegistryValueKind.String;

                RegistryKey key = Registry.LocalMachine.OpenSubKey(OM_CONFIGURATION, false);
                if (key == null)
                    key = Registry.LocalMachine.CreateSubKey(OM_CONFIGURATION);
                if (key != null)
                {
                    if (key.GetValueNames().Contains(valueName))
                    {
                        valueExists = true;
                        valueKind = key.GetValueKind(valueName);
                    }
                    result = key.GetValue(valueName, defaultValue);
                    key.Dispose();
                }

                //Adjust 32-bit registry keys for 64-bit operating systems
                if (IntPtr.Size == 8 && isUserAdmin)
                {
                    // This read has a side effect: for administrators the Wow6432Node copy is made
                    // to match the native value, written with the same kind, or deleted when the
                    // native value is absent.
                    key = Registry.LocalMachine.OpenSubKey(OM_CONFIGURATION_WOW64, true);
                    if (key == null)
                        key = Registry.LocalMachine.CreateSubKey(OM_CONFIGURATION_WOW64);
                    if (valueExists)
                    {
                        key.SetValue(valueName, result, valueKind);
                    }
                    else
                    {
                        key.DeleteValue(valueName, false);
                    }
                    key.Dispose();
                }

                if (!isUserAdmin && !isOnlyAdmin)
                {
                    key = Registry.CurrentUser.OpenSubKey(OM_CONFIGURATION, true);
                    if (key == null)
                        key = Registry.CurrentUser.CreateSubKey(OM_CONFIGURATION);
                    if (key != null)
                    {
                        if (key.GetValueNames().Contains(valueName))
                        {
                            result = key.GetValue(valueName, defaultValue);
                        }
                        key.Dispose();
                    }

                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine(String.Format("ERROR: CMMain.GetValueInRegistry(valueName: {0}). Called from {1}.Exception.",
                                              valueName, callerMemberName));
                Trace.Indent();
                TraceHelper.TraceException(ex);
                Trace.Unindent();
            }

            return result;
        }
        #endregion
    }
}
