/*
 * Formats an exception for display as its message followed by each inner exception's message, one
 * per line, outermost first; a null exception gives an empty string.
 */
using System;
using System.Text;

namespace AppGlobals
{
    public class AppMessages
    {
        #region FormatErrorMessage
        public static string FormatErrorMessage(Exception ex)
        {
            StringBuilder msg = new StringBuilder();

            // the exception's message followed by the messages of its inner exceptions
            for (Exception err = ex; err != null; err = err.InnerException)
            {
                if (msg.Length > 0)
                    msg.Append(Environment.NewLine);
                msg.Append(err.Message);
            }

            return msg.ToString();
        }
        #endregion
    }
}
