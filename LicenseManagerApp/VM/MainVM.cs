/*
 * Backs the main window with a view model that mirrors the CMMain model into read-only observable
 * collections of dongles, activation codes, programming targets, license summaries, base products
 * and HCS options. The constructor wraps each private list, sets sort orders on their default
 * collection views, creates the model, probes internet access and then starts LoadModelAsync
 * without awaiting it. The UI therefore binds to collections that fill in as loading goes on, and
 * LoadingModelCompleted marks the end. Setters for server, client and base-product settings write
 * through to the model and raise PropertyChanged for the properties derived from them. Long
 * operations report through the WaitDialog and WaitDialogProgressChanged events, and a
 * DrivesChanged handler keeps containers and targets in step with the model's dongles.
 */
namespace LicenseManager.VM
{
    #region using

    using LicenseManager.Controls;
    using LicenseManager.Controls.WaitDialog;
    using LicenseManager.Helper;
    using LicenseManager.Model;
    using LicenseManager.Properties;
    using System;
    using System.Collections.Generic;
    using System.Collections.ObjectModel;
    using System.ComponentModel;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Threading.Tasks;
    using System.Windows;
    using System.Windows.Data;
    using LicenseManager.WIBU;

    #endregion

    /// <summary>
    /// Context interaction logic for the main window.
    /// </summary>
    internal class MainVM : VMBase
    {
        #region Members

        /// <summary>
        /// Dongle view models shown in the dongle list, both local DongleVMs and remote
        /// ServerDongleVMs; the sorted default view over Containers tracks the current one, which
        /// GroupByUsers reads.
        /// </summary>
        private ObservableCollection<ContainerVM> _Containers = new ObservableCollection<ContainerVM>();
        /// <summary>
        /// Rebuilt from scratch by UpdateLicenseSummary from the assets of the containers that pass
        /// its local-or-client rule.
        /// </summary>
        protected ObservableCollection<AssetVM> summaryAssets = new ObservableCollection<AssetVM>();
        private ObservableCollection<ClientAccessInfoVM> summaryClientAccesses = new ObservableCollection<ClientAccessInfoVM>();
        private ObservableCollection<ActivationCodeVM> _ActivationCodes = new ObservableCollection<ActivationCodeVM>();
        /// <summary>
        /// Programming targets: local dongles, context files added by AddContextFileCommand, and
        /// remote dongles only when InfoHelper.IsRemoteProgrammingEnabled is set. LoadModelAsync
        /// puts the same ContainerVM instance in both this list and _Containers, while the
        /// DrivesChanged handler creates a separate instance for each list.
        /// </summary>
        private ObservableCollection<ContainerVM> _Targets = new ObservableCollection<ContainerVM>();
        /// <summary>
        /// Seeded from Model.GetServerSearchList in the constructor, replaced by ServerListCommand
        /// and emptied by ClearServerSearchList; SpecificServerName is computed from it.
        /// </summary>
        private ObservableCollection<string> _ServerSearchList = new ObservableCollection<string>();
        /// <summary>
        /// Both base product lists are rebuilt each time a dongle reports IsLoaded, and each ends
        /// with an automatic-selection entry.
        /// </summary>
        private ObservableCollection<AssetVM> _AvailableBaseProducts = new ObservableCollection<AssetVM>();
        private ObservableCollection<AssetVM> _AvailableBaseProductsHCS = new ObservableCollection<AssetVM>();
        /// <summary>
        /// Filled by LoadModelAsync from Model.HCSBundleListOptions; each option gets a change
        /// handler that rewrites the bundle list in the registry.
        /// </summary>
        private ObservableCollection<HCSBundleListOptionVM> _HCSBundleListOptions = new ObservableCollection<HCSBundleListOptionVM>();
        private ObservableCollection<HCSApiListOptionVM> _HCSApiListOptions = new ObservableCollection<HCSApiListOptionVM>();

        private RelayCommand _AddActivationCodeCommand;
        private RelayCommand _AddContextFileCommand;
        private RelayCommand _TestProxyCommand;
        private RelayCommand _ServerListCommand;

        private bool isLicenseServer;
        /// <summary>
        /// True while a server setting is being applied. During that time IsLicenseServer and
        /// IsSpecificServerUsed return their cached fields instead of querying the model.
        /// </summary>
        private bool _IsLicenseServerChanging = false;
        private bool isSpecificServerUsed;
        private bool isInternetAvailable;
        private bool isProxyWithAuth;
        private string applicationName;
        private bool summaryGroupByUsers;
        /// <summary>
        /// Set to true by LoadModelAsync once activation codes are loaded, before dongle loading is
        /// awaited.
        /// </summary>
        private bool loadingActCodesCompleted;
        /// <summary>
        /// Set to true only at the end of LoadModelAsync. Container load handlers use it to decide
        /// whether they run CheckBaseProductCodeSelection themselves.
        /// </summary>
        private bool loadingModelCompleted;
        private bool showLicenseSummary;

        #endregion

        #region Properties

        /// <summary>
        /// The model which is used for the datas.
        /// </summary>
        internal CMMain Model
        {
            get;
            set;
        }

        /// <summary>
        /// The read-only wrappers are created in the constructor over the private lists, so bound
        /// views see every change while only this class can mutate them.
        /// </summary>
        public ReadOnlyObservableCollection<ContainerVM> Containers { get; private set; }

        public ReadOnlyObservableCollection<AssetVM> SummaryAssets { get; private set; }

        public ReadOnlyObservableCollection<ClientAccessInfoVM> SummaryClientAccesses { get; private set; }

        public ReadOnlyObservableCollection<ActivationCodeVM> ActivationCodes { get; private set; }

        public ReadOnlyObservableCollection<ContainerVM> Targets { get; private set; }

        public ReadOnlyObservableCollection<string> ServerSearchList { get; private set; }

        public ReadOnlyObservableCollection<AssetVM> AvailableBaseProducts { get; private set; }

        public ReadOnlyObservableCollection<AssetVM> AvailableBaseProductsHCS { get; private set; }

        public ReadOnlyObservableCollection<HCSBundleListOptionVM> HCSBundleListOptions { get; private set; }

        public ReadOnlyObservableCollection<HCSApiListOptionVM> HCSApiListOptions { get; private set; }

        public MainWindow AppMainWindow { get; set; }

