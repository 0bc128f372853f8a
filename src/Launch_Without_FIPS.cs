/*
 * Runs a given program with the machine-wide FIPS algorithm policy switched off, then turns the
 * policy back on if it was on at start. Program checks for administrator rights and an argument,
 * records the state through FIPSManager, disables it, starts the program and blocks until that
 * program exits before restoring. FIPSManager reads the Enabled DWORD once at construction, caches
 * it, and writes the registry only when IsEnabled changes.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;

namespace Launch_Without_FIPS
{
    internal class FIPSManager
    {
        public event Action Disabled;
        public event Action Enabled;

        /// <summary>
        /// Stays false when the policy key is missing; the setter updates it without rereading the
        /// registry.
        /// </summary>
        private bool _enabled;

        public FIPSManager()
        {
            var state = GetFipsState();

            if (state != null) _enabled = (bool) state;
        }

        public bool IsEnabled
        {
            get => _enabled;
            set
            {
                if (value == _enabled)
                    return;

                // ToggleFips reads IsEnabled, which still holds the old value here, so it must run
                // before the assignment; going from true to false calls DisableFIPS.
                ToggleFips();
                _enabled = value;
            }
        }

        private void ToggleFips()
        {
            if (IsEnabled) DisableFIPS();
            else EnableFIPS();
        }

        private void EnableFIPS()
        {
            try
            {
                var fipsKey =
                    Registry.LocalMachine.OpenSubKey(
                        @"System\CurrentControlSet\Control\Lsa\FIPSAlgorithmPolicy", true);
                if (fipsKey == null)
                    return;

                fipsKey.SetValue("Enabled", 1, RegistryValueKind.DWord);
                fipsKey.Close();

                // Raised only after a successful write; a missing key or any exception ends the
                // method without it.
                Enabled?.Invoke();
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException || ex is SecurityException) return;
            }
        }

        private void DisableFIPS()
        {
            try
            {
                var fipsKey =
                    Registry.LocalMachine.OpenSubKey(
                        @"System\CurrentControlSet\Control\Lsa\FIPSAlgorithmPolicy", true);
                if (fipsKey == null)
                    return;

                fipsKey.SetValue("Enabled", 0, RegistryValueKind.DWord);
                fipsKey.Close();

                Disabled?.Invoke();
            }
            catch (Exception ex)
            {
                if (ex is UnauthorizedAccessException || ex is SecurityException) return;
            }
        }

        private static bool? GetFipsState()
        {
            var fipsKey =
                Registry.LocalMachine.OpenSubKey(
                    @"System\CurrentControlSet\Control\Lsa\FIPSAlgorithmPolicy", false);

            // The stored DWORD counts as enabled only when it equals 1; a missing value counts as off.
            if (fipsKey != null)
                using (fipsKey)
                    return (int?) fipsKey.GetValue("Enabled") == 1;

            return null;
        }
    }

    internal class Program
    {
        /// <summary>
        /// The registry state is read when this field is initialized, not on each access.
        /// </summary>
        private static readonly FIPSManager FIPSManager = new FIPSManager();

        private static void Main(string[] args)
        {
            var principal = new WindowsPrincipal(WindowsIdentity.GetCurrent());

            if (!principal.IsInRole(WindowsBuiltInRole.Administrator))
            {
                MessageBox.Show("You must be an administrator to run this program.");
                return;
            }

            if (!args.Any())
            {
                MessageBox.Show(
                    "You did not specify a program in the arguments.\nAppropriate usage is \"Launch Without FIPS.exe ProgramToLaunch\"");
                return;
            }

            // Saved before disabling so the restore at the end only re-enables a policy that was
            // on at start.
            var wasEnabled = FIPSManager.IsEnabled;

            if (FIPSManager.IsEnabled)
            {
                FIPSManager.IsEnabled = false;

                LaunchProgram(args[0]);
            }
            else
            {
                LaunchProgram(args[0]);
            }

            if (wasEnabled && !FIPSManager.IsEnabled) FIPSManager.IsEnabled = true;
        }

        private static void LaunchProgram(string filePath)
        {
            if (!File.Exists(filePath))
                return;

            // Nothing is started while the cached state still says enabled.
            if (FIPSManager.IsEnabled)
                return;

            using (var process = Process.Start(filePath))
            {
                Thread.Sleep(1000);

                // Process.Start can return null; otherwise Main waits here until the program
                // exits, so the policy is restored only afterwards.
                process?.WaitForExit();
            }
        }
    }
}
