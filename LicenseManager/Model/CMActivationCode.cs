/*
 * Models an activation ticket as a license container that loads its assets through OM_WIBU, can
 * process pending receipts on a dongle, and activates or returns licenses on a dongle.
 * LoadActivationCodeAsync resets the state, loads, and, if any asset is still open and a dongle
 * can be found, processes receipts and then loads again. ActivateAsync and ReturnAsync send the
 * selected license ids in one call and then update each license's IsActivated flag from the
 * integer result. While either call runs, OM_WIBU's static ProgressChanged event is forwarded
 * through this container's own ProgressChanged event.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using LicenseManager.Communication;
using LicenseManager.Helper;
using LicenseManager.WIBU;

namespace LicenseManager.Model
{
    public class CMActivationCode : CMContainer
    {
        #region Constructors

        /// <summary>
        /// The ticket number becomes Name, which is what every OM_WIBU call below is given;
        /// InternalName keeps the empty value set by the base constructor.
        /// </summary>
        public CMActivationCode(string ticketNumber, bool isFavorite, NetworkCredential newProxyUser)
        {
            IsLoaded = false;
            Name = ticketNumber;
            IsFavorite = isFavorite;
            ProxyUser = newProxyUser;
        }

        #endregion Constructors

        #region Properties

        internal object JsonTicketInformation { get; set; }
        public bool IsBlocked { get; internal set; }
        public bool IsFavorite { get; set; }

        // Indicates whether license data for related dongle could be read.
        public bool IsValid { get; set; }

        #endregion Properties

        #region LoadActivationCode

        /// <summary>
        /// The dongle comes from the caller or is looked up in targetDongles; with neither,
        /// receipts are not processed and only the plain load happens.
        /// </summary>
        public async Task LoadActivationCodeAsync(CMDongle dongle = null,
            List<CMDongle> targetDongles = null)
        {
            // Resetting and raising LoadChanged before the slow call lets listeners show an
            // unloaded state while the load runs.
            Assets.Clear();
            IsLoaded = false;
            IsValid = false;
            RaiseLoadChanged();

            try
            {
                if (!string.IsNullOrEmpty(Name))
                {
#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
                    // Runs on a thread-pool task so the caller's thread is not blocked; the result
                    // decides IsValid unless the reload below replaces it.
                    var result = await Task.Run(() => OM_WIBU.LoadActivationCode(this, ProxyUser));
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen

                    // AutoprocessReceipts
                    if (!IsClosed())
                    {
                        // Only the first open asset decides both the target dongle and the firm
                        // code, even when several assets are open.
                        List<CMAsset> assetsToClose = Assets.Where(x => !x.IsClosed).ToList();
                        if (assetsToClose.Count() > 0)
                        {
                            if (dongle == null && targetDongles != null)
                            {
                                // Matches the first open asset's ActivatedTo against each dongle's
                                // InternalName; with no match dongle stays null and the receipt
                                // step is skipped.
                                dongle = targetDongles.FirstOrDefault(x => x.InternalName ==
                                assetsToClose[0].ActivatedTo);
                            }

                            if (dongle != null)
                            {
#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
                                // SelectFirmCode returns 0 when none of the asset's firm codes
                                // fits the dongle, and 0 is passed on unchanged.
                                await Task.Run(() =>
                                OM_WIBU.AutoprocessReceiptsAsync(this, dongle,
                                dongle.SelectFirmCode(assetsToClose[0].FirmCodes), ProxyUser));
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen

                                Trace.WriteLine($"INFO: Reload ActivationCode");

#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
                                // Loads again so the assets reflect the processed receipts; this
                                // second result replaces the first one for the IsValid check.
                                result = await Task.Run(() => OM_WIBU.LoadActivationCode(this, ProxyUser));
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen
                            }
                        }
                    }

                    if (result == JsonReturnType.Ok)
                    {
                        IsValid = true;
                    }
                }

                // Reached only when nothing threw; an empty Name gives a loaded but invalid
                // container.
                IsLoaded = true;
            }
            catch { }

            // Raised in every case, even after an exception, so listeners can leave their loading
            // state.
            RaiseLoadChanged();
        }

        /// <summary>
        /// Re-raises OM_WIBU progress with this container as the sender.
        /// </summary>
        private void OnProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            RaiseProgressChanged(e);
        }

        #endregion LoadActivationCode

        #region Activate / Return

        /// <summary>
        /// Returns OM_WIBU's result, where 0 counts as success, or -1 when an exception is thrown
        /// before any result arrives.
        /// </summary>
        public async Task<int> ReturnAsync(IEnumerable<CMProductLicense> licensesToReturn,
            CMDongle box, uint firmCode, NetworkCredential proxyUser)
        {
            var result = -1;
            // Subscribes to the static event only for this call; the finally block unsubscribes so
            // the handler does not stay attached after the call.
            OM_WIBU.ProgressChanged += OnProgressChanged;

            try
            {
                // All ids go in one call, joined by ';': licenses with ids "A" and "B" give "A;B".
                string licenseIds = string.Join(";", licensesToReturn.Select(x => x.LicenseId));

#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
                result = await Task.Run(() => OM_WIBU.ReturnLicense(this.Name, box, firmCode, licenseIds, proxyUser));
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen

                foreach (CMProductLicense lic in licensesToReturn)
                {
                    // A result of 0 clears IsActivated; any other result, including -1, leaves
                    // each flag as it was.
                    lic.IsActivated &= result != 0;
                }
            }
            catch { }
            finally
            {
                OM_WIBU.ProgressChanged -= OnProgressChanged;
            }

            return result;
        }

        /// <summary>
        /// Same flow as ReturnAsync; the result is 0 on success and -1 when an exception is thrown
        /// before any result arrives.
        /// </summary>
        public async Task<int> ActivateAsync(IEnumerable<CMProductLicense> licensesToActivate,
            CMDongle box, uint firmCode, NetworkCredential proxyUser)
        {
            var result = -1;
            OM_WIBU.ProgressChanged += OnProgressChanged;

            try
            {
                string licenseIds = string.Join(";", licensesToActivate.Select(x => x.LicenseId));

#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
                result = await Task.Run(() => OM_WIBU.ActivateLicense(this.Name, box, firmCode, licenseIds, proxyUser));
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen

                foreach (CMProductLicense lic in licensesToActivate)
                {
                    // Unlike ReturnAsync, this overwrites the flag: true on 0 and false on any
                    // other result, including -1.
                    lic.IsActivated = result == 0;
                }
            }
            catch { }
            finally
            {
                OM_WIBU.ProgressChanged -= OnProgressChanged;
            }

            return result;
        }

        #endregion Activate / Return
    }
}
