/*
 * Marks a CodeMeter box reached through a server as a server dongle and names it "server (previous
 * name)".
 */
using CodeMeter;

namespace LicenseManager.Model
{
    public class CMServerDongle : CMDongle
    {
        public CMServerDongle(CmBoxInfo dongle, string serverName)
            :base(dongle)
        {
            ServerName = serverName;
            ContainerType = CMContainerType.ServerDongle;
            Name = string.Format("{0} ({1})", serverName, this.Name);
        }
    }
}
