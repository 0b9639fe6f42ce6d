// STAND-IN for WIBU's CodeMeter runtime and its .NET API (assembly WibuCmNET, namespace CodeMeter).
// Written from the calls that this project makes, not from WIBU's documentation, samples or binaries.
// The CodeMeter runtime is a licence server with devices behind it: this stand-in has no device and
// refuses everything, always. CmAccess2 gives no handle (null), box, server and content lists are empty,
// CmGetInfo gives null, and every control, context and update call returns false.
namespace CodeMeter
{
    using System;

    public class HCMSysEntry
    {
    }

    public class CmAccess
    {
        [Flags]
        public enum Option : uint
        {
            None = 0,
            RefTime = 0x0001,
            ReadOnly = 0x0002,
            Shared = 0x0004,
        }
    }

    public class CmAccess2
    {
        public CmAccess.Option Ctrl { get; set; }
        public string Servername { get; set; }
        public uint FirmCode { get; set; }
        public uint ProductCode { get; set; }
        public uint ProductItemReference { get; set; }
        public ushort BoxMask { get; set; }
        public uint SerialNumber { get; set; }
    }

    public enum CmAccessOption { Local = 0, Lan = 1, Direct = 2 }

    public enum CmGetBoxesOption { All = 0 }

    public enum CmGetBoxContentsOption { }

    public enum CmGetInfoOption { ActLicenseInfo = 1 }

    public enum CmGetServersOption { }

    public enum CmActLicenseControlOption { PhoneGetInstallationId, PhoneActivate, MergeActivationInformation, DeleteByFilter }

    public enum CmGetContextFileOption { ContextFileTypeC2C }

    public enum CmExecuteRemoteUpdateOption { ExecuteUpdate }

    public class CmTime
    {
        public uint SecondsSince01_01_2000 { get; set; }
        public uint Year { get; set; }
        public uint Month { get; set; }
        public uint Day { get; set; }
        public uint Hours { get; set; }
        public uint Minutes { get; set; }
        public uint Seconds { get; set; }
    }

    public class CmBoxInfo
    {
        public byte MajorVersion { get; set; }
        public byte MinorVersion { get; set; }
        public ushort BoxMask { get; set; }
        public uint SerialNumber { get; set; }
        public ushort BoxKeyId { get; set; }
        public ushort UserKeyId { get; set; }
        public byte[] BoxPublicKey { get; set; }
        public byte[] SerialPublicKey { get; set; }
    }

    public class CmBoxEntry2
    {
        public uint FirmCode { get; set; }
        public uint ProductCode { get; set; }
        public uint ProductItemRef { get; set; }
        public uint LicenseQuantity { get; set; }
        public uint LicenseQuantityFlags { get; set; }
        public CmTime ExpirationTime { get; set; } = new CmTime();
        public CmTime MaintenancePeriodEnd { get; set; } = new CmTime();
    }

    public class CmEntryData
    {
        public uint Ctrl { get; set; }
        public uint DataLen { get; set; }
        public byte[] Data { get; set; }
    }

    public class CmCredential
    {
        public string Username { get; set; }
        public string UserDefinedText { get; set; }
    }

    public class CmNetInfoUserExt
    {
        public uint AccessMode { get; set; }
        public string ClientAddress { get; set; }
        public uint ProductCode { get; set; }
        public uint ProductItemRef { get; set; }
        public CmCredential Credential { get; set; } = new CmCredential();
    }

    public class CmActActivation
    {
        public string InstallationId { get; set; }
    }

    public class CmActLicenseInfo
    {
        public uint FirmCode { get; set; }
        public string ProductIdMajor { get; set; }
        public uint ProductIdMinor { get; set; }
    }

    public class CmFas
    {
        public ushort Mask { get; set; }
        public uint Serial { get; set; }
    }

    /// <summary>
    /// The runtime's entry points. No runtime and no device stand behind them: every call refuses.
    /// </summary>
    public class Api
    {
        public HCMSysEntry CmAccess2(CmAccessOption option, CmAccess2 access)
        {
            return null;
        }

        public bool CmRelease(HCMSysEntry handle)
        {
            return false;
        }

        public CmBoxInfo[] CmGetBoxes(HCMSysEntry handle, CmGetBoxesOption option)
        {
            return new CmBoxInfo[0];
        }

        public CmBoxEntry2[] CmGetBoxContents2(HCMSysEntry handle, CmGetBoxContentsOption option, uint firmCode, CmBoxInfo box)
        {
            return new CmBoxEntry2[0];
        }

        public string[] CmGetServers(CmGetServersOption option)
        {
            return new string[0];
        }

        public object CmGetInfo(HCMSysEntry handle, CmGetInfoOption option)
        {
            return null;
        }

        public bool CmActLicenseControl(HCMSysEntry handle, CmActLicenseControlOption option, CmActActivation activation, out CmActActivation result)
        {
            result = null;
            return false;
        }

        public bool CmActLicenseControl(HCMSysEntry handle, CmActLicenseControlOption option, byte[] data)
        {
            return false;
        }

        public bool CmActLicenseControl(HCMSysEntry handle, CmActLicenseControlOption option, int filter)
        {
            return false;
        }

        public bool CmGetRemoteContextBuffer(HCMSysEntry handle, CmGetContextFileOption option, uint[] firmCodes, out string context)
        {
            context = string.Empty;
            return false;
        }

        public bool CmExecuteRemoteUpdate(HCMSysEntry handle, CmExecuteRemoteUpdateOption option, string update, string password, out CmFas[] newFas)
        {
            newFas = new CmFas[0];
            return false;
        }

        public bool CmSetLed(HCMSysEntry handle, uint leds)
        {
            return false;
        }
    }
}
