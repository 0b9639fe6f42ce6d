/*
 * Runs the built LicenseChecker.exe under mono as a separate process and checks its exit code and
 * what it writes to the registry. Without a dongle it exits with 2 and stores NO_DONGLE_FOUND
 * under the value named on its command line; empty or unreadable arguments end with exit code 1.
 */
namespace LicenseManager.Tests
{
    using System;
    using System.Diagnostics;
    using System.IO;
    using Microsoft.Win32;
    using Xunit;

    /// <summary>
    /// The LicenseChecker exe, run under Mono as the README does (the CodeMeter stand-in has no dongle).
    /// </summary>
    public class LicenseCheckerTests
    {
        /// <summary>
        /// Standard output is read to its end before WaitForExit, so the child cannot stall on a
        /// full output pipe. The exe path is quoted, and the arguments follow unchanged.
        /// </summary>
        private static int RunLicenseChecker(string arguments)
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LicenseChecker.exe");
            ProcessStartInfo startInfo = new ProcessStartInfo("mono", "\"" + exe + "\" " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            using (Process process = Process.Start(startInfo))
            {
                process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void ReleaseDateWithoutDongle_EndsWithNoDongleFound_WrittenToRegistry()
        {
            const string key = @"HKEY_CURRENT_USER\Software\JALBETRA\LicenseCheckerTests";
            // Deleting the key first, with no error if it is absent, ensures that the value read
            // afterwards can only come from this run.
            Registry.CurrentUser.DeleteSubKeyTree(@"Software\JALBETRA\LicenseCheckerTests", false);

            // The arguments are the release date, the full registry key and the name of the value
            // to write.
            Assert.Equal(2, RunLicenseChecker("2026-12-01 \"" + key + "\" Result"));
            Assert.Equal("NO_DONGLE_FOUND", Registry.GetValue(key, "Result", null));
        }

        [Theory]
        [InlineData("")]
        [InlineData("no-date")]
        public void MissingOrUnreadableReleaseDate_EndsWithFailure(string arguments)
        {
            Assert.Equal(1, RunLicenseChecker(arguments));
        }
    }
}
