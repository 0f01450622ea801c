namespace com.sap.nw.nwbc.browser.external
{
    /// <summary>
    /// A browser that is told whether it runs in a host process driven by a parent process.
    /// </summary>
    public interface IRemotableWebBrowserCtrl
    {
        bool IsRunningInRemoteContext { get; set; }
    }
}
