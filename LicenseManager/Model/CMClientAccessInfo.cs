/*
 * Holds one client's access to a container, taken from a CodeMeter network user entry, and splits
 * that entry's user-defined text into a computer name in square brackets and a free-text note.
 */
using System.Linq;
using CodeMeter;

namespace LicenseManager.Model
{
    public class CMClientAccessInfo
    {
        public CMClientAccessInfo(CmNetInfoUserExt netInfoUser)
        {
            this.Mode = (CMAccessMode)netInfoUser.AccessMode;
            this.ClientAdress = netInfoUser.ClientAddress;
            this.UserName = netInfoUser.Credential.Username;

            this.SetInfosFromNameWithCode(netInfoUser.Credential.UserDefinedText);
        }

        public CMAccessMode Mode { get; set; }
        public string ClientAdress { get; set; }
        public string Note { get; set; }
        public string UserName { get; set; }
        public string ComputerName { get; set; }

        /// <summary>
        /// For "Backup [PC01] daily", start is at '[' and end at ']'; the bracketed part trimmed
        /// gives "PC01", and removing it gives the note "Backup  daily", where the inner double
        /// space remains because Trim only works on the ends. With no ']', the rest of the text
        /// becomes the name: "Note [PC" gives "PC" and "Note". With no '[', the whole text becomes
        /// Note and ComputerName keeps its previous value.
        /// </summary>
        public void SetInfosFromNameWithCode(string nameWithCode)
        {
            string computerName = string.Empty;
            string note = string.Empty;

            if (nameWithCode.Contains('['))
            {
                int start = nameWithCode.IndexOf('[');
                int end = nameWithCode.IndexOf(']', start);
                if (-1 == end)
                {
                    end = nameWithCode.Length - 1;
                }

                computerName = nameWithCode.Substring(start, end - start + 1);
                computerName = computerName.Trim(new[] { '[', ']' });

                note = nameWithCode.Remove(start, end - start + 1);
                note = note.Trim();

                this.Note = note;
                this.ComputerName = computerName;
            }
            else
            {
                this.Note = nameWithCode;
            }
        }
    }
}
