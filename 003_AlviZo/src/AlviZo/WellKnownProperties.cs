/*
 * Holds the LDAP attribute names that the readers and the picker request; DisplayName holds the
 * name attribute, not displayName.
 */
namespace AlviZo
{
    public static class WellKnownProperties
    {
        public const string Category = "objectCategory";
        public const string CommonName = "cn";
        public const string Guid = "objectGUID";
        public const string DisplayName = "name";
        public const string DistinguishedName = "distinguishedName";
        public const string Member = "member";
        public const string SAMAccount = "sAMAccountName";
        public const string Sid = "objectSid";
    }
}
