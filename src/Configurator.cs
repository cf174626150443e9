using System.Collections.Specialized;
using System.Configuration;

namespace LANRITOR.Common.Configuration
{
    /// <summary>
    /// Reads keys from the name/value sections of the application configuration file.
    /// </summary>
    public class Configurator
    {
        /// <summary>
        /// Returns null when the section or the key is missing.
        /// </summary>
        public string GetKey(string section, string key)
        {
            NameValueCollection values = ConfigurationManager.GetSection(section) as NameValueCollection;
            if (values == null)
            {
                return null;
            }
            return values[key];
        }
    }
}
