/*
 * Reads typed attribute values from two directory collections: PropertyCollection from a
 * DirectoryEntry and ResultPropertyCollection from a search result. Missing or mistyped attributes
 * yield empty strings or arrays instead of null. The Is* methods test whether the matching As*
 * call would find real data. The Get* helpers bind the As* readers to names in
 * WellKnownProperties. In ResultPropertyCollection, the single-value readers demand exactly one
 * value.
 */
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace AlviZo
{
    public static class PropertyCollectionExtensions
    {
        /// <summary>
        /// True only for a single string value, since several values make Value an object array.
        /// </summary>
        public static bool IsString(this PropertyCollection props, string name) { 
            return props.Contains(name) && (props[name].Value is string);
        }
        /// <summary>
        /// A missing attribute and a non-string or multi-valued one all give an empty string, so
        /// callers need IsString to tell them apart.
        /// </summary>
        public static string AsString(this PropertyCollection props, string name) { 
            return props.Contains(name) ?
                 props[name].Value as string ?? string.Empty :
                 string.Empty;
        }
        // The values are read one by one: Value holds an object[] for several values and the value
        // itself for one.
        public static bool IsStringArray(this PropertyCollection props, string name) { 
            return props.Contains(name) && props[name].Count >= 1 && (props[name][0] is string);
        }
        /// <summary>
        /// OfType keeps only string values and drops others; a single value yields a one-element
        /// array.
        /// </summary>
        public static string[] AsStringArray(this PropertyCollection props, string name) {
            return props.Contains(name) ?
                props[name].OfType<string>().ToArray() :
                new string[0];
        }
        public static bool IsByteArray(this PropertyCollection props, string name) {
            return props.Contains(name) && (props[name].Value is byte[]);
        }
        public static byte[] AsByteArray(this PropertyCollection props, string name) {
            return props.Contains(name) ?
                props[name].Value as byte[] ?? new byte[0] :
                new byte[0];
        }

        public static string GetDisplayName(this PropertyCollection props) { return props.AsString(WellKnownProperties.DisplayName); }
        public static string GetDistinguishedName(this PropertyCollection props) { return props.AsString(WellKnownProperties.DistinguishedName); }
        public static string GetSAMAccount(this PropertyCollection props) { return props.AsString(WellKnownProperties.SAMAccount); }

        /// <summary>
        /// Parses objectSid from offset 0. A missing attribute gives an empty array, so
        /// construction throws, which TryCreate catches.
        /// </summary>
        public static SecurityIdentifier GetSid(this PropertyCollection props) { return new SecurityIdentifier(props.AsByteArray(WellKnownProperties.Sid), 0);  }
    }

    public static class ResultPropertyCollectionExtensions
    {
        public static bool IsString(this ResultPropertyCollection props, string name)
        {
            return props.Contains(name) && props[name].Count == 1 && (props[name][0] is string);
        }
        /// <summary>
        /// Returns a value only when the attribute holds exactly one entry. A member attribute with
        /// three DNs gives an empty string here, while AsStringArray returns all three.
        /// </summary>
        public static string AsString(this ResultPropertyCollection props, string name)
        {
            if (!props.Contains(name))
                return string.Empty;
            var result = props[name];
            if (result.Count != 1)
                return string.Empty;
            return result[0] as string ?? string.Empty;
        }
        public static bool IsStringArray(this ResultPropertyCollection props, string name)
        {
            return props.Contains(name) && props[name].Count >= 1 && (props[name][0] is string);
        }
        public static string[] AsStringArray(this ResultPropertyCollection props, string name)
        {
            if (!props.Contains(name))
                return new string[] { };
            var result = props[name];
            if (result.Count == 0)
                return new string[] { };
            return result.OfType<string>().ToArray();
        }
        public static bool IsByteArray(this ResultPropertyCollection props, string name)
        {
            return props.Contains(name) && props[name].Count == 1 && (props[name][0] is byte[]);
        }
        /// <summary>
        /// Zero or several values give an empty array, as does a single value that is not a byte
        /// array.
        /// </summary>
        public static byte[] AsByteArray(this ResultPropertyCollection props, string name)
        {
            if (!props.Contains(name))
                return new byte[] { };
            var result = props[name];
            if (result.Count != 1)
                return new byte[] { };
            return result[0] as byte[] ?? new byte[0];
        }
        public static string GetCommonName(this ResultPropertyCollection props) { return props.AsString(WellKnownProperties.CommonName); }
        public static string GetDisplayName(this ResultPropertyCollection props) { return props.AsString(WellKnownProperties.DisplayName); }
        public static string GetDistinguishedName(this ResultPropertyCollection props) { return props.AsString(WellKnownProperties.DistinguishedName); }
        public static SecurityIdentifier GetSid(this ResultPropertyCollection props) { return new SecurityIdentifier(props.AsByteArray(WellKnownProperties.Sid), 0); }
    }
}
