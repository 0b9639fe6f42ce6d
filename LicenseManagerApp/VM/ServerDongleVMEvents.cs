/*
 * Event argument types and the client-access view model used by the server dongle view.
 * ChangeAssetsEventArgs carries an activation code with counts of assets to activate and to
 * return. GetTicketNumberEventArgs carries an optional proxy credential, plus a dialog result and
 * an activation code that a handler can set. ClientAccessInfoVM wraps one client access record,
 * exposes its fields read-only and holds the license assets attached to it.
 */
namespace LicenseManager.VM
{
    using System;
    using System.Collections.ObjectModel;
    using System.Net;
    using Model = Model;

    internal class ChangeAssetsEventArgs : EventArgs
    {
        public ChangeAssetsEventArgs(ActivationCodeVM activationCode, int assetsToActivateCount, int assetsToReturnCount)
            : base()
        {
            if (activationCode == null)
            {
                throw new ArgumentNullException("container");
            }

            ActivationCode = activationCode;
            AssetsToActivateCount = assetsToActivateCount;
            AssetsToReturnCount = assetsToReturnCount;
        }

        public ActivationCodeVM ActivationCode { get; private set; }

        /// <summary>
        /// Both counts can be set after construction, and neither is range-checked.
        /// </summary>
        public int AssetsToActivateCount { get; set; }

        public int AssetsToReturnCount { get; set; }
    }

    internal class ClientAccessInfoVM : VMBase
    {
        internal Model.CMClientAccessInfo Model { get; private set; }

        public ClientAccessInfoVM(Model.CMClientAccessInfo netInfoUser)
        {
            Model = netInfoUser;
            Children = new ObservableCollection<AssetVM>();
        }

        public ObservableCollection<AssetVM> Children { get; private set; }
        
        public bool HasChildren
        {
            get
            {
                return Children.Count > 0;
            }
        }

        /// <summary>
        /// Each of these properties reads straight from the wrapped model on every access, and
        /// nothing is cached.
        /// </summary>
        new public string ClientAdress
        {
            get
            {
                return Model.ClientAdress;
            }
        }

        new public string Note
        {
            get
            {
                return Model.Note;
            }
        }

        new public string ComputerName
        {
            get
            {
                return Model.ComputerName;
            }
        }

        new public string UserName
        {
            get
            {
                return Model.UserName;
            }
        }
    }

    internal class GetTicketNumberEventArgs : EventArgs
    {
        /// <summary>
        /// Starts with a false result, no activation code and no proxy. The credential overload
        /// chains here and then sets only the proxy.
        /// </summary>
        public GetTicketNumberEventArgs()
        {
            DialogResult = false;
            ActivationCode = null;
            ProxyUser = null;
        }

        public GetTicketNumberEventArgs(NetworkCredential newProxyUser) : this()
        {
            ProxyUser = newProxyUser;
        }

        public Model.CMActivationCode ActivationCode { get; set; }

        public bool DialogResult { get; set; }

        public NetworkCredential ProxyUser { get; set; }
    }
}
