/*
 * Pairs a SID string with its NT account name; Create translates the SID and falls back to the
 * name "Unknown" when translation throws, for example for a SID that does not map to an account.
 */
using System.Security.Principal;
using Newtonsoft.Json;

namespace AlviZo
{
    public class LogonResult
    {
        public LogonResult(string sid, string ntName)
        {
            Sid = sid;
            NTName = ntName;
        }

        [JsonProperty]
        public string Sid { get; private set; }
        [JsonProperty]
        public string NTName { get; private set; }

        public static LogonResult Create(SecurityIdentifier sid)
        {
            try
            {
                var account = sid.Translate(typeof(NTAccount)) as NTAccount;
                return new LogonResult(sid.Value, account.Value);
            }
            catch
            {
                return new LogonResult(sid.Value, "Unknown");
            }
        }
    }
}
