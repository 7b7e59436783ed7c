/*
 * Main binds each ZendeNia export by name through reflection, calls it with ANSI strings copied to
 * unmanaged memory, and prints the return code with any returned text. The prefix read from
 * GetDalrivoDllPrefix only labels each output line. Bind writes that label before the call, so the
 * result finishes the same line. Show reads the text of each returned buffer and then hands the
 * buffer back through ReleaseBuffer.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using CDllExports;

// Does the native host's part with ZendeNia.dll: init, the function prefix, then each exported
// function that this machine can answer, bound by name, with every returned buffer handed back.
unsafe static class Program
{
    delegate int Output(byte** output);
    delegate int ErrorName(byte** output, int error);
    delegate int Fit(int* wasAFit, char* user, char* list);
    delegate int Verify(char** output, char* userName, char* password);
    delegate int CharOutput(char** output, char* argument);
    delegate int ByteOutput(byte** output, char* argument);
    delegate int Groups(byte** output, char* user, bool fastMode);
    delegate int Select(byte** output, int parent, bool includeUsers, bool includeGroups);
    delegate int Release(void* buffer);

    static string Prefix;

    /// <summary>
    /// Looks up a non-public static method of ZendeNia by the given name. If there is none,
    /// GetMethod gives null and CreateDelegate throws. A method whose signature does not match T
    /// also makes CreateDelegate throw.
    /// </summary>
    static T Bind<T>(string name) where T : Delegate
    {
        Console.Write(Prefix + name + ": ");
        return (T)Delegate.CreateDelegate(typeof(T), typeof(ZendeNia).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));
    }

    /// <summary>
    /// Each call makes a new unmanaged ANSI copy of the text and returns a pointer to it.
    /// </summary>
    static char* C(string text) => (char*)Marshal.StringToHGlobalAnsi(text);

    /// <summary>
    /// The text is read and the buffer released only when the code is 0 and the pointer is set, so
    /// a failing call prints its code with empty text. This check matters because bytes and chars
    /// are reused across calls and may still point at a buffer released by an earlier call.
    /// </summary>
    static void Show(int code, void* buffer = null)
    {
        string text = code == 0 && buffer != null ? Marshal.PtrToStringAnsi((IntPtr)buffer) : "";
        if (code == 0 && buffer != null)
            ((Release)Delegate.CreateDelegate(typeof(Release), typeof(ZendeNia).GetMethod("ReleaseBuffer", BindingFlags.NonPublic | BindingFlags.Static)))(buffer);
        Console.WriteLine(code + " " + text);
    }

    static void Main()
    {
        Console.WriteLine("DalrivoCSDll_Init: " + CSDllBaseClass.DalrivoCSDll_Init());
        var prefix = new byte[32];
        fixed (byte* target = prefix)
        {
            CSDllBaseClass.GetDalrivoDllPrefix((char*)target, prefix.Length);
            Prefix = Marshal.PtrToStringAnsi((IntPtr)target);
        }
        Console.WriteLine("GetDalrivoDllPrefix: " + Prefix);

        byte* bytes = null;
        char* chars = null;
        int fit = 0;
        Show(Bind<ErrorName>("GetErrorName")(&bytes, (int)ZendeNiaErrors.NotLoggedInToAD), bytes);
        const string user = "[{\"GUID\":\"<GUID=1>\",\"SID\":\"S-1-5-21-1\",\"Type\":1}]";
        int code = Bind<Fit>("UserFitsADList")(&fit, C(user), C("[{\"SID\":\"S-1-5-21-1\",\"Type\":2}]"));
        // UserFitsADList returns its answer through fit rather than through a buffer, so there is
        // nothing for Show to read or release.
        Console.WriteLine(code + " fit=" + fit);
        Show(Bind<Output>("GetDomainController")(&bytes), bytes);
        Show(Bind<ByteOutput>("PerformSearch")(&bytes, C("(objectClass=user)")), bytes);
        Show(Bind<CharOutput>("GetUserInfo")(&chars, C("bob")), chars);
        Show(Bind<CharOutput>("GetExtendedUserInfo")(&chars, C("bob")), chars);
        Show(Bind<CharOutput>("GetExtendedUserInfoById")(&chars, C("S-1-5-21-1")), chars);
        Show(Bind<ByteOutput>("GetUser")(&bytes, C("0f4b2e4c-52b4-4bb9-9b0c-7e1d7cf7a9a1")), bytes);
        Show(Bind<Groups>("GetUserGroupsMembership")(&bytes, C("0f4b2e4c-52b4-4bb9-9b0c-7e1d7cf7a9a1"), true), bytes);
        Show(Bind<Verify>("VerifyPasswordAndGetUser")(&chars, C("bob"), C("secret")), chars);
        Show(Bind<ByteOutput>("ExtractDomain")(&bytes, C("bob@corp.local")), bytes);
        Show(Bind<Select>("SelectEntities")(&bytes, 0, true, true), bytes);
    }
}
