/*
 * Base for the view models: OnPropertyChanged raises PropertyChanged with the given name, and does
 * nothing when no handler is subscribed.
 */
namespace LicenseManager.VM
{
    using System.ComponentModel;

    internal abstract class VMBase : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }
    }
}
