/*
 * Shared enums and constants for the licensing code: the steps and outcomes of a license
 * activation, a dongle LED value, numeric error codes from the license gateway's REST interface,
 * and a coarse classification of JSON call results. They hold no logic; their meaning comes from
 * the code that switches on them.
 */
namespace LicenseManager.WIBU
{
    /// <summary>
    /// Start is 0 and the rest follow in declaration order, so values run from 0 to 11, with the
    /// last three being error outcomes.
    /// </summary>
    public enum ActivateLicenseState
    {
        Start = 0,
        StartLicense,
        GettingRemoteContext,
        GettingLicenseFromServer,
        SettingRemoteUpdateFile,
        GettingReceipt,
        SendingReceipt,
        FinishedLicense,
        FinishedSuccessfull,
        Error,
        Error_ReturnRequired,
        Error_DongleNotPresent,
    }

    /// <summary>
    /// LEDs of a dongle (OM_WIBU.TurnOnDongleLEDs)
    /// </summary>
    public enum DongleLED
    {
        RED_LED = 2,
    }

    /// <summary>
    /// https://www.wibu.com/portal/license_gateway/rest-interface.html
    /// </summary>
    public static class GatewayReturnCodes
    {
        /// <summary>
        /// These are compile-time constants, so their values are copied into any assembly that
        /// references them.
        /// </summary>
        public const int LCGW_ERROR_INTERNALSERVERERROR = 403046401;
        public const int LCGW_ERROR_MISSINGPARAMETER = 403046402;
        public const int LCGW_ERROR_TICKETNOTFOUND = 403046403;
        public const int LCGW_ERROR_UNSATISFIEDCONSTRAINT = 403046404;
        public const int LCGW_ERROR_CONTEXTCORRUPT = 403046405;
        public const int LCGW_ERROR_WRONGCONTAINER = 403046406;
        public const int LCGW_ERROR_NOUPDATEAVAILABLE = 403046407;
        public const int LCGW_ERROR_ALREADYCONFIRMED = 403046408;
        public const int LCGW_ERROR_CMBOXSERIALCONTAINER = 403046410;
        public const int LCGW_ERROR_DOWNLOADUPDATE = 403046411;
        public const int LCGW_ERROR_DOWNLOADUPDATEUNDEFINED = 403046412;
        public const int LCGW_ERROR_OM_SPECIAL_ERROR = 403046413;
    }

    /// <summary>
    /// Enum for classifying the return kind of json communication (to wibu server) in a more general way
    /// </summary>
    public enum JsonReturnType
    {
        Ok,
        ClientError,
        TemporarilyUnreachable,
        ServerError,
        ServerNotFound,
        ServerFormatError,
        UnknownError,
    }
}
