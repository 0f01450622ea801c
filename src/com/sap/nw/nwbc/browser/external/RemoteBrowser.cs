using System;
using System.Windows.Forms;

namespace com.sap.nw.nwbc.browser.external
{
    /// <summary>
    /// The host's browser as the parent process sees it: the parent drives it through its
    /// members and hears the host's events through its events.
    /// </summary>
    public class RemoteBrowser : MarshalByRefObject
    {
        readonly Control _host;
        IWebBrowserCtrl _browser;

        public RemoteBrowser(IWebBrowserCtrl browser, Control host)
        {
            _browser = browser;
            _host = host;
            WindowHandle = host.Handle;
        }

        /// <summary>
        /// The host's window, a WS_CHILD window that the parent places and shows.
        /// </summary>
        public IntPtr WindowHandle { get; }

        public bool FocusRequested { get; set; }

        public bool IsRequestingBasicAuthenticationCredentials { get; set; }

        /// <summary>
        /// Raised on the host's UI thread; returns the new browser, or null when none was created.
        /// </summary>
        public event Func<IWebBrowserCtrl> OnReset;

        public event Action FocusReceived;
        public event Action<IntPtr> FocusLost;
        public event Action UiBlocked;
        public event Action UiUnblocked;
        public event Action MenuShortcut;
        public event Action<Keys, Keys> InputGesture;
        public event Action UserInteraction;

        /// <summary>
        /// Returns whether the parent takes the focus when it is tabbed out of the host.
        /// </summary>
        public event Func<bool, bool> OnTabOut;

        // The host lives as long as its process.
        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// Replaces the browser by a new one; returns whether one was created.
        /// </summary>
        public bool Reset()
        {
            var browser = (IWebBrowserCtrl)_host.Invoke(OnReset);
            if (browser != null)
            {
                _browser = browser;
            }
            return browser != null;
        }

        public bool TabOut(bool forward) => OnTabOut?.Invoke(forward) ?? false;

        public void FireFocusReceived() => FocusReceived?.Invoke();
        public void FireFocusLost(IntPtr focusedWindow) => FocusLost?.Invoke(focusedWindow);
        public void FireUiBlocked() => UiBlocked?.Invoke();
        public void FireUiUnblocked() => UiUnblocked?.Invoke();
        public void FireMenuShortcut() => MenuShortcut?.Invoke();
        public void FireInputGesture(Keys key, Keys modifiers) => InputGesture?.Invoke(key, modifiers);
        public void FireUserInteraction() => UserInteraction?.Invoke();
    }
}
