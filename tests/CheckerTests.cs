using System.Diagnostics;
using Xunit;

namespace NorveNix.Tests
{
    public class CheckerTests
    {
        [Fact]
        public void ReportsThatNoWebView2RuntimeIsInstalledHere()
        {
            var startInfo = new ProcessStartInfo("mono", "WebView2Checker.exe") { UseShellExecute = false, RedirectStandardOutput = true };
            using (var checker = Process.Start(startInfo))
            {
                string output = checker.StandardOutput.ReadToEnd();
                checker.WaitForExit();
                Assert.StartsWith("WebView2 Runtime not found", output);
                Assert.Equal(1, checker.ExitCode);
            }
        }
    }
}
