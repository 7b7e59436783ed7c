/*
 * Exposes entry points and Active Directory helpers to a host that loads this assembly, possibly
 * from native code. CSDllBaseClass hooks the AppDomain's AssemblyResolve event so that assemblies
 * the runtime cannot find are loaded from the folder beside this assembly. That hook only takes
 * effect once DalrivoCSDll_Init has run, and it stays for the life of the AppDomain. ZendeNiaApi
 * looks up directory entries by SID, shows the directory object picker, turns SID collections into
 * ExtEntityId lists, and finds domains and their domain controllers. The lookup and picker methods
 * first call IsMachineDomainJoined and throw InvalidOperationException when it returns false.
 */
using AlviZo;
using LoginModuleApi;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.Windows.Forms;
using Tulpep.ActiveDirectoryObjectPicker;



namespace CDllExports
{
        /// <summary>
        /// Base for the exported entry points; FunctionPrefix is the name prefix handed to native
        /// callers by GetDalrivoDllPrefix.
        /// </summary>
        public class CSDllBaseClass
        {
                public const string FunctionPrefix = "ZendeNia_";

                /// <summary>
                /// Shared by every caller in the AppDomain, so the resolver is subscribed once per
                /// AppDomain, not once per caller.
                /// </summary>
                protected static object lockForInitialized = new object();
                protected static bool isInitialized = false;

                /// <summary>
                /// Only the first call registers the resolver; later calls return 0 at once. The
                /// flag is set and the handler subscribed inside the lock, so two racing callers
                /// cannot both subscribe it, and neither returns before it is subscribed.
                /// </summary>
                public static int DalrivoCSDll_Init()
                {
                        lock (lockForInitialized)
                        {
                                if (isInitialized) return 0;
                                isInitialized = true;
                                AppDomain currentdomain = AppDomain.CurrentDomain;
                                currentdomain.AssemblyResolve += new ResolveEventHandler(MyResolveEventHandler);
                        }

                        return 0;
                }

                public static string AssemblyDirectory
                {
                        get
                        {
                                string codeBase = System.Reflection.Assembly.GetExecutingAssembly().CodeBase;
                                Uri uri = new Uri(codeBase);
                                string path = Uri.UnescapeDataString(uri.LocalPath);
                                return System.IO.Path.GetDirectoryName(path);
                        }
                }

                /// <summary>
                /// Handles AssemblyResolve, which the runtime raises only after its normal probing
                /// has failed. It first returns any assembly already loaded in the domain whose
                /// full name matches exactly. Otherwise it loads a DLL named after the simple
                /// assembly name from AssemblyDirectory.
                /// </summary>
                static System.Reflection.Assembly MyResolveEventHandler(object sender, ResolveEventArgs args)
                {
                        AppDomain currentdomain = AppDomain.CurrentDomain;

                        foreach (var assm in currentdomain.GetAssemblies())
                                if (assm.FullName == args.Name)
                                        return assm;

                        string dataFile = "";

                        // The check is always true here, so the path is always built from the
                        // requested name.
                        if (dataFile.Equals(""))
                        {
                                int iIdx = args.Name.IndexOf(",");
                                string name = "";
                                if (iIdx > 0)
                                        name = args.Name.Substring(0, iIdx);
                                else
                                        name = args.Name;

                                dataFile = AssemblyDirectory + "\\" + name + ".dll";
                        }

                        System.Reflection.Assembly MyAssembly = null;
                        try
                        {
                                // Loading from a byte array does not keep the file open. Version
                                // and public key token are not compared, so any Foo.dll in the
                                // folder is accepted for any version of Foo.
                                byte[] arrBytes = System.IO.File.ReadAllBytes(dataFile);
                                MyAssembly = System.Reflection.Assembly.Load(arrBytes);
                        }
                        catch (Exception) { return null; }

                        return MyAssembly;
                }

                /// <summary>
                /// TargetBuf is filled with bytes, not chars, and BufSize counts bytes. The ASCII
                /// prefix plus a terminating zero is 10 bytes. A buffer of 4 bytes receives only
                /// "Zend" with no terminator, and the return value, 4, tells the caller how many
                /// bytes were written.
                /// </summary>
                public static unsafe int GetDalrivoDllPrefix(char* TargetBuf, int BufSize)
                {
                        var prefixBytes = new List<byte>(System.Text.Encoding.ASCII.GetBytes(FunctionPrefix));
                        prefixBytes.Add(0); // mark end of name
                        System.Runtime.InteropServices.Marshal.Copy(prefixBytes.ToArray(), 0, (IntPtr)TargetBuf, Math.Min(BufSize, prefixBytes.Count));
                        return Math.Min(BufSize, prefixBytes.Count);
                }
        }


        public static class ZendeNiaApi
        {

