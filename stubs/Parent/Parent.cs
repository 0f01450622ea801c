// Stand-in for the parent desktop application, which is not part of this project. It starts the
// browser host as the parent does on this machine (Mono), reads its answer, drives the remote
// browser by commands from standard input and prints every event that the host raises.
using System;
using System.Collections;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Windows.Forms;

using com.sap.nw.nwbc.browser.external;

namespace com.sap.nw.nwbc.browser.externalhost.parent
{
    public class Parent : MarshalByRefObject
    {
        static IpcChannel _channel;
        readonly TextWriter _output;

        public Parent(TextWriter output)
        {
            _output = output;
        }

        /// <summary>
        /// What TabOut answers: whether the parent takes the focus.
        /// </summary>
        public bool TakesFocusOnTabOut { get; set; }

        public override object InitializeLifetimeService() => null;

        /// <summary>
        /// What starts the host with the pipe handle and the given arguments. Mono closes inherited
        /// handles, so the host's pipe end is descriptor 3, the parent's redirected standard
        /// output moved there by a shell; the host's own standard output goes to standard error.
        /// </summary>
        public static ProcessStartInfo HostStartInfo(params string[] args)
        {
            string host = typeof(RemoteBrowser).Assembly.Location;
            return new ProcessStartInfo("sh")
            {
                Arguments = "-c 'exec \"$0\" \"$@\" 3>&1 1>&2' mono "
                    + string.Join(" ", new[] { host, "3" }.Concat(args).Select(a => "\"" + a.Replace("\\", "\\\\").Replace("\"", "\\\"") + "\"")),
                UseShellExecute = false,
                RedirectStandardOutput = true
            };
        }

        /// <summary>
        /// Binds the remote browser by the name that the host answered.
        /// </summary>
        public static RemoteBrowser Bind(string name)
        {
            if (_channel == null)
            {
                // A channel of its own lets the host call the parent's event handlers.
                _channel = new IpcChannel(new Hashtable { ["name"] = "parent", ["portName"] = "NWbcParent" + Process.GetCurrentProcess().Id }, null, null);
                ChannelServices.RegisterChannel(_channel, false);
            }
            return (RemoteBrowser)Activator.GetObject(typeof(RemoteBrowser), name);
        }

        public void Subscribe(RemoteBrowser browser)
        {
            browser.FocusReceived += FocusReceived;
            browser.FocusLost += FocusLost;
            browser.UiBlocked += UiBlocked;
            browser.UiUnblocked += UiUnblocked;
            browser.MenuShortcut += MenuShortcut;
            browser.InputGesture += InputGesture;
            browser.UserInteraction += UserInteraction;
            browser.OnTabOut += TabOut;
        }

        void Print(string line)
        {
            lock (_output)
            {
                _output.WriteLine(line);
                _output.Flush();
            }
        }

        public void FocusReceived() => Print("FocusReceived");
        public void FocusLost(IntPtr focusedWindow) => Print("FocusLost " + focusedWindow);
        public void UiBlocked() => Print("UiBlocked");
        public void UiUnblocked() => Print("UiUnblocked");
        public void MenuShortcut() => Print("MenuShortcut");
        public void InputGesture(Keys key, Keys modifiers) => Print($"InputGesture {key} {modifiers}");
        public void UserInteraction() => Print("UserInteraction");

        public bool TabOut(bool forward)
        {
            Print($"TabOut {forward}: {TakesFocusOnTabOut}");
            return TakesFocusOnTabOut;
        }

        /// <summary>
        /// Arguments: browser class, user agent, UI timeout in seconds.
        /// </summary>
        public static int Main(string[] args)
        {
            var host = Process.Start(HostStartInfo(
                Process.GetCurrentProcess().Id.ToString(),
                args.Length > 0 ? args[0] : "IeBrowserCtrl",
                args.Length > 1 ? args[1] : "Mozilla/5.0 (compatible; NWbcBrowserHost)",
                args.Length > 2 ? args[2] : "5"));

            string answer = host.StandardOutput.ReadLine();
            Console.WriteLine(answer);
            if (answer == null || answer.StartsWith("Exception:"))
            {
                return 1;
            }

            RemoteBrowser browser = Bind(answer);
            Console.WriteLine("WindowHandle " + browser.WindowHandle);
            var parent = new Parent(Console.Out);
            parent.Subscribe(browser);

            for (string command; (command = Console.ReadLine()) != null && command != "quit";)
            {
                switch (command)
                {
                    case "focus": browser.FocusRequested = true; break;
                    case "reset": Console.WriteLine("Reset " + browser.Reset()); break;
                    case "auth on": browser.IsRequestingBasicAuthenticationCredentials = true; break;
                    case "auth off": browser.IsRequestingBasicAuthenticationCredentials = false; break;
                    case "tab yes": parent.TakesFocusOnTabOut = true; break;
                    case "tab no": parent.TakesFocusOnTabOut = false; break;
                    default: Console.WriteLine("Commands: focus, reset, auth on, auth off, tab yes, tab no, quit"); break;
                }
            }
            return 0;
        }
    }
}
