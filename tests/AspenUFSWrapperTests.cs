/*
 * Tests AspenUFSWrapper on files in the test output folder: building the wrapper must leave ErrMsg
 * empty, and both VerifyFileIsAspenSigned and LoadAspenAssembly must refuse files not signed by
 * Aspen.
 */
using System.IO;
using Xunit;

namespace BelneLia.AspenUFS.Tests
{
    public class AspenUFSWrapperTests
    {
        private static readonly string OutputFolder = Path.GetDirectoryName(typeof(AspenUFSWrapperTests).Assembly.Location);
        /// <summary>
        /// The wrapper's own assembly is the unsigned input.
        /// </summary>
        private static readonly string UnsignedAssembly = typeof(AspenUFSWrapper).Assembly.Location;

        [Fact]
        public void NewWrapperDecryptsAndBindsItsHelper()
        {
            Assert.Equal(string.Empty, new AspenUFSWrapper().ErrMsg);
        }

        [Fact]
        public void VerifyRefusesUnsignedAndOtherPublishersFiles()
        {
            var wrapper = new AspenUFSWrapper();
            Assert.False(wrapper.VerifyFileIsAspenSigned(UnsignedAssembly));
            Assert.False(wrapper.VerifyFileIsAspenSigned(Path.Combine(OutputFolder, "Microsoft.VisualStudio.TestPlatform.ObjectModel.dll")));
        }

        [Fact]
        public void LoadAspenAssemblyReturnsNullForUnsignedAssembly()
        {
            var wrapper = new AspenUFSWrapper();
            Assert.Null(wrapper.LoadAspenAssembly(UnsignedAssembly));
            // Refusing an unsigned file gives null without setting ErrMsg, so refusal is not
            // reported as an error.
            Assert.Equal(string.Empty, wrapper.ErrMsg);
        }
    }
}
