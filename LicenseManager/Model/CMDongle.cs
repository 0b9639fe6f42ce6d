/*
 * Models a CodeMeter container identified by box mask and serial number, either local or reached
 * through a named server. It works out which of the OM firm codes the container supports, from the
 * box mask for local containers or from AvailableFirmCodes for remote ones. SelectFirmCode uses
 * that to choose the code for an asset. LoadDongleAsync clears the assets, reloads them through
 * OM_WIBU on a background task, and raises LoadChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CodeMeter;
using LicenseManager.WIBU;

namespace LicenseManager.Model
{
    public class CMDongle : CMContainer
    {
        protected List<uint> supportedFirmCodes;

        /// <summary>
        /// ServerName must be assigned before IsRemote is called, because IsRemote reads it. A box
        /// with mask 3 and serial 1234 gets the InternalName "3-1234", and through server "srv" it
        /// gets the Name "srv (3-1234)".
        /// </summary>
        public CMDongle(CmBoxInfo boxInfo, string servername = null)
        {
            BoxInfo = boxInfo;
            ServerName = servername;

            InternalName = $"{boxInfo.BoxMask}-{boxInfo.SerialNumber}";
            if (IsRemote())
            {
                Name = $"{servername} ({InternalName})";
            }
            else
            {
                Name = InternalName;
            }
        }

        /// <summary>
        /// For remote containers the supported list becomes the same list object as the available
        /// one, so later changes to either list show in both.
        /// </summary>
        protected override void SetAvailableFirmCodes(List<uint> value)
        {
            base.SetAvailableFirmCodes(value);

            if (IsRemote())
            {
                supportedFirmCodes = value;
            }
        }

        /// <summary>
        /// Box masks not listed in a case get all three known firm codes.
        /// </summary>
        protected virtual List<uint> GetSupportedFirmCodes()
        {
            List<uint> supportedFirmCodes = new List<uint>();

            switch (BoxInfo.BoxMask)
            {
                case 0x02:
                    // CM20
                    supportedFirmCodes.Add((uint)omFirmCodes.FirmCode_1);
                    break;
                case 0x03:
                    // static virtual
                    supportedFirmCodes.Add((uint)omFirmCodes.FirmCode_1);
                    supportedFirmCodes.Add((uint)omFirmCodes.FirmCode_6);
                    break;
                case 0x80:
                    // CM40
                    supportedFirmCodes.Add((uint)omFirmCodes.FirmCode_5);
                    break;
                case 0x81:
                    // Mobile
                    supportedFirmCodes.Add((uint)omFirmCodes.FirmCode_6);
                    break;
                default:
                    // CM43. CmDongles in intermediate state? At least add all known fircodes for OM dongles
                    supportedFirmCodes.Add((uint)omFirmCodes.FirmCode_1);
                    supportedFirmCodes.Add((uint)omFirmCodes.FirmCode_5);
                    supportedFirmCodes.Add((uint)omFirmCodes.FirmCode_6);
                    break;
            }

            return supportedFirmCodes;
        }

        /// <summary>
        /// Computed once and cached, so a later change to BoxInfo does not update it. A remote
        /// container reads the availableFirmCodes field directly, which is null if
        /// AvailableFirmCodes was never set or read.
        /// </summary>
        public List<uint> SupportedFirmCodes
        {
            get
            {
                if (supportedFirmCodes == null)
                {
                    if (IsRemote())
                    {
                        // We can't determine the box mask on wrapped boxes, hence
                        // set fixedly to AvailableFirmCodes.
                        supportedFirmCodes = availableFirmCodes;
                    }
                    else
                    {
                        supportedFirmCodes = GetSupportedFirmCodes();
                    }
                }

                return supportedFirmCodes;
            }
        }

        internal CmBoxInfo BoxInfo { get; set; }

        public string ServerName { get; protected set; }

        public override bool IsRemote()
        {
            return !string.IsNullOrEmpty(ServerName);
        }

        public bool IsFirmCodeSupported(uint firmCode)
        {
            return SupportedFirmCodes.Contains(firmCode);
        }

        /// <summary>
        /// When available firm codes exist, only the first one is considered: it is returned if the
        /// asset lists it, and otherwise the result is 0, with no fallback. Without available
        /// codes, FirmCode_6, FirmCode_5 and FirmCode_1 are tried in that order among the supported
        /// codes. For box mask 0x03 and an asset listing FirmCode_1 and FirmCode_5, FirmCode_6 is
        /// not listed, FirmCode_5 is not supported, and FirmCode_1 is returned.
        /// </summary>
        public uint SelectFirmCode(List<uint> firmCodes)
        {
            if (AvailableFirmCodes.Count > 0)
            {
                var firstFirmCode = AvailableFirmCodes.First();

                return firmCodes.Contains(firstFirmCode) ? firstFirmCode : 0;
            }
            else
            {
                // Note: Order is important. Try all known fircodes!
                var firmCode = (uint)omFirmCodes.FirmCode_6;
                if (firmCodes.Contains(firmCode) && IsFirmCodeSupported(firmCode))
                {
                    return firmCode;
                }

                firmCode = (uint)omFirmCodes.FirmCode_5;
                if (firmCodes.Contains(firmCode) && IsFirmCodeSupported(firmCode))
                {
                    return firmCode;
                }

                firmCode = (uint)omFirmCodes.FirmCode_1;
                if (firmCodes.Contains(firmCode) && IsFirmCodeSupported(firmCode))
                {
                    return firmCode;
                }

                return 0;
            }
        }

        public async Task LoadDongleAsync()
        {
            Assets.Clear();
            // The unloaded event is raised only if the container had been loaded, so a first load
            // raises LoadChanged once.
            if (IsLoaded)
            {
                IsLoaded = false;
                RaiseLoadChanged();
            }
            // With no BoxInfo the load is skipped, and the container is still marked loaded with
            // no assets.
            if (BoxInfo != null)
            {
#pragma warning disable CA1416 // Plattformkompatibilität überprüfen
                await Task.Run(() => OM_WIBU.LoadDongle(this));
#pragma warning restore CA1416 // Plattformkompatibilität überprüfen
            }

            // An exception from LoadDongle propagates from the await before this line, so IsLoaded
            // stays false and no final event is raised.
            IsLoaded = true;
            RaiseLoadChanged();
        }
    }
}
