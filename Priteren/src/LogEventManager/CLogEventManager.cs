/*
 * Thin facade over CDataModuleLogEvent. The constructor creates the data module and binds it to a
 * connection through CDataModuleControl.SetConnectionTo, and each other method forwards its
 * arguments unchanged and returns the data module's int result. Only ApplicationStart adds values
 * of its own, the current local time and the running executable's path. The ref Sql parameters are
 * passed straight through, so any text the data module writes into them reaches the caller.
 */
using System;
using DataModule;

namespace LogEventManager
{
    public class CLogEventManager
    {
        private CDataModuleLogEvent DataModuleLogEvent;

        public CLogEventManager()
        {
            DataModuleLogEvent = new CDataModuleLogEvent();
            // The connection is bound here, before any forwarding method can run, so every call on
            // this instance uses the same connected data module.
            DataModule.CDataModuleControl.SetConnectionTo(DataModuleLogEvent);
        }

        public int ApplicationStart(int ApplicationCode, int ServiceCode, string Host, int Port)
        {
            // Application.ExecutablePath is the full path of the running executable, recorded with
            // the start event.
            String ExcutablePath = System.Windows.Forms.Application.ExecutablePath;
            // DateTime.Now is local time, not UTC, so stored start times follow the machine's time
            // zone.
            return DataModuleLogEvent.ApplicationStart(ApplicationCode, ServiceCode, Host, Port, DateTime.Now, ExcutablePath);
        }

        public int CommCenterAddEventStartTransaction(DateTime DateTimeStart, int TransactionCode, int Status, int InterfaceCode, string Host, int Port,ref string Sql, int LogType)
        {
            return DataModuleLogEvent.CommCenterAddEventStartTransaction(DateTimeStart, TransactionCode, Status, InterfaceCode, Host, Port, ref Sql, LogType);
        }

        public int CommCenterAddEventEndTransaction(DateTime DateTimeStart, DateTime DateTimeEnd, int TransactionCode, int Status, string ReaderSerial, double PercentDownload, string Comment,ref string Sql, string FileName, int LogType)
        {
            return DataModuleLogEvent.CommCenterAddEventEndTransaction(DateTimeStart, DateTimeEnd, TransactionCode, Status, ReaderSerial, PercentDownload, Comment, ref Sql, FileName, LogType);
        }

        public int CommCenterAddStartInterface(int InterfaceCode, int Port, int Status)
        {
            return DataModuleLogEvent.CommCenterAddStartInterface(InterfaceCode, Port, Status);
        }

        public int CommCenterClearStartInterface()
        {
            return DataModuleLogEvent.CommCenterClearStartInterface();
        }

        public int ConvertDownloadUploadAddEventStartTransaction(DateTime DateTime, String FileInput, String FileOutput, int Status, String ReaderSerial, int Type, ref String Sql)
        {
            return DataModuleLogEvent.ConvertDownloadUploadAddEventStartTransaction(DateTime, FileInput, FileOutput, Status, ReaderSerial, Type, ref Sql);
        }
    }
}
