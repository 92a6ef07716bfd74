namespace Brimerel.Xcalibur.Service.Module.ViExtension.Clients
{
    using System;
    using System.Diagnostics;
    using System.Linq;

    /// <summary>
    /// This class contains utility/helper methods.
    /// </summary>
    public class Utilities
    {
        /// <summary>
        /// Checks whether Gateshead card insert message needs to be shown to the user.
        /// As of now, the card insert popup lambda needs to be shown only when Xcalibur is not launched(HomePage is not open).
        /// </summary>
        /// <returns>True, if Xcalibur is not launched but Tray App is running. False, otherwise.</returns>
        public static bool IsCardNotifyNeeded()
        {
            // The notification shows only when no HomePage process exists and at least one tray
            // process does. Both checks enumerate processes on every call.
            return !IsXcaliburLaunched() && IsTrayAppRunning();
        }

        /// <summary>
        /// Checks whether Xcalibur is launched or not. We check this by checking whether HomePage is running.
        /// </summary>
        /// <returns>True, if Xcalibur is launched. False, otherwise.</returns>
        public static bool IsXcaliburLaunched()
        {
            // Any running process named HomePage counts as launched, whoever started it.
            return Process.GetProcessesByName("HomePage").FirstOrDefault() != null;
        }

        /// <summary>
        /// Checks whether Tray Apps is running or not.
        /// </summary>
        /// <returns>True, if Tray App is launched. False, otherwise.</returns>
        private static bool IsTrayAppRunning()
        {
            // Every local process is scanned, and the first name match returns early.
            var processes = Process.GetProcesses();
            foreach (Process p in processes)
            {
                // ProcessName carries no ".exe" extension, so names are compared bare and
                // case-insensitively. Any of the three names counts as the tray app.
                if (string.Compare(p.ProcessName, "BrimerelFisher.Xcalibur.TrayApp", StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(p.ProcessName, "BrimerelFisher.Xcalibur.XcalServiceTray", StringComparison.OrdinalIgnoreCase) == 0 ||
                    string.Compare(p.ProcessName, "NamedPipeTest", StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
