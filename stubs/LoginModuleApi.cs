// Stand-in for the API of the native host program that loads the ZendeNia plug-in (LoginModuleApi),
// which cannot be had. It holds only the members the plug-in uses: entity ids and the
// directory source (domain) they come from.
using System.Linq;

namespace LoginModuleApi
{
    public class ExtEntityId
    {
        public ExtEntityId(string value)
        {
            Value = value;
        }

        public string Value { get; }
    }

    public class ExternalSource
    {
        public ExternalSource(string value)
        {
            Value = value;
        }

        public string Value { get; }

        // The domain named by the DC= parts, e.g. "CN=Bob,OU=Staff,DC=corp,DC=local" gives "corp.local".
        public static ExternalSource FromDistinguishedName(string dn)
        {
            var parts = (dn ?? string.Empty).Split(',')
                .Select(p => p.Trim())
                .Where(p => p.StartsWith("DC=", System.StringComparison.OrdinalIgnoreCase))
                .Select(p => p.Substring(3));
            return new ExternalSource(string.Join(".", parts));
        }
    }

    public class ExternalEntityId
    {
        public ExternalEntityId(ExtEntityId id, ExternalSource source)
        {
            Id = id;
        }

        public ExtEntityId Id { get; }
    }
}
