/*
 * View model of an activation code. It activates the selected licenses onto the current target
 * dongle, or returns them to the dongles they are activated to. Both commands pick the selected
 * assets and announce the count through the parent. ChangeLicensesAsync then opens the parent's
 * wait dialog, makes one model call per firm code, reports success or failure, and reloads the
 * dongle and this code. The model's own progress reports go to the parent's wait-dialog progress
 * from construction on.
 */
namespace LicenseManager.VM
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Diagnostics;
    using System.Linq;
    using System.Threading.Tasks;
    using System.Windows.Data;
    using LicenseManager.Controls.WaitDialog;
    using LicenseManager.Model;
    using LicenseManager.Properties;

    internal class ActivationCodeVM : ContainerVM
    {
        private RelayCommand _ActivateCommand;
        private RelayCommand _ReturnCommand;
        private RelayCommand _RemoveCommand;

        public ActivationCodeVM(CMActivationCode container, MainVM parent) : base(container, parent)
        {
            Model = container;
            // From here on, progress reports of the model reach the wait dialog through the
            // parent.
            Model.ProgressChanged += Parent.OnWaitDialogProgressChanged;
        }

        public CMActivationCode Model { get; private set; }

        public bool IsFavorit
        {
            get { return Model.IsFavorite; }
            set
            {
                // An unchanged value returns early, so nothing is saved and no notification is
                // raised.
                if (Model.IsFavorite == value)
                    return;
                Model.IsFavorite = value;
                Parent.Model.SaveActivationCodesToRegistry();
                OnPropertyChanged("IsFavorit");
            }
        }

        public Task LoadAsync(DongleVM dongle)
        {
            // Only targets whose model is a CMDongle are passed on, by OfType. A null dongle view
            // model is passed on as a null dongle.
            List<CMDongle> targetDongles = Parent.Targets.Select(x => x.ContainerModel).OfType<CMDongle>().ToList();
            return Model.LoadActivationCodeAsync(dongle == null ? null : dongle.Model, targetDongles);
        }

        #region Commands

        public RelayCommand ActivateCommand
        {
            get
            {
                if (_ActivateCommand == null)
                    _ActivateCommand = new RelayCommand(async () =>
                    {
                        // The target is the current item of the default collection view of
                        // Targets, not simply the first target.
                        ContainerVM target = CollectionViewSource.GetDefaultView(Parent.Targets).CurrentItem as ContainerVM;
                        CMDongle dongle = target == null ? null : target.ContainerModel as CMDongle;
                        // With no current target, or a target that is not a dongle, the user is
                        // warned through onNotOneDongle and nothing changes.
                        if (dongle == null)
                        {
                            Parent.onNotOneDongle();
                            return;
                        }

                        // Takes the selected assets that can be newly activated or updated. For
                        // example, three selected assets, one activatable, one updatable and one
                        // neither, give two.
                        List<AssetVM> assetsToActivate = Assets.Where(x => x.IsSelected && (x.CanActivate || x.CanUpdate)).ToList();
                        // When nothing qualifies, no announcement is made and no wait dialog
                        // opens.
                        if (assetsToActivate.Count == 0)
                            return;

                        // Announced before the work starts; 0 is the count of licenses to return.
                        Parent.RaiseActivateLicenses(this, assetsToActivate.Count, 0);
                        await ChangeLicensesAsync(Resources.ACTIVATING_LICENSES, dongle, assetsToActivate, true);
                    });
                return _ActivateCommand;
            }
        }

        public RelayCommand ReturnCommand
        {
            get
            {
                if (_ReturnCommand == null)
                    _ReturnCommand = new RelayCommand(async () =>
                    {
                        // Takes the selected assets that can be returned. When there are none, the
                        // command ends quietly.
                        List<AssetVM> assetsToReturn = Assets.Where(x => x.IsSelected && x.CanReturn).ToList();
                        if (assetsToReturn.Count == 0)
                            return;

                        //Return the licenses to the dongle they are activated to
                        foreach (IGrouping<string, AssetVM> group in assetsToReturn.GroupBy(x => x.ActivatedTo).ToList())
                        {
                            // Matched by InternalName against the ActivatedTo value, among all
                            // dongles of the parent model and not only the targets.
                            CMDongle dongle = Parent.Model.CMContainers.OfType<CMDongle>().FirstOrDefault(x => x.InternalName == group.Key);
                            if (dongle == null)
                            {
                                Parent.onNotOneDongle();
                                // A group whose dongle is not found warns and is skipped; the
                                // other groups still run.
                                continue;
                            }

                            // Each group is announced and handled on its own. For example, assets
                            // activated to A, A and B give two passes, of two and one assets, each
                            // with its own wait dialog and reload. The passes are awaited in turn,
                            // so they never overlap.
                            Parent.RaiseReturnLicenses(this, 0, group.Count());
                            await ChangeLicensesAsync(Resources.RETURNING_LICENSES, dongle, group.ToList(), false);
                        }
                    });
                return _ReturnCommand;
            }
        }

        public RelayCommand RemoveCommand
        {
            get
            {
                if (_RemoveCommand == null)
                    _RemoveCommand = new RelayCommand(() => Parent.RemoveActivationCode(this));
                return _RemoveCommand;
            }
        }

        #endregion

        //Activates or returns the licenses of the assets on the dongle, one call per firm code, then reloads the dongle and the activation code
        private async Task ChangeLicensesAsync(string title, CMDongle dongle, List<AssetVM> assetsToChange, bool activate)
        {
            // A new wait dialog with the title is raised before anything runs, then marked as
            // started.
            Parent.RaiseWaitDialog(title);
            Parent.OnWaitDialogProgressChanged(this, new ProgressChangedEventArgs(0, WaitDialogState.Start));

            int result = 0;
            // Assets are grouped by the firm code that the dongle picks from each asset's firm
            // codes. For example, four assets where three pick code X and one picks Y give two
            // model calls.
            foreach (IGrouping<uint, AssetVM> group in assetsToChange.GroupBy(x => dongle.SelectFirmCode(x.Model.FirmCodes)).ToList())
            {
                if (activate)
                {
                    // Assets with no license to activate drop out. A group left empty is still
                    // sent to the model.
                    List<CMProductLicense> licenses = group.Select(x => x.Model.GetLicenseToActivate()).Where(x => x != null).ToList();
                    // The results are OR-ed, so a nonzero result from any call marks the whole run
                    // as failed; 0 means every call gave 0.
                    result |= await Model.ActivateAsync(licenses, dongle, group.Key, Model.ProxyUser);
                }
                else
                {
                    List<CMProductLicense> licenses = group.Select(x => x.Model.GetActiveLicense()).Where(x => x != null).ToList();
                    result |= await Model.ReturnAsync(licenses, dongle, group.Key, Model.ProxyUser);
                }
            }
            Trace.WriteLine($"INFO: ActivationCodeVM.ChangeLicensesAsync, {title}, ActivationCode:{Name}, Dongle:{dongle.Name}, Result:{result}");

            // The outcome is reported before the reloads, so OK is already enabled while they run.
            Parent.OnWaitDialogProgressChanged(this, new ProgressChangedEventArgs(0, result == 0 ? WaitDialogState.CompletedSuccessfully : WaitDialogState.Failed));

            // The dongle's view model is looked up by model identity among containers and targets.
            // When none wraps the dongle, only this activation code reloads, with a null dongle.
            ContainerVM dongleVM = Parent.Containers.Concat(Parent.Targets).FirstOrDefault(x => x.ContainerModel == dongle);
            if (dongleVM != null)
                await dongleVM.LoadAsync();
            await LoadAsync(dongleVM as DongleVM);
        }
    }
}
