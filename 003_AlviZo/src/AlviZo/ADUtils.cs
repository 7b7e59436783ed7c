using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using Newtonsoft.Json;
// ReSharper disable RedundantStringFormatCall
// ReSharper disable RedundantTernaryExpression
// ReSharper disable LoopCanBeConvertedToQuery
// ReSharper disable InconsistentNaming

namespace AlviZo
{
	public class ADUtils
	{
		/// <summary>
		/// Guards both _DC and s_currentUser. CurrentUser reads DC while already holding it, which
		/// works because C# locks are re-entrant on the same thread.
		/// </summary>
		private static readonly object s_lock = new object();
		/// <summary>
		/// Shared cache for CurrentUser and CurrentUserFast. It is never reset, so after the first
		/// read both properties return the same object.
		/// </summary>
		private static ADObject s_currentUser = null;

		/// <summary>
		/// Full exception text of the latest failure in GetDomainController, GetAllUsers or
		/// PerformSearch. A later success does not clear it.
		/// </summary>
		public static string LastError { get; private set; }
		/// <summary>
		/// Empty means no controller has been found yet. A failed discovery leaves it empty, so
		/// discovery is tried again on the next read of DC.
		/// </summary>
		private static string _DC = "";
		public static string DC
		{
			get
			{
				lock (s_lock)
				{
					if (string.IsNullOrEmpty(_DC))
					{
						if (!GetDomainController(out _DC))
							_DC = string.Empty;
					}
					return _DC;
				}
			}
		}

		/// <summary>
		/// Slow version to get current user without using their principalContext
		/// </summary>
		public static ADObject CurrentUser
		{
			get
			{
				lock (s_lock)
				{
					if (s_currentUser == null)
					{
						using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
						{
							// Binding by the <SID=...> form reads the user's own entry directly,
							// with no search needed.
							string CurUserPath = "LDAP://" + DC + "/<SID=" + identity.User.ToString() + ">";
							try
							{
								using (DirectoryEntry search = new DirectoryEntry(CurUserPath))
								{
									// Falls back to an object built from the Windows token when
									// the directory entry cannot be turned into an ADObject.
									if (!ADObject.TryCreate(search, out s_currentUser))
										s_currentUser = ADObject.Create(identity);
								}
							}
							catch
							{
								s_currentUser = ADObject.Create(identity);
							}
						}
					}
					return s_currentUser;
				}
			}
		}

		/// <summary>
		/// Fast version of current user attempting to avoid any access to AD.
		/// </summary>
		public static ADObject CurrentUserFast
		{
			get
			{
				lock (s_lock)
				{
					if (s_currentUser == null)
					{
						using (WindowsIdentity identity = WindowsIdentity.GetCurrent())
						{
							// Builds the user only from the local token, so nothing is read from
							// AD. If CurrentUser ran first, the AD-backed object is returned
							// instead.
							s_currentUser = ADObject.Create(identity);
						}
					}
					return s_currentUser;
				}
			}
		}

		private static bool IsDistinguishedName(string distinguishedName)
		{
			// "CN=Bob,OU=Staff,DC=corp,DC=local" matches: the CN and OU parts each end in a comma,
			// then at least one DC part must follow. "CN=Bob" alone fails because it has no DC
			// part.
			const string regex = "^((CN|OU)=[^,]+,)*(DC=[\\w-]+,?)+$";
			return Regex.IsMatch(distinguishedName, regex);
		}

		/// <summary>
		/// Replaces the five characters that are special in LDAP filters with a backslash and their
		/// two-digit hex code, so "a*b" becomes "a\2ab". A null or empty value is returned
		/// unchanged.
		/// </summary>
		private static string EscapeLdapFilterValue(string value)
		{
			if (string.IsNullOrEmpty(value))
				return value;

			var builder = new StringBuilder(value.Length);
			foreach (char c in value)
			{
				switch (c)
				{
					case '\\':
						builder.Append("\\5c");
						break;
					case '*':
						builder.Append("\\2a");
						break;
					case '(':
						builder.Append("\\28");
						break;
					case ')':
						builder.Append("\\29");
						break;
					case '\0':
						builder.Append("\\00");
						break;
					default:
						builder.Append(c);
						break;
				}
			}

			return builder.ToString();
		}

