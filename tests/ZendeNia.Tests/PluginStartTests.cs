/*
 * Checks that plug-in initialisation returns 0 on two calls in a row and that the prefix export
 * writes ANSI "ZendeNia_" followed by a terminating zero.
 */
using System.Runtime.InteropServices;
using CDllExports;
using Xunit;

namespace ZendeNia.Tests
{
    public class PluginStartTests
    {
        [Fact]
        public unsafe void InitSucceedsAndPrefixIsWrittenWithItsTerminatingZero()
        {
            Assert.Equal(0, CSDllBaseClass.DalrivoCSDll_Init());
            Assert.Equal(0, CSDllBaseClass.DalrivoCSDll_Init());

            var buffer = new byte[32];
            fixed (byte* target = buffer)
            {
                // The return value 10 counts the nine characters plus the terminating zero.
                Assert.Equal(10, CSDllBaseClass.GetDalrivoDllPrefix((char*)target, buffer.Length));
                Assert.Equal("ZendeNia_", Marshal.PtrToStringAnsi((System.IntPtr)target));
            }
            // The byte at index 9, just after the nine characters, holds that zero.
            Assert.Equal(0, buffer[9]);
        }
    }
}
