/*
 * Runs the host as its own process and checks from outside: a reset, a reset that yields no
 * browser, reporting of a blocked UI, ending with the parent, and logging of an unhandled
 * exception. Each test picks through TEST_BROWSER_ON_RESET what TestBrowserCtrl does when Reset
 * creates the second browser.
 */
using System.Diagnostics;
using System.Text.RegularExpressions;

using Xunit;

namespace NWbcBrowserHost.Tests
{
    public class HostProcessTests
    {
        [Fact]
        public void ResetDocksANewBrowser()
        {
            using (var host = new HostProcess(null, HostProcess.ParentId, "IeBrowserCtrl", "", "5"))
            {
                Assert.True(host.Browser.Reset());
            }
        }

        [Fact]
        public void ResetWithoutNewBrowserReturnsFalseAndLogs()
        {
            using (var host = new HostProcess("none", HostProcess.ParentId, TestBrowserCtrl.Name, "", "5"))
            {
                Assert.False(host.Browser.Reset());
                Assert.True(HostProcess.WaitFor(() => host.Errors.Contains("Could not create new IWebBrowserCtrl")), host.Errors);
            }
        }

        [Fact]
        public void BlockedUiIsReportedOnceUnlessCredentialsAreRequested()
        {
            // The last argument sets a UI timeout of 1 second; the "slow" browser takes 2.5
            // seconds to build, so this reset is expected to report one UiBlocked and then one
            // UiUnblocked.
            using (var host = new HostProcess("slow", HostProcess.ParentId, TestBrowserCtrl.Name, "", "1"))
            {
                Assert.True(host.Browser.Reset());
                Assert.True(HostProcess.WaitFor(() => host.Count("UiUnblocked") == 1), host.Events.ToString());
                Assert.Equal(1, host.Count("UiBlocked"));

                host.Browser.IsRequestingBasicAuthenticationCredentials = true;
                Assert.True(host.Browser.Reset());
                // With credentials requested, the same slow reset is expected to raise no further
                // UiBlocked within a second.
                Assert.False(HostProcess.WaitFor(() => host.Count("UiBlocked") > 1, 1000));
            }
        }

        [Fact]
        public void EndsWithExitCode2WhenTheParentEnds()
        {
            // A sleep process acts as a parent that ends after 3 seconds; the host is expected to
            // exit with code 2 within 10 seconds.
            using (var parent = Process.Start("sleep", "3"))
            using (var host = new HostProcess(null, parent.Id.ToString(), "IeBrowserCtrl", "", "5"))
            {
                Assert.NotNull(host.Browser);
                Assert.True(host.Process.WaitForExit(10000));
                Assert.Equal(2, host.Process.ExitCode);
            }
        }

        [Fact]
        public void UnhandledExceptionIsLoggedWithItsStackTrace()
        {
            using (var host = new HostProcess("throw", HostProcess.ParentId, TestBrowserCtrl.Name, "", "5"))
            {
                host.Browser.Reset();
                Assert.True(host.Process.WaitForExit(10000));
                host.Process.WaitForExit(); // also waits for the end of its standard error
                Assert.Matches(new Regex(@"Error NWbcBrowserHost Unhandled Exception: System.InvalidOperationException: Thrown by the test browser\s+at NWbcBrowserHost.Tests.TestBrowserCtrl"), host.Errors);
            }
        }
    }
}