		public enum PropertyType
		{
			String,
			Date,
			Byte,
			Link,
			LinkList,
			List,
			Unknown,
			Null
		}

		public static PropertyType GetPropertyType(object x)
		{
			if (x == null)
				return PropertyType.Null;

			// A string that looks like a distinguished name counts as a link to another object.
			if (x is string s)
				return IsDistinguishedName(s) ? PropertyType.Link : PropertyType.String;

			if (x is byte[])
				return PropertyType.Byte;

			// An array is judged by its first element only, and an empty array is treated as a
			// link list.
			if (x is object[] os)
			{
				if (os.Length == 0)
					return PropertyType.LinkList;

				if (os[0] is string oss && IsDistinguishedName(oss))
					return PropertyType.LinkList;

				return PropertyType.List;
			}

			if (x is DateTime)
				return PropertyType.Date;

			return PropertyType.Unknown;
		}

		/// <summary>
		/// Only string and string[] yield text, and a string[] yields just its first element. Any
		/// other type, including object[], gives an empty string.
		/// </summary>
		public static string GetPropertyAsString(object x)
		{
			if (x == null)
				return string.Empty;

			if (x is string xs)
			{
				if (string.IsNullOrEmpty(xs))
					return string.Empty;

				return xs;
			}

			if (x is string[] xss)
			{
				if (!xss.Any())
					return string.Empty;

				return xss.First();
			}

			return string.Empty;
		}

		/// <summary>
		/// Wrapping is idempotent: "abc" becomes "&lt;GUID=abc&gt;", and an already wrapped
		/// "&lt;GUID=abc&gt;" is returned as is.
		/// </summary>
		public static string WrapGuid(string id)
		{
			if (id.StartsWith("<GUID=") && id.EndsWith(">"))
				return id;

			return "<GUID=" + id + ">";
		}

		public static string WrapSid(string sid)
		{
			if (sid.StartsWith("<SID=") && sid.EndsWith(">"))
				return sid;

			return "<SID=" + sid + ">";
		}

		/// <summary>
		/// Reading DC starts discovery if no controller is cached yet.
		/// </summary>
		public static bool DCFound()
		{
			return DC != "";
		}

		/// <summary>
		/// "bob@corp" gives "bob" with domain "corp", and "corp\bob" gives "bob" with domain
		/// "corp". The '@' form is checked first. A name with more than one '@' or '\' is returned
		/// whole, with a null domain.
		/// </summary>
		public static string ExtractPureUserName(string username, out string domain)
		{
			// extract basic username (may have domain in the form we know)
			string[] split = username.Split('@');

			if (split.Length == 2)
			{
				domain = split[1];
				return split[0];
			}

			split = username.Split('\\');
			if (split.Length == 2)
			{
				domain = split[0];
				return split[1];
			}

			domain = null;
			return username;
		}

		public static bool GetDomainController(out string DCName)
		{
			DCName = "";

			try
			{
				using (Domain computerDomain = Domain.GetComputerDomain())
				{
					// ForceRediscovery makes the locator look the controller up again instead of
					// reusing a cached answer.
					using (DomainController controller = computerDomain.FindDomainController(LocatorOptions.ForceRediscovery))
					{
						DCName = controller.Name;

						return true;
					}
				}
			}
			catch (Exception ex)
			{
				LastError = ex.ToString();
				return false;
			}
		}

		public static bool GetDistinguishedUserName(out string UserName)
		{
			try
			{
				// UserPrincipal.Current throws when the process does not run as a domain user.
				// That case is reported as false.
				UserName = UserPrincipal.Current.DistinguishedName;
			}
			catch
			{
				UserName = null;
			}

			if (UserName != null)
				return true;
			
			return false;
		}

