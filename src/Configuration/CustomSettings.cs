/*
 * Binds a custom "settings" section of the application configuration file to typed properties: a
 * required lookup-name string and a collection of servers, each given by a required hostname and
 * port.
 */
using System.Configuration;

namespace sip_console.Configuration
{
    public class CustomSettings : ConfigurationSection
    {
        /// <summary>
        /// This is read once, when the type is first used. The "as" cast yields null if the section
        /// is absent or is declared with another handler type.
        /// </summary>
        public static CustomSettings Settings { get; } = ConfigurationManager.GetSection("settings") as CustomSettings;

        [ConfigurationProperty("value_lookup_name", IsRequired = true)]
        public string ValueLookupName
        {
            get { return (string)this["value_lookup_name"]; }
            set { this["value_lookup_name"] = value; }
        }

        [ConfigurationProperty("sip_servers", IsDefaultCollection = false)]
        public ServerCollection SipServers
        {
            get { return (ServerCollection)this["sip_servers"]; }
        }
    }

    /// <summary>
    /// Entries are written as "add" elements inside "sip_servers".
    /// </summary>
    [ConfigurationCollection(typeof(ServerElement), AddItemName = "add", CollectionType = ConfigurationElementCollectionType.BasicMap)]
    public class ServerCollection : ConfigurationElementCollection
    {
        protected override ConfigurationElement CreateNewElement()
        {
            return new ServerElement();
        }

        /// <summary>
        /// Hostname is the collection key, so entries are told apart by host alone.
        /// </summary>
        protected override object GetElementKey(ConfigurationElement element)
        {
            return ((ServerElement)element).Hostname;
        }
    }

    public class ServerElement : ConfigurationElement
    {
        [ConfigurationProperty("hostname", IsRequired = true)]
        public string Hostname
        {
            get { return (string)this["hostname"]; }
            set { this["hostname"] = value; }
        }

        [ConfigurationProperty("port", IsRequired = true)]
        public int Port
        {
            get { return (int)this["port"]; }
            set { this["port"] = value; }
        }
    }
}
