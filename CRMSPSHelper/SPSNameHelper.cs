using System.Text.RegularExpressions;

namespace CRMSPSHelper
{
    public class SPSNameHelper
    {
        /// <summary>
        /// Replaces each character SharePoint refuses in a file name (~ " # % &amp; * : &lt; &gt; ? / \ { | }
        /// and control characters) with "_", and trims the dots and spaces it refuses at either end.
        /// </summary>
        public string GetSharePointFriendlyName(string name)
        {
            return Regex.Replace(name, "[~\"#%&*:<>?/\\\\{|}\\x00-\\x1f]", "_").Trim(' ', '.');
        }
    }
}
