/*
 * Declares the Win32 entry points called directly: debug output, a COM stream over global memory,
 * and process dump writing, which Util.WriteDump uses with its MINIDUMP_TYPE values.
 */
using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace LansaTia
{
    public static class WinAPI
    {
        /// <summary>
        /// With CharSet.Ansi the string is marshalled as ANSI text.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Ansi)]
        public static extern void OutputDebugString(string lpOutputString);

        [DllImport("ole32.dll")]
        public static extern int CreateStreamOnHGlobal(IntPtr hGlobal, bool fDeleteOnRelease, out IStream ppstm);

        [DllImport("dbghelp.dll")]
        public static extern bool MiniDumpWriteDump(IntPtr hProcess, uint processId, SafeHandle hFile, int dumpType, IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
    }
}
