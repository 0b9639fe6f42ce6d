/*
 * A startup option view model that adds nothing to HCSStartupOptionVM; it passes the id, model and
 * change handler on to the base constructor.
 */
namespace LicenseManager.VM
{
    using System.ComponentModel;
    using Model = Model;

    internal class HCSBundleListOptionVM : HCSStartupOptionVM
    {
        public HCSBundleListOptionVM(string id, Model.HCSStartupOption model, PropertyChangedEventHandler propChangedHandler)
            : base(id, model, propChangedHandler)
        {
        }
    }
}
