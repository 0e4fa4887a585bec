/*
 * Checks two members of the Shim layer: ClickOnce.IsNetworkDeployed must follow the
 * ClickOnce_IsNetworkDeployed environment variable, reading "TRUE" as true and an unset value or
 * "no" as false, and Application.ExecutablePath must be an existing file equal to the current
 * process's main module path.
 */
using System.IO;
using Xunit;

namespace Alravik.Tests.Shim
{
    public class ShimTests
    {
        [Fact]
        public void IsNetworkDeployedReadsItsVariableInAnyCase()
        {
            // The environment variable is process-wide, so the finally block clears it even when
            // an assertion fails, and later tests never see a leftover value.
            try
            {
                Environment.SetEnvironmentVariable("ClickOnce_IsNetworkDeployed", null);
                Assert.False(global::Shim.ClickOnce.IsNetworkDeployed());
                Environment.SetEnvironmentVariable("ClickOnce_IsNetworkDeployed", "TRUE");
                Assert.True(global::Shim.ClickOnce.IsNetworkDeployed());
                Environment.SetEnvironmentVariable("ClickOnce_IsNetworkDeployed", "no");
                Assert.False(global::Shim.ClickOnce.IsNetworkDeployed());
            }
            finally
            {
                Environment.SetEnvironmentVariable("ClickOnce_IsNetworkDeployed", null);
            }
        }

        [Fact]
        public void ExecutablePathNamesTheRunningFile()
        {
            string path = global::Shim.Application.ExecutablePath;
            Assert.True(File.Exists(path));
            Assert.Equal(System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName, path);
        }
    }
}
