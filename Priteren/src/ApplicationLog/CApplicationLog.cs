/*
 * Static logger that appends text to Log.txt, a relative path resolved against the current working
 * directory. One shared lock object serializes clearing and writing within the process. The static
 * constructor deletes any existing log, so each run starts a fresh file the first time the class
 * is touched. Exception entries are brace-wrapped blocks built from the exception's first stack
 * frame and can also be shown in a modal message form.
 */
using System;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace ApplicationLog
{
    class CApplicationLog
    {
        static object Log;
        static CApplicationLog()
        {
            Log = new object();
            Clear();
        }

        public static void Clear()
        {
            lock (Log)
            {
                String aFileName = "Log.txt";
                if (File.Exists(aFileName))
                {
                    File.Delete(aFileName);
                }
            }
        }

        public static void Write(Exception e, bool ShowMessage)
        {
            Write(e, "", ShowMessage);
        }
        public static void Write(Exception e, String Text, bool ShowMessage)
        {
            DateTime aDate = DateTime.Now;
            StringBuilder aMessageStringBuilder = new StringBuilder();
            // Frame 0 is where the exception was thrown. File, line and column need debug symbols;
            // without them the File entry is skipped and line and column print 0.
            StackFrame aStackFrame = new StackTrace(e, true).GetFrame(0);
            aMessageStringBuilder.Append("{");
            // hh is a 12-hour clock with no AM/PM marker, so 13:05 prints as 01:05.
            aMessageStringBuilder.AppendFormat("\r\n  {0}: {1}", "DateTime", aDate.ToString("dd/MM/yy hh:mm:ss"));
            aMessageStringBuilder.AppendFormat("\r\n  {0}: {1}", "Source", e.Source);
            if (aStackFrame.GetFileName() != null)
            {
                aMessageStringBuilder.AppendFormat("\r\n  {0}: {1}", "File", aStackFrame.GetFileName().ToString());
            }
            aMessageStringBuilder.AppendFormat("\r\n  {0}: {1}", "Method", aStackFrame.GetMethod().Name);
            aMessageStringBuilder.AppendFormat("\r\n  {0}: {1}", "Line", aStackFrame.GetFileLineNumber());
            aMessageStringBuilder.AppendFormat("\r\n  {0}: {1}", "Column", aStackFrame.GetFileColumnNumber());
            aMessageStringBuilder.AppendFormat("\r\n  {0}: {1}", "Message", e.Message);
            aMessageStringBuilder.Append("\r\n}\r\n");
            WriteMessage(aMessageStringBuilder.ToString());
            if (ShowMessage)
            {
                FrameWorkForm.FormMessage.Message = "\n" + e.Message;
                FrameWorkForm.FormMessage.MessageDetail = aMessageStringBuilder.ToString();
                FrameWorkForm.FormMessage.ShowModal();
            }
        }

        public static void Write(String Message)
        {
            WriteMessage(System.DateTime.Now.ToString("dd/MM/yy hh:mm:ss") + " - " + Message);
        }

        private static void WriteMessage(String Message)
        {
            String aFileName = "Log.txt";
            lock (Log)
            {
                if (!File.Exists(aFileName))
                {
                    File.Create(aFileName).Close();
                }
                // Failures go only to the console, so a locked or read-only Log.txt loses the
                // entry without throwing to the caller.
                try
                {
                    StreamWriter aMessage = File.AppendText(aFileName);
                    aMessage.WriteLine(Message);
                    aMessage.Flush();
                    aMessage.Close();
                }
                catch (Exception e)
                {
                    Console.WriteLine(e.Message.ToString());
                }
            }
        }
    }
}