        public string ComputerName
        {
            get { return InfoHelper.ComputerName; }
        }

        public string UserName
        {
            get { return InfoHelper.UserName; }
        }

        public string UACEnabledText
        {
            get { return InfoHelper.IsUACEnabled ? Resources.ON : Resources.OFF; }
        }

        public string UserAdminText
        {
            get { return InfoHelper.IsUserAdmin ? Resources.YES : Resources.NO; }
        }

        public string StartAsShopViewerYesText
        {
            get { return Resources.YES; }
        }

        public string StartAsShopViewerNoText
        {
            get { return Resources.NO; }
        }

        public bool IsUserAdmin
        {
            get { return InfoHelper.IsUserAdmin; }
        }

        /// <summary>
        /// Hidden rather than Collapsed keeps the element's layout space when file-based update is
        /// off.
        /// </summary>
        public Visibility IsFileBasedUpdateEnabled
        {
            get { return InfoHelper.IsFileBasedUpdateEnabled ? Visibility.Visible : Visibility.Hidden; }
        }

        public bool IsProgrammingAllowed
        {
            get
            {
                // Returns true for an administrator or when user mode is enabled, and false only
                // when both InfoHelper flags are off.
                if (InfoHelper.IsUserAdmin)
                {
                    return true;
                }
                else if (InfoHelper.IsUserModeEnabled)
                {
                    return true;
                }
                else
                {
                    return false;
                }
            }
        }

        public string[] IPAdress
        {
            get { return InfoHelper.IPAddresses; }
        }

        public string AdditionalClientInfo
        {
            // Passes straight through to the model on get and set; there is no local cache.
            get { return Model.GetLicenseClientInfo(); }
            set { Model.SetLicenseClientInfo(value); OnPropertyChanged("AdditionalClientInfo"); }
        }

        public bool IsLicenseServer
        {
            get
            {
                // While a change runs, the getter returns the value cached by the setter;
                // otherwise it refreshes the cache from Model.GetServerRunning.
                if (!IsLicenseServerChanging)
                {
                    isLicenseServer = Model.GetServerRunning();
                }
                return isLicenseServer;
            }

            set
            {
                // Compared against the model rather than the cached field, so setting the value
                // the model already reports does nothing and starts no service change.
                if (Model.GetServerRunning() == value)
                    return;

                isLicenseServer = value;
                // SetIsNetworkServer is started without being awaited. It sets
                // IsLicenseServerChanging before its first await, so the notification below
                // already reads the cached value instead of the model.
                SetIsNetworkServer(value);
                OnPropertyChanged("IsLicenseServer");
            }
        }

        /// <summary>
        /// Restarts the service behind a wait dialog. Start is reported first, then
        /// CompletedSuccessfully or Failed depending on Model.RestartCMServiceAsync, and
        /// IsLicenseServerChanging brackets the run.
        /// </summary>
        private async Task RestartCMServerAsync(bool value)
        {
            try
            {
                IsLicenseServerChanging = true;
                RaiseWaitDialog(Resources.APPLYING_CHANGES);
                OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Start));

