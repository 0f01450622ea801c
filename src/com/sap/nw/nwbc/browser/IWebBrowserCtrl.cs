namespace com.sap.nw.nwbc.browser
{
    /// <summary>
    /// A browser that the host can dock; Control is its System.Windows.Forms.Control.
    /// </summary>
    public interface IWebBrowserCtrl
    {
        object Control { get; }
    }
}
