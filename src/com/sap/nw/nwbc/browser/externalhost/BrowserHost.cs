/*
 * Runs as a child process that hosts one browser control inside a borderless child window and
 * hands a remotable wrapper of it back to the launching process. Main reads five arguments,
 * creates the control through ExternalBrowserFactory, writes one reply line into the anonymous
 * pipe named by the first argument, and then runs the message loop. A 33 ms UI timer tracks focus
 * and stamps a heartbeat. A background thread polls every 50 ms to report a hung UI thread, turn
 * buffered command keys into input gestures and forward user interaction. PreFilterMessage and
 * ProcessCmdKey fill the shared state that this thread reads, guarded by userInteractionLock and
 * by a lock on the key buffer array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;

using com.sap.nw.nwbc.util.trace;
using com.sap.nw.nwbc.util.trace.ambit;
using com.sap.nw.nwbc.util.win32;
using com.sap.nw.nwbc.browser.external;

namespace com.sap.nw.nwbc.browser.externalhost
{
    /// <summary>
    /// The single form of the process; it is also the message filter, so it sees keyboard and mouse
    /// messages before they are dispatched to the browser control.
    /// </summary>
    class BrowserHost : Form, IMessageFilter
    {
        /// <summary>
        /// Process-wide state: one host form plus the current browser control and its wrapper;
        /// Reset replaces the last two while the process runs.
        /// </summary>
        static BrowserHost _browserHost = null;
        static Control _webBrowser = null;
        static IWebBrowserCtrl _hostedWebBrowserCtrl = null;
        /// <summary>
        /// Class description from the command line, kept so Reset can build a replacement control
        /// of the same kind.
        /// </summary>
        static string _browserCtrlClassName;

        /// <summary>
        /// Wrapper whose moniker name is sent to the parent; the host calls its Fire methods to
        /// report focus, gestures, menu shortcuts, user interaction and a blocked UI.
        /// </summary>
        protected RemoteBrowser RemoteBrowser { get; set; }
        /// <summary>
        /// Time CheckUserInteraction last ran to the end; used to limit it to once per second.
        /// </summary>
        DateTime _lastUserInteractionCheck = DateTime.Now;

        /// <summary>
        /// Key codes that are themselves modifiers; CheckKeyMessages never reports a gesture whose
        /// main key is one of these.
        /// </summary>
        Keys[] _modifierKeys = new Keys[]
        {
            Keys.LControlKey,
            Keys.RControlKey,
            Keys.ControlKey,
            Keys.Menu,
            Keys.LShiftKey,
            Keys.RShiftKey,
            Keys.ShiftKey,
            Keys.LWin,
            Keys.RWin
        };

        /// <summary>
        /// Sets a session-wide urlmon option for this process; used here only for the user-agent
        /// string.
        /// </summary>
        [DllImport("urlmon.dll", CharSet = CharSet.Ansi)]
        private static extern int UrlMkSetSessionOption(
            int dwOption,
            string pBuffer,
            int dwBufferLength,
            int dwReserved);

        const int URLMON_OPTION_USERAGENT = 0x10000001;

        /// <summary>
        /// Does nothing unless IsSet accepts the string; otherwise the value is cut to at most 1024
        /// characters and passed with its length, so a 1500-character agent sends only its first
        /// 1024.
        /// </summary>
        static void SetUserAgent(string userAgent)
        {
            if (userAgent.IsSet())
            {
                userAgent = userAgent.Substring(0, Math.Min(userAgent.Length, 1024));
                UrlMkSetSessionOption(URLMON_OPTION_USERAGENT, userAgent, userAgent.Length, 0);
            }
        }

        /// <summary>
        /// Expects at least five arguments: pipe handle name, parent process id, browser class
        /// description, user agent and UI timeout in seconds. With fewer, Main returns at once and
        /// the process ends; a non-numeric id or timeout makes int.Parse throw before anything is
        /// created.
        /// </summary>
        [STAThread]
        public static void Main(string[] args)
        {
            if (args.Length >= 5)
            {
                string parentToChildName = args[0];
                int parentProcessId = int.Parse(args[1]);
                _browserCtrlClassName = args[2];
                string userAgent = args[3];
                TimeSpan uiTimeout = TimeSpan.FromSeconds(int.Parse(args[4]));

                // Called before any browser control is created, so the agent string is already set
                // when the control starts making requests.
                SetUserAgent(userAgent);

                _browserHost = new BrowserHost();

                // Turn our Form into a WS_CHILD window so we fully control the size.
                Native.SetWindowLong(_browserHost.Handle, Native.GWL.GWL_STYLE, 0x42000000 /* WS_CHILD | WS_CLIPCHILDREN */);

                // A style changed through SetWindowLong only takes effect on the frame after
                // SetWindowPos with FRAMECHANGED; the other flags keep size, position and z-order
                // unchanged.
                Native.SetWindowPos(_browserHost.Handle, IntPtr.Zero, 0, 0, 0, 0, Native.SWP.NOSIZE | Native.SWP.NOMOVE | Native.SWP.NOZORDER | Native.SWP.FRAMECHANGED);

                _browserHost.BackColor = Color.White;

                // If neither the requested class nor the fallback class can be built, the block
                // below is skipped, so the process ends without writing anything to the pipe.
                _hostedWebBrowserCtrl = ExternalBrowserFactory.Instance.CreateBrowser(_browserCtrlClassName);
                _webBrowser = _hostedWebBrowserCtrl?.Control as Control;
                if (_webBrowser != null)
                {
                    _webBrowser.Dock = DockStyle.Fill;
                    _browserHost.Controls.Add(_webBrowser);

                    // Two lists let ProcessCmdKey fill one while the watcher thread drains the
                    // other.
                    _keyMessageBuffers[0] = new List<KeyMessage>();
                    _keyMessageBuffers[1] = new List<KeyMessage>();

                    // Registers the form so PreFilterMessage runs for each message the Application
                    // loop takes from this thread's queue.
                    Application.AddMessageFilter(_browserHost);

                    // Disposing the host form ends the message loop; Application.Exit also raises
                    // ApplicationExit, which sets normalExit so the watcher thread stops without
                    // forcing exit code 2.
                    _browserHost.Disposed += (sender, eventArgs) =>
                    {
                        Application.RemoveMessageFilter(_browserHost);
                        Application.Exit();
                    };

                    var remoteBrowser = (_hostedWebBrowserCtrl != null && _webBrowser != null) ? new RemoteBrowser(_hostedWebBrowserCtrl, _browserHost) : null;
                    _browserHost.RemoteBrowser = remoteBrowser;

                    // Tells a control that supports it that it runs inside this separate host
                    // process.
                    if (_hostedWebBrowserCtrl is IRemotableWebBrowserCtrl)
                    {
                        ((IRemotableWebBrowserCtrl)_hostedWebBrowserCtrl).IsRunningInRemoteContext = true;
                    }

                    try
                    {
                        // The parent receives exactly one line: either text starting with
                        // "Exception:" or the moniker display name of the wrapper.
                        using (var wr = new StreamWriter(new AnonymousPipeClientStream(PipeDirection.Out, parentToChildName)))
                        {
                            if (_hostedWebBrowserCtrl == null)
                            {
                                wr.WriteLine("Exception: Could not create IWebBrowserCtrl");
                            }
                            else if (_webBrowser == null)
                            {
                                wr.WriteLine("Exception: IWebBrowserCtrl.Control not created.");
                            }
                            else if (_hostedWebBrowserCtrl == null)
                            {
                                wr.WriteLine("Exception: Could not create RemoteBrowser");
                            }
                            else
                            {
                                // send moniker name of the remote browser back to parent
                                string monikerName = Native.GetMonikerNameForRemotableObject(remoteBrowser) ?? "Exception: Could not get Moniker DisplayName for RemoteBrowser.";
                                wr.WriteLine(monikerName);
                            }
                            wr.Flush();
                        }
                    }
                    catch (Exception ex)
                    {
                        // If the reply cannot be written, Main returns without starting the
                        // message loop, so the process ends.
                        Log<Ambits.Browser>.LogException(ex, "Writing pipe response to parent process.");
                        return;
                    }

                    if (remoteBrowser != null)
                    {
                        // Lets the wrapper ask for a fresh browser control; see Reset.
                        remoteBrowser.OnReset += Reset;
                        // Heartbeat written by the UI timer and read by the watcher thread; an old
                        // value means the UI thread has stopped running timer ticks.
                        DateTime lastDispatcherResponse = DateTime.Now;

                        // containsFocus keeps the focus state from the previous tick so focus
                        // events fire only on a change; focusTrials counts SetFocus attempts for a
                        // pending request.
                        bool containsFocus = false;
                        int focusTrials = 0;

                        // ensure focus management works
                        System.Windows.Forms.Timer focusObserverTimer = new System.Windows.Forms.Timer { Tag = "Focus Observer", Interval = 33 };
                        Exception previousfocusObserverTimerException = null;
                        focusObserverTimer.Tick += (sender, eventArgs) =>
                        {
                            lastDispatcherResponse = DateTime.Now;

                            try
                            {
                                // on requested focus
                                if (remoteBrowser != null)
                                {
                                    if (remoteBrowser.FocusRequested)
                                    {
                                        // The non-short-circuit | increments focusTrials on every
                                        // tick with a pending request. Starting from 0, ticks one
                                        // to five call SetFocus as the count rises to 5; on the
                                        // sixth tick the count becomes 6 and the request is
                                        // dropped, as it is at once when the control already has
                                        // focus.
                                        if (_webBrowser.HasFocus() | ++focusTrials > 5)
                                        {
                                            remoteBrowser.FocusRequested = false;
                                            focusTrials = 0;
                                        }
                                        else
                                        {
                                            Native.SetFocus(_webBrowser.Handle);
                                        }
                                    }
                                    else
                                    {
                                        focusTrials = 0;
                                    }

                                    // FireFocusReceived fires only on a change to focused and
                                    // FireFocusLost only on a change away, passing the handle that
                                    // now holds focus.
                                    if (_webBrowser.HasFocus())
                                    {
                                        remoteBrowser.FocusRequested = false;
                                        focusTrials = 0;

                                        if (!containsFocus)
                                        {
                                            remoteBrowser.FireFocusReceived();
                                        }

                                        containsFocus = true;
                                    }
                                    else
                                    {
                                        if (containsFocus)
                                        {
                                            remoteBrowser.FireFocusLost(Native.GetFocus());
                                        }

                                        containsFocus = false;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // An exception with the same type and message as the last logged
                                // one is not logged again, so a fault that recurs every 33 ms
                                // writes one entry.
                                if (previousfocusObserverTimerException == null
                                    || previousfocusObserverTimerException.Message != ex.Message
                                    || previousfocusObserverTimerException.GetType() != ex.GetType())
                                {
                                    Log<Ambits.Browser>.LogException(ex, "focusObserverTimer.Tick");
                                    previousfocusObserverTimerException = ex;
                                }
                            }
                        };
                        focusObserverTimer.Start();

                        // monitor parent process and hanging UI thread
                        bool normalExit = false;

                        // Tracks the reported state so FireUiBlocked and FireUiUnblocked each fire
                        // once per change of state.
                        bool uiBlockedNotified = false;
                        Thread agent = new Thread(() =>
                        {
                            Process parentProcess = Process.GetProcessById(parentProcessId);

                            Exception pulseCheckException = null;

                            // Polls every 50 ms until the parent exits or the message loop ends
                            // normally.
                            while (!parentProcess.HasExited && !normalExit)
                            {
                                try
                                {
                                    // The UI counts as hung when no timer tick arrived within
                                    // uiTimeout: with a 30-second timeout and a last tick 31
                                    // seconds ago, it is reported. Nothing is reported while a
                                    // debugger is attached or while the wrapper is asking for
                                    // basic-authentication credentials.
                                    if (!Debugger.IsAttached
                                     && !remoteBrowser.IsRequestingBasicAuthenticationCredentials
                                     && DateTime.Now - lastDispatcherResponse > uiTimeout)
                                    {
                                        if (!uiBlockedNotified)
                                        {
                                            Log<Ambits.Browser>.Warn("Hanging UI thread detected!");
                                            remoteBrowser.FireUiBlocked();
                                            uiBlockedNotified = true;
                                        }
                                    }
                                    else
                                    {
                                        if (uiBlockedNotified)
                                        {
                                            Log<Ambits.Browser>.Verbose("UI thread is responsive again.");
                                            remoteBrowser.FireUiUnblocked();
                                        }

                                        uiBlockedNotified = false;
                                    }
                                }
                                catch (Exception ex)
                                {
                                    // Same log throttling as in the focus timer.
                                    if (pulseCheckException == null
                                     || pulseCheckException.Message != ex.Message
                                     || pulseCheckException.GetType() != ex.GetType())
                                    {
                                        Log<Ambits.Browser>.LogException(ex, "PulseCheck");
                                        pulseCheckException = ex;
                                    }
                                }

                                // Both checks run on this background thread rather than the UI
                                // thread, which is why the data they read is handed over under
                                // locks.
                                _browserHost.CheckKeyMessages();
                                _browserHost.CheckUserInteraction();

                                Thread.Sleep(50);
                            }

                            // Reached when the parent has exited: the process is ended with code 2
                            // even if the UI thread is hung.
                            if (!normalExit)
                            {
                                Environment.Exit(2);
                            }
                        })
                        {
                            // A background thread does not keep the process alive once
                            // Application.Run returns.
                            IsBackground = true
                        };
                        agent.Start();

                        AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                        // Stops the focus timer and lets the watcher thread leave its loop without
                        // forcing an exit.
                        Application.ApplicationExit += (sender, eventArgs) =>
                        {
                            focusObserverTimer.Stop();
                            normalExit = true;
                        };

                        // Runs the loop without a main form; it ends only through
                        // Application.Exit, for example when the host form is disposed.
                        Application.Run();
                        Log<Ambits.Browser>.Verbose("Exiting process.");
                    }
                }
            }
        }

        object userInteractionLock = new object();
        /// <summary>
        /// Reports at most one user interaction per call, runs at most once per second and stays
        /// quiet within 250 ms of the last key-down. It takes and clears the latest recorded
        /// message under the lock, so many clicks between two checks still produce one
        /// FireUserInteraction.
        /// </summary>
        void CheckUserInteraction()
        {
            if (DateTime.Now - _lastUserInteractionCheck < TimeSpan.FromSeconds(1)
                || DateTime.Now - _lastKeyInput < TimeSpan.FromMilliseconds(250))
            {
                return;
            }

            bool userInteraction = false;
            lock (userInteractionLock)
            {
                if (_userInteractionMessage != null)
                {
                    userInteraction = true;
                    _userInteractionMessage = null;
                }
            }

            if (userInteraction)
            {
                RemoteBrowser.FireUserInteraction();
            }

            // Updated only when a check actually ran, so a skipped call does not push back the
            // next one.
            _lastUserInteractionCheck = DateTime.Now;
        }

        /// <summary>
        /// Invoked through the wrapper's OnReset event. Builds a new control of the same class,
        /// swaps it into the form in place of the current one, updates both statics and returns it.
        /// If no control can be built, it logs and returns null, and the old control stays in the
        /// form.
        /// </summary>
        private static IWebBrowserCtrl Reset()
        {
            using (new Footprint<Ambits.Browser>())
            {
                var hostedWebBrowserCtrl = ExternalBrowserFactory.Instance.CreateBrowser(_browserCtrlClassName);
                var webBrowser = hostedWebBrowserCtrl?.Control as Control;
                if (webBrowser != null)
                {
                    _browserHost.Controls.Remove(_webBrowser);
                    _webBrowser = webBrowser;
                    _webBrowser.Dock = DockStyle.Fill;
                    _browserHost.Controls.Add(_webBrowser);

                    if (hostedWebBrowserCtrl is IRemotableWebBrowserCtrl)
                    {
                        ((IRemotableWebBrowserCtrl)hostedWebBrowserCtrl).IsRunningInRemoteContext = true;
                    }

                    _hostedWebBrowserCtrl = hostedWebBrowserCtrl;
                    return hostedWebBrowserCtrl;
                }
                else
                {
                    Log<Ambits.Browser>.Error("Could not create new IWebBrowserCtrl");
                }

                return null;
            }
        }

        /// <summary>
        /// Gives the logger up to 120 ms to flush before the process goes down.
        /// </summary>
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            Log.LogException((Exception)e.ExceptionObject, "NWbcBrowserHost Unhandled Exception");
            Log.WaitUntilLoggerIsIdle(120);
        }

        /// <summary>
        /// Latest mouse-button or key-down message recorded by PreFilterMessage: its message id and
        /// WParam.
        /// </summary>
        internal class UserInteractionMessage
        {
            internal readonly int Message;
            internal readonly long Param;

            internal UserInteractionMessage(int message, long param)
            {
                Message = message;
                Param = param;
            }

            /// <summary>
            /// An overload, not an override of Equals(object); a caller whose argument has static
            /// type KeyMessage binds to the KeyMessage overload instead.
            /// </summary>
            public virtual bool Equals(UserInteractionMessage msg)
            {
                return Message == msg.Message
                    && Param == msg.Param;
            }
        }

        /// <summary>
        /// A command key captured by ProcessCmdKey, together with the modifier state at that
        /// moment.
        /// </summary>
        internal class KeyMessage : UserInteractionMessage
        {
            internal readonly Keys Modifiers;

            internal KeyMessage(int message, long param, Keys modifiers)
                : base(message, param)
            {
                Modifiers = modifiers;
            }

            /// <summary>
            /// Selected by the duplicate check in CheckKeyMessages, so two messages count as equal
            /// only if their modifiers match as well.
            /// </summary>
            public virtual bool Equals(KeyMessage msg)
            {
                return Message == msg.Message
                    && Param == msg.Param
                    && Modifiers == msg.Modifiers;
            }
        }

        /// <summary>
        /// Written on the UI thread by PreFilterMessage and read and cleared by
        /// CheckUserInteraction on the watcher thread, in both places under userInteractionLock.
        /// </summary>
        UserInteractionMessage _userInteractionMessage;
        /// <summary>
        /// An Alt or F10 key-up becomes a menu-shortcut notification and is swallowed by returning
        /// true. Key-down and left or right button-down messages only overwrite the single stored
        /// interaction, and a key-down also stamps _lastKeyInput; these messages still reach their
        /// window.
        /// </summary>
        public bool PreFilterMessage(ref Message msg)
        {
            bool isKeyDown = msg.Msg == (int)WM.KEYDOWN;
            bool isLButtonDown = msg.Msg == (int)WM.LBUTTONDOWN;
            bool isRButtonDown = msg.Msg == (int)WM.RBUTTONDOWN;

            if (msg.Msg == (int)WM.SYSKEYUP)
            {
                Keys key = (Keys)msg.WParam.ToInt64();
                if (key == Keys.Menu || key == Keys.F10)
                {
                    RemoteBrowser.FireMenuShortcut();
                    return true; // Eat this key
                }
            }
            else if (isKeyDown || isLButtonDown || isRButtonDown)
            {
                if (isKeyDown)
                {
                    _lastKeyInput = DateTime.Now;
                }

                UserInteractionMessage userInteractionMessage = new UserInteractionMessage(msg.Msg, msg.WParam.ToInt64());
                lock (userInteractionLock)
                {
                    _userInteractionMessage = userInteractionMessage;
                }
            }

            return false;
        }

        /// <summary>
        /// ProcessCmdKey appends to the list at _currentKeyMessageBuffer; CheckKeyMessages flips
        /// the index under the lock and then drains the list it took.
        /// </summary>
        static List<KeyMessage>[] _keyMessageBuffers = new List<KeyMessage>[2];
        static int _currentKeyMessageBuffer = 0;
        /// <summary>
        /// Time of the last key-down seen by PreFilterMessage; both checks hold off for a short
        /// while after it.
        /// </summary>
        static DateTime _lastKeyInput = DateTime.Now;

        /// <summary>
        /// Records every command key with its modifiers into the active list, then hands it to the
        /// base class unchanged, so recording does not alter key handling.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message msg, Keys modifiers)
        {
            lock (_keyMessageBuffers)
            {
                _keyMessageBuffers[_currentKeyMessageBuffer].Add(new KeyMessage(msg.Msg, msg.WParam.ToInt64(), modifiers));
            }

            return base.ProcessCmdKey(ref msg, modifiers);
        }

        protected override bool ProcessTabKey(bool forward)
        {
            // Tab-Key was "eaten" by remote-browser
            return RemoteBrowser.TabOut(forward);
        }

        /// <summary>
        /// Runs on the watcher thread and drains the list it took outside the lock. Meanwhile
        /// ProcessCmdKey writes only to the other list, and the index flips back to this one only
        /// on a later call, after this call has emptied the list or cleared it on error.
        /// </summary>
        void CheckKeyMessages()
        {
            if (DateTime.Now - _lastKeyInput < TimeSpan.FromMilliseconds(150))
            {
                // Do not check key messages if we just received a key event.
                return;
            }

            List<KeyMessage> keyMessages = null;
            try
            {
                lock (_keyMessageBuffers)
                {
                    keyMessages = _keyMessageBuffers[_currentKeyMessageBuffer];
                    _currentKeyMessageBuffer ^= 1;
                }

                // Runs of equal consecutive messages, such as auto-repeat, collapse into one:
                // Ctrl+S, Ctrl+S, Ctrl+S, Ctrl+P gives two gestures.
                while (keyMessages.Count > 0)
                {
                    KeyMessage keyMessage = keyMessages[0];
                    keyMessages.RemoveAt(0);
                    while (keyMessages.Count > 0
                        && keyMessages[0].Equals(keyMessage))
                    {
                        // skip redundant KeyMessages
                        keyMessages.RemoveAt(0);
                    }

                    // Only key-down messages can become gestures; all others are dropped.
                    if (keyMessage.Message == (int)WM.KEYDOWN
                        || keyMessage.Message == (int)WM.SYSKEYDOWN)
                    {
                        Keys key = (Keys)keyMessage.Param;
                        Keys modifiers = keyMessage.Modifiers;

                        bool containsModifierKey = false;
                        foreach (Keys modifierKey in _modifierKeys)
                        {
                            if (modifierKey == key)
                            {
                                containsModifierKey = true;
                                break;
                            }
                        }

                        bool isFunctionKey = key >= Keys.F1 && key <= Keys.F24;

                        // Ctrl+Shift with the OemPipe key asks to launch and attach a debugger.
                        if (key == Keys.OemPipe && modifiers.HasFlag(Keys.Control) && modifiers.HasFlag(Keys.Shift))
                        {
                            Debugger.Launch();
                        }

                        // A gesture needs a non-modifier key plus modifiers, or any key from F1 to
                        // F24 on its own. Ctrl+S and F5 are reported; a plain letter or a lone
                        // Shift press is not.
                        if (!containsModifierKey)
                        {   // only notify gestures
                            if (((modifiers != Keys.None
                               && modifiers != key))
                             || isFunctionKey)
                            {
                                RemoteBrowser.FireInputGesture(key, modifiers);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // On any failure, the rest of the taken list is discarded so the list is empty
                // when it becomes active again.
                keyMessages?.Clear();
            }
        }
    }
}
