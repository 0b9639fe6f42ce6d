/*
 * Represents one licensed item, either built from a container's product licenses or from a
 * CodeMeter box entry. The license-based constructor removes duplicate pairs with the same
 * AssetID, orders the rest by descending LicenseId, copies display data from the first, and keeps
 * licenses up to and including the first activated one. CanReturn, CanActivate, CanUpdate,
 * IsActivated and ActivatedTo are all derived from that kept list through GetActiveLicense and
 * GetLicenseToActivate. The box-entry constructor fills only expiry, quantity and product codes,
 * and leaves the license list empty.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using CodeMeter;
using LicenseManager.Helper;
using LicenseManager.WIBU;

namespace LicenseManager.Model
{
    public class CMAsset : INameCodeInfo
    {
        public CMContainer Container { get; set; }
        public string AssetID { get; set; }
        public string Name { get; set; }
        public string NameCode { get; set; }
        public uint ProductCode { get; private set; }
        public uint LicenseQuantity { get; set; }
        /// <summary>
        /// Created on first read, so callers such as SelectFirmCode never receive null unless null
        /// was assigned.
        /// </summary>
        public List<uint> FirmCodes { get { if (firmCodes == null) { firmCodes = new List<uint>(); } return firmCodes; } set { firmCodes = value; } }
        private List<uint> firmCodes;
        public DateTime MaintenancePeriod { get; internal set; }
        public DateTime ExpirationDate { get; private set; }
        public string IDs { get; set; }
        public uint ProductItemRef { get; private set; }
        public bool IsDeleted { get; set; }
        public bool MustBeReturned { get; set; }
        public List<CMClientAccessInfo> ClientAccessInfos { get; private set; }

        public bool IsClosed { get; private set; }

        private List<CMProductLicense> licenses;

        /// <summary>
        /// False when no license, or more than one license, is activated, because GetActiveLicense
        /// then returns null.
        /// </summary>
        public bool CanReturn
        {
            get
            {
                CMProductLicense lic = GetActiveLicense();

                return lic != null && lic.CanBeReturned;
            }
        }

        public bool CanActivate
        {
            get
            {
                return !MustBeReturned && GetLicenseToActivate() != null;
            }
        }

        /// <summary>
        /// True only when the active license is not the first kept license and some kept license
        /// can still be activated. For example, with a newer unactivated license at index 0 and an
        /// activated one at index 1, the result depends on CanBeActivated. If the active license is
        /// at index 0, or there is none (IndexOf gives -1), the result is false.
        /// </summary>
        public bool CanUpdate
        {
            get
            {
                if (MustBeReturned)
                {
                    return false;
                }

                CMProductLicense lic = GetActiveLicense();

                if (licenses.IndexOf(lic) > 0)
                {
                    return licenses.Count(x => x.CanBeActivated) > 0;
                }

                return false;
            }
        }

        public bool IsActivated
        {
            get
            {
                return GetActiveLicense() != null;
            }
        }

        public string ActivatedTo
        {
            get
            {
                string result = string.Empty;
                CMProductLicense lic = GetActiveLicense();

                if (lic != null)
                {
                    result = lic.ActivatedTo;
                }

                return result;
            }
        }

        /// <summary>
        /// An ExpirationDate that was never set stays DateTime.MinValue, which counts as expired.
        /// </summary>
        public bool IsExpired
        {
            get
            {
                return DateTime.UtcNow > ExpirationDate;
            }
        }

        /// <summary>
        /// Shared by both public constructors so the lists are never null and an asset counts as
        /// closed until licenses say otherwise.
        /// </summary>
        private CMAsset()
        {
            ClientAccessInfos = new List<CMClientAccessInfo>();
            licenses = new List<CMProductLicense>();

            IsDeleted = false;
            IsClosed = true;     // Default: All licenses are closed.
            MustBeReturned = false; // Default: The asset need not be returned.
        }

        public CMAsset(CMContainer container, List<CMProductLicense> allLicenses)
            : this()
        {
            if (container == null)
            {
                throw new ArgumentNullException("container");
            }

            if (allLicenses == null)
            {
                throw new ArgumentNullException("allLicenses");
            }

            if (allLicenses.Count == 0)
            {
                throw new ArgumentException("allLicenses can not be an empty collection");
            }

            this.Container = container;
            CMProductLicense lic = allLicenses.First();
            // IsClosed is true only when every license passed in is closed, including licenses
            // that are ignored below.
            int countClosed = allLicenses.Where(license => !license.IsClosed).Count();
            IsClosed = allLicenses.All(x => x.IsClosed);

            List<CMProductLicense> licensesToBeIgnored = new List<CMProductLicense>();

            // Groups of three or more are only logged and kept in full. Single licenses are kept.
            // A pair is kept when its activation states differ, or when both match and exactly one
            // is marked to be replaced and one as the replacement, both confirmed. Any other pair
            // of equal state is dropped.
            foreach (var licGroup in allLicenses.GroupBy(x => x.AssetID))
            {
                if (licGroup.Count() > 2)
                {
                    Trace.WriteLine(
                        $"WARNING: CMAsset.ctor(tickedID, licenses). Licenses containes 3 or more items for ItemReferenceId: \"{licGroup.Key}\". TickedId: {container.Name}");
                }
                else if (licGroup.Count() == 2)
                {
                    // Make sure that if a license is replaced, it is listed in the asset only once
                    // to prevent assets to be shown doubled in both dongles.
                    if (licGroup.All(x => x.IsActivated == false) ||
                        licGroup.All(x => x.IsActivated == true))
                    {
                        if (licGroup.All(x => x.TicketActionConfirm) &&
                            // Replaced old license.
                            licGroup.Count(x => x.TicketActionToBeReplaced) == 1 &&
                            // new License.
                            licGroup.Count(x => x.TicketActionReplace) == 1)
                            {
                                continue;
                            }
                    }
                    else
                    {
                        continue;
                    }

                    licensesToBeIgnored.AddRange(licGroup);
                }
            }

            // Newest first by LicenseId, so the first license supplies the asset's properties and
            // a replacement comes before the license it replaces.
            var listToIterate = allLicenses.Where(license => !licensesToBeIgnored.Contains(license)).OrderByDescending(license => license.LicenseId);

            bool setContainerProperties = true;
            foreach (CMProductLicense license in listToIterate)
            {
                if (setContainerProperties)
                {
                    setContainerProperties = false;

                    this.Name = license.Name;
                    this.ExpirationDate = license.ExpirationDate;
                    this.MaintenancePeriod = license.MaintenancePeriod;
                    this.IDs = license.IDs;
                    this.LicenseQuantity = license.LicenseQuantity;
                    this.NameCode = license.NameCode;
                    this.FirmCodes = license.FirmCodes;
                }

                // Licenses are added until the first activated one, which is included, so at most
                // one activated license is kept. With a newer open license followed by an
                // activated one, both are kept and the loop stops.
                licenses.Add(license);

                if (license.IsActivated)
                {
                    // This means the license is the old license after replace
                    break;
                }
            }

            // One license is valid, and if it is withdrawn the asset must be returned. Two
            // licenses are valid only when the second is activated. Zero or more than two are
            // logged as invalid, but the asset is still built.
            bool valid = true;
            switch (licenses.Count)
            {
                case 1:
                    if (licenses[0].IsWithdrawed)
                    {
                        MustBeReturned = true;
                    }
                    break;
                case 2:
                    if (licenses[1].IsActivated == false)
                    {
                        valid = false;
                    }
                    break;
                default:
                    valid = false;
                    break;
            }

            if (valid == false)
            {
                Trace.WriteLine(
                    $"WARNING: CMAsset.ctor(tickedID, licenses). Licenses are" +
                    $" in an invalid state. TickedID: \"{container.Name}\"");
            }
        }

        /// <summary>
        /// Leaves Container unset and the license list empty, so the asset counts as closed and has
        /// no active or activatable license.
        /// </summary>
        public CMAsset(CmBoxEntry2 boxEntry)
            : this()
        {
            ExpirationDate = OM_WIBU.ConvertFromCmTime(boxEntry.ExpirationTime);

            // CM_LICCNT_INFINITE = 0x0400
            if ((int)boxEntry.LicenseQuantityFlags == 0x0400)
            {
                // Set to 0 to be displayed as infinite as described above.
                LicenseQuantity = 0;
            }
            else
            {
                LicenseQuantity = boxEntry.LicenseQuantity;
            }

            ProductCode = boxEntry.ProductCode;
            ProductItemRef = boxEntry.ProductItemRef;
        }

        /// <summary>
        /// SingleOrDefault throws when several licenses are activated; the catch turns that case
        /// into null.
        /// </summary>
        public CMProductLicense GetActiveLicense()
        {
            CMProductLicense lic = null;

            try
            {
                lic = licenses.SingleOrDefault(x => x.IsActivated);
            }
            catch { }

            return lic;
        }

        public CMProductLicense GetLicenseToActivate()
        {
            CMProductLicense lic = null;

            try
            {
                // Takes the first license in newest-first order that is not activated and can be
                // activated.
                lic = licenses.FirstOrDefault(x => !x.IsActivated && x.CanBeActivated);
            }
            catch { }

            return lic;
        }

        public override string ToString()
        {
            return Name;
        }
    }
}
