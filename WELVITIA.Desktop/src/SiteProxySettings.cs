/*
 * Carries a url, user name and password as plain public string fields.
 */
using System.Windows.Forms;
using System.Runtime.Serialization.Json;

namespace PrinoTix
{
    sealed public class SiteProxySettings
    {
        public SiteProxySettings()
        {}
        
        /// <summary>
        /// All three fields stay null until a caller assigns them.
        /// </summary>
        public string url;
        public string user;
        public string password;
    }
}
