/*
 * Wraps a startup option model for binding. The name starts as the id. IsSelected and IsEnabled
 * read and write the model directly, and raise change notifications only when a value really
 * changes. The constructor subscribes the given handler to PropertyChanged, so the creator hears
 * of every change.
 */
namespace LicenseManager.VM
{
    using System.ComponentModel;
    using Model = Model;

    internal class HCSStartupOptionVM : VMBase
    {
        /// <summary>
        /// Protected and initialized to the id.
        /// </summary>
        protected string name;
        private Model.HCSStartupOption model;

        public HCSStartupOptionVM(string id, Model.HCSStartupOption model, PropertyChangedEventHandler propChangedHandler)
        {
            ID = id;
            name = id;
            this.model = model;
            // A null handler subscribes nothing.
            PropertyChanged += propChangedHandler;
        }

        public string ID { get; private set; }

        public string Name
        {
            get { return name; }
        }

        public bool IsSelected
        {
            get { return model.IsSelected; }
            set
            {
                if (model.IsSelected == value)
                    return;
                model.IsSelected = value;
                OnPropertyChanged("IsSelected");
            }
        }

        public bool IsEnabled
        {
            get { return model.IsEnabled; }
            set
            {
                if (model.IsEnabled == value)
                    return;
                model.IsEnabled = value;
                OnPropertyChanged("IsEnabled");
            }
        }
    }
}
