/*
 * Switches launch at sign-in on or off for the current user by writing or removing one value under
 * the Run registry key, and reports which state is set.
 */
using System.Windows.Forms;
using Microsoft.Win32;

namespace TinyToggle
{
    internal static class StartupService
    {
        private const string RunKeyPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
        private const string ValueName = "TinyToggle";

        public static bool IsEnabled()
        {
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(RunKeyPath))
            {
                // A missing key and a missing value both read as off.
                return key != null && key.GetValue(ValueName) != null;
            }
        }

        public static void SetEnabled(bool enabled)
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(RunKeyPath))
            {
                if (enabled)
                {
                    // The path is quoted so that a path containing spaces runs as one command.
                    key.SetValue(ValueName, "\"" + Application.ExecutablePath + "\"");
                }
                else
                {
                    // Passing false makes removing a value that is already absent do nothing
                    // instead of throwing.
                    key.DeleteValue(ValueName, false);
                }
            }
        }
    }
}