                /// <summary>
                /// Copies every property of the entry into a new dictionary keyed by property name.
                /// The values come from PropertyValueCollection.Value, so a property with several
                /// values gives an array, not a single value.
                /// </summary>
                private static Dictionary<string, object> Convert(DirectoryEntry entry)
                {
                        var result = new Dictionary<string, object>(entry.Properties.Count);

                        foreach (PropertyValueCollection prop in entry.Properties)
                                result.Add(prop.PropertyName, prop.Value);
                        return result;
                }

                /// <summary>
                /// Any failure during either check, including errors outside the two Active
                /// Directory exceptions caught inside, makes this return false. Callers therefore
                /// treat "cannot tell" the same as "not joined".
                /// </summary>
                private static bool IsMachineDomainJoined()
                {
                        try
                        {
                                // a local logon reports the machine name as the user domain
                                string userDomain = Environment.UserDomainName;
                                string machineName = Environment.MachineName;

                                if (string.Equals(userDomain, machineName, StringComparison.OrdinalIgnoreCase))
                                        return false;

                                // fallback AD check
                                try
                                {
                                        // Only reached when the logon domain differs from the
                                        // machine name. Asking for the current domain actually
                                        // contacts the directory, so this can take as long as a
                                        // network lookup.
                                        using (Domain domain = Domain.GetCurrentDomain())
                                        {
                                                // An empty domain name also counts as not joined.
                                                return !string.IsNullOrEmpty(domain.Name);
                                        }
                                }
                                catch (ActiveDirectoryObjectNotFoundException)
                                {
                                        return false;
                                }
                                catch (ActiveDirectoryOperationException)
                                {
                                        return false;
                                }
                        }
                        catch
                        {
                                return false;
                        }
                }

                /// <summary>
                /// Get extended information for SID specific Active Directory entity.
                /// </summary>
                /// <param name="id">SID type ID string</param>
                /// <returns>error if any</returns>
                public static ZendeNiaErrors GetExtendedEntityInfo(string id, string dcOverride, out Dictionary<string, object> output)
                {
                        // The domain check throws instead of returning an error code, so callers
                        // must handle both an exception and the CouldNotFetchADObjects result.
                        if (!IsMachineDomainJoined())
                                throw new InvalidOperationException(
                                    "The machine cannot reach a domain controller. Active Directory operations are unavailable.");

                        DirectoryEntry entry;

                        // The lookup is done by ADUtils, optionally against the domain controller
                        // given in dcOverride. Only a successful lookup is turned into a
                        // dictionary; on failure output is null.
                        if (ADUtils.GetADEntryBySid(id, out entry, dcOverride))
                        {
                                output = Convert(entry);
                                return ZendeNiaErrors.NoError;
                        }
                        else
                        {
                                output = null;
                                return ZendeNiaErrors.CouldNotFetchADObjects;
                        }
                }

                /// <summary>
                /// Extract group SIDs from an IdentityReferenceCollection returning a list of ExtEntityId
                /// </summary>
                /// <param name="references">IdentityReferenceCollecton of user's groups</param>
                /// <returns>List of ExtEntityId objects</returns>
                public static ICollection<ExtEntityId> ExtractGroups(IdentityReferenceCollection references) =>
                    references.Cast<IdentityReference>()
                        .Select(ir => new ExtEntityId(ir.Value))
                        .ToList();

                /// <summary>
                /// Each SecurityIdentifier's string form, such as S-1-5-32-544, becomes an
                /// ExtEntityId. Order and duplicates are kept.
                /// </summary>
                public static ICollection<ExtEntityId> ExtractGroups(ICollection<SecurityIdentifier> identifiers) =>
                    identifiers.Select(id => new ExtEntityId(id.Value))
                        .ToList();

                /// <summary>
                /// Returns the Id already held by each ExternalEntityId, dropping its source.
                /// </summary>
                public static ICollection<ExtEntityId> ExtractGroups(ICollection<ExternalEntityId> groups) =>
                    groups.Select(id => id.Id).ToList();

