/*
 * Keeps an application-wide queue of error items in static state. Items come from codes and
 * messages or from ODBC exceptions, and each is shown in turn in a modal message form. Callers add
 * items first and then call ShowError, which removes them through Next so that Error holds the
 * item on screen, and empties the queue when done.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Resource;
using System.Data.Odbc;
using FrameWorkForm;
using ApplicationLog;

namespace ErrorControl
{
    public class CErrorList
    {
        /// <summary>
        /// Strings come from resources tied to the CError type, not to this class.
        /// </summary>
        private static CResource Resources = new CResource(typeof(CError));
        public static List<CErrorItem> RecordList = new List<CErrorItem>();
        public static CErrorItem Error;
        /// <summary>
        /// Used as the form caption only when non-empty, and never reset here, so it carries over
        /// to later calls.
        /// </summary>
        public static String Caption = null;
        public static int RetryCount = 0;

        public static int Count()
        {
            return RecordList.Count;
        }

        public static void Add(CErrorItem Error)
        {
            RecordList.Add(Error);
        }

        public static void Add(int Code, String Message, int NativeCode, String NativeMessage, Exception Exception)
        {
            CApplicationLog.Write(Exception, false);
            RecordList.Add(new CErrorItem(Code, Message, NativeCode, NativeMessage));
        }

        public static void Add(int Code, String Message, int NativeCode, String NativeMessage)
        {
            RecordList.Add(new CErrorItem(Code, Message, NativeCode, NativeMessage));
        }


        public static void AddOdbcException(int Code, String Message, OdbcException Exception)
        {
            // Adds one item per ODBC error, all with the same Code; an exception with no errors
            // adds nothing.
            foreach (OdbcError item in Exception.Errors)
            {
                RecordList.Add(new CErrorItem(Code, GetNativeMessage(item.NativeError, Message), item.NativeError, item.Message));
            }
        }

        public static String GetNativeMessage(int ErrorCode, String MessageDefault)
        {
            String Dummy = "";

            // Two native codes map to resource messages; any other code, e.g. 42, returns
            // MessageDefault unchanged.
            if (ErrorCode == 1062)
            {
                Dummy = Resources.GetString("RecordExist");
            }
            else if (ErrorCode == 1217)
            {
                Dummy = Resources.GetString("CannotDeleteRecordDependenceExist");
            }
            else
            {
                Dummy = MessageDefault;
            }

            return Dummy;
        }


        public static CErrorItem Next()
        {
            CErrorItem Dummy = null;

            if (RecordList.Count > 0)
            {
                // The loop with break reads only the first item, the one RemoveAt(0) drops, so
                // items come out in the order added.
                foreach (var item in RecordList)
                {
                    Dummy = item;
                    break;
                }

                Error = Dummy;
                RecordList.RemoveAt(0);
            }

            return Dummy;
        }

        public static void DeleteAll()
        {
            RecordList.Clear();
        }

        public static void ShowError()
        {
            // Cancel is offered only when more than one error is queued, letting the user skip the
            // rest.
            FormMessage.ButtonCancelVisible = Count() > 1;

            while (Next() != null)
            {
                FormMessage.Message = Error.Message;
                if (Error.NativeCode > 0 && Error.NativeMessage.Length > 0)
                {
                    FormMessage.MessageDetail = Resources.GetString("NativeCode") + Error.NativeCode.ToString() + "\n" + Resources.GetString("Message") + Error.NativeMessage;
                }
                else
                    FormMessage.MessageDetail = "";

                if (Caption != null && Caption.Length > 0)
                    FormMessage.Caption = Caption;


                FormMessage.ShowModal();

                if (FormMessage.Canceled)
                    break;
            }

            // Clears items left unshown after a cancel.
            DeleteAll();
            FormMessage.Canceled = false;

        }
    }
}
