using System;

namespace ErrorControl
{
    /// <summary>
    /// One queued error: the application code and text, and the driver's native code and text.
    /// </summary>
    public class CErrorItem
    {
        public int Code;
        public String Message;
        public int NativeCode;
        public String NativeMessage;

        public CErrorItem(int Code, String Message, int NativeCode, String NativeMessage)
        {
            this.Code = Code;
            this.Message = Message;
            this.NativeCode = NativeCode;
            this.NativeMessage = NativeMessage;
        }
    }
}
