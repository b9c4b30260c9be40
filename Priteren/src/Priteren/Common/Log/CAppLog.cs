namespace Priteren.Common.Log
{
    using System;
    using System.Collections.Generic;

    /// <summary>
    /// Application messages, one line each: the sender's type name and the text, written to the
    /// application log (ApplicationLog.CApplicationLog) with its time stamp.
    /// </summary>
    public class CAppLog
    {
        public static void LogMessage(object sender, string message)
        {
            global::ApplicationLog.CApplicationLog.Write(String.Format("{0}: {1}", sender != null ? sender.GetType().Name : "NULL", message));
        }
    }

    /// <summary>
    /// Classes whose debug output is wanted.
    /// </summary>
    public class CDebugLog
    {
        public static List<Type> ClassList = new List<Type>();
    }
}
