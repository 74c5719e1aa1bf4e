using System;
using System.Text.RegularExpressions;
using System.Diagnostics;
using Microsoft.Win32;
using System.Windows.Forms;

namespace Compatibility
{
    class VouchSafe
    {
        public delegate bool VouchSafeDelegate ();
        public VouchSafeDelegate compatibility;
        private short compatibilityErrors;

        public VouchSafe ()
        {
            compatibility += new VouchSafeDelegate (Test_ForAlreadyRunning);
            compatibility += new VouchSafeDelegate (Test_ForDotNetVersion);
            compatibility += new VouchSafeDelegate (Test_ForWindowsProductName);
            // CompatibilityStatus must stay last: a multicast delegate returns only the last
            // handler's result, so invoking compatibility yields its verdict after the three tests
            // have run in this order.
            compatibility += new VouchSafeDelegate (CompatibilityStatus);
            compatibilityErrors = 0;
        }

        private bool Test_ForAlreadyRunning ()
        {
            int processes;
            DialogResult result;

            // Check to see if the program is already running.
            processes = Process.GetProcessesByName(Process.GetCurrentProcess().ProcessName).Length;
            // The current process is included in the count, so a value above one means another
            // copy with the same process name is running.
            if (processes > 1)
            {
                result = MessageManager.Dialog.Message("Error", "The program is already running.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (result == DialogResult.OK)
                {
                    // A failure is counted only when the user closes the message with OK, so any
                    // other dialog result lets the program start.
                    compatibilityErrors++;
                }
            }
            // Always true because the multicast result comes only from CompatibilityStatus; the
            // outcome of this test travels through compatibilityErrors instead.
            return true;
        }

        private bool Test_ForDotNetVersion ()
        {
            // As of January 2011 the most recent versions of .NET were 3.5 and 4.0. 
            // Want to see if the user needs to upgrade their .NET Framework from 2,0 or 3.0 to 4.0.
            // It should not be assumed that .NET will always be 4.x or greater.
            // In addition the install code for .net is actually defaulted to install the full .NET package
            // when the much smaller client profile will work just fine.
            String componentName;
            String fullRelease = "";
            float releaseVersion = 0; // Release version must always be an integer or float.

            // Look in the Active Setup for versions of .NET installed.
            // This Registry key approach also makes this program .NET independent as it does not
            // rely on a library function, such as Process.GetCurrentProcess().MainModule.FileVersionInfo.FileVersion
            RegistryKey localRegistry = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Active Setup\Installed Components");
            String[] registryNames = localRegistry.GetSubKeyNames();
            foreach (String registryName in registryNames)
            {
                RegistryKey key = localRegistry.OpenSubKey(registryName);
                componentName = (String)key.GetValue(null);
                // When several .NET entries exist, the highest version wins.
                if (componentName != null && componentName.IndexOf(".NET Framework") != -1)
                {
                    fullRelease = (String)key.GetValue("Version", "0"); // Version is a String.
                    fullRelease = fullRelease.Replace(",", "."); // Translate version info into a float from a string.
                                                                 // This works across cultures as some cultures use "," and not "."
                    Regex digitsOnly = new Regex(@"^(\d+)(.+)$"); // Remove some unwanted characters, like letters.
                    // Keeps only the leading digits, so "4.0.30319" becomes "4" and the minor part is
                    // dropped before the comparison.
                    fullRelease = digitsOnly.Replace(fullRelease, "$1");

                    releaseVersion = Math.Max(releaseVersion, float.Parse(fullRelease)); // Convert the string into a number.
                }
                key.Close();
            }
            localRegistry.Close();
            // If no .NET entry was found, releaseVersion stays 0 and the message below is shown.
            // Check for information about the .net version.
            if (releaseVersion < 4)
            {
                // The program requires .NET 4.0 or greater.
                // You can install the redistributable or use the internet connection this program requires.
                // http://www.microsoft.com/en-us/download/confirmation.aspx?id=24872
                DialogResult result = MessageManager.Dialog.Message("Error", "Version 4.0 or better of the Microsoft .NET\nFramework Client Profile must be installed\nto use this program.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (result == DialogResult.OK)
                {
                    compatibilityErrors++;
                }
            }
            return true;
        }

        private bool Test_ForWindowsProductName ()
        {
            RegistryKey localRegistry = Registry.LocalMachine;
            RegistryKey newKey = localRegistry.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion");
            // ToString is called on the raw value, so a missing ProductName throws rather than
            // producing an empty name.
            String operatingSystem = newKey.GetValue("ProductName").ToString();
            newKey.Close();
            DialogResult result;
            bool valid = false;

            // Substring matches, so "Windows 8.1" also passes, while "Windows 10" passes none of
            // the three checks.
            if (operatingSystem.IndexOf("Windows 8") != -1)
            {
                valid = true;
            }
            if (operatingSystem.IndexOf("Windows 7") != -1)
            {
                valid = true;
            }
            if (operatingSystem.IndexOf("Vista") != -1)
            {
                valid = true;
            }
            if (! valid)
            {
                result = MessageManager.Dialog.Message("Error", "You need Windows 7, 8 or Vista\nto use this program.", MessageBoxButtons.OK, MessageBoxIcon.Information);
                if (result == DialogResult.OK)
                {
                    compatibilityErrors++;
                }
            }
            return true;
        }

        private bool CompatibilityStatus ()
        {
            // Any single failed test, of any kind, blocks startup.
            if (compatibilityErrors != 0)
            {
                return false;
            }
            return true;
        }
    }
}
