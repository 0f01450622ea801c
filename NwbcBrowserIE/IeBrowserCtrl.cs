using System.Windows.Forms;

namespace com.sap.nw.nwbc.browser.ie
{
    /// <summary>
    /// The Internet Explorer browser: the WebBrowser control of Windows Forms.
    /// </summary>
    public class IeBrowserCtrl : IWebBrowserCtrl
    {
        public object Control { get; } = new WebBrowser();
    }
}
