/*
 * Checks that IsXcaliburLaunched and IsCardNotifyNeeded follow the running processes by starting
 * processes with chosen names. A process named NamedPipeTest alone makes card notification needed.
 * Adding one named HomePage makes Xcalibur count as launched and card notification no longer
 * needed.
 */
using System;
using System.Diagnostics;
using System.IO;
using Brimerel.Xcalibur.Service.Module.ViExtension.Clients;
using Xunit;

namespace ViExtension.Tests
{
    public class UtilitiesTests
    {
        [Fact]
        public void XcaliburLaunchAndCardNotify_FollowTheRunningProcesses()
        {
            // The test starts from neither process running and fails if one already is.
            Assert.False(Utilities.IsXcaliburLaunched());
            Assert.False(Utilities.IsCardNotifyNeeded());

            using (var trayApp = StartProcessNamed("NamedPipeTest"))
            {
                Assert.True(Utilities.IsCardNotifyNeeded());

                using (var homePage = StartProcessNamed("HomePage"))
                {
                    Assert.True(Utilities.IsXcaliburLaunched());
                    Assert.False(Utilities.IsCardNotifyNeeded());
                }
            }

            // Both processes have been killed by now, so Xcalibur must no longer count as
            // launched.
            Assert.False(Utilities.IsXcaliburLaunched());
        }

        private static RunningProcess StartProcessNamed(string name)
        {
            var folder = Directory.CreateTempSubdirectory().FullName;
            var path = Path.Combine(folder, name);
            // The symbolic link carries the wanted name and points at /bin/sleep, so the started
            // process runs under that name. Each link sits in its own temporary folder, and the
            // argument 60 keeps the process alive longer than the test needs.
            File.CreateSymbolicLink(path, "/bin/sleep");
            return new RunningProcess(Process.Start(path, "60"), folder);
        }

        private sealed class RunningProcess : IDisposable
        {
            private readonly Process _process;
            private readonly string _folder;

            public RunningProcess(Process process, string folder)
            {
                _process = process;
                _folder = folder;
            }

            public void Dispose()
            {
                // Killing and waiting makes sure the process is gone before the next check, and
                // only then is the folder holding the link deleted.
                _process.Kill();
                _process.WaitForExit();
                Directory.Delete(_folder, true);
            }
        }
    }
}