                /// <summary>
                /// Opens a modal, multi-select picker owned by the window handle hParent and
                /// returns one ExternalEntityId per selected object that came back with a SID.
                /// </summary>
                public static ICollection<ExternalEntityId> SelectEntities(long hParent, bool includeUsers, bool includeGroups)
                {
                        if (!IsMachineDomainJoined())
                                throw new InvalidOperationException(
                                    "The machine cannot reach a domain controller. Active Directory operations are unavailable.");

                        // If both flags are false, no object type is allowed, and the picker is
                        // shown with an empty type set.
                        ObjectTypes objTypes = 0;
                        if (includeUsers)
                                objTypes |= ObjectTypes.Users;
                        if (includeGroups)
                                objTypes |= ObjectTypes.Groups;
                        DirectoryObjectPickerDialog picker = new DirectoryObjectPickerDialog
                        {
                                AllowedObjectTypes = objTypes,
                                DefaultObjectTypes = objTypes,
                                AllowedLocations = Locations.JoinedDomain | Locations.EnterpriseDomain | Locations.GlobalCatalog | Locations.ExternalDomain,
                                DefaultLocations = Locations.JoinedDomain,
                                MultiSelect = true,
                                TargetComputer = String.Empty,
                                SkipDomainControllerCheck = true,
                                ShowAdvancedView = true,
                        };
                        // The order of these two additions fixes the indexes read below: the SID
                        // is at FetchedAttributes[0] and the distinguished name at [1].
                        picker.AttributesToFetch.Add(WellKnownProperties.Sid);
                        picker.AttributesToFetch.Add(WellKnownProperties.DistinguishedName);
                        HWndWrapper window = new HWndWrapper(hParent);
                        DialogResult dialogResult = picker.ShowDialog(window);
                        List<ExternalEntityId> results = new List<ExternalEntityId>();
                        // Cancel or any other dialog result returns the empty list, not null.
                        if (dialogResult == DialogResult.OK)
                        {
                                DirectoryObject[] entries = picker.SelectedObjects;
                                if (entries == null)
                                        return results;
                                for (int i = 0; i < entries.Length; i++)
                                {
                                        if (entries[i].FetchedAttributes.Length < 1)
                                                continue;
                                        // grab SID
                                        byte[] sid = entries[i].FetchedAttributes[0] as byte[];
                                        if (sid == null)
                                                continue;
                                        // Parses the binary SID starting at offset 0 into its
                                        // string form for ExtEntityId. The distinguished name is
                                        // passed to ExternalSource.FromDistinguishedName to record
                                        // the object's source.
                                        SecurityIdentifier identifier = new SecurityIdentifier(sid, 0);
                                        var dn = entries[i].FetchedAttributes[1] as string;
                                        results.Add(new ExternalEntityId(new ExtEntityId(identifier.Value), ExternalSource.FromDistinguishedName(dn)));
                                }
                        }
                        return results;
                }

                /// <summary>
                /// Returns the current domain and, through domainController, the name of a
                /// controller found for it. Errors are logged to the optional traceSource under
                /// event id msg, then rethrown.
                /// </summary>
                public static ExternalSource GetCurrentUserDomain(out string domainController, TraceSource traceSource = null, int msg = 0)
                {
                        // Assigned at the start so the out value is null until a controller has
                        // actually been found.
                        domainController = null;

                        if (!IsMachineDomainJoined())
                        {
                                traceSource?.TraceEvent(System.Diagnostics.TraceEventType.Warning, msg,
                                    "Machine is not domain-joined. Cannot resolve current user domain.");
                                throw new InvalidOperationException(
                                    "The machine cannot reach a domain controller. Active Directory operations are unavailable");
                        }

                        try
                        {
                                // The timing covers both the domain lookup and the controller
                                // discovery, and is stopped before logging so the trace call is
                                // not counted.
                                Stopwatch sw = new Stopwatch();
                                sw.Start();
                                using (Domain domain = Domain.GetCurrentDomain())
                                using (DomainController dc = domain.FindDomainController(LocatorOptions.ForceRediscovery))
                                {
                                        sw.Stop();
                                        traceSource?.TraceEvent(System.Diagnostics.TraceEventType.Verbose, msg,
                                            "Current user domain controller {0} resolved in {1}ms.", dc.Name, sw.ElapsedMilliseconds);
                                        domainController = dc.Name;
                                        return new ExternalSource(domain.Name);
                                }
                        }
                        catch (Exception e)
                        {
                                traceSource?.TraceEvent(System.Diagnostics.TraceEventType.Error, msg,
                                    "Current user domain's controller cannot be resolved:\n{0}", e.BuildMessage(true));
                                // A bare throw keeps the original exception and its stack trace
                                // for the caller after the error has been logged.
                                throw;
                        }
                }

