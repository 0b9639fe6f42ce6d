/*
 * Shows one asset of a container to the UI, with a selection flag the UI can toggle. Built from a
 * CMAsset, it passes the model's values through. Built from a name alone, it has no model. It then
 * reports product code 0, no ability to activate, update or return, null dates and ActivatedTo,
 * and quantity 0.
 */
namespace LicenseManager.VM
{
    using System;
    using LicenseManager.Model;

    internal class AssetVM : VMBase
    {
        private string name;
        /// <summary>
        /// Kept here and not in the model, so the selection is lost whenever ContainerVM rebuilds
        /// its assets.
        /// </summary>
        private bool isSelected;

        public AssetVM(CMAsset model)
        {
            Model = model;
            // The name is copied once, at construction.
            name = model.Name;
        }

        //The entry for the automatic selection (product code 0)
        public AssetVM(string name)
        {
            this.name = name;
        }

        internal CMAsset Model { get; private set; }

        public uint ProductCode
        {
            get { return Model == null ? 0 : Model.ProductCode; }
        }

        public string Name
        {
            get { return name; }
        }

        public bool CanActivate
        {
            get { return Model != null && Model.CanActivate; }
        }

        public bool CanUpdate
        {
            get { return Model != null && Model.CanUpdate; }
        }

        public bool CanReturn
        {
            get { return Model != null && Model.CanReturn; }
        }

        public string ActivatedTo
        {
            get { return Model == null ? null : Model.ActivatedTo; }
        }

        public DateTime? MaintenancePeriod
        {
            get { return Model == null ? (DateTime?)null : Model.MaintenancePeriod; }
        }

        public DateTime? ExpirationDate
        {
            get { return Model == null ? (DateTime?)null : Model.ExpirationDate; }
        }

        public uint LicenseQuantity
        {
            get { return Model == null ? 0 : Model.LicenseQuantity; }
        }

        public bool IsSelected
        {
            get { return isSelected; }
            set
            {
                if (isSelected == value)
                    return;
                isSelected = value;
                // Notifies only on a real change.
                OnPropertyChanged("IsSelected");
            }
        }
    }
}
