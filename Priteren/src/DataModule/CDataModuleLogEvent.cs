/*
 * Keeps log tables by building SQL through string concatenation and running it with the inherited
 * QueryUpdate, QueryInsert and QueryDelete. String values are wrapped in double quotes after
 * SqlText doubles any embedded quote. Dates go through CCustomFunction.DateTimeToSqlString.
 * CommCenter transactions are paired: the start call inserts a LogCommCenter row and the end call
 * updates it, matched on start time and transaction code, so both calls must pass the same
 * DateTimeStart. Several methods also return the SQL they built through a ref parameter.
 */
using System;
using CustomFunction;

namespace DataModule
{
    public class CDataModuleLogEvent : CDataModule
    {
        /// <summary>
        /// Doubling keeps a quote inside the double-quoted literal: ab"c becomes ab""c. Null passes
        /// through and then concatenates as empty, giving "".
        /// </summary>
        private static string SqlText(string Value)
        {
            return Value == null ? Value : Value.Replace("\"", "\"\"");
        }
        public int ApplicationStart(int ApplicationCode, int ServiceCode, string Host, int Port, DateTime DateTimeStart, string Path)
        {
            int aRowCount;
            int aQyResult = 0;
            // Path goes through ConcatAnotherBarWithName before quoting. Path.ToString() throws
            // NullReferenceException when Path is null.
            aRowCount = QueryUpdate("Update LogApplicationConfig " +
                                    " Set " +
                                    " Host = \"" + SqlText(Host) + "\"" +
                                    " , Port = " + Port.ToString() +
                                    " ,DateTimeStart = \"" + CCustomFunction.DateTimeToSqlString(DateTimeStart) + "\"" +
                                    " ,Path = \"" + SqlText(CCustomFunction.ConcatAnotherBarWithName(Path.ToString())) + "\"" +
                                    " Where ApplicationCode = " + ApplicationCode.ToString() +
                                    " and ServiceCode = " + ServiceCode.ToString(), ref aQyResult);
            // The insert runs when the update reports a nonzero count or leaves aQyResult at 0.
            // Only a zero count combined with a nonzero aQyResult skips it.
            if (aRowCount != 0 || aQyResult == 0)
            {
                aRowCount = QueryInsert("Insert Into LogApplicationConfig " +
                                        " ( Host, Port, DateTimeStart, ApplicationCode, ServiceCode, Path ) " +
                                        " Values ( \"" + SqlText(Host) + "\"," + Port.ToString() + ", \"" + CCustomFunction.DateTimeToSqlString(DateTimeStart) + "\"," + ApplicationCode.ToString() + "," + ServiceCode.ToString() + ",\"" + SqlText(CCustomFunction.ConcatAnotherBarWithName(Path.ToString())) + "\" )");
            }
            // Returns the count from whichever query ran last.
            return aRowCount;
        }
        public int CommCenterAddEventStartTransaction(DateTime DateTimeStart, int TransactionCode, int Status, int InterfaceCode, string Host, int Port, ref string Sql, int LogType)
        {
            Sql = "Insert Into LogCommCenter " +
                    " ( DateTimeStartTransaction, TransactionCode, InterfaceCode, Host, Port, Status, Type ) " +
                    " Values ( \"" + CCustomFunction.DateTimeToSqlString(DateTimeStart) + "\"," +
                                TransactionCode.ToString() + ", " +
                                InterfaceCode.ToString() + ", " +
                                "\"" + SqlText(Host) + "\"," +
                                Port.ToString() + "," +
                                Status.ToString() + "," +
                                LogType.ToString() + ")";
            return QueryInsert(Sql);
        }
        public int CommCenterAddEventEndTransaction(DateTime DateTimeStart, DateTime DateTimeEnd, int TransactionCode, int Status, string ReaderSerial, double PercentDownload, string InterfaceComment, ref string Sql, string FileName, int LogType)
        {
            // PercentDownload has its comma replaced by a dot, so under a decimal-comma culture
            // 87,5 is written as 87.5. FileName.ToString() throws when FileName is null.
            Sql = "Update LogCommCenter Set " +
                                        " DateTimeEndTransaction = \"" + CCustomFunction.DateTimeToSqlString(DateTimeEnd) + "\"" +
                                        ", Status = " + Status.ToString() +
                                        ",  ReaderSerial = \"" + SqlText(ReaderSerial) + "\"" +
                                        ", InterfaceComment = \"" + SqlText(InterfaceComment) + "\"" +
                                        ", PercentDownload = " + PercentDownload.ToString().Replace(',','.') +
                                        ", File = \"" + SqlText(FileName.ToString()) + "\"" +
                                        ", Type = " + LogType.ToString() +
                                        " Where " +
                                        " DateTimeStartTransaction = \"" + CCustomFunction.DateTimeToSqlString(DateTimeStart) + "\"" +
                                        " and TransactionCode = " + TransactionCode.ToString();
            return QueryUpdate(Sql);
        }
        public int CommCenterClearStartInterface()
        {
            // No WHERE clause, so every interface row is removed.
            return QueryDelete("Delete From LogCommCenterInterface");
        }
        public int CommCenterAddStartInterface(int InterfaceCode, int Port, int Status)
        {
            int aRowCount = 0;
            int aQyResult = 0;
            string Sql;
            Sql = "Update LogCommCenterInterface Set " +
                                        " Status = " + Status.ToString() +
                                        " Where " +
                                        " InterfaceCode = " + InterfaceCode.ToString() +
                                        " and Port = " + Port.ToString();
            aRowCount = QueryUpdate(Sql, ref aQyResult);
            // Unlike ApplicationStart, the insert here depends only on aQyResult being 0, not on
            // the returned row count.
            if(aQyResult == 0)
            {
                Sql = "Insert Into LogCommCenterInterface " +
                                  " ( InterfaceCode, Port, Status )" +
                                  " Values ( " + InterfaceCode.ToString() + ", " + Port.ToString() + ", " + Status.ToString() + ")";
                aRowCount = QueryInsert(Sql);
            }
            return aRowCount;
        }
        public int ConvertDownloadUploadAddEventStartTransaction(DateTime DateTime, string FileInput, string FileOutput, int Status, string ReaderSerial, int Type, ref string Sql)
        {
            // FileInput, FileOutput and ReaderSerial each call ToString() before escaping, so a
            // null in any of them throws instead of being written.
            Sql = "Insert Into LogConvertDownloadUpload" +
                    " ( DateTime" +
                    ", FileInput" +
                    ", FileOutput" +
                    ", Status" +
                    ", ReaderSerial" +
                    ", Type" +
                    " ) Values ( " +
                    "\"" + CCustomFunction.DateTimeToSqlString(DateTime) + "\"" +
                    ",\"" + SqlText(FileInput.ToString()) + "\"" +
                    ",\"" + SqlText(FileOutput.ToString()) + "\"" +
                    "," + Status.ToString() +
                    ",\"" + SqlText(ReaderSerial.ToString()) + "\"" +
                    "," + Type.ToString() + " ) ";
            return QueryInsert(Sql);
        }

    }
}
