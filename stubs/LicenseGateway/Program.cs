// STAND-IN for WIBU's licence gateway and for the internet test page that InfoHelper.IsInternetAviable reads.
// WIBU's gateway is a licence server: this stand-in refuses every gateway call, always, in the gateway's own
// JSON form (ReturnCode 403046403, GatewayReturnCodes.LCGW_ERROR_TICKETNOTFOUND). A GET answers the test page.
// Start: mono LicenseGateway.exe [prefix], default http://127.0.0.1:8089/
namespace LicenseGateway
{
    using System;
    using System.Net;
    using System.Text;
    using System.Threading;

    public static class Program
    {
        public const string DEFAULT_PREFIX = "http://127.0.0.1:8089/";
        private const string TEST_PAGE = "<html><body><h1>It works!</h1></body></html>";
        private const string REFUSAL = "{{\"ReturnMessage\":{{\"ReturnCode\":403046403,\"ErrorText\":\"Ticket not found ({0}).\"}}}}";

        private static int Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : DEFAULT_PREFIX;
            Start(prefix);
            Console.WriteLine("License gateway stand-in listening on {0}", prefix);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        /// <summary>
        /// Starts to answer on the prefix in the background; Stop or Close the listener to end.
        /// </summary>
        public static HttpListener Start(string prefix)
        {
            HttpListener listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Thread thread = new Thread(() =>
            {
                try
                {
                    while (listener.IsListening)
                    {
                        Answer(listener.GetContext());
                    }
                }
                catch (HttpListenerException) { }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            });
            thread.IsBackground = true;
            thread.Start();
            return listener;
        }

        private static void Answer(HttpListenerContext context)
        {
            string answer = context.Request.HttpMethod == "POST"
                ? string.Format(REFUSAL, context.Request.Url.AbsolutePath)
                : TEST_PAGE;
            byte[] data = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = context.Request.HttpMethod == "POST" ? "application/json" : "text/html";
            context.Response.ContentLength64 = data.Length;
            context.Response.OutputStream.Write(data, 0, data.Length);
            context.Response.Close();
        }
    }
}
