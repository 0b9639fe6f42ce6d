/*
 * Builds a product license model from a ticket license record and the known container types. The
 * private constructor runs first and sets defaults. The public constructor then derives the
 * activation, return and closed state from the ticket's action flags. It splits the ticket name
 * into display name and code fields through SetInfosFromNameWithCode, and collects the firm code
 * of every container type whose id the ticket lists.
 */
using System;
using System.Collections.Generic;
using LicenseManager.Communication.Gateway_1901;

namespace LicenseManager.Model
{
    public class CMProductLicense : INameCodeInfo
    {
        private List<uint> firmCodes;

        /// <summary>
        /// Defaults apply to every instance because the public constructor chains here first, so
        /// fields the ticket does not set keep these values, for example an empty AssetID when the
        /// name has no asset part.
        /// </summary>
        private CMProductLicense()
        {
            AssetID = String.Empty;
            ExpirationDate = DateTime.MinValue;
            MaintenancePeriod = DateTime.MinValue;
            IsActivated = false;
            ActivatedTo = String.Empty;
            Note = String.Empty;
            CanBeActivated = false;
            CanBeReturned = false;
            IsClosed = true;
            IsWithdrawed = false;
            TicketActionConfirm = false;
            TicketActionReplace = false;
            TicketActionToBeReplaced = false;
        }

        public CMProductLicense(JsonLicense ticketLicense, JsonCmContainerType[] containerTypes) : this()
        {
            // Confirm or deactivate marks the license as activated and returnable, and activate or
            // replace marks it as activatable; for example ActionConfirm alone gives IsActivated
            // true, CanBeReturned true and IsClosed false.
            CanBeReturned = ticketLicense.ActionDeactivate || ticketLicense.ActionConfirm;
            CanBeActivated = ticketLicense.ActionActivate || ticketLicense.ActionReplace;
            IsActivated = ticketLicense.ActionDeactivate || ticketLicense.ActionConfirm;
            ItemReferenceId = ticketLicense.ItemId;
            LicenseId = (int)ticketLicense.Id;
            // Sets Name and may also set NameCode, AssetID, LicenseQuantity and IDs; it runs after
            // the defaults, so an asset id parsed from the name replaces the empty default.
            this.SetInfosFromNameWithCode(ticketLicense.Name);
            IsClosed = !ticketLicense.ActionConfirm;
            IsWithdrawed = ticketLicense.ActionWithdraw;
            TicketActionConfirm = ticketLicense.ActionConfirm;
            TicketActionReplace = ticketLicense.ActionReplace;
            TicketActionToBeReplaced = ticketLicense.ActionToBeReplaced;
            // The container name is kept only for an activated license, so ActivatedTo stays empty
            // otherwise.
            if (IsActivated)
            { ActivatedTo = ticketLicense.CmContainer; }
            else
            { ActivatedTo = String.Empty; }

            if (ticketLicense.CmContainerTypeIds.Length > 0)
            {
                // Every listed id is compared against every container type, so an id listed twice
                // adds its firm code twice and an id with no matching type adds nothing.
                foreach (uint containerId in ticketLicense.CmContainerTypeIds)
                {
                    foreach (JsonCmContainerType containerType in containerTypes)
                    {
                        if (containerId == containerType.Id)
                        {
                            FirmCodes.Add(containerType.FirmCode);
                        }
                    }
                }
            }
        }

        public uint LicenseQuantity { get; set; }

        public string Name { get; set; }

        public string NameCode { get; set; }

        public string AssetID { get; set; }

        /// <summary>
        /// The list is created on first read, so a getter never returns null even after null has
        /// been assigned through the setter.
        /// </summary>
        public List<uint> FirmCodes
        {
            get
            {
                if (firmCodes == null)
                {
                    firmCodes = new List<uint>();
                }
                return firmCodes;
            }
            set { firmCodes = value; }
        }

        public string ItemReferenceId { get; set; }

        public DateTime ExpirationDate { get; set; }

        public DateTime MaintenancePeriod { get; set; }

        public bool CanBeReturned { get; set; }

        public bool IsActivated { get; set; }

        public bool CanBeActivated { get; set; }

        public string ActivatedTo { get; set; }

        public string IDs { get; set; }

        public string Note { get; set; }

        /// <summary>
        /// LicenseId and IsClosed can be changed only inside this class, and only the ticket
        /// constructor sets them.
        /// </summary>
        public int LicenseId { get; private set; }

        public bool IsClosed { get; private set; }

        public bool IsWithdrawed { get; set; }

        public bool TicketActionConfirm { get; set; }

        public bool TicketActionToBeReplaced { get; set; }

        public bool TicketActionReplace { get; set; }

        /// <summary>
        /// Displays the parsed name, which excludes the bracketed code part.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }
}
