/*
 * Expects the factory to create the browser that a "TypeName|AssemblyName" description names, and
 * IeBrowserCtrl for "IeBrowser", an unknown name or null.
 */
using com.sap.nw.nwbc.browser.externalhost;
using com.sap.nw.nwbc.browser.ie;

using Xunit;

namespace NWbcBrowserHost.Tests
{
    public class ExternalBrowserFactoryTests
    {
        [Theory]
        [InlineData(TestBrowserCtrl.Name, typeof(TestBrowserCtrl))]
        [InlineData("IeBrowser", typeof(IeBrowserCtrl))]
        [InlineData("NoSuchBrowserCtrl", typeof(IeBrowserCtrl))]
        [InlineData(null, typeof(IeBrowserCtrl))]
        public void CreatesTheRequestedBrowserOrFallsBackToIe(string classDesc, System.Type expected)
        {
            Assert.IsType(expected, ExternalBrowserFactory.Instance.CreateBrowser(classDesc));
        }
    }
}
