using Xunit;

// The tests share the machine's registry (Mono keeps it in files) and the gateway settings.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LicenseManager.Tests
{
    using System;
    using System.Net;
    using System.Net.Sockets;
    using Microsoft.Win32;

    /// <summary>
    /// The program's configuration key, and the licence gateway stand-in on a local port that its settings point at.
    /// </summary>
    internal sealed class TestEnvironment : IDisposable
    {
        public const string CONFIGURATION_KEY = @"HKEY_LOCAL_MACHINE\SOFTWARE\JALBETRA\common\Configuration";
        private readonly HttpListener gateway;

        public TestEnvironment()
        {
            // Removes keys left by an earlier run that stopped before Dispose.
            ClearConfiguration();
            string address = string.Format("http://127.0.0.1:{0}/", FreePort());
            gateway = LicenseGateway.Program.Start(address);
            Registry.SetValue(CONFIGURATION_KEY, "ServerURI", address);
            Registry.SetValue(CONFIGURATION_KEY, "InternetTestAdress", address);
        }

        public static int FreePort()
        {
            // Port 0 lets the system pick a free port; stopping releases it for the gateway,
            // though another process could take it first.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static void ClearConfiguration()
        {
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\JALBETRA", false);
            // A 32-bit process on 64-bit Windows sees its machine keys here.
            Registry.LocalMachine.DeleteSubKeyTree(@"SOFTWARE\Wow6432Node\JALBETRA", false);
            Registry.CurrentUser.DeleteSubKeyTree(@"SOFTWARE\JALBETRA", false);
        }

        public void Dispose()
        {
            gateway.Close();
            ClearConfiguration();
        }
    }
}
