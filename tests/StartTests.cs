/*
 * Starts the host as its own process and checks its start-up: full arguments yield a bound browser
 * with a window, and one argument too few makes it exit without an answer.
 */
using System;

using Xunit;

namespace NWbcBrowserHost.Tests
{
    public class StartTests
    {
        [Fact]
        public void AnswersWithTheRemoteBrowsersNameAndSetsTheUserAgent()
        {
            string userAgent = "Mozilla" + new string('x', 1100);
            using (var host = new HostProcess(null, HostProcess.ParentId, "IeBrowserCtrl", userAgent, "5"))
            {
Assert.NotEqual(IntPtr.Zero, host.Browser.WindowHandle);
                // The log is expected to show the agent cut to its first 1024 characters.
                Assert.True(HostProcess.WaitFor(() => host.Errors.Contains("\"" + userAgent.Substring(0, 1024) + "\")")), host.Errors);
            }
        }

        [Fact]
        public void EndsWithoutAnswerWhenArgumentsAreMissing()
        {
            using (var host = new HostProcess(null, HostProcess.ParentId, "IeBrowserCtrl", "agent"))
            {
                Assert.True(host.Process.WaitForExit(5000));
                Assert.Null(host.Answer);
            }
        }
    }
}
