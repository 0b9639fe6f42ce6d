/*
 * Treats a context file as a dongle by parsing its text into a CmBoxInfo before the CMDongle base
 * constructor runs, and keeps the file path and raw text. The text is read as lines of name=value
 * pairs. Numeric fields that fail to parse become 0. Each public key is joined from two parts and
 * read as hexadecimal pairs.
 */
using System.Collections.Generic;
using System.Linq;
using CodeMeter;

namespace LicenseManager.Model
{
    public class CMContextFile : CMDongle
    {
        public string FilePath { get; protected set; } = string.Empty;

        public string UpdateFilePath { get; set; } = string.Empty;

        public string Context { get; protected set; } = string.Empty;

        /// <summary>
        /// GetBoxInfo is static because it must run inside the base constructor call; no server
        /// name is passed, so the file counts as a local dongle.
        /// </summary>
        public CMContextFile(string filePath, string context) : base(GetBoxInfo(context))
        {
            FilePath = filePath;
            Context = context;
        }

        /// <summary>
        /// Reads two characters at a time, so an odd trailing character is dropped: "1F2" yields
        /// the single byte 0x1F. Characters that are not hexadecimal throw, and the callers catch
        /// that.
        /// </summary>
        private static byte[] HexValStrToByteArray(string hexValStr)
        {
            List<byte> bytes = new List<byte>();
            for (int i = 0; i < hexValStr.Length - 1; i += 2)
            {
                byte b = System.Convert.ToByte(hexValStr.Substring(i, 2), 16);
                bytes.Add(b);
            }
            return bytes.ToArray();
        }

        protected static CmBoxInfo GetBoxInfo(string context)
        {
            CmBoxInfo boxInfo = new CmBoxInfo();
            // Only text after the first '=' and before any second '=' is kept as a value. A key
            // that appears twice makes Dictionary.Add throw, and that exception leaves the
            // constructor.
            List<string> values = new List<string>(context.Split('\n'));
            Dictionary<string, string> valuesDictionary = new Dictionary<string, string>();
            foreach (string value in values)
            {
                string[] nameValuePair = value.Split('=');
                if (nameValuePair.Count() > 1)
                {
                    valuesDictionary.Add(nameValuePair[0], nameValuePair[1]);
                }
            }

            if (valuesDictionary.ContainsKey("MajorVersion"))
            {
                byte value = 0;
                // TryParse accepts trailing whitespace, so a '\r' from Windows line endings does
                // not break parsing; a value that cannot be parsed becomes 0.
                boxInfo.MajorVersion = byte.TryParse(valuesDictionary["MajorVersion"],
                    out value) ? value : (byte)0;
            }
            if (valuesDictionary.ContainsKey("MinorVersion"))
            {
                byte value = 0;
                boxInfo.MinorVersion = byte.TryParse(valuesDictionary["MinorVersion"],
                    out value) ? value : (byte)0;
            }
            if (valuesDictionary.ContainsKey("BoxMask"))
            {
                ushort value = 0;
                boxInfo.BoxMask = ushort.TryParse(valuesDictionary["BoxMask"],
                    out value) ? value : (ushort)0;
            }
            if (valuesDictionary.ContainsKey("SerialNumber"))
            {
                uint value = 0;
                boxInfo.SerialNumber = uint.TryParse(valuesDictionary["SerialNumber"],
                    out value) ? value : 0;
            }
            if (valuesDictionary.ContainsKey("BoxKeyId"))
            {
                ushort value = 0;
                boxInfo.BoxKeyId = ushort.TryParse(valuesDictionary["BoxKeyId"],
                    out value) ? value : (ushort)0;
            }
            if (valuesDictionary.ContainsKey("UserKeyId"))
            {
                ushort value = 0;
                boxInfo.UserKeyId = ushort.TryParse(valuesDictionary["UserKeyId"],
                    out value) ? value : (ushort)0;
            }
            // The key is set only when both parts are present and the joined text is valid hex;
            // otherwise BoxPublicKey keeps its default.
            if (valuesDictionary.ContainsKey("BoxPublicKey01") && valuesDictionary.ContainsKey("BoxPublicKey02"))
            {
                string key = valuesDictionary["BoxPublicKey01"] + valuesDictionary["BoxPublicKey02"];
                try
                {
                    boxInfo.BoxPublicKey = HexValStrToByteArray(key);
                }
                catch { }
            }
            if (valuesDictionary.ContainsKey("SerialPublicKey01") && valuesDictionary.ContainsKey("SerialPublicKey02"))
            {
                string key = valuesDictionary["SerialPublicKey01"] + valuesDictionary["SerialPublicKey02"];
                try
                {
                    boxInfo.SerialPublicKey = HexValStrToByteArray(key);
                }
                catch { }
            }
            return boxInfo;
        }
    }
}
