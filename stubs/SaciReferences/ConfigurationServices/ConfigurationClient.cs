// Replaces the SACI platform's configuration service client (SaciReferences.ConfigurationServices): answers each value from AppSettings.
using System.Configuration;

namespace SaciReferences.ConfigurationServices
{
    public class ConfigurationClient
    {
        public string GetValue(string application, string section, string key)
        {
            return ConfigurationManager.AppSettings[key];
        }
    }
}
