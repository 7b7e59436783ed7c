using System.Security.Principal;

using Newtonsoft.Json;

namespace AlviZo
{
    /// <summary>
    /// structure returned by the call VerifyPasswordAndGetInfo
    /// </summary>
    public class LogonResult
    {
        public LogonResult(string sid, string ntName)
        {
            this.Sid = sid;
            this.NTName = ntName;
        }
        [JsonProperty] public string Sid { get; private set; }
        [JsonProperty] public string NTName { get; private set; }

        /// <summary>
        /// try to create a logon result object
        /// </summary>
        /// <param name="sid">used to crate the logon result </param>
        /// <returns>a logon result, failing the NT name is set to unknown</returns>
        public static LogonResult Create(SecurityIdentifier sid)
        {
            try
            {
                // Translation can fail, e.g. for a SID that cannot be resolved; the SID is then
                // kept and the name becomes "Unknown".
                var name = (NTAccount)sid.Translate(typeof(NTAccount));
                return new LogonResult(sid.Value, name.Value);
            }
            catch
            {
                return new LogonResult(sid.Value, "Unknown");
            }
        }
    }
}
