#region Using declarations
using System;
using System.Runtime.InteropServices;
#endregion

namespace NinjaTrader.NinjaScript.AddOns
{
    /// Where the add-on runs: under Wine (and/or Mono) HttpListener can't serve WebSockets, so the bridge uses its own
    /// <see cref="RawHttpServer"/> there.
    internal static class MT5TVWine
    {
        /// True when the process runs under Wine: Wine's ntdll exports wine_get_version, Windows' doesn't.
        internal static readonly bool IsWine = DetectWine();

        /// True on Wine and on Mono (which Wine runs .NET programs on unless .NET Framework is installed), whose
        /// HttpListener can't accept WebSockets. Settable so that tests can reach the HttpListener path.
        internal static bool UseRawHttp = IsWine || Type.GetType("Mono.Runtime") != null;

        [DllImport("kernel32", CharSet = CharSet.Unicode, EntryPoint = "GetModuleHandleW")]
        private static extern IntPtr GetModuleHandle(string moduleName);

        [DllImport("kernel32", CharSet = CharSet.Ansi, ExactSpelling = true)]
        private static extern IntPtr GetProcAddress(IntPtr module, string procName);

        private static bool DetectWine()
        {
            try
            {
                // No kernel32 off Windows (Linux, macOS Mono): no P/Invoke there.
                if (Environment.OSVersion.Platform != PlatformID.Win32NT)
                    return false;
                IntPtr ntdll = GetModuleHandle("ntdll.dll");
                return ntdll != IntPtr.Zero && GetProcAddress(ntdll, "wine_get_version") != IntPtr.Zero;
            }
            catch
            {
                return false;
            }
        }
    }
}
