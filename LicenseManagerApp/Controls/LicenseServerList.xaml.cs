/*
 * A dialog that edits a list of server names. The list box is bound to an observable collection
 * that Add and Remove change in place. OK sets a true dialog result. Setting ServersSearchList
 * copies the given list, so edits here never change the caller's collection; the caller has to
 * read the property back to get them.
 */
namespace LicenseManager.Controls
{
    using System.Collections.ObjectModel;
    using System.Windows;

    public partial class LicenseServerList : Window
    {
        private ObservableCollection<string> serversSearchList = new ObservableCollection<string>();

        public LicenseServerList()
        {
            InitializeComponent();
            LB_Servers.ItemsSource = serversSearchList;
        }

        /// <summary>
        /// The edited list: a copy of the list it is given.
        /// </summary>
        public ObservableCollection<string> ServersSearchList
        {
            get { return serversSearchList; }
            set
            {
                // The list box still points at the old instance, so it has to be rebound to the
                // copy.
                serversSearchList = new ObservableCollection<string>(value);
                LB_Servers.ItemsSource = serversSearchList;
            }
        }

        private void Add_Click(object sender, RoutedEventArgs e)
        {
            // Only trimmed, non-empty names not yet listed are added. For example, "  srv1 " adds
            // "srv1" and a second "srv1" is ignored. The comparison is case-sensitive, so "SRV1"
            // would still be added. The text box is cleared in every case.
            string server = TB_Server.Text.Trim();
            if (server.Length > 0 && !serversSearchList.Contains(server))
                serversSearchList.Add(server);
            TB_Server.Clear();
        }

        private void Remove_Click(object sender, RoutedEventArgs e)
        {
            // With nothing selected, nothing is removed.
            if (LB_Servers.SelectedItem != null)
                serversSearchList.Remove((string)LB_Servers.SelectedItem);
        }

        private void OK_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult closes a window shown with ShowDialog and makes that call
            // return true.
            DialogResult = true;
        }
    }
}
