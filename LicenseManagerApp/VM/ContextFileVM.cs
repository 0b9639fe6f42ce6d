/*
 * View model of a context file container. It keeps the typed CMContextFile model and offers a
 * command that asks the parent to remove this file. The command is created on first read and
 * reused afterwards.
 */
namespace LicenseManager.VM
{
    using LicenseManager.Model;

    internal class ContextFileVM : ContainerVM
    {
        private RelayCommand _RemoveCommand;

        public ContextFileVM(CMContextFile container, MainVM parent) : base(container, parent)
        {
            Model = container;
        }

        public CMContextFile Model { get; private set; }

        public RelayCommand RemoveCommand
        {
            get
            {
                if (_RemoveCommand == null)
                    _RemoveCommand = new RelayCommand(() => Parent.RemoveContextFile(this));
                return _RemoveCommand;
            }
        }
    }
}
