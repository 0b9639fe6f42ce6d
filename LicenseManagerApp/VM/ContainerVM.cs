/*
 * Base view model of a license container. It mirrors the model's assets into a read-only
 * observable list, and the model's loaded state into IsLoaded and WaitVisibility. The list is
 * filled at construction when the model is already loaded, and refilled on every LoadChanged event
 * of the model. The filling runs through the application dispatcher, so a model may raise that
 * event from a worker thread. LoadAsync does nothing here, and DongleVM overrides it to load its
 * model.
 */
namespace LicenseManager.VM
{
    using System;
    using System.Collections.ObjectModel;
    using System.Threading.Tasks;
    using System.Windows;
    using LicenseManager.Model;

    internal abstract class ContainerVM : VMBase
    {
        protected ObservableCollection<AssetVM> assets = new ObservableCollection<AssetVM>();

        public ContainerVM(CMContainer container, MainVM parent)
        {
            ContainerModel = container;
            Parent = parent;
            // The read-only wrapper follows the protected assets collection, so changes made to
            // assets show through Assets.
            Assets = new ReadOnlyObservableCollection<AssetVM>(assets);
            container.LoadChanged += ContainerModel_LoadChanged;
            // Otherwise the list stays empty until LoadChanged fires.
            if (container.IsLoaded)
            {
                FillAssets();
            }
        }

        public MainVM Parent { get; private set; }

        internal CMContainer ContainerModel { get; private set; }

        public string Name
        {
            get { return ContainerModel.Name; }
        }

        public ReadOnlyObservableCollection<AssetVM> Assets { get; private set; }

        public bool IsLoaded
        {
            get { return ContainerModel.IsLoaded; }
        }

        public Visibility WaitVisibility
        {
            // The wait indicator is visible while the model is not loaded.
            get { return IsLoaded ? Visibility.Collapsed : Visibility.Visible; }
        }

        public virtual Task LoadAsync()
        {
            return Task.CompletedTask;
        }

        private void ContainerModel_LoadChanged(object sender, EventArgs e)
        {
            // The list is rebuilt before IsLoaded is announced, so bindings that react to IsLoaded
            // see the new assets.
            FillAssets();
            OnPropertyChanged("IsLoaded");
            OnPropertyChanged("WaitVisibility");
        }

        //Shows the model's assets, and the client accesses of a server dongle
        private void FillAssets()
        {
            // Invoke is synchronous, so the handler returns only once the list has been rebuilt.
            Application.Current.Dispatcher.Invoke(() =>
            {
                // Cleared first, so an unloaded model leaves an empty list. Every rebuild creates
                // new AssetVMs, which drops their selection.
                assets.Clear();
                if (!ContainerModel.IsLoaded)
                    return;

                ServerDongleVM server = this as ServerDongleVM;
                foreach (CMAsset asset in ContainerModel.Assets)
                {
                    AssetVM assetVM = new AssetVM(asset);
                    assets.Add(assetVM);
                    // Client accesses are gathered only for server dongles whose ClientAccesses
                    // collection exists.
                    if (server != null && server.ClientAccesses != null)
                    {
                        foreach (CMClientAccessInfo info in asset.ClientAccessInfos)
                        {
                            // Each client access of the asset goes to the server view model
                            // together with the new AssetVM.
                            server.GetClientAccessInfoVM(assetVM, info);
                        }
                    }
                }
            });
        }
    }
}