		public static bool GetObject(ref ADObject OutObject, string ObjectName, string DCOverride = "")
		{
			if (string.IsNullOrEmpty(DCOverride))
				DCOverride = DC;

			if (string.IsNullOrEmpty(DCOverride))
				return false;

			// ObjectName goes straight after the slash, so it may be a DN or a wrapped SID or
			// GUID.
			string userstr = "LDAP://" + DCOverride + "/" + ObjectName;

			try
			{
				using (DirectoryEntry d = new DirectoryEntry(userstr))
				{
					return ADObject.TryCreate(d, out OutObject);
				}
			}
			catch
			{
				return false;
			}
		}

		public static bool GetObjectUsername(ref ADObject outObject, string username, string DCOverride = "")
		{
			try
			{
				Debug.WriteLine("Getting username " + username);
				// Translate the account name to its SID
				NTAccount account = new NTAccount(username);

				// Translate throws when the account name cannot be mapped. The catch below turns
				// that into false.
				SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

				// True only when the object behind the SID was found.
				return GetObject(ref outObject, WrapSid(sid.ToString()), DCOverride);
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Just a fancy way of determining which OU someone is currently in
		/// </summary>
		public static bool GetOUOfUser(ref ADObject OUOut, ADObject UserObject = null, string DCOverride = "")
		{
			if (string.IsNullOrEmpty(DCOverride))
				DCOverride = DC;

			if (string.IsNullOrEmpty(DCOverride))
				return false;

			if (UserObject == null)
				UserObject = CurrentUser;

			if (UserObject == null)
				return false;

			string searchstring = "LDAP://" + DCOverride + "/<SID=" + UserObject.SID + ">";

			// The "OU" returned is simply the parent container of the user's entry, and it is
			// typed as OU whatever it actually is.
			using (DirectoryEntry search = new DirectoryEntry(searchstring))
			using (DirectoryEntry parent = search.Parent)
			{
				// The OU is the parent container of the user entry.
				if (!ADObject.TryCreate(parent, out OUOut))
					return false;
				OUOut = OUOut.SetType(ADObject.ObjectType.OU);
			}
			return true;
		}

		public static bool GetAllOUs(ref List<ADObject> OUs, string DCOverride = "")
		{
			return PerformSearch(ref OUs, "(&(objectClass=organizationalUnit))", DCOverride);
		}

		public static ICollection<SecurityIdentifier> GetUserGroups(
			string userSid,
			string DCOverride = null)
		{
			if (string.IsNullOrEmpty(DCOverride))
				DCOverride = DC;

			if (string.IsNullOrEmpty(DCOverride))
				return new List<SecurityIdentifier>();

			var result = new List<SecurityIdentifier>();
			var path = "LDAP://" + DCOverride + "/" + WrapSid(userSid);
			using (var entry = new DirectoryEntry(path))
			{
				// tokenGroups is a constructed attribute, so it has to be requested explicitly. It
				// lists every group the account belongs to, nested ones included, as binary SIDs.
				// Any failure here propagates to the caller.
				entry.RefreshCache(new[] { "tokenGroups" });
				for (int i = 0; i < entry.Properties["tokenGroups"].Count; i++)
				{
					SecurityIdentifier sid = new SecurityIdentifier(
						(byte[])(entry.Properties["tokenGroups"][i]), 0);
					result.Add(sid);
				}
			}

			return result;
		}

		public static bool GetGroupMembership(
			ref List<ADObject> UserGroups,
			ADObject UserObject,
			string DCOverride = "",
			bool fastMode = false)
		{
			if (string.IsNullOrEmpty(DCOverride))
				DCOverride = DC;

			if (string.IsNullOrEmpty(DCOverride))
				return false;

			var allGroupsSids = new List<ADObject>();

			// For the current user, the groups come from the Windows logon token, so AD is not
			// queried for the list itself.
			if (UserObject == null || UserObject == CurrentUserFast)
			{
				using (WindowsIdentity Identity = WindowsIdentity.GetCurrent())
				{
					foreach (IdentityReference r in Identity.Groups)
					{
						allGroupsSids.Add(ADObject.CreateGroup(r));
					}
				}
			}
			else
			{
				try
				{
					var groupSids = GetUserGroups(UserObject.SID, DCOverride);
					allGroupsSids.AddRange(groupSids.Select(ADObject.CreateGroup));
				}
				catch
				{
					return false;
				}
			}

			// Fast mode returns the groups exactly as CreateGroup built them from their SIDs,
			// without binding to each group in AD.
			if (fastMode)
			{
				UserGroups.AddRange(allGroupsSids);
				return true;
			}

			// Now we munge that list
			foreach (ADObject group in allGroupsSids)
			{
				try
				{
					string groupPath = "LDAP://" + DCOverride + "/" + "<SID=" + group.SID + ">";

					// Now check sAMAccountName, This should finally verify it
					// Yes I know it's stupid that we go back to AD to get it, but whatever
					using (DirectoryEntry search = new DirectoryEntry(groupPath))
					{
						string groupname = search.Name;

						// Now let's try and convert that back to an ADObject...
						if (ADObject.TryCreate(search, out ADObject item))
							UserGroups.Add(item);
					}
				}
				catch
				{
				}
			}

			return true;
		}

		public static bool GetAllUserGroups(ref List<ADObject> UserGroups, string DCOverride = "")
		{
			return PerformSearch(ref UserGroups, "(&(objectClass=group))", DCOverride);
		}

		public static bool GetAllUsers(ref List<ADObject> Users, string DCOverride = "")
		{
			if (string.IsNullOrEmpty(DCOverride))
				DCOverride = DC;

			if (string.IsNullOrEmpty(DCOverride))
				return false;

			try
			{
				using (var pc = new PrincipalContext(ContextType.Domain, DCOverride))
				{
					// An empty UserPrincipal used as the query matches every user principal in the
					// domain.
					using (UserPrincipal userPrincipal = new UserPrincipal(pc))
					{
						using (var searcher = new PrincipalSearcher(userPrincipal))
						{
							using (var results = searcher.FindAll())
							{
								foreach (Principal result in results)
								{
									using (var dObject = result.GetUnderlyingObject() as DirectoryEntry)
									{
										Users.Add(ADObject.CreateUser(dObject));
									}
								}
							}
						}
					}

					return true;
				}
			}
			catch (Exception e)
			{
				LastError = e.ToString();
				return false;
			}
		}

		/// <summary>
		/// Returns true when any resolved group's DN or Name contains "Domain Admins" or
		/// "Enterprise Admins", matched case-insensitively. GetGroupMembership runs without fast
		/// mode so that DN and Name are filled.
		/// </summary>
		public static bool IsUserAdmin(string UserGUID)
		{
			if (UserGUID == "")
				return false;

			ADObject User = new ADObject();

			if (!GetObject(ref User, WrapGuid(UserGUID)))
				return false;

			List<ADObject> UserGroups = new List<ADObject>();

			User = User.SetType(ADObject.ObjectType.User);
			// The groups are resolved against the directory, so DN and Name are filled.
			if (!GetGroupMembership(ref UserGroups, User, "", false))
				return false;

			if (UserGroups.Any(s => s.DN.IndexOf("CN=Domain Admins", StringComparison.OrdinalIgnoreCase) != -1))
				return true;

			if (UserGroups.Any(s => s.DN.IndexOf("CN=Enterprise Admins", StringComparison.OrdinalIgnoreCase) != -1))
				return true;

			if (UserGroups.Any(s => s.Name.IndexOf("\\Domain Admins", StringComparison.OrdinalIgnoreCase) != -1))
				return true;

			if (UserGroups.Any(s => s.Name.IndexOf("\\Enterprise Admins", StringComparison.OrdinalIgnoreCase) != -1))
				return true;

			return false;
		}

		public static bool PerformSearch(ref List<ADObject> Results, string Filter, string DCOverride = "")
		{
			// Only an exact empty string falls back to the cached DC here.
			if (DCOverride == "")
				DCOverride = DC;

			if (DCOverride == "")
				return false;

			try
			{
				string RootString = "LDAP://" + DCOverride;
				using (DirectoryEntry root = new DirectoryEntry(RootString))
				{
					using (DirectorySearcher searcher = new DirectorySearcher(root))
					{
						searcher.Filter = Filter;

						// Searches from the root of the server's default naming context down
						// through the whole tree. Entries that TryCreate rejects are skipped, and
						// matches are appended to Results.
						searcher.SearchScope = SearchScope.Subtree;

						using (SearchResultCollection srCollection = searcher.FindAll())
						{
							for (int i = 0; i < srCollection.Count; i++)
							{
								using (DirectoryEntry directoryEntry = srCollection[i].GetDirectoryEntry())
								{
									if (ADObject.TryCreate(directoryEntry, out ADObject found))
										Results.Add(found);
								}
							}
						}
					}
				}

				return true;
			}
			catch (Exception e)
			{
				LastError = e.ToString();
				return false;
			}
		}

		public static string GetEverythingAsString()
		{
			List<ADObject> things = new List<ADObject>();

			// Users must load for any output at all. Groups and OUs are then added whatever their
			// result, and everything is serialized as one JSON array.
			if(!GetAllUsers(ref things, ""))
				return "";

			GetAllUserGroups(ref things, "");
			GetAllOUs(ref things, "");

			return JsonConvert.SerializeObject(things);
		}

		/// <summary>
		/// True when any entry in userObjects is in ADList. This uses the equality of ADObject.
		/// </summary>
		public static bool UserFitsADList(List<ADObject> userObjects, List<ADObject> ADList)
		{
			// Gives the same answer as Any, but always scans the whole list.
			bool fits = false;
			foreach (ADObject userObject in userObjects)
			{
				if (ADList.Contains(userObject))
					fits = true;
			}

			return fits;
		}

		/// <summary>
		/// Verifies a password by binding to the directory with the given credentials, then uses
		/// that bind to find the account's SID. Returns false with a null result on blank input,
		/// when no controller is known, when the account is not found, or on any exception.
		/// </summary>
		public static bool VerifyPasswordAndGetInfo(out LogonResult result,
			string userName, string password, TraceSource traceSource, string DCOverride = "")
		{
			result = null;
			bool retVal = false;
			string connectionString;
			try
			{
				if (string.IsNullOrWhiteSpace(userName) || string.IsNullOrWhiteSpace(password))
					return false;

				// A whitespace-only override also falls back to the cached DC.
				var domainControllerName = string.IsNullOrWhiteSpace(DCOverride) ? DC : DCOverride;

				if (string.IsNullOrEmpty(domainControllerName))
					return false;

				connectionString = $"LDAP://{domainControllerName}";
			}
			catch (Exception ex)
			{
				traceSource.TraceEvent(TraceEventType.Error, 0,
					$"Unexpected behavior in AD Login with ex: {ex}");
				return false;
			}

			traceSource.TraceEvent(TraceEventType.Verbose, 0,
				"Using connection string " + connectionString);

			try
			{
				using (var dirEntry = new DirectoryEntry(connectionString, userName, password))
				{
					// Reading NativeObject forces the bind to happen, so rejected credentials
					// throw here rather than later in the search.
					object obj = dirEntry.NativeObject;

					using (var searcher = new DirectorySearcher(dirEntry))
					{
						// The name is escaped so that characters such as '*' or ')' cannot change
						// the filter.
						// A domain-qualified name (corp\bob, bob@corp) is searched for by its account part.
						searcher.Filter = "(sAMAccountName=" + EscapeLdapFilterValue(ExtractPureUserName(userName, out _)) + ")";
						searcher.PropertiesToLoad.Add("cn");
						searcher.PropertiesToLoad.Add("objectSid");

						SearchResult searchResult = searcher.FindOne();
						if (searchResult != null)
						{
							// objectSid is stored in binary form. Offset 0 reads the SID from the
							// start of the array.
							var sidByteArray = (byte[])searchResult.Properties["objectSid"][0];
							var sid = new SecurityIdentifier(sidByteArray, 0);
							traceSource.TraceEvent(TraceEventType.Verbose, 0,
								$"Found SID {sid} for user {userName} in directory.");
							result = LogonResult.Create(sid);
							retVal = true;
						}
						else
						{
							traceSource.TraceEvent(TraceEventType.Warning, 0,
								"User " + userName + " not found in directory.");
						}
					}
				}
			}
			catch (DirectoryServicesCOMException cex)
			{
				traceSource.TraceEvent(TraceEventType.Error, 0,
					"DirectoryServicesCOMException: " + 
					cex.Message + " for user " + userName + ".");
			}
			catch (Exception ex)
			{
				traceSource.TraceEvent(TraceEventType.Error, 0,
					"Exception during authentication for user " + userName + ": " + ex.Message + ".");
			}

			return retVal;
		}

		/// <summary>
		/// Translate sits outside the try block, so an unmappable name throws to the caller. On
		/// success the caller owns the returned DirectoryEntry and must dispose it.
		/// </summary>
		public static bool GetADEntry(ref DirectoryEntry entry, string username, string DCOverride = "")
		{
			if (string.IsNullOrEmpty(DCOverride))
				DCOverride = DC;

			if (string.IsNullOrEmpty(DCOverride))
				return false;

			// Translate the account name to its SID
			NTAccount account = new NTAccount(username);

			SecurityIdentifier sid = (SecurityIdentifier)account.Translate(typeof(SecurityIdentifier));

			string sidString = "<SID=" + sid.ToString() + ">";

			string userstr = "LDAP://" + DCOverride + "/" + sidString;

			try
			{
				entry = new DirectoryEntry(userstr);
				return true;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// DirectoryEntry does not contact the server when it is constructed, so true only means
		/// the path was built. The caller owns the entry and must dispose it.
		/// </summary>
		public static bool GetADEntryBySid(string sid, out DirectoryEntry entry, string DCOverride = "")
		{
			if (string.IsNullOrEmpty(DCOverride))
				DCOverride = DC;

			if (string.IsNullOrEmpty(DCOverride))
			{
				entry = null;
				return false;
			}

			string identifier = "LDAP://" + DCOverride + "/" + WrapSid(sid);

			try
			{
				entry = new DirectoryEntry(identifier);
				return true;
			}
			catch
			{
				entry = null;
				return false;
			}
		}

		public static bool GetExtendedEntityInfo(Dictionary<string, string> entities, string DCOverride = null)
		{
			// Each key is looked up as an objectSid, and the matching entry's cn is stored as its
			// value. Keys not found keep their old value. A key written differently from
			// sid.ToString() gets a new entry added beside it rather than being updated.
			if (!entities.Any())
				return false;

			if (string.IsNullOrEmpty(DCOverride))
				DCOverride = DC;

			if (string.IsNullOrEmpty(DCOverride))
				return false;

			using (var entry = new DirectoryEntry("LDAP://" + DCOverride))
			{
				using (var searcher = new DirectorySearcher(entry))
				{
					var entityQueryString = string.Join(
						string.Empty,
						entities.Keys.Select(k => string.Format("(objectSid={0})", EscapeLdapFilterValue(k))));

					searcher.PropertiesToLoad.Add("cn");
					searcher.PropertiesToLoad.Add("objectSid");
					// A page size turns on paged results, so matches beyond the server's size
					// limit still come back.
					searcher.PageSize = 100;
					// With keys A and B, the filter becomes
					// "(&(|(objectCategory=group)(objectCategory=user))(|(objectSid=A)(objectSid=B)))".
					searcher.Filter = "(&(|(objectCategory=group)(objectCategory=user))(|"
					                  + entityQueryString
					                  + "))";
					searcher.SearchScope = SearchScope.Subtree;

					using (var results = searcher.FindAll())
					{
						List<(string Id, string Name)> nameAndIds = results
							.Cast<SearchResult>()
							.Select(sr =>
							{
								var sid = sr.Properties.GetSid();
								var name = sr.Properties.GetCommonName();
								return (Id: sid.ToString(), Name: name);
							})
							.ToList();


						foreach (var (Id, Name) in nameAndIds)
						{
							entities[Id] = Name;
						}
					}
				}
			}

			return true;
		}
	}
}
