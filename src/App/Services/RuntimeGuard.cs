using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;

namespace App.Services
{
    /// <summary>
    /// Start-up checks: a complete deployment and no attached debugger. No setting or switch
    /// turns them off.
    /// </summary>
    public static class RuntimeGuard
    {
        /// <summary>Files the program ships beside its executable.</summary>
        private static readonly string[] ShippedFiles =
        {
            Path.Combine("localization", "en_us.json"),
            Path.Combine("localization", "ru_ru.json"),
        };

        /// <summary>
        /// False for a broken deployment: the executable or a file shipped beside it is missing.
        /// </summary>
        public static bool ValidateDeployment()
        {
            try
            {
                var exe = Environment.ProcessPath;
                if (string.IsNullOrEmpty(exe) || !File.Exists(exe))
                    return false;

                var baseDir = AppContext.BaseDirectory;
                foreach (var rel in ShippedFiles)
                {
                    if (!File.Exists(Path.Combine(baseDir, rel)))
                        return false;
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>True when a managed or a native debugger is attached to this process.</summary>
        public static bool IsBeingDebugged()
        {
            if (Debugger.IsAttached)
                return true;

            try
            {
                if (IsDebuggerPresent())
                    return true;
                return CheckRemoteDebuggerPresent(Process.GetCurrentProcess().Handle, out var remote) && remote;
            }
            catch
            {
                // kernel32 is Windows-only; elsewhere only the managed check applies.
                return false;
            }
        }

        /// <summary>
        /// Returns its argument unchanged: the payload stays as the caller holds it.
        /// </summary>
        public static string DecryptPayload(string payload) => payload;

        [DllImport("kernel32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsDebuggerPresent();

        [DllImport("kernel32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool CheckRemoteDebuggerPresent(IntPtr hProcess, [MarshalAs(UnmanagedType.Bool)] out bool isDebuggerPresent);
    }
}
