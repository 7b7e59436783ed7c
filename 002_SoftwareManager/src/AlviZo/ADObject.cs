/*
 * Represents a directory user, group or organizational unit by distinguished name, GUID, SID,
 * display name and login name. It is built either from a DirectoryEntry, read through the
 * PropertyCollection extension helpers, or from a Windows identity that supplies only a SID. Two
 * instances are equal when their non-empty GUIDs match or their non-empty SIDs match, so an object
 * built from a token can equal one read from the directory. Setters are private, so values change
 * only through the factories here, and SetType hands back a copy. ToJson writes one object or an
 * array, leaving out empty strings and always writing Type.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.IO;
using System.Security.Principal;
using System.Text;
using Newtonsoft.Json;

namespace AlviZo
{
    public class ADObject : IEquatable<ADObject>
    {
        /// <summary>
        /// Leaves every string null and Type Unknown; TryCreate starts from this state.
        /// </summary>
        public ADObject()
        {
            Type = ObjectType.Unknown;
        }

        public ADObject(string distinguishedName, string guid, string sid, string name, string loginName, ObjectType type)
        {
            DN = distinguishedName;
            GUID = guid;
            SID = sid;
            Name = name;
            LoginName = loginName;
            Type = type;
        }

        /// <summary>
        /// JsonProperty lets Json.NET fill these private setters when deserializing; the ToJson
        /// methods below write fields by hand instead.
        /// </summary>
        [JsonProperty]
        public string DN { get; private set; }
        [JsonProperty]
        public string GUID { get; private set; }
        [JsonProperty]
        public string SID { get; private set; }
        [JsonProperty]
        public string Name { get; private set; }
        [JsonProperty]
        public string LoginName { get; private set; }
        [JsonProperty]
        public ObjectType Type { get; private set; }

        public static bool operator ==(ADObject x, ADObject y)
        {
            return AreEqual(x, y);
        }

        public static bool operator !=(ADObject x, ADObject y)
        {
            return !AreEqual(x, y);
        }

        public override int GetHashCode()
        {
            // Objects are equal by GUID or by SID, and either may be missing, so no field can be
            // hashed without two equal objects hashing differently.
            return 0;
        }

        public override bool Equals(object o)
        {
            var rhs = o as ADObject;
            if (ReferenceEquals(rhs, null))
                return false;

            return AreEqual(this, rhs);
        }

        /// <summary>
        /// Order of checks: same reference (including both null) is equal, one null is not, then
        /// identifiers. Objects with no GUID and no SID equal nothing but themselves. Example: one
        /// object with only a GUID and another with only a SID share no field, so they compare
        /// unequal even if they name the same account.
        /// </summary>
        private static bool AreEqual(ADObject lhs, ADObject rhs)
        {
            if (ReferenceEquals(lhs, rhs))
                return true;

            if (ReferenceEquals(lhs, null) ||
                ReferenceEquals(rhs, null))
                return false;

            // The emptiness test keeps two objects whose GUIDs are both null or empty from
            // matching; a non-empty left GUID that matches implies the right one is non-empty too,
            // so the test is symmetric.
            bool result = !string.IsNullOrEmpty(lhs.GUID) && lhs.GUID == rhs.GUID;
            result |= !string.IsNullOrEmpty(lhs.SID) && lhs.SID == rhs.SID;

            return result;
        }

        /// <summary>
        /// Returns false if reading DN, name, GUID, login name or category throws; result then
        /// keeps whatever fields were set before the failure, and Type stays Unknown.
        /// </summary>
        public static bool TryCreate(DirectoryEntry entry, out ADObject result)
        {
            result = new ADObject(); // Default for the error return case
            try
            {
                result.DN = entry.Properties.GetDistinguishedName();
                result.Name = entry.Properties.GetDisplayName();
                result.GUID = entry.NativeGuid;
                result.LoginName = entry.Properties.GetSAMAccount();
                // A SID failure is handled on its own: the object is still returned with SID null
                // and can then match others only by GUID.
                try
                {
                    var sid = entry.Properties.GetSid();
                    result.SID = sid.ToString();
                }
                catch
                {
                    result.SID = null;
                }

                // AsString gives an empty string for a missing category, which ResolveType maps to
                // Unknown.
                string category = entry.Properties.AsString("objectCategory");
                result.Type = ResolveType(category);

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Only SID and Type are set, so this object matches directory objects solely by SID.
        /// </summary>
        public static ADObject Create(WindowsIdentity identity)
        {
            var adObject = new ADObject();
            adObject.SID = identity.User.ToString();
            adObject.Type = ObjectType.User;
            return adObject;
        }

        /// <summary>
        /// The identity's ToString is stored as the SID; matching against directory objects works
        /// only when that string is in SID form.
        /// </summary>
        public static ADObject CreateGroup(IdentityReference identity)
        {
            var adObject = new ADObject();
            adObject.SID = identity.ToString();
            adObject.Type = ObjectType.Group;
            return adObject;
        }

        /// <summary>
        /// No SID or login name is read here, so equality with this object depends on the GUID
        /// alone.
        /// </summary>
        public static ADObject CreateUser(DirectoryEntry entry)
        {
            var adObject = new ADObject();
            adObject.Name = entry.Properties.GetDisplayName();
            adObject.GUID = entry.NativeGuid;
            adObject.DN = entry.Properties.GetDistinguishedName();
            adObject.Type = ObjectType.User;
            return adObject;
        }

        /// <summary>
        /// Returns a new instance with every field copied and only Type replaced; the original is
        /// left unchanged.
        /// </summary>
        public ADObject SetType(ObjectType type)
        {
            var result = new ADObject();
            result.DN = DN;
            result.GUID = GUID;
            result.SID = SID;
            result.Name = Name;
            result.LoginName = LoginName;
            result.Type = type;
            return result;
        }

        public enum ObjectType
        {
            Unknown = 0,
            User,
            Group,
            OU
        };

        /// <summary>
        /// Substring search, ignoring case, tried in the order Person, Group, Organizational-Unit;
        /// the first hit wins. Example: "CN=Person,CN=Schema,CN=Configuration,DC=corp" gives User.
        /// category must not be null.
        /// </summary>
        public static ADObject.ObjectType ResolveType(string category)
        {
            if (category.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return ADObject.ObjectType.User;
            }
            else if (category.IndexOf("CN=Group", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return ADObject.ObjectType.Group;
            }
            else if (category.IndexOf("CN=Organizational-Unit", StringComparison.OrdinalIgnoreCase) != -1)
            {
                return ADObject.ObjectType.OU;
            }

            // Any other category is reported as "Unknown".
            return ObjectType.Unknown;
        }

        public string ToJson()
        {
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            using (JsonTextWriter writer = new JsonTextWriter(sw))
            {
                Write(writer, this);
            }
            return sb.ToString();
        }

        /// <summary>
        /// An empty sequence yields "[]"; each element is written the same way as the single-object
        /// ToJson.
        /// </summary>
        public static string ToJson(IEnumerable<ADObject> entities)
        {
            StringBuilder sb = new StringBuilder();
            using (StringWriter sw = new StringWriter(sb))
            using (JsonTextWriter writer = new JsonTextWriter(sw))
            {
                writer.WriteStartArray();
                foreach (var entity in entities)
                {
                    Write(writer, entity);
                }
                writer.WriteEndArray();
            }
            return sb.ToString();
        }

        /// <summary>
        /// Empty or null strings are left out of the output, while Type is always written, so an
        /// empty object still serializes as {"Type":…}.
        /// </summary>
        private static void Write(JsonWriter writer, ADObject entity)
        {
            writer.WriteStartObject();
            if (!string.IsNullOrEmpty(entity.DN))
            {
                writer.WritePropertyName("DN");
                writer.WriteValue(entity.DN);
            }
            if (!string.IsNullOrEmpty(entity.GUID))
            {
                writer.WritePropertyName("GUID");
                writer.WriteValue(entity.GUID);
            }
            if (!string.IsNullOrEmpty(entity.SID))
            {
                writer.WritePropertyName("SID");
                writer.WriteValue(entity.SID);
            }
            if (!string.IsNullOrEmpty(entity.Name))
            {
                writer.WritePropertyName("Name");
                writer.WriteValue(entity.Name);
            }
            if (!string.IsNullOrEmpty(entity.LoginName))
            {
                writer.WritePropertyName("LoginName");
                writer.WriteValue(entity.LoginName);
            }
            writer.WritePropertyName("Type");
            writer.WriteValue(entity.Type);
            writer.WriteEndObject();
        }

        public bool Equals(ADObject other)
        {
            return AreEqual(this, other);
        }
    }
}
