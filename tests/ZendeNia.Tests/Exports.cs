/*
 * Binds delegates to the plug-in's non-public static methods by name and passes test strings in as
 * ANSI copies in unmanaged memory.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;

namespace ZendeNia.Tests
{
    // The plug-in's exported functions, bound by name as the host binds them.
    public static unsafe class Exports
    {
        public delegate int Output(byte** output);
        public delegate int ErrorName(byte** output, int error);
        public delegate int Fit(int* wasAFit, char* user, char* list);
        public delegate int Verify(char** output, char* userName, char* password);
        public delegate int CharOutput(char** output, char* argument);
        public delegate int ByteOutput(byte** output, char* argument);
        public delegate int Groups(byte** output, char* user, bool fastMode);
        public delegate int Select(byte** output, int parent, bool includeUsers, bool includeGroups);
        public delegate int Release(void* buffer);

        /// <summary>
        /// A wrong name leaves GetMethod returning null, and then CreateDelegate throws. A
        /// signature that does not match the delegate also makes CreateDelegate throw.
        /// </summary>
        public static T Bind<T>(string name) where T : Delegate =>
            (T)Delegate.CreateDelegate(typeof(T), typeof(CDllExports.ZendeNia).GetMethod(name, BindingFlags.NonPublic | BindingFlags.Static));

        /// <summary>
        /// The char* points at ANSI bytes with one byte per character, which is the form the
        /// exports read.
        /// </summary>
        public static char* CString(string text) => (char*)Marshal.StringToHGlobalAnsi(text);

        // Reads the returned C string and hands the buffer back to the plug-in.
        public static string Take(void* buffer)
        {
            // The text is copied out before ReleaseBuffer runs, so it is never read from a buffer
            // that has already been handed back.
            string text = Marshal.PtrToStringAnsi((IntPtr)buffer);
            Assert0(Bind<Release>("ReleaseBuffer")(buffer));
            return text;
        }

        private static void Assert0(int code) => Xunit.Assert.Equal(0, code);
    }
}
