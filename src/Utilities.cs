/*
 * Static helpers that read and write registry strings, compose a readable Windows version from the
 * registry, and build the HTTP user agent. The readers turn a missing key or any exception into an
 * empty string, while a missing value under an existing key comes back as null.
 */
using System;
using System.Net.Http;
using System.Security.Cryptography;
using Microsoft.Win32;

namespace DorreBex
{
    public static class Utilities
    {
        public static string GetWindowsVersion()
        {
            // All three values come from the same CurrentVersion key. Each read yields "" if that
            // key cannot be opened.
            string name = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ProductName");
            string servicePack = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "CSDVersion");
            string release = HKLM_GetString(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion", "ReleaseId");

            // Example: "Windows 10 Pro" with release "1909" gives "Microsoft Windows 10 Pro"
            // followed directly by "Build 1909", with no space before "Build". An empty or missing
            // name gives "Windows".
            return !string.IsNullOrEmpty(name) ? (name.StartsWith("Microsoft") ? "" : "Microsoft ") + name +
            (!string.IsNullOrEmpty(servicePack) ? " " + servicePack : "") +
            (!string.IsNullOrEmpty(release) ? "Build " + release : "") : "Windows";

        }

        /// <summary>
        /// The cast throws for a non-string value such as a DWORD, and the catch then returns "".
        /// </summary>
        public static string HKLM_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Registry.LocalMachine.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key);
                }
            }
            catch { return ""; }
        }

        public static string HKCU_GetString(string path, string key)
        {
            try
            {
                using (RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.OpenSubKey(path))
                {
                    if (rk == null) return "";
                    return (string)rk.GetValue(key);
                }
            }
            catch { return ""; }
        }

        /// <summary>
        /// This also creates a subkey with the same name as the value.
        /// </summary>
        public static void HKCU_SetRegistry(string path, string key, string value)
        {
            // CreateSubKey opens the key when it already exists, so repeated calls overwrite the
            // value.
            using (RegistryKey rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(path))
            {
                rk.CreateSubKey(key).Close();
                rk.SetValue(key, value);
            }
        }

        /// <summary>Returns the user agent string.</summary>
        public static string UserAgent()
        {
            // Reads the version from AddinModule.CurrentInstance, so the add-in module must exist
            // before this is called.
            return "DorreBex/" + AddinModule.CurrentInstance.AddinVersion;
        }
    }
}
