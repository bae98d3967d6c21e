/*
 * Checks that BentleyServerPrimer.GetInstallPath takes a registry key path under the local machine
 * hive and returns the folder of that key's Location value. It returns null when the key is
 * missing, the value is empty or the value is not a string. Each case gets its own subkey under a
 * scratch key, which Dispose deletes.
 */
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace BentleyServerModePrimer.Tests
{
    public class InstallPathTests : System.IDisposable
    {
        const string Key = @"Software\BentleyServerModePrimer.Tests";

        [Fact]
        public void GetInstallPathReturnsTheFolderOfLocationOrNull()
        {
            using (var key = Registry.LocalMachine.CreateSubKey(Key))
            {
                key.CreateSubKey("File").SetValue("Location", Path.Combine("lic", "Bentley.Licensing.Service.exe"));
                key.CreateSubKey("Empty").SetValue("Location", "");
                key.CreateSubKey("NotString").SetValue("Location", 7);
            }
            var primer = new BentleyServerPrimer();

            // The value "lic/Bentley.Licensing.Service.exe" (with the platform's separator) yields
            // its folder "lic".
            Assert.Equal("lic", primer.GetInstallPath(Key + @"\File"));
            Assert.Null(primer.GetInstallPath(Key + @"\Missing"));
            Assert.Null(primer.GetInstallPath(Key + @"\Empty"));
            Assert.Null(primer.GetInstallPath(Key + @"\NotString"));
        }

        public void Dispose()
        {
            // Passing false stops the call from throwing when the scratch key is already absent.
            Registry.LocalMachine.DeleteSubKeyTree(Key, false);
        }
    }
}
