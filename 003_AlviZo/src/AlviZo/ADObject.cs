/*
 * Represents a directory user, group or organizational unit by DN, GUID, SID, name and login name.
 * Instances are built from a DirectoryEntry, from a Windows identity or by the picker conversion
 * in the exports layer. All setters are private, so SetType returns a changed copy rather than
 * altering the object. The operators, both Equals overloads and the hash all rest on AreEqual's
 * GUID-or-SID rule. ToJson serializes through Write, which skips empty fields, and Json.NET can
 * read the same shape back.
 */
using System;
using System.DirectoryServices;
using System.Security.Principal;
using System.IO;
using System.Text;
using System.Collections.Generic;

using Newtonsoft.Json;

namespace AlviZo
{
    public class ADObject : IEquatable<ADObject>
    {
        public enum ObjectType
        {
            Unknown,
            User,
            Group,
            OU
        }
        public ADObject()
        {
            this.Type = ADObject.ObjectType.Unknown;
        }

        /// <summary>
        /// Stores the values as given, without checks; the picker conversion passes empty strings
        /// rather than null for missing text.
        /// </summary>
        public ADObject(string distinguishedName, string guid, string sid, string name, string loginName, ObjectType type)
        {
            this.DN = distinguishedName;
            this.GUID = guid;
            this.SID = sid;
            this.Name = name;
            this.LoginName = loginName;
            this.Type = type;
        }

        /// <summary>
        /// A shared non-empty GUID is enough even when the SIDs differ; otherwise a shared
        /// non-empty SID decides. Null equals only null, and two distinct objects that have neither
        /// a GUID nor a SID are never equal.
        /// </summary>
        static bool AreEqual(ADObject lhs, ADObject rhs)
        {
            if (Object.ReferenceEquals(lhs, rhs))
                return true;
            if (Object.ReferenceEquals(lhs, null) || Object.ReferenceEquals(rhs, null))
                return false;
            // I don't allow errors here
             bool result = !string.IsNullOrEmpty(lhs.GUID) && lhs.GUID == rhs.GUID;
            result = result || (!string.IsNullOrEmpty(lhs.SID) && lhs.SID == rhs.SID);
            return result;
        }

        /// <summary>
        /// Writes one JSON object onto a writer the caller has already opened, so both ToJson
        /// overloads share it. Null or empty text fields are left out, but Type is always written;
        /// a group holding only a SID yields an object with just the SID and Type properties.
        /// </summary>
        static void Write(JsonWriter writer, ADObject entity)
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

        /// <summary>
        /// JsonProperty lets Json.NET assign these private setters when UserFitsADList deserializes
        /// lists of ADObject.
        /// </summary>
        [JsonProperty] public string DN { get; private set; }
        [JsonProperty] public string GUID { get; private set; }
        [JsonProperty] public string SID { get; private set; }
        [JsonProperty] public string Name { get; private set; }
        [JsonProperty] public string LoginName { get; private set; }
        [JsonProperty] public ObjectType Type { get; private set; }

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
        /// <summary>
        /// The == check below goes through the overloaded operator and so through AreEqual, whose
        /// reference checks settle the null case.
        /// </summary>
        public override bool Equals(object o)
        {
            var other = o as ADObject;
            if (other == null)
                return false;
            else
                return AreEqual(this, other);
        }

        /// <summary>
        /// A SID that cannot be built is caught on its own and left null, so entries without a
        /// readable objectSid still succeed. Any other exception returns false, with result still
        /// pointing at the partly filled object. A missing objectCategory reads as an empty string,
        /// which ResolveType maps to Unknown.
        /// </summary>
        public static bool TryCreate(DirectoryEntry entry, out ADObject result)
        {
            result = new ADObject();
            try
            {
                result.DN = entry.Properties.GetDistinguishedName();
                result.Name = entry.Properties.GetDisplayName();
                result.GUID = entry.NativeGuid;
                result.LoginName = entry.Properties.GetSAMAccount();
                try
                {
                    var identity = entry.Properties.GetSid();
                    result.SID = identity.ToString();
                }
                catch
                {
                    result.SID = null;
                }
                var category = entry.Properties.AsString(WellKnownProperties.Category);
                result.Type = ResolveType(category);
                return true;
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Only SID and Type are set, so this object can match a directory-loaded one only through
        /// equal SID strings.
        /// </summary>
        public static ADObject Create(WindowsIdentity identity)
        {
            var result = new ADObject();
            result.SID = identity.User.ToString();
            result.Type = ADObject.ObjectType.User;
            return result;
        }
        public static ADObject CreateGroup(IdentityReference identity)
        {
            var result = new ADObject();
            result.SID = identity.ToString();
            result.Type = ADObject.ObjectType.Group;
            return result;
        }
        /// <summary>
        /// No SID or login name is read here, unlike TryCreate, so this object can equal others
        /// only through its GUID.
        /// </summary>
        public static ADObject CreateUser(DirectoryEntry entry)
        {
            var result = new ADObject();
            result.Name = entry.Properties.GetDisplayName();
            result.GUID = entry.NativeGuid;
            result.DN = entry.Properties.GetDistinguishedName();
            result.Type = ADObject.ObjectType.User;
            return result;
        }

        /// <summary>
        /// The original is left unchanged, which keeps instances usable as values in lists and
        /// comparisons.
        /// </summary>
        public ADObject SetType(ObjectType type)
        {
            var result = new ADObject();
            result.DN = this.DN;
            result.GUID = this.GUID;
            result.SID = this.SID;
            result.Name = this.Name;
            result.LoginName = this.LoginName;
            result.Type = type;
            return result;
        }

        public static ObjectType ResolveType(string category)
        {
            // (...objecCategory=CN=Person...) a user
            // (...objecCategory=CN=Group..) a group
            // (...objecCategory=CN=Organizational-Unit...) an OU
            if (category.IndexOf("CN=Person", StringComparison.OrdinalIgnoreCase) != -1)
                return ObjectType.User;
            // Checks run in order, ignoring case, and the first substring found decides. A
            // category containing none of the three gives Unknown, and a null category throws.
            if (category.IndexOf("CN=Group", StringComparison.OrdinalIgnoreCase) != -1)
                return ObjectType.Group;
            if (category.IndexOf("CN=Organizational-Unit", StringComparison.OrdinalIgnoreCase) != -1)
                return ObjectType.OU;
            return ObjectType.Unknown;
        }

        /// <summary>
        /// Both writers are disposed before the builder is read, which flushes the JSON text into
        /// it.
        /// </summary>
        public string ToJson()
        {
            var builder = new StringBuilder();
            using (var sw = new StringWriter(builder))
            {
                using (var writer = new JsonTextWriter(sw))
                {
                    ADObject.Write(writer, this);
                }
            }
            return builder.ToString();
        }
        /// <summary>
        /// Produces a JSON array with one object per entity through Write; an empty sequence gives
        /// [].
        /// </summary>
        public static string ToJson(IEnumerable<ADObject> entities)
        {
            var builder = new StringBuilder();
            using (var sw = new StringWriter(builder))
            {
                using (var writer = new JsonTextWriter(sw))
                {
                    writer.WriteStartArray();
                    foreach (var entity in entities)
                        ADObject.Write(writer, entity);
                    writer.WriteEndArray();
                }
            }
            return builder.ToString();
        }

        public bool Equals(ADObject other)
        {
            return AreEqual(this, other);
        }
    }
}
