/*
 * Base for dongles and activation codes: it holds the asset list, the names, the proxy credential
 * and the firm codes a container offers, and it raises LoadChanged and ProgressChanged for
 * subclasses. AvailableFirmCodes is created lazily and set through a virtual method so a subclass
 * can react to new values. OM_FirmCodes is a static list built once from the omFirmCodes enum.
 * IsClosed is true when every asset is closed.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Net;
using System.Linq;
using LicenseManager.Helper;

namespace LicenseManager.Model
{
    public abstract class CMContainer
    {
        #region Enums

        /// <summary>
        /// Every value except Activate and Return includes the 128 bit, so testing that bit detects
        /// any error: PresentOnDongle is 136, which is 128 plus 8.
        /// </summary>
        [Flags]
        public enum ActivateResult
        {
            Activate = 1,
            Return = 2,
            SelectedMoreThanOnce = 128 + 4,
            PresentOnDongle = 128 + 8,
            AlreadyActivated = 128 + 16,
            ReturnRequired = 128 + 32,
            DongleNotPresent = 128 + 64,
            Error = 128
        }

        public enum omFirmCodes
        {
            FirmCode_1 = 101795,
            FirmCode_5 = 5000668,
            FirmCode_6 = 6000143
        }

        #endregion Enums

        #region Events

        public event EventHandler LoadChanged;

        /// <summary>
        /// Does nothing when no handler is attached.
        /// </summary>
        protected void RaiseLoadChanged()
        {
            if (this.LoadChanged == null)
            {
                return;
            }

            this.LoadChanged(this, EventArgs.Empty);
        }

        public event ProgressChangedEventHandler ProgressChanged;

        protected void RaiseProgressChanged(ProgressChangedEventArgs e)
        {
            ProgressChanged?.Invoke(this, e);
        }

        #endregion Events

        #region Constructor

        /// <summary>
        /// Names start empty rather than null, so ToString and string comparisons work before a
        /// subclass sets them.
        /// </summary>
        protected CMContainer()
        {
            Name = string.Empty;
            InternalName = string.Empty;

            Assets = new List<CMAsset>();
            IsLoaded = false;
            ProxyUser = null;
        }

        #endregion Constructor

        #region Properties

        public bool IsLoaded { get; protected set; }
        // Contains CMAssets for both a CMDongle and a CMActivationCode
        public List<CMAsset> Assets { get; private set; }

        // Internal unique name that will not change. For remotely connected dongles this
        // is the serial number of the wrapped dongle used to match dongles/acs files.
        // For all other dongles this will be the same as name.
        public string InternalName { get; protected set; }
        public string Name { get; protected set; }
        public CMContainerType ContainerType { get; protected set; }

        public NetworkCredential ProxyUser
        {
            get
            {
                return this._proxyUser;
            }
            set
            {
                this._proxyUser = value;
            }
        }
        private NetworkCredential _proxyUser = null;

        protected List<uint> availableFirmCodes;

        /// <summary>
        /// Virtual so CMDongle can also copy the list into its supported firm codes for remote
        /// dongles.
        /// </summary>
        protected virtual void SetAvailableFirmCodes(List<uint> value)
        {
            this.availableFirmCodes = value;
        }

        /// <summary>
        /// The getter's lazy creation writes the field directly and skips SetAvailableFirmCodes, so
        /// only explicit assignments reach the virtual method.
        /// </summary>
        public List<uint> AvailableFirmCodes
        {
            get
            {
                if (this.availableFirmCodes == null)
                {
                    this.availableFirmCodes = new List<uint>();
                }
                return this.availableFirmCodes;
            }
            set
            {
                SetAvailableFirmCodes(value);
            }
        }

        static private List<uint> om_FirmCodes;

        /// <summary>
        /// Built once from the enum values, cast to uint and cached in a static field shared by
        /// every container.
        /// </summary>
        public static List<uint> OM_FirmCodes
        {
            get
            {
                if (om_FirmCodes == null)
                {
                    om_FirmCodes =
                    ((IEnumerable<omFirmCodes>)Enum.GetValues(typeof(omFirmCodes))).
                    OfType<omFirmCodes>().
                    Select(x => (uint)x).
                    ToList();
                }
                return om_FirmCodes;
            }
        }

        #endregion Properties

        /// <summary>
        /// An empty asset list counts as closed, because All returns true for an empty sequence; an
        /// exception is logged and reported as not closed.
        /// </summary>
        public bool IsClosed()
        {
            try
            {
                // All valid asset entries are in an closed state and
                // no valid asset exits in an open state.
                return Assets.All(x => x.IsClosed);
            }
            catch (Exception ex)
            {
                Trace.WriteLine($"Error: CMContainer.IsClosed(), ContainerName:{Name} - Exception");
                TraceHelper.TraceException(ex);
            }

            return false;
        }

        public virtual bool IsRemote()
        {
            return false;
        }

        public override string ToString()
        {
            return Name;
        }

        /// <summary>
        /// Reading AvailableFirmCodes creates an empty list when none was set, so an unset
        /// container reports every code as unavailable.
        /// </summary>
        public bool IsFirmCodeAvailable(uint firmCode)
        {
            return this.AvailableFirmCodes.Contains(firmCode);
        }
    }
}
