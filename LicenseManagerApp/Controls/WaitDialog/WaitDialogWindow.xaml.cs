/*
 * A window that shows a job's title, subtitle and message taken from WaitDialogEventArgs, then
 * reflects progress reports. A Start state spins an indeterminate bar and disables OK. An end
 * state stops the bar, enables OK and names the outcome. When the arguments asked for it, closing
 * the window shuts down the application.
 */
namespace LicenseManager.Controls.WaitDialog
{
    using System.ComponentModel;
    using System.Windows;
    using LicenseManager.WIBU;

    /// <summary>
    /// Shows the progress of a job, and its end with an OK button.
    /// </summary>
    public partial class WaitDialogWindow : Window
    {
        private bool exitAppOnClose;

        internal WaitDialogWindow(WaitDialogEventArgs e)
        {
            InitializeComponent();
            Title = e.Title;
            TB_Subtitle.Text = e.Subtitle;
            TB_Message.Text = e.Message;
            exitAppOnClose = e.ExitAppOnClose;
        }

        /// <summary>
        /// Shows a WaitDialogState or an ActivateLicenseState of the model; may be called from any thread.
        /// </summary>
        public void SetProgress(ProgressChangedEventArgs e)
        {
            // Invoke runs the update on the window's thread and blocks the caller until it is
            // done, so worker threads can report progress.
            Dispatcher.Invoke(() =>
            {
                if (e.UserState is WaitDialogState)
                {
                    WaitDialogState state = (WaitDialogState)e.UserState;
                    PB_Progress.IsIndeterminate = state == WaitDialogState.Start;
                    B_OK.IsEnabled = state != WaitDialogState.Start;
                    // Start gives no text, which clears any result shown before.
                    TB_State.Text = state == WaitDialogState.CompletedSuccessfully ? Properties.Resources.COMPLETED_SUCCESSFULLY : state == WaitDialogState.Failed ? Properties.Resources.FAILED : null;
                }
                else if (e.UserState is ActivateLicenseState)
                {
                    TB_State.Text = e.UserState.ToString();
                }
            });
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void Window_Closed(object sender, System.EventArgs e)
        {
            // Set from ExitAppOnClose, so closing this dialog ends the whole application.
            if (exitAppOnClose)
                Application.Current.Shutdown();
        }
    }
}
