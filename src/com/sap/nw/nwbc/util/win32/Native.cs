/*
 * Wraps the user32 calls that set a window's style, position and focus, and publishes objects for
 * .NET Remoting over an IPC channel local to this machine. GetMonikerNameForRemotableObject
 * registers that channel on its first call, with a port named after this process's id, then
 * marshals each object under a new GUID URI, so one process can publish several objects on the
 * same channel. The WM values are window message codes for key presses and mouse clicks.
 */
using System;
using System.Collections;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Runtime.Serialization.Formatters;

using com.sap.nw.nwbc.util.trace;

namespace com.sap.nw.nwbc.util.win32
{
    public static class Native
    {
        public enum GWL
        {
            GWL_STYLE = -16
        }

        [Flags]
        public enum SWP : uint
        {
            NOSIZE = 0x0001,
            NOMOVE = 0x0002,
            NOZORDER = 0x0004,
            FRAMECHANGED = 0x0020
        }

        [DllImport("user32.dll", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, GWL nIndex, int dwNewLong);

        [DllImport("user32.dll", SetLastError = true)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int x, int y, int cx, int cy, SWP uFlags);

        [DllImport("user32.dll")]
        public static extern IntPtr SetFocus(IntPtr hWnd);

        [DllImport("user32.dll")]
        public static extern IntPtr GetFocus();

        static IpcChannel _channel;

        /// <summary>
        /// Publishes obj to the other processes of this machine and returns the URL that they
        /// bind it by with Activator.GetObject, or null when it cannot be published.
        /// </summary>
        public static string GetMonikerNameForRemotableObject(object obj)
        {
            try
            {
                // The channel is made on the first call and reused afterwards; if registering
                // throws, _channel stays null and the next call tries again.
                if (_channel == null)
                {
                    // Full deserialization lets the parent subscribe its own handlers to events.
                    var channel = new IpcChannel(
                        new Hashtable { ["portName"] = "NWbcBrowserHost" + Process.GetCurrentProcess().Id },
                        new BinaryClientFormatterSinkProvider(),
                        new BinaryServerFormatterSinkProvider { TypeFilterLevel = TypeFilterLevel.Full });
                    ChannelServices.RegisterChannel(channel, false);
                    _channel = channel;
                }

                // A new GUID on each call gives every published object its own URI, so publishing
                // twice yields two different URLs.
                string uri = Guid.NewGuid() + ".rem";
                RemotingServices.Marshal((MarshalByRefObject)obj, uri);
                return _channel.GetUrlsForUri(uri)[0];
            }
            catch (Exception ex)
            {
                // A failure of any step is logged and turned into null instead of thrown.
                Log.LogException(ex, "Publishing " + obj);
                return null;
            }
        }
    }

    public enum WM
    {
        KEYDOWN = 0x0100,
        SYSKEYDOWN = 0x0104,
        SYSKEYUP = 0x0105,
        LBUTTONDOWN = 0x0201,
        RBUTTONDOWN = 0x0204
    }
}
