using System;
using System.Threading;
using System.Windows.Forms;

using com.sap.nw.nwbc.browser;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace NWbcBrowserHost.Tests
{
    /// <summary>
    /// A browser that tests choose as "TypeName|AssemblyName". The first one in a process is a
    /// plain panel; the later ones, which Reset creates, do what TEST_BROWSER_ON_RESET says.
    /// </summary>
    public class TestBrowserCtrl : IWebBrowserCtrl
    {
        public const string Name = "NWbcBrowserHost.Tests.TestBrowserCtrl|NWbcBrowserHost.Tests";
        static int _created;

        public TestBrowserCtrl()
        {
            if (_created++ == 0)
            {
                return;
            }
            switch (Environment.GetEnvironmentVariable("TEST_BROWSER_ON_RESET"))
            {
                case "slow":
                    Thread.Sleep(2500);
                    break;
                case "none":
                    Control = null;
                    break;
                case "throw":
                    new Thread(() =>
                    {
                        Thread.Sleep(200);
                        throw new InvalidOperationException("Thrown by the test browser");
                    }).Start();
                    break;
            }
        }

        public object Control { get; } = new Panel();
    }
}
