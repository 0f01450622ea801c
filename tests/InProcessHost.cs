using System;
using System.IO;
using System.IO.Pipes;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using com.sap.nw.nwbc.browser.external;
using com.sap.nw.nwbc.browser.externalhost;
using com.sap.nw.nwbc.browser.externalhost.parent;

namespace NWbcBrowserHost.Tests
{
    /// <summary>
    /// The host's Main run on an STA thread of the test process, with a pipe of the test's own;
    /// the test is the parent and finds the form by the remote browser's window handle. One
    /// such host serves all tests of its class: Mono posts the quit message that ends a message
    /// loop to the thread that first used Windows Forms, so a second loop on another thread
    /// would not end. Its thread is a background thread that ends with the test process.
    /// </summary>
    public sealed class InProcessHost
    {
        public readonly RemoteBrowser Browser;
        public readonly Form Form;
        public readonly Parent Parent;
        public readonly StringWriter Events = new StringWriter();

        public InProcessHost()
        {
            using (var pipe = new AnonymousPipeServerStream(PipeDirection.In))
            {
                string[] args = { pipe.GetClientHandleAsString(), HostProcess.ParentId, "IeBrowserCtrl", "", "5" };
                var thread = new Thread(() => BrowserHost.Main(args)) { IsBackground = true };
                thread.SetApartmentState(ApartmentState.STA);
                thread.Start();
                Browser = Parent.Bind(new StreamReader(pipe).ReadLine());
            }
            Form = (Form)Control.FromHandle(Browser.WindowHandle);
            Parent = new Parent(Events);
            Parent.Subscribe(Browser);
        }

        /// <summary>
        /// Hands a message to the form as its message loop does: the message filter first, then
        /// the form's PreProcessMessage; returns whether either handled it.
        /// </summary>
        public bool Send(int message, Keys key)
        {
            return (bool)Form.Invoke(new Func<bool>(() =>
            {
                var msg = Message.Create(Form.Handle, message, (IntPtr)key, IntPtr.Zero);
                return ((IMessageFilter)Form).PreFilterMessage(ref msg) || Form.PreProcessMessage(ref msg);
            }));
        }

        /// <summary>
        /// Hands a key message to the form's ProcessCmdKey with modifiers held, as
        /// PreProcessMessage does with the keyboard's state, which a test cannot set.
        /// </summary>
        public void SendHeld(int message, Keys key, Keys modifiers)
        {
            Form.Invoke(new Action(() => typeof(Form)
                .GetMethod("ProcessCmdKey", BindingFlags.Instance | BindingFlags.NonPublic)
                .Invoke(Form, new object[] { Message.Create(Form.Handle, message, (IntPtr)key, IntPtr.Zero), key | modifiers })));
        }

        public int Count(string line) => HostProcess.Count(Events, line);

        public void ClearEvents()
        {
            lock (Events)
            {
                Events.GetStringBuilder().Clear();
            }
        }
    }
}
