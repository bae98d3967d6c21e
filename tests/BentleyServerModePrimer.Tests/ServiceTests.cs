/*
 * Runs the license-service start path against the real registry key and real processes. The
 * constructor snapshots the key's Location value and the IDs of license service processes already
 * running. Each test then judges new processes as those not in that snapshot. Dispose restores the
 * value, or deletes the key if there was none, and kills every process started since.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Win32;
using Xunit;

namespace BentleyServerModePrimer.Tests
{
    // One class, so these run one after another: they share the license service's registry key.
    public class ServiceTests : IDisposable
    {
        const string InstallKey = @"Software\Bentley\LicenseService\Install";
        const string LicenseService = "Bentley.Licensing.Service";
        /// <summary>
        /// Null when the key or the value is absent, which tells Dispose to delete the key rather
        /// than restore it.
        /// </summary>
        readonly object location = Registry.LocalMachine.OpenSubKey(InstallKey)?.GetValue("Location");
        readonly int[] running = Ids();

        static int[] Ids() => Process.GetProcessesByName(LicenseService).Select(p => p.Id).ToArray();

        class Primer : BentleyServerPrimer
        {
            public void Start() => OnStart(new string[0]);
        }

        [Fact]
        public void ServiceHostStartsTheLicenseServiceAndStopsOnSigterm()
        {
            var lockFile = Path.GetTempFileName();
            File.Delete(lockFile);
            // --debug keeps the host in the foreground, as the test's own child that it can wait for.
            var host = Process.Start("mono-service", $"--debug -l:{lockFile} \"{typeof(BentleyServerPrimer).Assembly.Location}\"");
            // Polls every 100 ms, up to 300 times (about 30 seconds), until a license service
            // process appears that was not running before.
            for (var i = 0; i < 300 && !Ids().Except(running).Any(); i++) Thread.Sleep(100);

            // Single throws unless exactly one new process exists, so a timed-out wait fails here.
            var started = Process.GetProcessById(Ids().Except(running).Single());
            Assert.Equal(new BentleyServerPrimer().GetLicSvcInstallPath(), Path.GetDirectoryName(started.MainModule.FileName));
            Assert.False(host.WaitForExit(8000));
            // The lock file's contents become kill's argument, sending the default SIGTERM.
            Process.Start("kill", File.ReadAllText(lockFile).Trim()).WaitForExit();
            Assert.True(host.WaitForExit(10000));
        }

        [Fact]
        public void StartFailsWhenTheLicenseServiceIsNotRegistered()
        {
            Registry.LocalMachine.DeleteSubKeyTree(InstallKey, false);

            Assert.Throws<ArgumentNullException>(() => new Primer().Start());
            Assert.Equal(running, Ids());
        }

        [Fact]
        public void StartFailsAfterTenTriesWhenTheLicenseServiceExitsAtOnce()
        {
            var folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;
            var exe = Path.Combine(folder, LicenseService + ".exe");
            // /bin/true exits at once, so no started copy is ever found running.
            File.Copy("/bin/true", exe);
            Registry.LocalMachine.CreateSubKey(InstallKey).SetValue("Location", exe);

            var e = Assert.Throws<Exception>(() => new Primer().Start());
            Assert.Equal("Bentley.Licensing.Service.exe not running after 10 tries", e.Message);
            Directory.Delete(folder, true);
        }

        public void Dispose()
        {
            if (location == null) Registry.LocalMachine.DeleteSubKeyTree(InstallKey, false);
            else using (var key = Registry.LocalMachine.CreateSubKey(InstallKey)) key.SetValue("Location", location);
            // Kills any license service process left by a test.
            foreach (var id in Ids().Except(running)) Process.GetProcessById(id).Kill();
        }
    }
}
