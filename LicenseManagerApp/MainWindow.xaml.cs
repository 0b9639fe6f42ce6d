/*
 * The main window creates the MainVM, makes it the data context and answers its events with UI.
 * GetTicketNumber opens a modal activation-code input whose result and code go back through the
 * event args. WaitDialog opens a single non-modal wait dialog that then receives the progress
 * reports. Message boxes show the dongle and license-count notices. The proxy password is copied
 * by hand, into the box at start and back on every change, as PasswordBox.Password is not a
 * dependency property that could be bound.
 */
namespace LicenseManager
{
    using System;
    using System.ComponentModel;
    using System.Windows;
    using LicenseManager.Controls;
    using LicenseManager.Controls.WaitDialog;
    using LicenseManager.VM;

    public partial class MainWindow : Window
    {
        private MainVM vm;
        /// <summary>
        /// Holds at most one wait dialog; null until the first WaitDialog event.
        /// </summary>
        private WaitDialogWindow waitDialog;

        public MainWindow()
        {
            InitializeComponent();
            vm = new MainVM();
            vm.AppMainWindow = this;
            vm.GetTicketNumber += Vm_GetTicketNumber;
            vm.WaitDialog += Vm_WaitDialog;
            vm.WaitDialogProgressChanged += Vm_WaitDialogProgressChanged;
            vm.NotOneDongle += Vm_NotOneDongle;
            vm.ActivateLicenses += Vm_ActivateLicenses;
            vm.ReturnLicenses += Vm_ReturnLicenses;
            // A null stored password shows as an empty box.
            PB_ProxyPass.Password = vm.ProxyPass ?? string.Empty;
            DataContext = vm;
        }

        private void Vm_GetTicketNumber(object sender, GetTicketNumberEventArgs e)
        {
            InputActivationCode dlg = new InputActivationCode(e.ProxyUser) { Owner = this };
            // ShowDialog returns a nullable bool, and only true counts as accepted. The code is
            // copied back even when the dialog was cancelled.
            e.DialogResult = dlg.ShowDialog() == true;
            e.ActivationCode = dlg.ActivationCode;
        }

        private void Vm_WaitDialog(object sender, WaitDialogEventArgs e)
        {
            // An earlier dialog is closed first, so a new job replaces it instead of stacking
            // windows.
            if (waitDialog != null)
                waitDialog.Close();
            waitDialog = new WaitDialogWindow(e) { Owner = this };
            waitDialog.Show();
        }

        private void Vm_WaitDialogProgressChanged(object sender, ProgressChangedEventArgs e)
        {
            // Reports that arrive before any dialog was shown are dropped.
            if (waitDialog != null)
                waitDialog.SetProgress(e);
        }

        private void Vm_NotOneDongle(object sender, EventArgs e)
        {
            MessageBox.Show(this, Properties.Resources.NOT_ONE_DONGLE, vm.ApplicationName, MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        private void Vm_ActivateLicenses(object sender, ChangeAssetsEventArgs e)
        {
            // Placeholder 0 gets the number of assets and placeholder 1 the activation code's
            // name.
            MessageBox.Show(this, string.Format(Properties.Resources.LICENSES_TO_ACTIVATE, e.AssetsToActivateCount, e.ActivationCode.Name), vm.ApplicationName);
        }

        private void Vm_ReturnLicenses(object sender, ChangeAssetsEventArgs e)
        {
            MessageBox.Show(this, string.Format(Properties.Resources.LICENSES_TO_RETURN, e.AssetsToReturnCount, e.ActivationCode.Name), vm.ApplicationName);
        }

        private void PB_ProxyPass_PasswordChanged(object sender, RoutedEventArgs e)
        {
            vm.ProxyPass = PB_ProxyPass.Password;
        }
    }
}
