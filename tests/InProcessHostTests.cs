/*
 * Drives one host that runs inside the test process, shared by these tests through the class
 * fixture, by handing messages straight to its form and watching what reaches the parent's
 * handlers. The constructor clears the shared event log, so each test counts only its own events,
 * and tests run one at a time because the test assembly turns off parallelization.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Forms;

using com.sap.nw.nwbc.util.win32;

using Xunit;

namespace NWbcBrowserHost.Tests
{
    public class InProcessHostTests : IClassFixture<InProcessHost>
    {
        readonly InProcessHost _host;

        public InProcessHostTests(InProcessHost host)
        {
            _host = host;
            _host.ClearEvents();
        }

        [Fact]
        public void FocusRequestIsDroppedWhileUnfocusedAndFocusChangesReachTheParent()
        {
            _host.Browser.FocusRequested = true;
            // The request is expected to be cleared while the form is unfocused, without raising
            // FocusReceived.
            Assert.True(HostProcess.WaitFor(() => !_host.Browser.FocusRequested));
            Assert.Equal(0, _host.Count("FocusReceived"));

            var browser = _host.Form.Controls[0];
            var other = new TextBox();
            _host.Form.Invoke(new Action(() =>
            {
                _host.Form.Controls.Add(other);
                _host.Form.Show();
                browser.Focus();
            }));
            Assert.True(HostProcess.WaitFor(() => _host.Count("FocusReceived") == 1));

            _host.Form.Invoke(new Action(() => other.Focus()));
            // The expected FocusLost line carries the handle of the browser control.
            Assert.True(HostProcess.WaitFor(() => _host.Count("FocusLost " + browser.Handle) == 1));
            Assert.Equal(1, _host.Count("FocusReceived"));
        }

        [Fact]
        public void FunctionKeyIsReportedOnceAsGestureAndPlainKeyOrLoneAltNever()
        {
            _host.Send((int)WM.KEYDOWN, Keys.F5);
            _host.Send((int)WM.KEYDOWN, Keys.F5);
            _host.Send((int)WM.KEYDOWN, Keys.A);
            // SendHeld is used because Send cannot hold Alt down; a lone Alt is expected to raise
            // no gesture.
            _host.SendHeld((int)WM.SYSKEYDOWN, Keys.Menu, Keys.Alt);
            Assert.True(HostProcess.WaitFor(() => _host.Count("InputGesture F5 F5") == 1));
            // Gives any late gesture time to arrive before checking that only one was raised for
            // the two F5 presses.
            Thread.Sleep(300);
            Assert.Single(Regex.Matches(_host.Events.ToString(), "InputGesture"));
        }

        [Fact]
        public void ReleasedAltOrF10IsEatenAsMenuShortcut()
        {
            // Send returns true when the message was handled, so released Alt and F10 are expected
            // to be consumed and A passed on.
            Assert.True(_host.Send((int)WM.SYSKEYUP, Keys.Menu));
            Assert.True(_host.Send((int)WM.SYSKEYUP, Keys.F10));
            Assert.False(_host.Send((int)WM.SYSKEYUP, Keys.A));
            Assert.Equal(2, _host.Count("MenuShortcut"));
        }

        [Fact]
        public void ClicksInOneIntervalAreReportedAsOneUserInteraction()
        {
            Thread.Sleep(1100); // lets the activity of earlier tests be reported first
            _host.ClearEvents();
            _host.Send((int)WM.LBUTTONDOWN, Keys.None);
            _host.Send((int)WM.RBUTTONDOWN, Keys.None);
            Assert.True(HostProcess.WaitFor(() => _host.Count("UserInteraction") == 1));
            // Lets another second pass, so a repeated report of the same two clicks would show up
            // in the count.
            Thread.Sleep(1100);
            Assert.Equal(1, _host.Count("UserInteraction"));
        }

        [Fact]
        public void TabIsHandledWhenTheParentTakesTheFocus()
        {
            _host.Parent.TakesFocusOnTabOut = true;
            // Each Tab asks the parent once, forward; it is expected to be handled only while the
            // parent takes the focus.
            Assert.True(_host.Send((int)WM.KEYDOWN, Keys.Tab));
            _host.Parent.TakesFocusOnTabOut = false;
            Assert.False(_host.Send((int)WM.KEYDOWN, Keys.Tab));
            Assert.Equal(1, _host.Count("TabOut True: True"));
            Assert.Equal(1, _host.Count("TabOut True: False"));
        }
    }
}
