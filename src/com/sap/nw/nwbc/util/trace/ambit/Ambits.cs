namespace com.sap.nw.nwbc.util.trace.ambit
{
    /// <summary>
    /// The areas that log entries belong to; each is named in its entries.
    /// </summary>
    public static class Ambits
    {
        public sealed class Browser
        {
        }
    }
}
