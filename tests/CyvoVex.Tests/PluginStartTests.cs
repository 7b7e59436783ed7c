/*
 * Checks that the exported init function returns 0 on a first and a repeated call, and that the
 * prefix export copies its ANSI text, with a terminating zero, into the caller's buffer.
 */
using System.Runtime.InteropServices;
using CDllExports;
using Xunit;

namespace CyvoVex.Tests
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
                // The returned 9 counts the eight characters of "CyvoVex_" plus the zero byte,
                // which lands at index 8.
                Assert.Equal(9, CSDllBaseClass.GetDalrivoDllPrefix((char*)target, buffer.Length));
                Assert.Equal("CyvoVex_", Marshal.PtrToStringAnsi((System.IntPtr)target));
            }
            Assert.Equal(0, buffer[8]);
        }
    }
}
