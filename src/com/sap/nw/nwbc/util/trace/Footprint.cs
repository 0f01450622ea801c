using System;
using System.Diagnostics;

namespace com.sap.nw.nwbc.util.trace
{
    /// <summary>
    /// Logs the entry into the method that creates it, and the exit when it is disposed.
    /// </summary>
    public sealed class Footprint<TAmbit> : IDisposable
    {
        readonly string _method;

        public Footprint()
        {
            var method = new StackFrame(1).GetMethod();
            _method = method.DeclaringType.Name + "." + method.Name;
            Log<TAmbit>.Verbose("Enter " + _method);
        }

        public void Dispose()
        {
            Log<TAmbit>.Verbose("Exit " + _method);
        }
    }
}
