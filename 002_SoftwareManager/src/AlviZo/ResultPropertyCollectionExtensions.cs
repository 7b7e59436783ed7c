/*
 * Reads typed values from a directory search result, where each attribute is a list of values. The
 * single-value readers require exactly one value and return an empty string or empty array for
 * zero or several. The array reader keeps all string values. The named getters fix the attribute
 * names. Nothing here throws for missing data except GetSid, which builds a SecurityIdentifier
 * from the bytes it gets.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace AlviZo
{
    public static class ResultPropertyCollectionExtensions
    {
        /// <summary>
        /// Unlike the DirectoryEntry version, a multi-valued attribute is rejected by the Count ==
        /// 1 test.
        /// </summary>
        public static bool IsString(this ResultPropertyCollection props, string name)
        {
            return props.Contains(name) && props[name].Count == 1 &&
                   props[name][0] as string != null;
        }
        /// <summary>
        /// Example: an attribute holding "a" and "b" returns an empty string, the same as a missing
        /// one.
        /// </summary>
        public static string AsString(this ResultPropertyCollection props,
                                       string name)
        {
            if (!props.Contains(name))
                return string.Empty;
            ResultPropertyValueCollection items = props[name];
            if (items.Count != 1)
                return string.Empty;

            var str = items[0] as string;
            return str ?? string.Empty;
        }

        public static bool IsStringArray(this ResultPropertyCollection props, string name)
        {
            return props.Contains(name) && props[name].Count >= 1 &&
                   props[name][0] as string != null;
        }

        /// <summary>
        /// Values that are not strings are dropped by OfType, so the result can be shorter than the
        /// attribute's value count.
        /// </summary>
        public static string[] AsStringArray(this ResultPropertyCollection props, string name)
        {
            if (!props.Contains(name))
                return new string[0];

            ResultPropertyValueCollection items = props[name];
            if (items.Count == 0)
                return new string[0];

            return items.OfType<string>().ToArray();
        }

        public static bool IsByteArray(this ResultPropertyCollection props, string name)
        {
            return props.Contains(name) && props[name].Count == 1 &&
                   props[name][0] as byte[] != null;
        }

        /// <summary>
        /// Returns an empty array unless there is exactly one value and it is a byte array.
        /// </summary>
        public static byte[] AsByteArray(this ResultPropertyCollection props, string name)
        {
            if (!props.Contains(name))
                return new byte[0];

            ResultPropertyValueCollection items = props[name];
            if (items.Count != 1)
                return new byte[0];

            var bytes = items[0] as byte[];
            return bytes ?? new byte[0];
        }

        public static string GetCommonName(this ResultPropertyCollection props)
        {
            return props.AsString("cn");
        }

        public static string GetDisplayName(this ResultPropertyCollection props)
        {
            return props.AsString("name");
        }

        public static string GetDistinguishedName(this ResultPropertyCollection props)
        {
            return props.AsString("distinguishedName");
        }

        /// <summary>
        /// Throws when objectSid is missing or multi-valued, since the empty array from AsByteArray
        /// is not a valid SID.
        /// </summary>
        public static SecurityIdentifier GetSid(this ResultPropertyCollection props)
        {
            return new SecurityIdentifier(props.AsByteArray("objectSid"), 0);
        }
    }
}
