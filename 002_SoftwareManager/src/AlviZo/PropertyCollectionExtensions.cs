/*
 * Reads typed values from a DirectoryEntry's property collection without throwing for absent
 * attributes: a missing or wrongly typed value becomes an empty string or empty array. The named
 * getters wrap the fixed attribute names that ADObject.TryCreate reads. Only GetSid can throw,
 * because it builds a SecurityIdentifier from whatever bytes come back.
 */
using System;
using System.DirectoryServices;
using System.Linq;
using System.Security.Principal;

namespace AlviZo
{
    public static class PropertyCollectionExtensions
    {
        public static bool IsString(this PropertyCollection props, string name)
        {
            // Value returns an object[] for a multi-valued attribute, so such an attribute is not
            // treated as a string here.
            return props.Contains(name) && (props[name].Value as string != null);
        }

        /// <summary>
        /// An absent attribute and a non-string value both give an empty string, so callers cannot
        /// tell them apart.
        /// </summary>
        public static string AsString(this PropertyCollection props, string name)
        {
            if (!props.Contains(name))
                return string.Empty;

            var str = props[name].Value as string;
            return str ?? string.Empty;
        }

        public static bool IsStringArray(this PropertyCollection props, string name)
        {
            // The values are read one by one: Value holds an object[] for several values and the
            // value itself for one.
            return props.Contains(name) && props[name].Count >= 1 && props[name][0] is string;
        }

        /// <summary>
        /// OfType keeps the string values and silently drops any others.
        /// </summary>
        public static string[] AsStringArray(this PropertyCollection props, string name)
        {
            if (!props.Contains(name))
                return new string[0];

            return props[name].OfType<string>().ToArray();
        }

        public static bool IsByteArray(this PropertyCollection props, string name)
        {
            return props.Contains(name) && props[name].Value as byte[] != null;
        }

        public static byte[] AsByteArray(this PropertyCollection props, string name)
        {
            if (!props.Contains(name))
                return new byte[0];

            var bytes = props[name].Value as byte[];
            return bytes ?? new byte[0];
        }

        public static string GetDisplayName(this PropertyCollection props)
        {
            return props.AsString("name");
        }

        public static string GetDistinguishedName(this PropertyCollection props)
        {
            return props.AsString("distinguishedName");
        }

        public static string GetSAMAccount(this PropertyCollection props)
        {
            return props.AsString("sAMAccountName");
        }

        /// <summary>
        /// A missing objectSid yields an empty byte array, and building a SecurityIdentifier from
        /// it throws; ADObject.TryCreate catches that case.
        /// </summary>
        public static SecurityIdentifier GetSid(this PropertyCollection props)
        {
            return new SecurityIdentifier(props.AsByteArray("objectSid"), 0);
        }
    }
}
