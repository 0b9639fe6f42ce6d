/*
 * Holds a startup option's selection; each new option starts enabled with the given selection.
 */
namespace LicenseManager.Model
{
    public class HCSStartupOption
    {
        public bool IsSelected { get; set; }

        public bool IsEnabled { get; set; }

        public HCSStartupOption(bool isSelected)
        {
            IsSelected = isSelected;
            IsEnabled = true;
        }
    }
}