                /// <summary>
                /// user is replaced with the result of ExtractPureUserName, and the domain part it
                /// reports decides the path. With no domain part, the current domain is used. With
                /// a domain part, that domain is looked up and a controller is discovered for it.
                /// </summary>
                public static ExternalSource GetUserDomain(ref string user, out string domainController, TraceSource traceSource = null, int msg = 0)
                {
                        string DomainName;
                        user = ADUtils.ExtractPureUserName(user, out DomainName);

                        // if no domain was specified in user name, retrieve current domain
                        if (string.IsNullOrEmpty(DomainName))
                        {
                                // The domain-join check is made only on this path; a user name
                                // with an explicit domain skips it and goes straight to lookup.
                                if (!IsMachineDomainJoined())
                                {
                                        traceSource?.TraceEvent(System.Diagnostics.TraceEventType.Warning, msg,
                                            "Machine is not domain-joined and no domain specified for user {0}.", user);
                                        throw new InvalidOperationException(
                                            "The machine cannot reach a domain controller. Active Directory operations are unavailable");
                                }
                                // On this path the controller comes from ADUtils.DC and is not
                                // discovered. The current-domain lookup sits outside the try
                                // block, so its exceptions reach the caller without being traced.
                                domainController = ADUtils.DC;
                                using (Domain domain = Domain.GetCurrentDomain())
                                        return new ExternalSource(domain.Name);
                        }
                        try
                        {
                                Stopwatch sw = new Stopwatch();
                                sw.Start();
                                // The domain is addressed by the name taken from the user string,
                                // so it can be a domain other than the machine's own, such as a
                                // trusted one.
                                DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, DomainName);
                                using (Domain domain = Domain.GetDomain(context))
                                using (DomainController dc = domain.FindDomainController(LocatorOptions.ForceRediscovery))
                                {
                                        sw.Stop();
                                        traceSource?.TraceEvent(System.Diagnostics.TraceEventType.Information, msg,
                                            "{0} domain controller {1} resolved in {2}ms.", DomainName, dc.Name, sw.ElapsedMilliseconds);
                                        domainController = dc.Name;
                                        return new ExternalSource(domain.Name);
                                }
                        }
                        catch (Exception e)
                        {
                                traceSource?.TraceEvent(System.Diagnostics.TraceEventType.Error, msg,
                                    "{0} domain's controller cannot be resolved:\n{1}", DomainName, e.BuildMessage(true));
                                throw;
                        }
                }

                /// <summary>
                /// Same domain resolution as GetUserDomain, including replacing user with the pure
                /// name, but without finding a domain controller.
                /// </summary>
                public static ExternalSource GetUserDomainFromUser(ref string user, TraceSource traceSource = null, int msg = 0)
                {
                        string DomainName;
                        user = ADUtils.ExtractPureUserName(user, out DomainName);

                        // if no domain was specified in user name, retrieve current domain
                        if (String.IsNullOrEmpty(DomainName))
                        {
                                if (!IsMachineDomainJoined())
                                {
                                        traceSource?.TraceEvent(System.Diagnostics.TraceEventType.Warning, msg,
                                            "Machine is not domain-joined and no domain specified for user {0}.", user);
                                        throw new InvalidOperationException(
                                            "The machine cannot reach a domain controller. Active Directory operations are unavailable");
                                }
                                using (Domain domain = Domain.GetCurrentDomain())
                                        return new ExternalSource(domain.Name);
                        }
                        try
                        {
                                // Domain.GetDomain with a Domain context contacts that domain, so
                                // an unknown or unreachable domain name raises an exception here.
                                // It is logged and rethrown.
                                DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, DomainName);
                                using (Domain domain = Domain.GetDomain(context))
                                        return new ExternalSource(domain.Name);
                        }
                        catch (Exception e)
                        {
                                // The message is formatted with the stripped user name, not the
                                // domain name that failed.
                                traceSource?.TraceEvent(System.Diagnostics.TraceEventType.Error, msg,
                                    "{0} domainm cannot be resolved for user:\n{1}", user, e.BuildMessage(true));
                                throw;
                        }
                }

                /// <summary>
                /// Returns a delegate that captures traceSource and msg and, on each call, looks up
                /// the named domain and runs fresh controller discovery. Unlike the methods above,
                /// it returns null on any failure instead of throwing. traceSource is used without
                /// a null check, so callers must pass one.
                /// </summary>
                public static Func<string, string> CreateGetDomainControllerFunc(TraceSource traceSource, int msg) => delegate (string domainName)
                {
                        try
                        {
                                Stopwatch sw = new Stopwatch();
                                sw.Start();
                                DirectoryContext context = new DirectoryContext(DirectoryContextType.Domain, domainName);
                                using (Domain domain = Domain.GetDomain(context))
                                using (DomainController dc = domain.FindDomainController(LocatorOptions.ForceRediscovery))
                                {
                                        sw.Stop();
                                        traceSource.TraceEvent(System.Diagnostics.TraceEventType.Information, msg,
                                            "{0} domain controller {1} resolved in {2}ms.", domainName, dc.Name, sw.ElapsedMilliseconds);
                                        // The controller name is read before the using block
                                        // disposes the DomainController.
                                        return dc.Name;
                                }
                        }
                        catch (Exception e)
                        {
                                traceSource.TraceEvent(System.Diagnostics.TraceEventType.Error, msg,
                                    "{0} domain's controller cannot be resolved:\n{1}",
                                        domainName, e.BuildMessage(true));
                                return null;
                        }
                };
        }
}
