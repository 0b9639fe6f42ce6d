namespace LicenseManager.Helper.Example
{
    using System;
    using System.Diagnostics;
    using System.IO;

    /// <summary>
    /// Example of the LicenseManagerHelper library: a log with a header, a trace line and an attachment.
    /// </summary>
    internal class Program
    {
        private const string LOG_FILE_NAME = "LicenseManagerHelperExample.log";

        private static int Main(string[] args)
        {
            TraceHelper.Start(LOG_FILE_NAME, string.Format("*** LicenseManagerHelper example, {0} ***{1}", DateTime.Now, Environment.NewLine));
            Trace.WriteLine("Example trace line");
            string logFilePath = TraceHelper.WriteLog(LOG_FILE_NAME, false, "Attachment: example data" + Environment.NewLine);

            Console.WriteLine("Log file: {0}", logFilePath);
            // ReadTextFromFile reads code page 1252 and throws FileNotFoundException when nothing
            // exists at the returned path.
            Console.WriteLine(new FileInfo(logFilePath).ReadTextFromFile());
            // The exit code is always 0; a failed write shows only in the output.
            return 0;
        }
    }
}
