/*
 * xUnit tests that drive VouchSafe.compatibility against a per-process copy of a stub Mono
 * registry, which the static constructor selects through MONO_REGISTRY_PATH. Each test calls Run,
 * which writes the Windows product name and the .NET Version into that registry and can start a
 * second process under this process's name. Run then answers every message box from a WinForms
 * timer and collects their texts. Tests assert which messages appeared, in order, and the verdict.
 * Registry edits persist between tests in one process, so tests that add keys or change other
 * values undo them in finally blocks.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

namespace Compatibility
{
    public class VouchSafeTests
    {
        const string DotNetEntry = @"SOFTWARE\Microsoft\Active Setup\Installed Components\{89b4c1cd-b018-4511-b0a1-5476dbf70820}";
        const string AlreadyRunning = "The program is already running.";
        const string OldDotNet = "Version 4.0 or better of the Microsoft .NET\nFramework Client Profile must be installed\nto use this program.";
        const string OldWindows = "You need Windows 7, 8 or Vista\nto use this program.";

        // Mono reads the registry from MONO_REGISTRY_PATH: a copy of stubs/registry, set before the first read.
        static VouchSafeTests ()
        {
            // The process id in the folder name gives each test process its own registry copy.
            string registry = Path.Combine(Path.GetTempPath(), "vouchsafe-registry-" + Process.GetCurrentProcess().Id);
            // The path climbs four levels from the build output folder to the repository's
            // stubs/registry, and copying it keeps test writes out of the stub itself.
            Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../stubs/registry"), registry);
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", registry);
        }

        /// <summary>
        /// Recursively copies a directory tree; File.Copy here does not overwrite, so an existing
        /// target file throws.
        /// </summary>
        static void Copy (string from, string to)
        {
            Directory.CreateDirectory(to);
            foreach (string file in Directory.GetFiles(from))
            {
                File.Copy(file, Path.Combine(to, Path.GetFileName(file)));
            }
            foreach (string folder in Directory.GetDirectories(from))
            {
                Copy(folder, Path.Combine(to, Path.GetFileName(folder)));
            }
        }

        // Runs the gate as Main does, answering each message box with answer; returns the messages shown.
        // A null version leaves the .NET entry without a Version value.
        static List<string> Run (string productName, string version, bool otherCopy, DialogResult answer, out bool passed)
        {
            // ProductName is rewritten on every run, so each test sees only its own Windows
            // edition.
            Registry.LocalMachine.CreateSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion").SetValue("ProductName", productName);
            RegistryKey entry = Registry.LocalMachine.CreateSubKey(DotNetEntry);
            if (version == null)
            {
                // Passing false skips the exception when Version is already absent, so consecutive
                // null runs work.
                entry.DeleteValue("Version", false);
            }
            else
            {
                entry.SetValue("Version", version);
            }
            List<string> messages = new List<string>();
            // A Forms timer ticks on the UI thread's message loop, which the modal message box
            // keeps pumping, so ticks fire while compatibility() waits inside MessageBox.Show.
            Timer timer = new Timer();
            timer.Interval = 100;
            timer.Tick += delegate
            {
                // Iterating a copy is needed because answering a box closes it and removes it from
                // OpenForms.
                foreach (Form form in new ArrayList(Application.OpenForms))
                {
                    // Skipping forms that already have a result stops a box that is answered but
                    // not yet closed from being recorded twice.
                    if (form.DialogResult == DialogResult.None)
                    {
                        // msgbox_text holds the text of Mono's message box.
                        messages.Add((string) form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form));
                        // Setting DialogResult ends the modal loop, so MessageBox.Show returns
                        // answer.
                        form.DialogResult = answer;
                    }
                }
            };
            Process copy = null;
            if (otherCopy)
            {
                // The sleep binary copied under this process's name is a second running process
                // with that name, which the already-running tests expect to trigger the refusal.
                string sleep = Path.Combine(Path.GetTempPath(), Process.GetCurrentProcess().ProcessName);
                // Overwriting replaces a copy left by an earlier run.
                File.Copy("/bin/sleep", sleep, true);
                copy = Process.Start(sleep, "60");
            }
            timer.Start();
            try
            {
                passed = new VouchSafe().compatibility();
            }
            finally
            {
                // Stopping the timer and killing the process in finally keeps stray ticks and
                // processes out of later tests even when compatibility() throws.
                timer.Stop();
                if (copy != null)
                {
                    copy.Kill();
                    copy.WaitForExit();
                }
            }
            return messages;
        }

        [Fact]
        public void RefusesWhenAnotherCopyIsRunning ()
        {
            bool passed;
            // Windows 7 with 4,0,30319 passes the other checks, so only the already-running
            // message is expected.
            Assert.Equal(new[] { AlreadyRunning }, Run("Windows 7 Professional", "4,0,30319", true, DialogResult.OK, out passed));
            Assert.False(passed);
        }

        [Fact]
        public void RefusesDotNetOlderThanFour ()
        {
            bool passed;
            Assert.Equal(new[] { OldDotNet }, Run("Windows 7 Professional", "3,5,30729,01", false, DialogResult.OK, out passed));
            Assert.False(passed);
        }

        // The first row has no .NET entry at all, the second a .NET entry without a Version.
        [Theory]
        [InlineData("Some Other Component")]
        [InlineData("Microsoft .NET Framework")]
        public void RefusesWhenNoDotNetVersionIsFound (string entryName)
        {
            bool passed;
            RegistryKey entry = Registry.LocalMachine.CreateSubKey(DotNetEntry);
            // The default value either names another component or keeps the .NET name while Run
            // removes Version.
            entry.SetValue("", entryName);
            try
            {
                Assert.Equal(new[] { OldDotNet }, Run("Windows 7 Professional", null, false, DialogResult.OK, out passed));
            }
            finally
            {
                // Restoring the name lets later tests find the .NET entry again.
                entry.SetValue("", "Microsoft .NET Framework");
            }
            Assert.False(passed);
        }

        // Mono's subkey order is not fixed, so each row puts the older version in the other entry.
        [Theory]
        [InlineData("4,0,30319", "3,5,30729,01")]
        [InlineData("3,5,30729,01", "4,0,30319")]
        public void PassesOnTheHighestOfSeveralDotNetEntries (string version, string otherVersion)
        {
            bool passed;
            // A sibling entry holds the second version, so the gate must pick the higher of two.
            RegistryKey other = Registry.LocalMachine.CreateSubKey(DotNetEntry + "-other");
            other.SetValue("", "Microsoft .NET Framework");
            other.SetValue("Version", otherVersion);
            try
            {
                Assert.Empty(Run("Windows 7 Professional", version, false, DialogResult.OK, out passed));
            }
            finally
            {
                // Removing the sibling keeps it out of other tests.
                Registry.LocalMachine.DeleteSubKeyTree(DotNetEntry + "-other");
            }
            Assert.True(passed);
        }

        [Fact]
        public void RefusesWindowsOtherThanVistaSevenOrEight ()
        {
            bool passed;
            Assert.Equal(new[] { OldWindows }, Run("Windows XP Professional", "4,0,30319", false, DialogResult.OK, out passed));
            Assert.False(passed);
        }

        // The first row is the machine that stubs/registry stands in for.
        [Theory]
        [InlineData("Windows 7 Professional", "4,0,30319")]
        [InlineData("Windows Vista Business", "4,0,30319")]
        [InlineData("Windows 8.1 Pro", "4,0,30319")]
        [InlineData("Windows 7 Professional", "10,0")]
        public void PassesOnSupportedMachines (string productName, string version)
        {
            // The "10,0" row passes only if versions compare by number, since as text "10,0" sorts
            // before "4,0,30319".
            bool passed;
            Assert.Empty(Run(productName, version, false, DialogResult.OK, out passed));
            Assert.True(passed);
        }

        [Fact]
        public void RunsEveryCheckInOrderAndRefusesOnce ()
        {
            bool passed;
            // All three checks fail, yet each message still appears in this order and the verdict
            // is a single false.
            Assert.Equal(new[] { AlreadyRunning, OldDotNet, OldWindows }, Run("Windows XP Professional", "3,5,30729,01", true, DialogResult.OK, out passed));
            Assert.False(passed);
        }

        [Fact]
        public void CountsAFailureOnlyWhenAnsweredWithOk ()
        {
            bool passed;
            // Answering Cancel to the Windows message yields true, so a refusal counts only when
            // acknowledged with OK.
            Assert.Equal(new[] { OldWindows }, Run("Windows XP Professional", "4,0,30319", false, DialogResult.Cancel, out passed));
            Assert.True(passed);
        }
    }
}
