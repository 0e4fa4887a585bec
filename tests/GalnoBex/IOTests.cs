/*
 * Creates a fresh temporary directory through PathHelper.CreateDirectoryEveryoneFullControl, then
 * reads its mode with the stat tool, which prints the permission bits as octal digits. The
 * expected 766 means full access for the owner and read and write for group and others.
 */
using System;
using System.Diagnostics;
using System.IO;
using GalnoBex.IO;
using Xunit;

namespace Alravik.Tests.GalnoBex
{
    public class IOTests
    {
        [Fact]
        public void CreateDirectoryEveryoneFullControlGivesGroupAndOthersReadWrite()
        {
            string dir = Path.Combine(Path.GetTempPath(), "mode-" + Guid.NewGuid().ToString("N"));
            PathHelper.CreateDirectoryEveryoneFullControl(dir);
            Process stat = Process.Start(new ProcessStartInfo("stat", "-c %a " + dir) { UseShellExecute = false, RedirectStandardOutput = true });
            Assert.Equal("766", stat.StandardOutput.ReadToEnd().Trim());
            Directory.Delete(dir);
        }
    }
}
