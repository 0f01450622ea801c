/*
 * Starts the real host with the parent's start info, so its answer line arrives on the redirected
 * standard output while its log, on standard error, is gathered line by line. When the answer is a
 * name and not an exception, the remote browser is bound and a Parent writing to Events is
 * subscribed to it. Tests then poll Events and Errors with WaitFor and Count; Dispose kills the
 * host if it still runs.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text;
using System.Threading;

using com.sap.nw.nwbc.browser.external;
using com.sap.nw.nwbc.browser.externalhost.parent;

namespace NWbcBrowserHost.Tests
{
    /// <summary>
    /// A host process started as the parent starts it, with the test as its parent: the answer
    /// line, the host's standard error, and the events that reach the parent's handlers.
    /// </summary>
    sealed class HostProcess : IDisposable
    {
        public readonly Process Process;
        public readonly string Answer;
        public readonly RemoteBrowser Browser;
        public readonly StringWriter Events = new StringWriter();
        readonly StringBuilder _errors = new StringBuilder();

        public HostProcess(string onReset, params string[] args)
        {
            var startInfo = Parent.HostStartInfo(args);
            startInfo.RedirectStandardError = true;
            // Read by TestBrowserCtrl in the host to choose what each browser after the first
            // does.
            startInfo.EnvironmentVariables["TEST_BROWSER_ON_RESET"] = onReset;
            Process = Process.Start(startInfo);
            Process.ErrorDataReceived += (sender, e) => { lock (_errors) _errors.AppendLine(e.Data); };
            Process.BeginErrorReadLine();

            Answer = Process.StandardOutput.ReadLine();
            if (Answer != null && !Answer.StartsWith("Exception:"))
            {
                Browser = Parent.Bind(Answer);
                new Parent(Events).Subscribe(Browser);
            }
        }

        public static string ParentId => Process.GetCurrentProcess().Id.ToString();

        public string Errors
        {
            get { lock (_errors) return _errors.ToString(); }
        }

        public static bool WaitFor(Func<bool> condition, int milliseconds = 5000)
        {
            return SpinWait.SpinUntil(condition, milliseconds);
        }

        public int Count(string line) => Count(Events, line);

        public static int Count(StringWriter events, string line)
        {
            lock (events)
            {
                // Matches whole lines, so "FocusLost 12" is not counted for "FocusLost 123";
                // TrimEnd drops a trailing '\r'.
                return Array.FindAll(events.ToString().Split('\n'), l => l.TrimEnd() == line).Length;
            }
        }

        public void Dispose()
        {
            if (!Process.HasExited)
            {
                Process.Kill();
            }
        }
    }
}
