/*
 * Checks that DllDeployer creates its folder under roaming application data, that a DeployedDll
 * added to LstDeployedDlls loads to a non-zero handle, and that CleanUpDlls deletes its file.
 */
using System;
using System.IO;
using Xunit;

namespace BelneLia.AspenUFS.Tests
{
    public class DllDeployerTests
    {
        [Fact]
        public void DeployerLoadsThenFreesAndDeletesDllsInItsFolder()
        {
            IDllDeployer deployer = new DllDeployer();
            string deployFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BelneLia", "AspenUFS");
            Assert.True(deployer.IsDeployedOk);
            Assert.True(Directory.Exists(deployFolder));

            string stub = Path.Combine(Path.GetDirectoryName(typeof(DllDeployerTests).Assembly.Location), "libkernel32.so");
            var dll = new DeployedDll { DeployedFullPath = Path.Combine(deployFolder, "AspenTest.dll") };
            // Overwrite is on so that a file left from an earlier run does not make File.Copy
            // throw.
            File.Copy(stub, dll.DeployedFullPath, true);
            deployer.LstDeployedDlls.Add(dll);
            Assert.True(dll.Load());
            Assert.NotEqual(IntPtr.Zero, dll.Ptr);

            deployer.CleanUpDlls();
            Assert.False(File.Exists(dll.DeployedFullPath));
        }
    }
}
