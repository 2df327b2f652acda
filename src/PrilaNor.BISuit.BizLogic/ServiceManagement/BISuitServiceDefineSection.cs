/*
 * Reads the BISuitServiceDefineSection configuration section. It holds a collection with one entry
 * per TaskCategory, each naming a ServiceCategory, the URL to invoke and the invoke method.
 */
using System.Configuration;

namespace PrilaNor.BISuit.BizLogic.ServiceManagement
{
    /// <summary>
    /// Web.config section listing the task categories this service node serves
    /// </summary>
    public class BISuitServiceDefineSection : ConfigurationSection
    {
        public static BISuitServiceDefineSection GetConfig()
        {
            // The as cast yields null when the section is absent or is of another type.
            return ConfigurationManager.GetSection("BISuitServiceDefineSection") as BISuitServiceDefineSection;
        }

        [ConfigurationProperty("ServiceProviderConfig")]
        [ConfigurationCollection(typeof(TaskCategoryItem))]
        public TaskCategoryCollection ServiceProviderConfig
        {
            get { return this["ServiceProviderConfig"] as TaskCategoryCollection; }
        }
    }

    public class TaskCategoryCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new TaskCategoryItem();
        }

        /// <summary>
        /// TaskCategory is the key of each entry; the other attributes are its data.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((TaskCategoryItem)element).TaskCategory;
        }
    }

    public class TaskCategoryItem : ConfigurationElement
    {
        /// <summary>
        /// All four attributes are required, so an entry missing one fails when the section is
        /// loaded.
        /// </summary>
        [ConfigurationProperty("ServiceCategory", IsRequired = true)]
        public string ServiceCategory { get { return (string)this["ServiceCategory"]; } }

        [ConfigurationProperty("TaskCategory", IsRequired = true, IsKey = true)]
        public string TaskCategory { get { return (string)this["TaskCategory"]; } }

        [ConfigurationProperty("ServiceInvokeURL", IsRequired = true)]
        public string ServiceInvokeURL { get { return (string)this["ServiceInvokeURL"]; } }

        [ConfigurationProperty("InvokeMethod", IsRequired = true)]
        public string InvokeMethod { get { return (string)this["InvokeMethod"]; } }
    }
}
