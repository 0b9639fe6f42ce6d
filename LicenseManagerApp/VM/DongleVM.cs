/*
 * View model of a dongle: LoadAsync is overridden to run the dongle model's LoadDongleAsync, so a
 * reload after license changes reaches the dongle model.
 */
namespace LicenseManager.VM
{
    using System.Threading.Tasks;
    using LicenseManager.Model;

    internal class DongleVM : ContainerVM
    {
        public DongleVM(CMDongle container, MainVM parent) : base(container, parent)
        {
            Model = container;
        }

        public CMDongle Model { get; private set; }

        public override Task LoadAsync()
        {
            return Model.LoadDongleAsync();
        }
    }
}
