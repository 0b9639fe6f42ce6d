/*
 * Collects the distinct pairs of firm code and activation ID from a ticket's information sent by
 * the license server. It also maps a firm code to a container kind by numeric range.
 * CmContainerTypeDetails has value equality, so Distinct in getFirmCodes drops repeated pairs.
 */
using CodeMeter;
using LicenseManager.Helper;
using LicenseManager.WIBU;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace LicenseManager.WIBU
{
    public class CmContainerTypeDetails
    {
        public CmContainerTypeDetails(UInt32 firmCode, String codeMeterActId)
        {
            FirmCode = firmCode;
            CodeMeterActId = codeMeterActId;
            // A null activation ID becomes "", so Equals and GetHashCode can call into the string
            // without a null check.
            if (CodeMeterActId == null)
            {
                CodeMeterActId = "";
            }
        }

        public override bool Equals(object obj)
        {
            CmContainerTypeDetails cmContainerTypeDetails = obj as CmContainerTypeDetails;
            if (cmContainerTypeDetails == null)
            {
                return false;
            }
            return FirmCode.Equals(cmContainerTypeDetails.FirmCode) && CodeMeterActId.Equals(cmContainerTypeDetails.CodeMeterActId);
        }


        public override int GetHashCode()
        {
            // Concatenation lets different pairs share a hash: (12, "3") and (1, "23") both hash
            // "123". Equals still tells them apart.
            return String.Format("{0}{1}", FirmCode, CodeMeterActId).GetHashCode();
        }

        public UInt32 FirmCode;
        public String CodeMeterActId;
    }

    #region JsonHelper
    public class JsonHelper
    {
        /// <summary>
        /// The ranges are tested from the top. Firm codes of 5,000,000 and up, or 5,000 to 99,999,
        /// give CmActLicense. Codes of 100,000 to 4,999,999, or below 5,000, give CmDongle, so
        /// 120000 yields CmDongle.
        /// </summary>
        public static CodeMeter.CmContainerType getLicenseType(CmContainerTypeDetails cmContainerTypeDetails)
        {
            if (cmContainerTypeDetails.FirmCode >= 5000000)
            {
                return CodeMeter.CmContainerType.CmActLicense;
            }
            if (cmContainerTypeDetails.FirmCode >= 100000)
            {
                return CodeMeter.CmContainerType.CmDongle;
            }
            if (cmContainerTypeDetails.FirmCode >= 5000)
            {
                return CodeMeter.CmContainerType.CmActLicense;
            }
            return CodeMeter.CmContainerType.CmDongle;
        }

        public static CmContainerTypeDetails[] getFirmCodes(JsonGetTicketInformation TicketInformation)
        {
            List<CmContainerTypeDetails> result = new List<CmContainerTypeDetails>();

            if (TicketInformation.Result != null)
            {
                // Result.ticketLicense and each licensingSystem array must be non-null whenever
                // Result is set, since both are iterated without checks.
                foreach (JsonGetTicketInformation.JsonGetTicketInformationResult.JsonTicketLicense tL in TicketInformation.Result.ticketLicense)
                {
                    foreach (JsonGetTicketInformation.JsonGetTicketInformationResult.JsonTicketLicense.JsonLicensingSystem lS in tL.licensingSystem)
                    {
                        String CodeMeterActId = "";
                        if (lS.activationScheme != null)
                        {
                            // An activation ID is taken only when the licensing system lists
                            // exactly one scheme; none or several leave it "".
                            if (lS.activationScheme.Count() == 1)
                            {
                                CodeMeterActId = lS.activationScheme[0].cmActId;
                            }
                        }
                        result.Add(new CmContainerTypeDetails(lS.firmCode, CodeMeterActId));
                    }
                }
                return result.Distinct().ToArray();
            }
            // null, not an empty array, tells the caller that the reply carried no Result.
            return null;
        }
    }
    #endregion
}
