/*
 * Reads, writes, creates and deletes values and keys under HKEY_LOCAL_MACHINE, opening and
 * disposing a RegistryKey on each call.
 */
using Microsoft.Win32;

namespace BasicTool
{
    /// <summary>Values under HKEY_LOCAL_MACHINE.</summary>
    public static class RegistryForm
    {
        public static string GetValue(string keyPath, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath))
            {
                // A missing key or value gives null instead of throwing, and a stored value comes
                // back as its ToString text.
                return key?.GetValue(name)?.ToString();
            }
        }

        public static void SetValue(string keyPath, string name, string value)
        {
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(keyPath))
            {
                key.SetValue(name, value);
            }
        }

        public static void CreateKey(string keyPath)
        {
            Registry.LocalMachine.CreateSubKey(keyPath)?.Dispose();
        }

        /// <summary>Removes the value and the sub-key called name under keyPath.</summary>
        public static void DeleteSubKey(string keyPath, string name)
        {
            using (RegistryKey key = Registry.LocalMachine.OpenSubKey(keyPath, true))
            {
                // A key that does not exist leaves nothing to delete, so the method returns
                // quietly.
                if (key == null) return;
                key.DeleteValue(name, false);
                // The false arguments keep both deletes quiet when the value or the sub-key is
                // absent.
                key.DeleteSubKeyTree(name, false);
            }
        }
    }
}
