/*
 * Pins down the directory-object rules as plain examples that need no domain. The examples cover
 * which fields JSON leaves out, when two directory objects count as equal, how a category or a
 * user name is split up, how raw property values are classified and read as text, and how GUID or
 * SID wrapping and group-list matching behave.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using AlviZo;
using Newtonsoft.Json;
using Xunit;

namespace ZendeNia.Tests
{
    public class DirectoryRulesTests
    {
        [Fact]
        public void ADObjectJsonLeavesOutEmptyFieldsAndReadsBack()
        {
            var full = new ADObject("CN=Bob,DC=corp,DC=local", "<GUID=1>", "S-1-5-21-1", "Bob", "bob", ADObject.ObjectType.User);
            // Fields appear in the order DN, GUID, SID, Name, LoginName, Type, and Type is written
            // as its number, so User is 1.
            Assert.Equal("{\"DN\":\"CN=Bob,DC=corp,DC=local\",\"GUID\":\"<GUID=1>\",\"SID\":\"S-1-5-21-1\",\"Name\":\"Bob\",\"LoginName\":\"bob\",\"Type\":1}", full.ToJson());
            // Empty strings and nulls are both dropped and Type is always kept, so the group keeps
            // only SID and Type 2, and a default object gives just Type 0.
            Assert.Equal("[{\"SID\":\"S-1-5-21-2\",\"Type\":2},{\"Type\":0}]",
                ADObject.ToJson(new[] { new ADObject("", null, "S-1-5-21-2", "", null, ADObject.ObjectType.Group), new ADObject() }));

            // Wrapping the single object in brackets lets it be read back through the list form
            // used for arrays.
            var back = JsonConvert.DeserializeObject<List<ADObject>>("[" + full.ToJson() + "]")[0];
            Assert.Equal("bob", back.LoginName);
            // SetType returns an object carrying OU, while the next check shows that back itself
            // still holds User.
            Assert.Equal(ADObject.ObjectType.OU, back.SetType(ADObject.ObjectType.OU).Type);
            Assert.Equal(ADObject.ObjectType.User, back.Type);
        }

        [Fact]
        public void ADObjectsAreEqualByGuidOrSid()
        {
            var bob = new ADObject("", "<GUID=1>", "S-1-5-21-1", "", "", ADObject.ObjectType.User);
            // Same GUID with different SIDs is equal through the == operator.
            Assert.True(bob == new ADObject("", "<GUID=1>", "S-1-5-21-9", "", "", ADObject.ObjectType.User));
            // Same SID with different GUIDs is equal through Equals.
            Assert.True(bob.Equals(new ADObject("", "<GUID=9>", "S-1-5-21-1", "", "", ADObject.ObjectType.User)));
            // When both GUID and SID differ, != holds.
            Assert.True(bob != new ADObject("", "<GUID=9>", "S-1-5-21-9", "", "", ADObject.ObjectType.User));
            Assert.False(bob.Equals((object)null));
            // With null GUIDs, the SIDs alone decide, and these two differ.
            Assert.True(new ADObject("", null, "S-1-5-21-7-2200", "", "", ADObject.ObjectType.User) != new ADObject("", null, "S-1-5-21-7-1105", "", "", ADObject.ObjectType.Group));
            // The set keeps one element, so a group built from the same SID as the user has an
            // equal hash code and compares equal to it even though its type differs.
            Assert.Single(new HashSet<ADObject> { bob, ADObject.CreateGroup(new SecurityIdentifier("S-1-5-21-1")) });
        }

        [Theory]
        [InlineData("CN=Person,CN=Schema,CN=Configuration,DC=corp,DC=local", ADObject.ObjectType.User)]
        [InlineData("cn=group,CN=Schema,DC=corp", ADObject.ObjectType.Group)]
        [InlineData("CN=Organizational-Unit,CN=Schema,DC=corp", ADObject.ObjectType.OU)]
        [InlineData("CN=Computer,CN=Schema,DC=corp", ADObject.ObjectType.Unknown)]
        public void ObjectTypeIsResolvedFromTheCategory(string category, ADObject.ObjectType type)
        {
            // Person, group in any letter case, and Organizational-Unit map to User, Group and OU.
            // Any other category, such as Computer, gives Unknown.
            Assert.Equal(type, ADObject.ResolveType(category));
        }

        [Theory]
        [InlineData("bob@corp.local", "bob", "corp.local")]
        [InlineData("CORP\\bob", "bob", "CORP")]
        [InlineData("bob", "bob", null)]
        [InlineData("a@b@c", "a@b@c", null)]
        [InlineData("a\\b\\c", "a\\b\\c", null)]
        public void PureUserNameIsSplitFromItsDomain(string user, string name, string domain)
        {
            Assert.Equal(name, ADUtils.ExtractPureUserName(user, out string found));
            Assert.Equal(domain, found);
        }

        [Fact]
        public void PropertyValuesAreClassifiedAndReadAsText()
        {
            Assert.Equal(ADUtils.PropertyType.Null, ADUtils.GetPropertyType(null));
            // A string shaped like a distinguished name is a Link, and any other string is a
            // String.
            Assert.Equal(ADUtils.PropertyType.Link, ADUtils.GetPropertyType("CN=Bob,OU=Staff,DC=corp,DC=local"));
            Assert.Equal(ADUtils.PropertyType.String, ADUtils.GetPropertyType("Bob"));
            Assert.Equal(ADUtils.PropertyType.Byte, ADUtils.GetPropertyType(new byte[] { 1 }));
            // An empty array already counts as a LinkList. An array holding a DN-shaped string is
            // a LinkList even with a non-string beside it, while an array of plain strings is a
            // List.
            Assert.Equal(ADUtils.PropertyType.LinkList, ADUtils.GetPropertyType(new object[0]));
            Assert.Equal(ADUtils.PropertyType.LinkList, ADUtils.GetPropertyType(new object[] { "CN=A,DC=corp", 5 }));
            Assert.Equal(ADUtils.PropertyType.List, ADUtils.GetPropertyType(new object[] { "plain" }));
            Assert.Equal(ADUtils.PropertyType.Date, ADUtils.GetPropertyType(DateTime.Now));
            Assert.Equal(ADUtils.PropertyType.Unknown, ADUtils.GetPropertyType(5));

            // Null, an empty array and a non-string value such as 5 all read as "", and a string
            // array reads as its first element.
            Assert.Equal("", ADUtils.GetPropertyAsString(null));
            Assert.Equal("Bob", ADUtils.GetPropertyAsString("Bob"));
            Assert.Equal("first", ADUtils.GetPropertyAsString(new[] { "first", "second" }));
            Assert.Equal("", ADUtils.GetPropertyAsString(new string[0]));
            Assert.Equal("", ADUtils.GetPropertyAsString(5));
        }

        [Fact]
        public void WrappingGuidsAndSidsIsIdempotentAndListsFitByMembership()
        {
            // Wrapping adds the <GUID=...> or <SID=...> form once, and an already wrapped value is
            // returned unchanged.
            Assert.Equal("<GUID=1>", ADUtils.WrapGuid("1"));
            Assert.Equal("<GUID=1>", ADUtils.WrapGuid(ADUtils.WrapGuid("1")));
            Assert.Equal("<SID=S-1-5-32-544>", ADUtils.WrapSid("S-1-5-32-544"));
            Assert.Equal("<SID=S-1-5-32-544>", ADUtils.WrapSid(ADUtils.WrapSid("S-1-5-32-544")));

            var groups = new List<ADObject> { new ADObject("", "<GUID=1>", "S-1-5-21-1", "", "", ADObject.ObjectType.Group) };
            // The lists fit on the shared SID S-1-5-21-1 even though the GUIDs differ, matching
            // the equality rule above.
            Assert.True(ADUtils.UserFitsADList(groups, new List<ADObject> { new ADObject("", "<GUID=2>", "S-1-5-21-1", "", "", ADObject.ObjectType.Group) }));
            Assert.False(ADUtils.UserFitsADList(groups, new List<ADObject> { new ADObject("", "<GUID=2>", "S-1-5-21-2", "", "", ADObject.ObjectType.Group) }));
            // A user with no groups never fits, even against a non-empty list.
            Assert.False(ADUtils.UserFitsADList(new List<ADObject>(), groups));
        }
    }
}
