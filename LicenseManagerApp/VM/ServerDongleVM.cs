/*
 * View model for a server dongle that, besides the assets kept by the base class, groups license
 * assets under per-client access entries. GetClientAccessInfoVM reuses the entry matching on
 * address, mode, note and user name, or creates one, then attaches the license to it. LoadAsync
 * clears both collections before reloading the model, so the entries are rebuilt from scratch.
 * GroupByUsers copies its value onto the parent view model.
 */
namespace LicenseManager.VM
{
    using System.Collections.ObjectModel;
    using System.Linq;
    using System.Threading.Tasks;
    using Model = Model;

    internal class ServerDongleVM : ContainerVM
    {
        public Model.CMDongle Model { get; private set; }

        public ServerDongleVM(Model.CMDongle container, MainVM parent) : base(container, parent)
        {
            Model = container;
            clientAccesses = new ObservableCollection<ClientAccessInfoVM>();
            // Exposes the private list read-only, so entries are added only through
            // GetClientAccessInfoVM.
            ClientAccesses = new ReadOnlyObservableCollection<ClientAccessInfoVM>(clientAccesses);
            GroupByUsers = false;
        }

        public ReadOnlyObservableCollection<ClientAccessInfoVM> ClientAccesses { get; private set; }

        public ClientAccessInfoVM GetClientAccessInfoVM(AssetVM license, Model.CMClientAccessInfo netInfoUser)
        {
            ClientAccessInfoVM r;
            // If the lookup throws, for example when SingleOrDefault finds two matching entries,
            // the catch creates and adds a new entry instead of failing.
            try
            {
                r = clientAccesses.SingleOrDefault(x => x.Model.ClientAdress == netInfoUser.ClientAdress && x.Model.Mode == netInfoUser.Mode && x.Model.Note == netInfoUser.Note && x.Model.UserName == netInfoUser.UserName);
                if (r == null)
                {
                    r = new ClientAccessInfoVM(netInfoUser);
                    clientAccesses.Add(r);
                }
            }
            catch
            {
                r = new ClientAccessInfoVM(netInfoUser);
                clientAccesses.Add(r);
            }
            // The license is attached to a reused entry as well as a new one, so one client entry
            // collects every asset that shares its four matching fields.
            r.Children.Add(license);

            return r;
        }

        public bool GroupByUsers
        {
            get
            {
                return groupByUsers;
            }
            set
            {
                if (groupByUsers != value)
                {
                    groupByUsers = value;
                    Parent.GroupByUsers = value;
                    OnPropertyChanged("GroupByUsers");
                }
            }
        }

        public async override Task LoadAsync()
        {
            assets.Clear();
            clientAccesses.Clear();
            await Model.LoadDongleAsync();
            // These notifications are raised only after the model finishes loading, so bindings
            // re-read IsLoaded and WaitVisibility at that point.
            OnPropertyChanged("IsLoaded");
            OnPropertyChanged("WaitVisibility");
        }

        private ObservableCollection<ClientAccessInfoVM> clientAccesses;
        private bool groupByUsers;
    }
}
