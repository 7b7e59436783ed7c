/*
 * Exposes directory lookups to native callers through unsafe methods. Each one reads ANSI C
 * strings with PtrToStringAnsi and calls ADUtils or the picker dialog. It hands back JSON or plain
 * text through an output pointer, allocated with StringToHGlobalAnsi. The caller owns each such
 * buffer and returns it through ReleaseBuffer, which frees it with FreeHGlobal. Status is an int:
 * 0 means success, and any other value is 1 or a ZendeNiaErrors member. A string is written
 * through the output pointer only when 0 is returned.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.Linq;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Windows.Forms;

using AlviZo;
using Newtonsoft.Json;
using Tulpep.ActiveDirectoryObjectPicker;
using System.Diagnostics.CodeAnalysis;

namespace CDllExports
{
    /// <summary>
    /// Values count up from NoError = 0, so CouldNotFetchADObjects is 1, CouldNotParseJson 2,
    /// CouldNotVerifyPassword 3 and so on. A method that returns a bare 1 therefore reads as
    /// CouldNotFetchADObjects through GetErrorName.
    /// </summary>
    public enum ZendeNiaErrors
    {
        NoError = 0,
        CouldNotFetchADObjects,
        CouldNotParseJson,
        CouldNotVerifyPassword,
        NotLoggedInToAD,
        CouldNotFetchDomainController,
        CouldNotFetchGroupMembership,
        MachineNotDomainJoined
    }

    public class ZendeNia : CSDllBaseClass
    {
        /// <summary>
        /// converts the result of the activedirectoryobject picker dialog into an ADObject
        /// returns null if the result is corrupted or could not be converted
        /// </summary>
        /// <param name="obj"></param>
        /// <returns>an AD Object</returns>
        private static ADObject ConvertSelectionResult(DirectoryObject obj)
        {
            // These indexes follow the order in which SelectEntities adds to AttributesToFetch, so
            // both lists must change together. Each value is cast with as, so a missing or
            // differently typed attribute becomes null. A null category makes ResolveType throw,
            // and the caller catches that.
            string category = obj.FetchedAttributes[0] as string;
            string name = obj.FetchedAttributes[1] as string;
            string dn = obj.FetchedAttributes[2] as string;
            byte[] guid = obj.FetchedAttributes[3] as byte[];
            string login = obj.FetchedAttributes[4] as string;
            byte[] sid = obj.FetchedAttributes[5] as byte[];
            // Without a SID no ADObject is built; the other fields fall back to empty strings
            // below.
            if (sid == null)
                return null;
            // objectGUID arrives as 16 raw bytes, and the Guid constructor turns them into
            // hyphenated text before wrapping.
            string sguid = guid == null
                ? null
                : (new Guid(guid)).ToString();
            var sec = new SecurityIdentifier(sid, 0);
            return new ADObject((dn == null ? string.Empty : dn), (sguid == null ? string.Empty : ADUtils.WrapGuid(sguid)),
                ADUtils.WrapSid(sec.Value), (name == null ? string.Empty : name), (login == null ? string.Empty : login), ADObject.ResolveType(category));
        }

        /// <summary>
        /// return 0 if the output pointer contains a valid C-String
        /// 1 if not.
        /// 
        /// Dalrivo should not free the result of this function!!!
        /// </summary>
        /// <param name="OutputPointer"></param>
        /// <returns></returns>
        private unsafe static int GetAllADObjects(byte** OutputPointer)
        {
            var result = new List<ADObject>();
            // Only the user lookup decides success; the group and OU results go unchecked. All
            // three append to one list, so the array holds users, then groups, then OUs.
            if (!ADUtils.GetAllUsers(ref result, string.Empty))
                return 1;
            ADUtils.GetAllUserGroups(ref result, string.Empty);
            ADUtils.GetAllOUs(ref result, string.Empty);
            string json = ADObject.ToJson(result);
            var ptr = Marshal.StringToHGlobalAnsi(json); // char * ptr
            *OutputPointer = (byte*)ptr;
            return 0;
        }

        /// <summary>
        /// Only use this, after you retrieved a stringasnsi from the DLL!
        /// Do not use this to release any pointer not received by the given context!
        /// </summary>
        /// <param name="ToBeReleased"> Pointer received in some DLL function</param>
        /// <returns></returns>
        private unsafe static int ReleaseBuffer(void* ToBeReleased)
        {
            // Takes only a pointer from one of these methods' StringToHGlobalAnsi allocations, and
            // each pointer may be freed once; it always returns 0.
            Marshal.FreeHGlobal(new IntPtr(ToBeReleased));
            return 0;
        }

        /// <summary>
        /// Both strings are parsed as JSON arrays of ADObject, the user string included. WasAFit is
        /// zeroed first, so it stays defined when parsing fails. An exception from
        /// ADUtils.UserFitsADList sits in the same try and also returns CouldNotParseJson.
        /// </summary>
        private unsafe static int UserFitsADList(int* WasAFit,
                                                 char* UserGUID_cstr,
                                                 char* ADList_cstr)
        {
            *WasAFit = 0;
            string userJson = Marshal.PtrToStringAnsi(new IntPtr(UserGUID_cstr));
            string adListJson = Marshal.PtrToStringAnsi(new IntPtr(ADList_cstr));
            try
            {
                var adList = JsonConvert.DeserializeObject<List<ADObject>>(adListJson);
                var userObjects = JsonConvert.DeserializeObject<List<ADObject>>(userJson);
                bool fits = ADUtils.UserFitsADList(userObjects, adList);
                *WasAFit = fits ? 1 : 0;
                return 0;
            }
            catch
            {
                return (int)ZendeNiaErrors.CouldNotParseJson;
            }
        }

        private unsafe static int GetErrorName(byte** OutputPointer, int ErrorNumber)
        {
            // Formats the number as the enum member name; a number with no member, such as 42,
            // yields its digits, "42".
            var message = $"{(ZendeNiaErrors)ErrorNumber}";
            var ptr = Marshal.StringToHGlobalAnsi(message);
            *OutputPointer = (byte*)ptr;
            return 0;
        }
        private unsafe static int VerifyPasswordAndGetUser(char** OutputPointer,
                                                        char* lpsUserName,
                                                        char* lpsPassword)
        {
            string userName = Marshal.PtrToStringAnsi(new IntPtr(lpsUserName));
            string password = Marshal.PtrToStringAnsi(new IntPtr(lpsPassword));
            // SourceLevels.Off makes this trace source emit nothing during verification.
            var source = new TraceSource("ZendeNia", SourceLevels.Off);
            LogonResult result;
            if (ADUtils.VerifyPasswordAndGetInfo(out result, userName, password, source, string.Empty))
            {
                // Json.NET writes the two JsonProperty members, giving an object with Sid and
                // NTName.
                string json = JsonConvert.SerializeObject(result);
                *OutputPointer = (char*)Marshal.StringToHGlobalAnsi(json);
                return 0;
            }
            return (int)ZendeNiaErrors.CouldNotVerifyPassword;
        }
        private unsafe static int GetUserInfo(char** outputPointer, char* lpsUserName)
        {
            string userName = Marshal.PtrToStringAnsi(new IntPtr(lpsUserName));
            var account = new ADObject();
            if (ADUtils.GetObjectUsername(ref account, userName, string.Empty))
            {
                string json = account.ToJson();
                *outputPointer = (char*)Marshal.StringToHGlobalAnsi(json);
                return 0;
            }
            return 1;
        }

        private unsafe static int GetExtendedUserInfo(char** outputPointer, char* lpsUserName)
        {
            string userName = Marshal.PtrToStringAnsi(new IntPtr(lpsUserName));
            // The first using disposes the initial entry when the method ends. GetADEntry may
            // replace account through ref, and the second using disposes that replacement.
            using var initial = new DirectoryEntry();
            var account = initial;
            if (ADUtils.GetADEntry(ref account, userName, string.Empty))
            {
                using var found = account;
                // Serializes the entry's whole property collection instead of an ADObject, so the
                // output carries every attribute the entry loaded.
                string json = JsonConvert.SerializeObject(account.Properties);
                *outputPointer = (char*)Marshal.StringToHGlobalAnsi(json);
                return 0;
            }
            return 1;
        }

        private unsafe static int GetExtendedUserInfoById(char** outputPointer, char* lpsUserGuidOrSid)
        {
            string userGuidOrSid = Marshal.PtrToStringAnsi(new IntPtr(lpsUserGuidOrSid));
            if (string.IsNullOrWhiteSpace(userGuidOrSid))
                return 1;
            var account = new ADObject();
            // The identifier is tried as given, then wrapped as a GUID, then wrapped as a SID. The
            // && chain stops at the first lookup that succeeds, so 1 is returned only when all
            // three fail.
            if (!ADUtils.GetObject(ref account, userGuidOrSid, string.Empty) &&
                !ADUtils.GetObject(ref account, ADUtils.WrapGuid(userGuidOrSid), string.Empty) &&
                !ADUtils.GetObject(ref account, ADUtils.WrapSid(userGuidOrSid), string.Empty))
                return 1;
            string json = account.ToJson();
            *outputPointer = (char*)Marshal.StringToHGlobalAnsi(json);
            return 0;
        }

        private unsafe static int GetDomainController(byte** OutputPointer)
        {
            if (ADUtils.GetDomainController(out string controller))
            {
                *OutputPointer = (byte*)Marshal.StringToHGlobalAnsi(controller);
                return 0;
            }
            return (int)ZendeNiaErrors.CouldNotFetchDomainController;
        }

        private unsafe static int PerformSearch(byte** OutputPointer, char* lpsFilter)
        {
            var result = new List<ADObject>();
            string filter = Marshal.PtrToStringAnsi(new IntPtr(lpsFilter));
            // The filter goes to ADUtils unchanged; a failed search returns 1 and leaves the
            // output pointer untouched.
            if (!ADUtils.PerformSearch(ref result, filter, string.Empty))
                return 1;
            string json = ADObject.ToJson(result);
            var ptr = Marshal.StringToHGlobalAnsi(json); // char * ptr
            *OutputPointer = (byte*)ptr;
            return 0;
        }

        private unsafe static int GetUser(byte** outputPointer, char* lpsUserGuid)
        {
            try
            {
                string guid = Marshal.PtrToStringAnsi(new IntPtr(lpsUserGuid));
                ADObject result = null;
                // An empty or null identifier falls back to the current Windows identity,
                // reporting only its SID and type User. Any exception, from lookup or marshaling,
                // gives 1.
                if (!string.IsNullOrEmpty(guid))
                {
                    // get the user by its GUID
                    result = new ADObject();
                    ADUtils.GetObject(ref result, ADUtils.WrapGuid(guid), string.Empty);
                }
                else
                {
                    var identity = WindowsIdentity.GetCurrent();
                    result = ADObject.Create(identity);
                }
                var json = result.ToJson();
                var str = Marshal.StringToHGlobalAnsi(json);
                *outputPointer = (byte*)str;
                return 0;
            }
            catch (Exception)
            {
                return 1;
            }
        }

        private unsafe static int GetUserGroupsMembership(byte** outputPointer, char* lpsUserGuidSid, bool fastMode)
        {
            try
            {
                string userGuid = Marshal.PtrToStringAnsi(new IntPtr(lpsUserGuidSid));
                ADObject user = null;
                // With no identifier, user stays null and GetGroupMembership is called with null;
                // fastMode passes through unchanged.
                if (!string.IsNullOrEmpty(userGuid))
                {
                    // get the user by its GUID
                    user = new ADObject();
                    ADUtils.GetObject(ref user, ADUtils.WrapGuid(userGuid), string.Empty);
                }
                var result = new List<ADObject>();
                if (!ADUtils.GetGroupMembership(ref result, user, string.Empty, fastMode))
                    return (int)ZendeNiaErrors.CouldNotFetchGroupMembership;
                var json = ADObject.ToJson(result);
                var str = Marshal.StringToHGlobalAnsi(json);
                *outputPointer = (byte*)str;
                return 0;
            }
            catch (Exception)
            {
                return (int)ZendeNiaErrors.CouldNotFetchGroupMembership;
            }
        }

        private unsafe static int SelectEntities(byte** outputPointer, int hParent, bool includeUsers, bool includeGroups)
        {
            // ObjectTypes is a flag set, so both switches together allow users and groups; with
            // both false, no type is allowed.
            ObjectTypes allowedObjects = 0;
            if (includeUsers)
                allowedObjects |= ObjectTypes.Users;
            if (includeGroups)
                allowedObjects |= ObjectTypes.Groups;

            // define the dialog and set the options
            using var dialog = new DirectoryObjectPickerDialog
            {
                AllowedObjectTypes = allowedObjects,
                DefaultObjectTypes = allowedObjects,
                AllowedLocations = Locations.JoinedDomain | Locations.EnterpriseDomain | Locations.GlobalCatalog | Locations.ExternalDomain,
                DefaultLocations = Locations.JoinedDomain,
                MultiSelect = true,
                TargetComputer = string.Empty, // is the default but makes it explicit
                SkipDomainControllerCheck = true, // no AD access if not neccessary
                ShowAdvancedView = true,
            };
            // fetch all relevant attributes to build an ADObject later
            dialog.AttributesToFetch.Add(WellKnownProperties.Category);
            dialog.AttributesToFetch.Add(WellKnownProperties.DisplayName);
            dialog.AttributesToFetch.Add(WellKnownProperties.DistinguishedName);
            dialog.AttributesToFetch.Add(WellKnownProperties.Guid);
            dialog.AttributesToFetch.Add(WellKnownProperties.SAMAccount);
            dialog.AttributesToFetch.Add(WellKnownProperties.Sid);

            var selection = new List<ADObject>();

            // The handle is wrapped by HWndWrapper and passed to ShowDialog as the owner window of
            // the modal dialog.
            var parent = new HWndWrapper(hParent);
            var result = dialog.ShowDialog(parent);
            // On Cancel or any other result the loop is skipped, and an empty JSON array comes
            // back with status 0. Callers cannot tell a cancel from an empty selection by the
            // status.
            if (result == DialogResult.OK)
            {
                var res = dialog.SelectedObjects;
                if (res == null)
                    return 1;

                for (int i=0; i < res.Length; ++i )
                {
                    if (res[i].FetchedAttributes.Length < 1)
                        continue; // no result
                    // An exception while converting one entry drops only that entry and keeps the
                    // rest of the selection.
                    try
                    {
                        var obj =  ConvertSelectionResult(res[i]);
                        if (obj == null)
                            continue;
                        selection.Add(obj);
                    }
                    catch
                    {
                    }
                }
            }
            var json = ADObject.ToJson(selection);
            var str = Marshal.StringToHGlobalAnsi(json);
            *outputPointer = (byte*)str;
            return 0;
        }

        private unsafe static int ExtractDomain(byte** outputPointer, char* distinguishedName)
        {
            string dn = Marshal.PtrToStringAnsi(new IntPtr(distinguishedName));
            try
            {
                // dn is passed by ref, and any exception from the domain lookup is reported as
                // NotLoggedInToAD.
                var externalSource = ZendeNiaApi.GetUserDomainFromUser(ref dn, null, 0);
                var str = Marshal.StringToHGlobalAnsi(externalSource.Value);
                *outputPointer = (byte*)str;
                return 0;
            }
            catch (Exception)
            {
                return (int)ZendeNiaErrors.NotLoggedInToAD;
            }
        }
        public ZendeNia()
        {
        }
    }
}
