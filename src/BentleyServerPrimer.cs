using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Microsoft.Win32;
using System.Threading;

namespace BentleyServerModePrimer
{
    public class BentleyServerPrimer : ServiceBase
    {
        public BentleyServerPrimer()
        {
            InitializeComponent();
        }

        public string GetInstallPath(String subKey)
        {
            using (var reg = Registry.LocalMachine.OpenSubKey(subKey, false))
            {
                var location = reg?.GetValue("Location") as string;
                // Returns the folder of the file named by the Location value, or null when the key
                // or value is missing, empty or not a string.
                return string.IsNullOrEmpty(location) ? null : Path.GetDirectoryName(location);
            }
        }

        public string GetLicSvcInstallPath()
        {
            return GetInstallPath(@"Software\Bentley\LicenseService\Install");
        }

        protected override void OnStart(string[] args)
        {
            // A null install path makes Path.Combine throw, so the service fails to start when the
            // license service is not registered.
            var psi = new ProcessStartInfo(Path.Combine(GetLicSvcInstallPath(), "Bentley.Licensing.Service.exe"))
            {
                CreateNoWindow = true,
                UseShellExecute = false
            };

            var process = Process.Start(psi);

            // Ensure continued preload
            EnsureLicenseServiceIsRunning(psi, process);
        }

        private static void EnsureLicenseServiceIsRunning(ProcessStartInfo psi, Process process)
        {
            // Give license service an extra time to settle..
            Thread.Sleep(5000);
            var tries = 0;
            var isRunning = false;

            // Life and order of the license service appears to be 
            // forever in a state of flux. This at least gets us a solid start..
            while (tries < 10)
            {
                Thread.Sleep(500);
                Process[] realLicSvcProcesses;
                // Lookup is by the name of the file psi starts, which stays readable after a started
                // process has exited; if the lookup itself fails, the check returns without throwing.
                try
                {
                    // Must get real processes every time..
                    realLicSvcProcesses = Process.GetProcessesByName(Path.GetFileNameWithoutExtension(psi.FileName));
                }
                catch (Exception)
                {
                    return;
                }

                foreach (var realLicSvcProcess in realLicSvcProcesses)
                {
                    realLicSvcProcess.Dispose();
                }

                if (realLicSvcProcesses.Any())
                {
                    isRunning = true;
                    break;
                }

                // It's dying, start replacement (only every 3 tries)..!
                if (tries % 3 == 0)
                {
                    // Relaunches on tries 0, 3, 6 and 9, so at most four extra starts; worst case
                    // OnStart blocks about 5 + 10×0.5 + 4×3 = 22 seconds.
                    process.Dispose();
                    process = Process.Start(psi);

                    // Let it settle down..
                    Thread.Sleep(3000);
                }

                ++tries;
            }

            process.Dispose();

            if (!isRunning)
            {
                // Throwing out of OnStart makes the service report a failed start.
                throw new Exception("Bentley.Licensing.Service.exe not running after 10 tries");
            }
        }

        protected override void OnStop()
        {
        }

        #region Component Designer generated code

        /// <summary> 
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            components = new System.ComponentModel.Container();
            ServiceName = "BentleyServerPrimer";
        }

        #endregion
    }
}
