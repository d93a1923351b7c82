/*
 * kernel32 bindings: DeployedDll.Load calls LoadLibrary, and DllDeployer.CleanUpDlls passes the
 * returned handle to FreeLibrary.
 */
using System;
using System.Runtime.InteropServices;

namespace BelneLia.AspenUFS
{
    internal static class NativeMethods
    {
        [DllImport("kernel32.dll")]
        public static extern IntPtr LoadLibrary(string dllToLoad);
        
        [DllImport("kernel32.dll")]

        public static extern IntPtr GetProcAddress(IntPtr hModule, string procedureName);
        
        [DllImport("kernel32.dll")]
        public static extern bool FreeLibrary(IntPtr hModule);
    }

}
