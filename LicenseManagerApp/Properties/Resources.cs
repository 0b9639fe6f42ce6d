/*
 * Typed access to localized strings. Each property passes its own name to Get, through
 * CallerMemberName, as the resource key. The lookup goes to a ResourceManager created on first
 * use, in Culture, or in the current UI culture when Culture is null. A property thus returns the
 * resource whose key equals its name, and null when no such key exists.
 */
namespace LicenseManager.Properties
{
    using System.Globalization;
    using System.Resources;
    using System.Runtime.CompilerServices;

    /// <summary>
    /// The strings of Resources.resx (embedded as LicenseManager.Properties.Resources, the name of this class).
    /// </summary>
    internal class Resources
    {
        private static ResourceManager resourceManager;

        internal static ResourceManager ResourceManager
        {
            get
            {
                if (resourceManager == null)
                    resourceManager = new ResourceManager(typeof(Resources).FullName, typeof(Resources).Assembly);
                return resourceManager;
            }
        }

        /// <summary>
        /// Null unless set, which makes every lookup use the current UI culture.
        /// </summary>
        internal static CultureInfo Culture { get; set; }

        /// <summary>
        /// CallerMemberName fills name with the calling property's name; for example, ON looks up
        /// "ON". Renaming a property therefore changes its key.
        /// </summary>
        private static string Get([CallerMemberName] string name = null)
        {
            return ResourceManager.GetString(name, Culture);
        }

        internal static string ON => Get();
        internal static string OFF => Get();
        internal static string YES => Get();
        internal static string NO => Get();
        internal static string APPLYING_CHANGES => Get();
        internal static string CONTEXT_FILES => Get();
        internal static string ADDING_CONTEXT_FILE => Get();
        internal static string CONTAINER_IS_ALREADY_AVAILABLE => Get();
        internal static string ERROR => Get();
        internal static string AUTOMATIC_SELECTION => Get();
        internal static string HCS_API_LIST_CAMTEK => Get();
        internal static string HCS_API_LIST_QMEASURE => Get();
        internal static string ACTIVATING_LICENSES => Get();
        internal static string RETURNING_LICENSES => Get();
        internal static string LICENSES_TO_ACTIVATE => Get();
        internal static string LICENSES_TO_RETURN => Get();
        internal static string NOT_ONE_DONGLE => Get();
        internal static string COMPLETED_SUCCESSFULLY => Get();
        internal static string FAILED => Get();
    }
}