                if (await Model.RestartCMServiceAsync())
                {
                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.CompletedSuccessfully));
                }
                else
                {
                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Failed));
                }
                IsLicenseServerChanging = false;
            }
            catch { }
        }

        /// <summary>
        /// Writes the network-server setting and restarts the service only if that write succeeded.
        /// Either failure reports Failed: if SetIsNetworkServerAsync returns false, the restart is
        /// skipped and ok stays false.
        /// </summary>
        private async Task SetIsNetworkServer(bool isNetworkServer)
        {
            try
            {
                IsLicenseServerChanging = true;
                RaiseWaitDialog(Resources.APPLYING_CHANGES);
                OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Start));

                bool ok = await Model.SetIsNetworkServerAsync(isNetworkServer);

                if (ok)
                {
                    // The restart runs only after a successful write, so the new setting is in
                    // place before the service comes back.
                    ok = await Model.RestartCMServiceAsync();
                }

                if (ok)
                {
                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.CompletedSuccessfully));
                }
                else
                {
                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Failed));
                }
                IsLicenseServerChanging = false;
            }
            catch { }
        }

        /// <summary>
        /// Empties the local list and then passes the now empty list to Model.SetServerListAsync
        /// with false as the second argument; ServerListCommand passes true there.
        /// </summary>
        private async Task ClearServerSearchList()
        {
            try
            {
                IsLicenseServerChanging = true;
                RaiseWaitDialog(Resources.APPLYING_CHANGES);
                OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Start));

                // The list is cleared before the model call, so the UI shows it empty even if the
                // model write then fails.
                _ServerSearchList.Clear();
                if (await Model.SetServerListAsync(_ServerSearchList, false))
                {
                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.CompletedSuccessfully));
                }
                else
                {
                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Failed));
                }
                IsLicenseServerChanging = false;
            }
            catch { }
        }

        public bool IsLicenseServerChanging
        {
            get
            {
                return _IsLicenseServerChanging;
            }

            private set
            {
                if (_IsLicenseServerChanging == value)
                    return;

                _IsLicenseServerChanging = value;
                OnPropertyChanged("IsLicenseServerChanging");
                // IsLicenseServerChangingAllowed is derived from this flag, so it is notified
                // together with it.
                OnPropertyChanged("IsLicenseServerChangingAllowed");
            }
        }

        public bool IsLicenseServerChangingAllowed
        {
            // All three must hold: no change in progress, an administrator user and an installed
            // server feature.
            get { return !IsLicenseServerChanging && IsUserAdmin && IsLicenseServerFeatureInstalled; }
        }

        public bool IsLicenseServerFeatureInstalled
        {
            get { return Model.IsLicenseServerFeatureInstalled(); }
        }

        public bool IsLicenseClient
        {
            get { return Model.GetIsLicenseClient(); }
            set
            {
                Model.SetIsLicenseClient(value);
                OnPropertyChanged("IsLicenseClient");
                // The summary includes remote dongles only while IsLicenseClient is true, so it is
                // rebuilt after each change.
                UpdateLicenseSummary();
            }
        }

        public bool IsSelectingBaseProductCodeAllowed
        {
            // Base product selection is locked in shop viewer mode, because the StartAsShopViewer
            // setter fixes the base products itself.
            get { return !Model.StartAsShopViewer; }
        }

        public uint SelectedBaseProductCode
        {
            get { return Model.GetBaseProduct(); }
            set { Model.SetBaseProduct(value); OnPropertyChanged("SelectedBaseProductCode"); }
        }

        public bool IsSelectingBaseProductCodeHCSAllowed
        {
            get { return !Model.StartAsShopViewer; }
        }

        public bool IsSelectingHCSBundleListOptionsAllowed
        {
            // Bundle options can be chosen only when HCS base product selection is allowed and a
            // base product other than DEFAULT_BASE_PRODUCT is set.
            get { return IsSelectingBaseProductCodeHCSAllowed && SelectedBaseProductCodeHCS != CMMain.DEFAULT_BASE_PRODUCT; }
        }

        public uint SelectedBaseProductCodeHCS
        {
            // Read back from the registry on each get rather than cached here.
            get { return Model.ReadHCSBundleListFromRegistry(); }
            set
            {
                // Order matters: selections are reset first, then every option's IsEnabled is
                // recomputed for the new value, and only then are both lists written to the
                // registry.
                if (Model.HCSBundleListOptionsMustBeReset(value))
                {
                    foreach (HCSBundleListOptionVM option in _HCSBundleListOptions)
                    {
                        option.IsSelected = false;
                    }
                }

                foreach (HCSBundleListOptionVM option in _HCSBundleListOptions)
                {
                    option.IsEnabled = Model.IsHCSBundleListOptionEnabled(option.ID, value);
                }

                if (Model.HCSApiListOptionsMustBeReset(value))
                {
                    // API options are reset to selected, the opposite of bundle options, which are
                    // cleared.
                    foreach (HCSApiListOptionVM option in _HCSApiListOptions)
                    {
                        option.IsSelected = true;
                    }
                }

                foreach (HCSApiListOptionVM option in _HCSApiListOptions)
                {
                    option.IsEnabled = Model.IsHCSApiListOptionEnabled(option.ID, value);
                }

                // The bundle list is written with the new value, and the API list from the
                // options' current state.
                Model.WriteHCSBundleListToRegistry(value);
                Model.WriteHCSApiListToRegistry();

                // An empty property name tells WPF bindings that every property changed, which
                // refreshes IsSelectingHCSBundleListOptionsAllowed and the other derived values.
                OnPropertyChanged(string.Empty);
            }
        }

        public bool IsSpecificServerUsed
        {
            get
            {
                if (!IsLicenseServerChanging)
                {
                    isSpecificServerUsed = Model.GetIsSpecificServerUsed();
                }
                return isSpecificServerUsed;
            }
            set
            {
                // The field is set before the model is updated, so the cached value the getter
                // returns during a server change matches the new choice.
                isSpecificServerUsed = value; Model.SetIsSpecificServerUsed(value);
                OnPropertyChanged("IsSpecificServerUsed");
                OnPropertyChanged("SpecificServerName");
                OnPropertyChanged("SpecificServerNameVisibility");
                
                // Turning the option off while servers are still listed empties the list and
                // stores it through ClearServerSearchList, which runs without being awaited.
                if (!value && ServerSearchList.Count > 0)
                    ClearServerSearchList();
            }
        }

        public bool IsSelectingStartAsShopViewerAllowed
        {
            // Once shop viewer mode is on it can always be turned off; turning it on requires
            // Model.ShopViewerLicenseAvailable.
            get { return StartAsShopViewer ? true : Model.ShopViewerLicenseAvailable; }
        }

        public bool StartAsShopViewer
        {
            get { return Model.StartAsShopViewer; }
            set
            {
                // The setter acts only through the base products: CAMOB_BASE_PRODUCT for both when
                // on, DEFAULT_BASE_PRODUCT for both when off. The getter reads
                // Model.StartAsShopViewer.
                if (value)
                {
                    SelectedBaseProductCode = CMMain.CAMOB_BASE_PRODUCT;
                    // Goes through the HCS setter, so bundle and API options are reset and
                    // rewritten to the registry for the new base product.
                    SelectedBaseProductCodeHCS = CMMain.CAMOB_BASE_PRODUCT;
                }
                else
                {
                    SelectedBaseProductCode = CMMain.DEFAULT_BASE_PRODUCT;
                    SelectedBaseProductCodeHCS = CMMain.DEFAULT_BASE_PRODUCT;
                }
                OnPropertyChanged(string.Empty);
            }
        }

        /// <summary>
        /// The numeric values are the indexes stored in SelectedTabIndex; CheckForLicenseUpdates
        /// switches to ActivationCodes, which is 1.
        /// </summary>
        public enum TabItems
        {
            Dongles = 0,
            ActivationCodes = 1,
            Options = 2,
            Start = 3
        }

        /// <summary>
        /// Starts on Dongles, index 0.
        /// </summary>
        private int selectedTabIndex = Convert.ToInt32(TabItems.Dongles);
        public int SelectedTabIndex
        {
            get
            {
                return selectedTabIndex;
            }
            set
            {
                selectedTabIndex = value;
                OnPropertyChanged("SelectedTabIndex");
            }
        }

        public string SpecificServerName
        {
            get
            {
                // Joins the servers with a comma and no spaces: a list holding srv1 and srv2 gives
                // "srv1,srv2", and an empty list gives an empty string.
                return String.Join(",", ServerSearchList);
            }
        }

        public Visibility SpecificServerNameVisibility
        {
            get { return IsSpecificServerUsed ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility AdminHintVisibility
        {
            get { return InfoHelper.IsUserAdmin ? Visibility.Collapsed : Visibility.Visible; }
        }

        public int WarningPeriod
        {
            // Reads and writes through the model; the setter raises no change notification.
            get { return Model.GetLicenseWarningPeriod(); }
            set { Model.SetLicenseWarningPeriod(value); }
        }

        public Visibility WarningPeriodVisibility
        {
            get { return InfoHelper.IsUserAdmin ? Visibility.Visible : Visibility.Collapsed; }
        }

        public bool IsInternetAvailable
        {
            get { return isInternetAvailable; }
            set
            {
                // Returns early on an unchanged value, so the visibility properties are notified
                // only on a real change.
                if (isInternetAvailable == value)
                    return;

                isInternetAvailable = value;
                OnPropertyChanged("IsInternetAvailable");
                // The three visibility properties are derived from this flag together with
                // IsProxyWithAuth, so each is notified with it.
                OnPropertyChanged("ProxyHintVisibility");
                OnPropertyChanged("ProxySuccessVisibility");
                OnPropertyChanged("IsInternetAvailableVisibility");
            }
        }

        public bool IsProxyWithAuth
        {
            get { return isProxyWithAuth; }
            set
            {
                if (isProxyWithAuth == value)
                    return;

                isProxyWithAuth = value;
                OnPropertyChanged("IsProxyWithAuth");
                OnPropertyChanged("ProxyHintVisibility");
                OnPropertyChanged("ProxyUserVisibility");
                OnPropertyChanged("ProxySuccessVisibility");
                OnPropertyChanged("IsInternetAvailableVisibility");
            }
        }

        public Visibility IsInternetAvailableVisibility
        {
            // With both flags: neither set shows this warning; auth without internet shows
            // ProxyHintVisibility instead; auth with internet shows ProxySuccessVisibility;
            // internet without auth shows none of the three.
            get { return IsInternetAvailable || IsProxyWithAuth ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility ProxyHintVisibility
        {
            get { return IsProxyWithAuth && !IsInternetAvailable ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility ProxySuccessVisibility
        {
            get { return IsProxyWithAuth && IsInternetAvailable ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility ProxyUserVisibility
        {
            get { return IsProxyWithAuth ? Visibility.Visible : Visibility.Collapsed; }
        }

        public string ProxyUser
        {
            // Proxy credentials live in the model; TestProxy, the constructor's first probe and
            // OnGetTicketNumber read them through these properties.
            get { return Model.ProxyUser; }
            set { Model.ProxyUser = value; }
        }

        public string ProxyPass
        {
            get { return Model.ProxyPass; }
            set { Model.ProxyPass = value; }
        }

        public string ApplicationName
        {
            get
            {
                // Built once on first read and cached: the fixed title, followed by " | " and the
                // service pack when InfoHelper returns a non-empty one.
                if (applicationName == null)
                {
                    applicationName = "License Manager 2023";
                    string servicePack = InfoHelper.GetServicePack();
                    if (!string.IsNullOrEmpty(servicePack))
                    {
                        applicationName += " | " + servicePack;
                    }
                }
                return applicationName;
            }
        }

        public bool GroupByUsers
        {
            get
            {
                // In summary mode the value is this view model's own flag. Otherwise it mirrors
                // GroupByUsers of the current item in the Containers view, and is false when
                // nothing is selected or the item is not a ServerDongleVM.
                if (ShowLicenseSummary)
                    return summaryGroupByUsers;
                else
                {
                    ContainerVM container = CollectionViewSource.GetDefaultView(Containers).CurrentItem as ContainerVM;
                    if (container != null && container is ServerDongleVM && (container as ServerDongleVM).GroupByUsers)
                        return true;
                    else
                        return false;
                }
            }
            set
            {
                // Outside summary mode the value is dropped and only a notification is raised, so
                // bindings re-read the current server dongle's setting.
                if (ShowLicenseSummary && summaryGroupByUsers != value)
                {
                    summaryGroupByUsers = value;
                    OnPropertyChanged("LicenseSummaryServerVisibility");
                    OnPropertyChanged("LicenseSummaryUserVisibility");
                }
                OnPropertyChanged("GroupByUsers");
            }
        }

        public bool LoadingActCodesCompleted
        {
            get { return loadingActCodesCompleted; }
            set
            {
                if (loadingActCodesCompleted == value)
                    return;
                loadingActCodesCompleted = value;
                OnPropertyChanged("LoadingActCodesCompleted");
            }
        }

        public bool LoadingModelCompleted
        {
            get { return loadingModelCompleted; }
            set
            {
                if (loadingModelCompleted == value)
                    return;
                loadingModelCompleted = value;
                OnPropertyChanged("LoadingModelCompleted");
            }
        }

        public bool ShowLicenseSummary
        {
            get { return showLicenseSummary; }
            set
            {
                if (showLicenseSummary != value)
                {
                    showLicenseSummary = value;
                    // GroupByUsers changes its source with this flag, so it is notified together
                    // with the visibility pair.
                    OnPropertyChanged("GroupByUsers");
                    OnPropertyChanged("ShowLicenseSummary");
                    OnPropertyChanged("ContainersVisibility");
                    OnPropertyChanged("LicenseSummaryVisibility");
                }
            }
        }

        public Visibility ContainersVisibility
        {
            get { return ShowLicenseSummary ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility LicenseSummaryVisibility
        {
            get { return ShowLicenseSummary ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility LicenseSummaryServerVisibility
        {
            // GroupByUsers notifies this pair only when its setter changes the summary flag in
            // summary mode.
            get { return GroupByUsers ? Visibility.Collapsed : Visibility.Visible; }
        }

        public Visibility LicenseSummaryUserVisibility
        {
            get { return GroupByUsers ? Visibility.Visible : Visibility.Collapsed; }
        }

        public Visibility LicenseServerNotInstalledVisibility
        {
            get { return IsLicenseServerFeatureInstalled ? Visibility.Collapsed : Visibility.Visible; }
        }

        #endregion

        #region Commands

        public RelayCommand AddActivationCodeCommand
        {
            get
            {
                // Created lazily on first read; it can run only while IsInternetAvailable is true.
                if (_AddActivationCodeCommand == null)
                    _AddActivationCodeCommand = new RelayCommand(async () =>
                    {
                        // Subscribers of GetTicketNumber fill the returned args; the code
                        // continues only when they set DialogResult to true and a model exists.
                        GetTicketNumberEventArgs e = OnGetTicketNumber();
                        if (e.DialogResult && Model != null)
                        {
                            //If the activation code is not already there, add it to the activationcode repository, otherwise select it
                            ActivationCodeVM newContainer;
                            // Names are compared by upper-casing both sides, so an entered name
                            // differing only in case selects the existing entry instead of adding
                            // a duplicate. The check covers every container in the model.
                            if (Model.CMContainers.Count(x => x.Name.ToUpper() == e.ActivationCode.Name.ToUpper()) == 0)
                            {
                                Model.AddActivationCode(e.ActivationCode);
                                newContainer = new ActivationCodeVM(e.ActivationCode, this);                                            //Add a new container to be shown
                                _ActivationCodes.Add(newContainer);
                                // A closed activation code is loaded against the first DongleVM in
                                // Containers, taken in collection order and not the sorted view;
                                // with none present it stays unloaded.
                                if (e.ActivationCode.IsClosed())
                                {
                                    DongleVM model = Containers.FirstOrDefault(x => x is DongleVM) as DongleVM;

                                    if (model != null)
                                        await newContainer.LoadAsync(model);
                                }
                            }
                            else
                            {
                                newContainer = _ActivationCodes.First(x => x.Name.ToUpper() == e.ActivationCode.Name.ToUpper());        //Use the existing container to be shown
                            }
                            // Selects the new or existing entry in the activation code list's
                            // default view.
                            CollectionViewSource.GetDefaultView(ActivationCodes).MoveCurrentTo(newContainer);
                        }
                    }, () => { return IsInternetAvailable; }
                    );
                return _AddActivationCodeCommand;
            }
        }

        public RelayCommand AddContextFileCommand
        {
            get
            {
                if (_AddContextFileCommand == null)
                    _AddContextFileCommand = new RelayCommand(async () =>
                    {
                        // A Windows Forms file dialog, filtered to context files only.
                        System.Windows.Forms.OpenFileDialog ofd = new System.Windows.Forms.OpenFileDialog();
                        ofd.Filter = Resources.CONTEXT_FILES + " (*.WibuCmRaC)|*.WibuCmRaC";
                        if (ofd.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            string errorMessage;
                            // ReadContextFile returns null on failure. An empty errorMessage then
                            // means the container is already present; otherwise the message itself
                            // is shown.
                            CMContextFile ctxFile = Model.ReadContextFile(ofd.FileName, out errorMessage);
                            if (ctxFile != null)
                            {
                                RaiseWaitDialog(Resources.ADDING_CONTEXT_FILE);
                                OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Start));

                                // AddContextFile returns 0 on success, and only then is a
                                // ContextFileVM added to Targets and selected.
                                if (await Model.AddContextFile(ctxFile) == 0)
                                {
                                    ContextFileVM newContainer = new ContextFileVM(ctxFile, this);
                                    _Targets.Add(newContainer);
                                    CollectionViewSource.GetDefaultView(Targets).MoveCurrentTo(newContainer);

                                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.CompletedSuccessfully));
                                }
                                else
                                {
                                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Failed));
                                }
                            }
                            else
                            {
                                if(string.IsNullOrEmpty(errorMessage))
                                    MessageBox.Show(Resources.CONTAINER_IS_ALREADY_AVAILABLE, Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                                else
                                    MessageBox.Show(errorMessage, Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
                            }
                        }
                    }
                    , () =>
                    {
                        // Enabled once a model exists.
                        return Model != null;
                    });
                return _AddContextFileCommand;
            }
        }

        public RelayCommand TestProxyCommand
        {
            get
            {
                if (_TestProxyCommand == null)
                    _TestProxyCommand = new RelayCommand(async () =>
                    {
                        // TestProxy probes again with the stored credentials and updates both
                        // flags before the check below reads them.
                        TestProxy();

                        if (IsInternetAvailable)
                        {
                            // When online, the activation code list is rebuilt from the registry,
                            // the first entry is selected and the codes are loaded with a null
                            // dongle list, whereas LoadModelAsync passes the targets' dongles.
                            Model.GetActivationCodesFromRegistry();
                            _ActivationCodes.Clear();
                            foreach (CMContainer container in Model.CMContainers)
                            {
                                if (container is CMActivationCode)
                                {
                                    _ActivationCodes.Add(new ActivationCodeVM(container as CMActivationCode, this));
                                }
                            }
                            CollectionViewSource.GetDefaultView(ActivationCodes).MoveCurrentToFirst();

                            await Model.LoadActivationCodesAsync(null);
                        }
                    }
                    );
                return _TestProxyCommand;
            }
        }

        public RelayCommand ServerListCommand
        {
            get
            {
                if (_ServerListCommand == null)
                    _ServerListCommand = new RelayCommand(async () =>
                    {
                        // The dialog starts with the current backing list. On OK the model is
                        // written first and the local list is replaced only if that write
                        // succeeds; cancel or no result changes nothing.
                        LicenseServerList dlg = new LicenseServerList { Owner = AppMainWindow, WindowStartupLocation = WindowStartupLocation.CenterOwner, ServersSearchList = _ServerSearchList };
                        dlg.ShowDialog();

                        if (dlg.DialogResult.HasValue)
                        {
                            if (dlg.DialogResult.Value)
                            {
                                RaiseWaitDialog(Resources.APPLYING_CHANGES);
                                OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Start));

                                if (await Model.SetServerListAsync(dlg.ServersSearchList, true))
                                {
                                    _ServerSearchList.Clear();
                                    foreach (string server in dlg.ServersSearchList)
                                    {
                                        _ServerSearchList.Add(server);
                                    }
                                    // SpecificServerName is computed from the list, so it needs
                                    // its own notification.
                                    OnPropertyChanged("SpecificServerName");

                                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.CompletedSuccessfully));
                                }
                                else
                                {
                                    OnWaitDialogProgressChanged(null, new ProgressChangedEventArgs(0, WaitDialogState.Failed));
                                }
                            }
                        }
                    }
                    , () =>
                    {
                        // Only administrators can edit the server list.
                        return InfoHelper.IsUserAdmin;
                    });
                return _ServerListCommand;
            }
        }

        #endregion

        #region Constructor

        public MainVM()
        {
            // The wrappers must exist before the collection views below, which are taken from
            // them.
            Containers = new ReadOnlyObservableCollection<ContainerVM>(_Containers);
            SummaryAssets = new ReadOnlyObservableCollection<AssetVM>(summaryAssets);
            SummaryClientAccesses = new ReadOnlyObservableCollection<ClientAccessInfoVM>(summaryClientAccesses);
            ActivationCodes = new ReadOnlyObservableCollection<ActivationCodeVM>(_ActivationCodes);
            Targets = new ReadOnlyObservableCollection<ContainerVM>(_Targets);
            ServerSearchList = new ReadOnlyObservableCollection<string>(_ServerSearchList);
            AvailableBaseProducts = new ReadOnlyObservableCollection<AssetVM>(_AvailableBaseProducts);
            AvailableBaseProductsHCS = new ReadOnlyObservableCollection<AssetVM>(_AvailableBaseProductsHCS);
            HCSBundleListOptions = new ReadOnlyObservableCollection<HCSBundleListOptionVM>(_HCSBundleListOptions);
            HCSApiListOptions = new ReadOnlyObservableCollection<HCSApiListOptionVM>(_HCSApiListOptions);

            //Sort the containers in the list
            ICollectionView containersCollectionView = CollectionViewSource.GetDefaultView(Containers);
            containersCollectionView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));
            // Outside summary mode GroupByUsers follows the current container, so it is notified
            // again on every selection change.
            containersCollectionView.CurrentChanged += (s, e) =>
            {
                OnPropertyChanged("GroupByUsers");
            };

            //Sort the activation codes in the list, 1. Favorits, 2. ActCodes
            ICollectionView activationCodesCollectionView = CollectionViewSource.GetDefaultView(ActivationCodes);
            // Favourites come first: true sorts after false in ascending order, so Descending puts
            // them on top, and Name then orders within each group.
            activationCodesCollectionView.SortDescriptions.Add(new SortDescription("IsFavorit", ListSortDirection.Descending));
            activationCodesCollectionView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

            //Sort the targets in the list
            ICollectionView targetsCollectionView = CollectionViewSource.GetDefaultView(Targets);
            targetsCollectionView.SortDescriptions.Add(new SortDescription("Name", ListSortDirection.Ascending));

            // The model must exist before the proxy probe below, because ProxyUser and ProxyPass
            // read from it.
            Model = new CMMain();

            bool isProxyWithAuth;
            // The first probe passes false as the second argument, where TestProxy passes true;
            // the out flag feeds IsProxyWithAuth.
            IsInternetAvailable = OM_WIBU.IsInternetAvailable(out isProxyWithAuth, false, this.ProxyUser, this.ProxyPass);
            IsProxyWithAuth = isProxyWithAuth;
            foreach (string server in Model.GetServerSearchList())
            {
                _ServerSearchList.Add(server);
            }

            // LoadModelAsync is not awaited, so the constructor returns while dongles and
            // activation codes are still loading.
            LoadModelAsync(containersCollectionView, activationCodesCollectionView, targetsCollectionView);

            //If the dongle count changes, remove unplugged dongles and add newly found ones
            InfoHelper.DrivesChanged += (s, e) =>
            {
                // On each drive change the model refreshes its dongles; then view models whose
                // name is gone from Model.CMContainers are dropped from both lists, and new
                // CMDongle entries get view models.
                Model.GetDongles();

                // Removals are collected first, because an ObservableCollection throws if it is
                // changed while being enumerated.
                List<ContainerVM> removedContainers = new List<ContainerVM>();
                foreach (ContainerVM cVM in _Containers)
                {
                    if (Model.CMContainers.Any(x => x.Name == cVM.Name) == false)
                        removedContainers.Add(cVM);
                }
                foreach (ContainerVM container in removedContainers)
                {
                    _Containers.Remove(container);
                }

                List<ContainerVM> removedTargets = new List<ContainerVM>();
                foreach (ContainerVM tVM in _Targets)
                {
                    if (Model.CMContainers.Any(x => x.Name == tVM.Name) == false)
                        removedTargets.Add(tVM);
                }
                foreach (ContainerVM target in removedTargets)
                {
                    _Targets.Remove(target);
                }

                foreach (CMContainer container in Model.CMContainers)
                {
                    // Remote dongles become ServerDongleVMs and are not loaded here; local ones
                    // become DongleVMs and start LoadAsync without awaiting it. Each new entry
                    // becomes the current item.
                    if (_Containers.Any(x => x.Name == container.Name) == false && container is CMDongle)
                    {
                        ContainerVM newContainer = null;
                        if (container.IsRemote())
                        {
                            newContainer = new ServerDongleVM(container as CMDongle, this);
                        }
                        else
                        {
                            newContainer = new DongleVM(container as CMDongle, this);
                            newContainer.LoadAsync();
                        }

                        _Containers.Add(newContainer);
                        containersCollectionView.MoveCurrentTo(newContainer);
                    }

                    // Targets get their own instance, and remote dongles are added there only when
                    // remote programming is enabled.
                    if (_Targets.Any(x => x.Name == container.Name) == false && container is CMDongle)
                    {
                        ContainerVM newTarget = null;
                        if (container.IsRemote())
                        {
                            if (InfoHelper.IsRemoteProgrammingEnabled)
                                newTarget = new ServerDongleVM(container as CMDongle, this);
                        }
                        else
                        {
                            newTarget = new DongleVM(container as CMDongle, this);
                        }

                        if (newTarget != null)
                        {
                            _Targets.Add(newTarget);
                            targetsCollectionView.MoveCurrentTo(newTarget);
                        }
                    }

                }
                // Rebuilt after the reconciliation so removed dongles drop out of the summary.
                UpdateLicenseSummary();
            };
        }

        /// <summary>
        /// Loads everything once at startup: HCS options, dongles and activation codes from the
        /// model, view models for each, then activation code loading and dongle loading in overlap,
        /// and finally the summary and base product check.
        /// </summary>
        private async Task LoadModelAsync(ICollectionView containersCollectionView, ICollectionView activationCodesCollectionView, ICollectionView targetsCollectionView)
        {
            // Both flags start false, so bindings show loading states until each phase ends.
            LoadingActCodesCompleted = false;
            LoadingModelCompleted = false;

            _HCSBundleListOptions.Clear();
            foreach (KeyValuePair<string, HCSStartupOption> i in Model.HCSBundleListOptions)
            {
                // Each option is handed its change handler, so toggling it later rewrites the
                // registry list.
                _HCSBundleListOptions.Add(new HCSBundleListOptionVM(i.Key, i.Value, HCSBundleListOptionVM_PropertyChanged));
            }

            _HCSApiListOptions.Clear();
            foreach (KeyValuePair<string, HCSStartupOption> i in Model.HCSApiListOptions)
            {
                _HCSApiListOptions.Add(new HCSApiListOptionVM(i.Key, i.Value, HCSApiListOptionVM_PropertyChanged));
            }            

            //Refresh the available dongles
            Model.GetDongles();
            //Refresh the available activation codes
            Model.GetActivationCodesFromRegistry();

            //Create VMs for dongles and activation codes found and put them in a collection
            foreach (CMContainer conn in Model.CMContainers)
            {
                // Activation codes go to _ActivationCodes; remote containers become
                // ServerDongleVMs; other entries are wrapped only if they are CMDongle, so any
                // other kind is skipped.
                if (conn is CMActivationCode)
                {
                    _ActivationCodes.Add(new ActivationCodeVM(conn as CMActivationCode, this));
                }
                else
                {
                    ContainerVM container = null;
                    if (conn.IsRemote())
                    {
                        container = new ServerDongleVM(conn as CMDongle, this);
                    }
                    else
                        if(conn is CMDongle)
                        container = new DongleVM(conn as CMDongle, this);
                        
                    if (container != null)
                    {
                        _Containers.Add(container);

                        // A ServerDongleVM becomes a target only when remote programming is
                        // enabled; local dongles always do.
                        if (container is ServerDongleVM)
                        {
                            if (InfoHelper.IsRemoteProgrammingEnabled)
                            {
                                _Targets.Add(container);
                            }
                        } 
                        else
                        {
                            _Targets.Add(container);
                        }
                            

                        container.PropertyChanged += (s, e) =>
                        {
                            // Each time a container finishes loading, both base product lists are
                            // rebuilt from the assets of all loaded dongles.
                            if (e.PropertyName == "IsLoaded" && container.IsLoaded)
                            {
                                //On loaded, update the list of all available products

                                IEnumerable<AssetVM> allAssets = Containers.Where(cont => cont.IsLoaded && ((cont is DongleVM || cont is ServerDongleVM))).SelectMany(cont => cont.Assets, (cont, asset) => asset);

                                _AvailableBaseProducts.Clear();
                                foreach (KeyValuePair<uint, CMAsset> prod in Model.AvailableBaseProducts)
                                {
                                    // A model product is listed only if a loaded dongle holds an
                                    // asset with that product code: a model key K with no loaded
                                    // asset of code K is left out.
                                    AssetVM asset = allAssets.FirstOrDefault(x => x.ProductCode == prod.Key);
                                    if (asset != null)
                                        _AvailableBaseProducts.Add(asset);
                                }
                                // The automatic-selection entry is added last, after the matched
                                // products.
                                _AvailableBaseProducts.Add(new AssetVM(Resources.AUTOMATIC_SELECTION));

                                _AvailableBaseProductsHCS.Clear();
                                foreach (KeyValuePair<uint, CMAsset> prod in Model.AvailableBaseProductsHCS)
                                {
                                    AssetVM asset = allAssets.FirstOrDefault(x => x.ProductCode == prod.Key);
                                    if (asset != null)
                                        _AvailableBaseProductsHCS.Add(asset);
                                }
                                _AvailableBaseProductsHCS.Add(new AssetVM(Resources.AUTOMATIC_SELECTION));

                                // Before loading completes, LoadModelAsync runs the check once at
                                // its end; after that each late-loading container rechecks the
                                // selection itself.
                                if (LoadingModelCompleted)
                                {
                                    CheckBaseProductCodeSelection();
                                }
                            }
                        };
                    }
                }
            }

            //Move cursor of collection Containers to the first element. 
            containersCollectionView.MoveCurrentToFirst();
            // Puts each list's cursor on its first sorted element, so every view starts with a
            // selection.
            activationCodesCollectionView.MoveCurrentToFirst();
            targetsCollectionView.MoveCurrentToFirst();
                       
            //Let the model load the dongles
            Task loadDonglesTask = Model.LoadDonglesAsync();

            //Let the model load the activation codes
            List<CMDongle> donglesList = new List<CMDongle>();
            // Dongle loading was started just above and is awaited only after the activation codes
            // are handled. The dongle list comes from Targets, so remote dongles are included only
            // when remote programming is enabled.
            foreach (ContainerVM target in Targets)
            {
                if (target is ServerDongleVM)
                {
                    donglesList.Add((target as ServerDongleVM).Model);
                }
                else if (target is DongleVM)
                {
                    donglesList.Add((target as DongleVM).Model);
                }
            }

            // Activation code loading receives the targets' dongle models collected above.
            await Model.LoadActivationCodesAsync(donglesList);


            // Runs once activation codes are loaded, so it sees their assets' CanActivate and
            // CanUpdate flags.
            CheckForLicenseUpdates();
            //Once the activation codes have been accounted, put the selection to the activcation code tab
            LoadingActCodesCompleted = true;
            
            //Wait for the dongles
            await loadDonglesTask;

            // Built after dongle loading is awaited, so the loaded containers' assets are
            // included.
            UpdateLicenseSummary();

            CheckBaseProductCodeSelection();
            // Set only after the first check, so container load handlers run the check from then
            // on.
            LoadingModelCompleted = true;
            // Turning off the dongle LEDs is the last step, after all loading.
            Model.TurnOffDongleLEDs();
        }

        #endregion

        //Resets the selected base products that are no longer available
        private void CheckBaseProductCodeSelection()
        {
            // A selection survives only if it matches an entry in the available list; a stored
            // code whose dongle is gone resets to DEFAULT_BASE_PRODUCT.
            AssetVM baseProductcode = _AvailableBaseProducts.FirstOrDefault(x => x.ProductCode == SelectedBaseProductCode);
            if (baseProductcode == null)
                SelectedBaseProductCode = CMMain.DEFAULT_BASE_PRODUCT;

            // Resetting through SelectedBaseProductCodeHCS runs its setter, which also resets HCS
            // options and writes the registry.
            baseProductcode = _AvailableBaseProductsHCS.FirstOrDefault(x => x.ProductCode == SelectedBaseProductCodeHCS);
            if (baseProductcode == null)
                SelectedBaseProductCodeHCS = CMMain.DEFAULT_BASE_PRODUCT;

            // Notifications are raised even when nothing was reset, so bindings pick up the
            // freshly built lists.
            OnPropertyChanged("SelectedBaseProductCode");
            OnPropertyChanged("SelectedBaseProductCodeHCS");
            OnPropertyChanged("IsSelectingStartAsShopViewerAllowed");
        }

        //Sets the selection to activation code when we could at least activate one asset
        private void CheckForLicenseUpdates()
        {
            //If we can activate at least one item via a activation code, go to the actcodes-tab
            if (ActivationCodes.Any(ac => ac.Assets.Any(a => a.CanActivate || a.CanUpdate)))
            {
                // ActivationCodes is 1, the activation code tab.
                SelectedTabIndex = Convert.ToInt32(TabItems.ActivationCodes);
            }
        }

        private void UpdateLicenseSummary()
        {
            // Dispatcher.Invoke runs the rebuild on the UI thread and blocks until it is done, so
            // callers on other threads can rebuild the bound collections.
            Application.Current.Dispatcher.Invoke(() =>
            {
                summaryAssets.Clear();
                summaryClientAccesses.Clear();

                foreach (ContainerVM container in Containers)
                {
                    // Reduces to: local containers always count, remote ones only while
                    // IsLicenseClient is true.
                    if ((container.ContainerModel.IsRemote() && IsLicenseClient) || !container.ContainerModel.IsRemote())
                    {
                        foreach (AssetVM asset in container.Assets)
                        {
                            summaryAssets.Add(asset);
                        }
                        // Client access entries come only from server dongles.
                        ServerDongleVM server = container as ServerDongleVM;
                        if (server != null)
                        {
                            foreach (ClientAccessInfoVM info in server.ClientAccesses)
                            {
                                summaryClientAccesses.Add(info);
                            }
                        }
                    }
                }
            });
        }

        private void HCSBundleListOptionVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Any property change on any option rewrites the whole list; the property name is not
            // checked.
            Model.WriteHCSBundleListToRegistry();
        }

        private void HCSApiListOptionVM_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            Model.WriteHCSApiListToRegistry();
        }

        public event EventHandler<ChangeAssetsEventArgs> ActivateLicenses;

        /// <summary>
        /// Reports an ActivationCodeVM with its counts of assets to activate and to return; without
        /// a subscriber nothing happens.
        /// </summary>
        internal void RaiseActivateLicenses(ActivationCodeVM container, int assetsToActivateCount, int assetsToReturnCount)
        {
            if (ActivateLicenses != null)
                ActivateLicenses(this, new ChangeAssetsEventArgs(container, assetsToActivateCount, assetsToReturnCount));
        }

        public event EventHandler<ChangeAssetsEventArgs> ReturnLicenses;

        /// <summary>
        /// Same arguments as RaiseActivateLicenses, sent through the ReturnLicenses event.
        /// </summary>
        internal void RaiseReturnLicenses(ActivationCodeVM container, int assetsToActivateCount, int assetsToReturnCount)
        {
            if (ReturnLicenses != null)
                ReturnLicenses(this, new ChangeAssetsEventArgs(container, assetsToActivateCount, assetsToReturnCount));
        }

        /// <summary>Kind of an event handler
        /// Raises the GetTicketNumber event, passing the proxy credentials when the proxy needs authentication
        /// </summary>
        private GetTicketNumberEventArgs OnGetTicketNumber()
        {
            GetTicketNumberEventArgs eg;
            // Proxy credentials travel in the args only when the proxy requires authentication.
            if (IsProxyWithAuth)
                eg = new GetTicketNumberEventArgs(new NetworkCredential(ProxyUser, ProxyPass));
            else
                eg = new GetTicketNumberEventArgs();

            if (GetTicketNumber != null)
                GetTicketNumber(this, eg);
            // The args are returned whether or not anybody handled the event, so callers read
            // DialogResult from them.
            return eg;
        }

        public event EventHandler<GetTicketNumberEventArgs> GetTicketNumber;

        /// <summary>
        /// Raises NotOneDongle with empty args; with no subscriber it does nothing.
        /// </summary>
        internal void onNotOneDongle()
        {
            if (NotOneDongle != null)
                NotOneDongle(this, EventArgs.Empty);
        }

        public event EventHandler NotOneDongle;

        public event EventHandler<WaitDialogEventArgs> WaitDialog;


        /// <summary>
        /// Passes title, subtitle, message and exitAppOnClose through to WaitDialogEventArgs, with
        /// this view model as context.
        /// </summary>
        public void RaiseWaitDialog(string dialogTitle, string dialogSubtitle, string message, bool exitAppOnClose)
        {
            if (WaitDialog != null)
                WaitDialog(this, new WaitDialogEventArgs(this, dialogTitle, dialogSubtitle, message, exitAppOnClose));
        }

        /// <summary>
        /// Short form used before long operations: no subtitle, no message and exitAppOnClose
        /// false.
        /// </summary>
        public void RaiseWaitDialog(string dialogTitle)
        {
            if (WaitDialog != null)
                WaitDialog(this, new WaitDialogEventArgs(this, dialogTitle, null, null, false));
        }

        public event ProgressChangedEventHandler WaitDialogProgressChanged;

        /// <summary>
        /// The sender argument is ignored; this view model is always reported as sender.
        /// </summary>
        public void OnWaitDialogProgressChanged(object s, ProgressChangedEventArgs e)
        {
            if (WaitDialogProgressChanged != null)
                WaitDialogProgressChanged(this, e);
        }

        public void TestProxy()
        {
            bool isProxyWithAuth;
            // Passes true as the second argument, unlike the constructor's first probe, and
            // updates both flags from the result.
            IsInternetAvailable = OM_WIBU.IsInternetAvailable(out isProxyWithAuth, true, ProxyUser, ProxyPass);
            IsProxyWithAuth = isProxyWithAuth;
        }

        internal void RemoveActivationCode(ActivationCodeVM container)
        {
            // Model first, then the registry is saved from the model, then the view model list, so
            // the stored set matches what remains.
            Model.CMContainers.Remove(container.Model);
            Model.SaveActivationCodesToRegistry();
            _ActivationCodes.Remove(container);
        }

        public void RemoveContextFile(ContextFileVM contextFileVM)
        {
            // The entry leaves the model and Targets before the file is deleted.
            Model.CMContainers.Remove(contextFileVM.Model);
            _Targets.Remove(contextFileVM);

            try
            {
                File.Delete(contextFileVM.Model.FilePath);
            }
            catch (Exception ex)
            {
                // A failed delete is shown in a message box, but the entry stays removed from the
                // model and Targets.
                MessageBox.Show(ex.Message, Resources.ERROR, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }
    }
}
