/*
 * Gives an HCS startup option view model a display name from resources when its id is one of two
 * known API-list ids. For any other id, the name is left as the base class sets it.
 */
namespace LicenseManager.VM
{
    using System.Collections.Generic;
    using System.ComponentModel;
    using Model = Model;
    using Properties;

    internal class HCSApiListOptionVM : HCSStartupOptionVM
    {
        internal Dictionary<string, string> apiListTexts = new Dictionary<string, string>()
        {
            { "-330000", Resources.HCS_API_LIST_CAMTEK },
            { "-330100", Resources.HCS_API_LIST_QMEASURE },
        };

        public HCSApiListOptionVM(string id, Model.HCSStartupOption model, PropertyChangedEventHandler propChangedHandler)
            : base(id, model, propChangedHandler)
        {
            if (apiListTexts.ContainsKey(id))
            {
                name = apiListTexts[id];
            }
        }
    }
}
