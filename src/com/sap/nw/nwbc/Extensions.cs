using System.Windows.Forms;

namespace com.sap.nw.nwbc
{
    public static class Extensions
    {
        /// <summary>
        /// Whether the string holds text.
        /// </summary>
        public static bool IsSet(this string text)
        {
            return !string.IsNullOrEmpty(text);
        }

        /// <summary>
        /// Whether the control or one of its children has the keyboard focus.
        /// </summary>
        public static bool HasFocus(this Control control)
        {
            return control.ContainsFocus;
        }
    }
}
