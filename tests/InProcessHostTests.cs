using System;
using System.Windows.Forms;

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
            Assert.True(HostProcess.WaitFor(() => _host.Count("FocusLost " + browser.Handle) == 1));
            Assert.Equal(1, _host.Count("FocusReceived"));
        }
    }
}
