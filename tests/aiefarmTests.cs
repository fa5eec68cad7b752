/*
 * Tests the farm's static setup up to the point where user32 would be needed. GetBrowser returns
 * null for a folder without the host executable. Initialize writes the emulation value under the
 * current user only once. IsKeyPassable refuses certain key codes.
 */
using System;
using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Solvelin.AIEBrowser;
using Xunit;

namespace Solvelin.AIEBrowser.Tests
{
    // aiefarm runs here up to finding a host window, which needs user32.
    public class aiefarmTests
    {
        [Fact]
        public void GetBrowserReturnsNullWhenTheHostFolderLacksTheExecutable()
        {
            // A new, empty folder under a unique name, so no host executable can be found there.
            string folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
            Directory.CreateDirectory(folder);
            aiefarm.AIEHostPath = folder;
            using (Form form = new Form())
            {
                Assert.Null(aiefarm.GetBrowser(form, aiefarm.BROWSER_TYPE.IEXPLORER));
                Assert.Null(aiefarm.GetBrowser(form, aiefarm.BROWSER_TYPE.CHROME));
            }
        }

        [Fact]
        public void InitializeWritesTheEmulationValueOnlyOnTheFirstCall()
        {
            const string path = @"Software\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION";
            string first = "aiehost-" + Guid.NewGuid() + ".exe";
            string second = "aiehost-" + Guid.NewGuid() + ".exe";

            // A second call with a different name is expected to change neither AIEHostName nor
            // the registry.
            aiefarm.Initialize(ieName: first);
            aiefarm.Initialize(ieName: second);

            Assert.Equal(first, aiefarm.AIEHostName);
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(path, true))
            {
                Assert.Equal(9000, key.GetValue(first));
                Assert.Null(key.GetValue(second));
                // Deletes the value so later runs start without it.
                key.DeleteValue(first);
            }
        }

        [Fact]
        public void IsKeyPassableRefusesLowCodesAndTheArrows()
        {
            // Pairs check each boundary: 0x14 is refused and 0x15 passes. 0x25 to 0x28 are refused
            // and 0x29 passes.
            Assert.False(aiefarm.IsKeyPassable(0x14));
            Assert.True(aiefarm.IsKeyPassable(0x15));
            Assert.False(aiefarm.IsKeyPassable(0x25));
            Assert.False(aiefarm.IsKeyPassable(0x26));
            Assert.False(aiefarm.IsKeyPassable(0x27));
            Assert.False(aiefarm.IsKeyPassable(0x28));
            Assert.True(aiefarm.IsKeyPassable(0x29));
        }
    }
}
