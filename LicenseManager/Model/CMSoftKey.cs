/*
 * Models a soft key as a dongle, built with null as the second base argument, that supports two
 * fixed firm codes.
 */
using System.Collections.Generic;

namespace LicenseManager.Model
{
    public class CMSoftKey : CMDongle
    {
        public CMSoftKey(CodeMeter.CmBoxInfo boxInfo)
            : base(boxInfo, null)
        {

        }

        protected override List<uint> GetSupportedFirmCodes()
        {
            return new List<uint>() { 5000668, 6000143 };
        }
    }
}
