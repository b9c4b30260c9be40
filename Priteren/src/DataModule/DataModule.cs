/*
 * Base data access layer: CDataModule runs SQL on an ODBC connection given to it from outside,
 * records failures in the static CErrorList and raises OnSetError so a listener can reconnect. The
 * query methods share one pattern. Success resets CErrorList.RetryCount. An OdbcException with
 * errors is recorded, reported through DoError and retried by recursion only when CErrorList is
 * empty afterwards, in most methods also only below _MAX_RETRY_. Any other exception passes
 * through CheckConnectionError before the capped retry. Save picks the overridable Insert, Update
 * or Delete by OperationType.
 */
using System;
using System.Text;
using System.Data.Odbc;
using ErrorControl;
using Resource;
using System.Data;

namespace DataModule
{
    /// <summary>
    /// Plain holder for paging state, the SQL text and its result set; nothing in this class acts
    /// on it.
    /// </summary>
    public class CDataNavigation
    {
        public int Direction;
        public int RecordCount;
        public int RecordPosition;
        public int PagePosition;
        public int MenuItem;
        public int MaxRecordToShow;
        public int SetPage;
        public string Sql;
        public DataSet DataSet;
    }

    /// <summary>
    /// Record status codes that RecordPage branches on; Refresh and any other value leave the
    /// position as it is, apart from clamping it at zero.
    /// </summary>
    class CNavigation
    {
        public const byte First = 1;
        public const byte Prior = 2;
        public const byte Next = 3;
        public const byte Last = 4;
        public const byte Goto = 5;
        public const byte Refresh = 6;
    }

    /// <summary>
    /// Same signature as CDataModuleControl.OnSetError, which is how that handler gets attached to
    /// each registered module.
    /// </summary>
    public delegate void OnSetErrorHandler(object source, int ErrorCode, int NativeErrorCode, string NativeMessage);

    public class CDataModule
    {
        /// <summary>
        /// Cap on recursive retries. It is checked against CErrorList.RetryCount, a static member,
        /// so all modules share one count and any success resets it.
        /// </summary>
        protected readonly int _MAX_RETRY_ = 5;
        protected Resource.CResource Resources;
        public int NavigationRecordPosition;
        /// <summary>
        /// Default page size shared by all modules. The first constructor that finds it zero or
        /// negative sets it to 10, and each module copies it once, so later changes affect only
        /// modules built afterwards.
        /// </summary>
        public static int GlobalRecordsPerPage;
        public int RecordsPerPage;
        public OdbcConnection Connection;
        public COperationType OperationType;

        public event OnSetErrorHandler OnSetError;
        public CDataModule()
        {
            // Source of the texts returned by GetErrorMessage.
            Resources = new Resource.CResource(typeof(CDataModule));

            if (GlobalRecordsPerPage <= 0)
                GlobalRecordsPerPage = 10;
            RecordsPerPage = GlobalRecordsPerPage;
        }

        /// <summary>
        /// Default operations for subclasses to override; each reports NoError without touching the
        /// database.
        /// </summary>
        public virtual int Insert() { return CError.NoError; }
        public virtual int Update() { return CError.NoError; }
        public virtual int Delete() { return CError.NoError; }
        public virtual int DeleteAllRelations() { return CError.NoError; }

        public virtual int Save()
        {
            int Result = CError.NoError;
            // Any other OperationType saves nothing and returns NoError; DeleteAllRelations is
            // never called from here.
            if (OperationType == COperationType.New)
                Result = Insert();
            else if (OperationType == COperationType.Edit)
                Result = Update();
            else if (OperationType == COperationType.Delete)
                Result = Delete();
            return Result;
        }

        public virtual DataSet QueryGridOpen(int RecordStatus, int RecordCount, int Page, string Find, string FieldOrder, byte DirectionOrder, byte FindType)
        {
            return null;
        }


        public DataSet QueryOpen(string Sql)
        {
            DataSet DataSet = null;
            try
            {
                // A missing or closed connection throws nothing here, so null is returned with no
                // error recorded and no retry.
                if (Connection != null && Connection.State == ConnectionState.Open)
                {
                    OdbcDataAdapter DataAdapter = new OdbcDataAdapter(Sql, Connection);
                    DataSet = new DataSet("Query");
                    DataAdapter.Fill(DataSet, "Query");
                    CErrorList.RetryCount = 0;
                }
            }
            catch (OdbcException e)
            {
                if (e.Errors.Count > 0)
                    CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), e.Errors[0].NativeError, e.Message);
                else
                    CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), e.ErrorCode, e.Message);

                // An exception with no Errors entries is recorded but not retried, and null is
                // returned.
                if (e.Errors.Count > 0)
                {
                    DoError(CError.CannotConnectToDataBase, e.Errors[0].NativeError, e.Message);
                    // An entry was just added, so this retry runs only if the OnSetError handlers
                    // emptied CErrorList in the meantime.
                    if (CErrorList.Count() == 0)
                        DataSet = QueryOpen(Sql);
                }
            }
            catch
            {
                CheckConnectionError();
                // The post-increment compares the old count, so with _MAX_RETRY_ at 5 at most five
                // nested retries follow before a success resets it.
                if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                {
                    DataSet = QueryOpen(Sql);
                }
            }
            return DataSet;
        }

        public bool QueryFind(string Sql)
        {
            DataSet DataSet = null;
            DataSet = QueryOpen(Sql);
            // Tables.Count is checked before the lookup by name, and "Query" is the table name
            // QueryOpen fills.
            return (DataSet != null) && (DataSet.Tables.Count > 0) && (DataSet.Tables["Query"].Rows.Count > 0);
        }


        /// <summary>
        /// RecordCount is the page size here and RecordsCount the total from Sql, which only Next,
        /// Last and Goto run. Example with page size 10 and a total of 25: Next from 10 gives 20,
        /// clamped to 15; Goto with Page 3 gives 30, clamped to 15; Prior from 5 gives -5, raised
        /// to 0 below.
        /// </summary>
        public virtual int RecordPage(int RecordStatus, int RecordCount, int Page, string Sql)
        {
            int RecordsCount = 0;
            if (RecordStatus == CNavigation.First)
                NavigationRecordPosition = 0;
            else if (RecordStatus == CNavigation.Prior)
            {
                NavigationRecordPosition -= RecordCount;
            }
            else if (RecordStatus == CNavigation.Next)
            {
                RecordsCount = GetRecordCountBySql(Sql);
                NavigationRecordPosition += RecordCount;
                if (NavigationRecordPosition > (RecordsCount - RecordCount))
                    NavigationRecordPosition = RecordsCount - RecordCount;
            }
            else if (RecordStatus == CNavigation.Last)
                NavigationRecordPosition = GetRecordCountBySql(Sql) - RecordCount;
            else if (RecordStatus == CNavigation.Goto)
            {
                RecordsCount = GetRecordCountBySql(Sql);
                NavigationRecordPosition = Page * RecordCount;
                if (NavigationRecordPosition > (RecordsCount - RecordCount))
                    NavigationRecordPosition = RecordsCount - RecordCount;
            }
            else
            {
            }

            // Also covers a total smaller than one page: Last with a total of 4 and page size 10
            // gives -6, then 0.
            if (NavigationRecordPosition < 0) NavigationRecordPosition = 0;
            return NavigationRecordPosition;
        }



        /// <summary>
        /// Returns the first column of the first row plus one, read through its string form, or 0
        /// when no row comes back; a first column of 24 yields 25.
        /// </summary>
        public int GetRecordCountBySql(string Sql)
        {
            int Value = 0;
            OdbcCommand Command = new OdbcCommand(Sql, Connection);
            try
            {
                using (Command)
                using (OdbcDataReader DataReader = Command.ExecuteReader())
                {
                    if (DataReader.Read())
                        Value = Convert.ToInt32(DataReader.GetValue(0).ToString()) + 1;
                }
                CErrorList.RetryCount = 0;
            }
            catch (OdbcException e)
            {
                if (e.Errors.Count > 0)
                    CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), e.Errors[0].NativeError, e.Message);
                else
                    CErrorList.AddOdbcException(CError.SqlExecute, GetErrorMessage(CError.SqlExecute), e);

                if (e.Errors.Count > 0)
                {
                    DoError(CError.CannotConnectToDataBase, e.Errors[0].NativeError, e.Message);
                    if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                        Value = GetRecordCountBySql(Sql);
                }
            }
            catch
            {
                // This catch also takes non-ODBC failures such as a value that will not convert.
                // With an open connection CheckConnectionError adds nothing, so these retry up to
                // the cap while CErrorList stays empty.
                CheckConnectionError();
                if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                {
                    Value = GetRecordCountBySql(Sql);
                }
            }
            return Value;
        }

        /// <summary>
        /// Returns one more than the first column of the first row, or 1 when no row comes back.
        /// </summary>
        public int GetNextKey(string Sql)
        {
            int Value = 1;
            try
            {
                OdbcCommand Command = new OdbcCommand(Sql, Connection);
                using (OdbcDataReader DataReader = Command.ExecuteReader())
                {
                    if (DataReader.Read())
                    {
                        // The "0" prefix turns a database null, whose string form is empty, into 0
                        // and so key 1; a value of 41 reads as "041" and gives 42.
                        Value = Convert.ToInt32("0" + DataReader.GetValue(0).ToString()) + 1;
                    }
                }

                CErrorList.RetryCount = 0;
            }
            catch (OdbcException e)
            {
                if (e.Errors.Count > 0)
                    CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), e.Errors[0].NativeError, e.Message);
                else
                    CErrorList.AddOdbcException(CError.SqlExecute, GetErrorMessage(CError.SqlExecute), e);

                if (e.Errors.Count > 0)
                {
                    DoError(CError.CannotConnectToDataBase, e.Errors[0].NativeError, e.Message);
                    if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                        Value = GetNextKey(Sql);
                }
            }
            catch
            {
                CheckConnectionError();
                if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                {
                    Value = GetNextKey(Sql);
                }
            }
            return Value;
        }

        /// <summary>
        /// Runs the statement through a reader that is closed at once. Gives NoError on success and
        /// SqlInsert on an ODBC failure, unless a retry runs, whose result then replaces it.
        /// </summary>
        protected int QueryInsert(string Sql)
        {
            int Result = CError.NoError;
            try
            {
                OdbcCommand Command = new OdbcCommand(Sql, Connection);
                OdbcDataReader DataReader = Command.ExecuteReader();
                DataReader.Close();
                CErrorList.RetryCount = 0;
            }
            catch (OdbcException e)
            {
                if (e.Errors.Count > 0)
                    CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), e.Errors[0].NativeError, e.Message);
                else
                    CErrorList.AddOdbcException(CError.SqlInsert, GetErrorMessage(CError.SqlInsert), e);
                Result = CError.SqlInsert;

                if (e.Errors.Count > 0)
                {
                    DoError(CError.CannotConnectToDataBase, e.Errors[0].NativeError, e.Message);
                    if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                        Result = QueryInsert(Sql);
                }
            }
            catch
            {
                CheckConnectionError();

                if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                {
                    Result = QueryInsert(Sql);
                }
            }
            return Result;
        }

        /// <summary>
        /// Same flow as QueryInsert, with SqlDelete as the failure code.
        /// </summary>
        protected int QueryDelete(string Sql)
        {
            int Result = CError.NoError;

            try
            {
                OdbcCommand Command = new OdbcCommand(Sql, Connection);
                OdbcDataReader DataReader = Command.ExecuteReader();
                DataReader.Close();
                CErrorList.RetryCount = 0;
            }
            catch (OdbcException e)
            {
                if (e.Errors.Count > 0)
                    CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), e.Errors[0].NativeError, e.Message);
                else
                    CErrorList.AddOdbcException(CError.SqlDelete, GetErrorMessage(CError.SqlDelete), e);
                Result = CError.SqlDelete;

                if (e.Errors.Count > 0)
                {
                    DoError(CError.CannotConnectToDataBase, e.Errors[0].NativeError, e.Message);
                    if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                        Result = QueryDelete(Sql);
                }
            }
            catch
            {
                CheckConnectionError();
                if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                {
                    Result = QueryDelete(Sql);
                }
            }
            return Result;
        }

        /// <summary>
        /// Reports a missing or closed connection as native error 2006, so a handler such as
        /// CDataModuleControl.OnSetError can reopen before the caller retries; an open connection
        /// records nothing.
        /// </summary>
        protected void CheckConnectionError()
        {
            if (Connection == null || Connection.State != ConnectionState.Open)
            {
                CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), 2006, "");
                DoError(CError.CannotConnectToDataBase, 2006, "");
            }
            return;
        }

        protected int QueryUpdate(string Sql)
        {
            int LinesAffected = 0;

            // The affected-row count is discarded.
            return QueryUpdate(Sql, ref LinesAffected);
        }

        /// <summary>
        /// RecordsAffected is only set on success; a successful retry reports its count.
        /// </summary>
        protected int QueryUpdate(string Sql, ref int RecordsAffected)
        {
            OdbcDataReader DataReader;
            int Result = CError.NoError;
            try
            {
                OdbcCommand Command = new OdbcCommand(Sql, Connection);
                DataReader = Command.ExecuteReader();
                RecordsAffected = DataReader.RecordsAffected;
                DataReader.Close();
                CErrorList.RetryCount = 0;
            }
            catch (OdbcException e)
            {
                if (e.Errors.Count > 0)
                {
                    CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), e.Errors[0].NativeError, e.Message);
                }
                else
                {
                    CErrorList.AddOdbcException(CError.SqlUpdate, GetErrorMessage(CError.SqlUpdate), e);
                }

                Result = CError.SqlUpdate;
                if (e.Errors.Count > 0)
                {
                    DoError(CError.CannotConnectToDataBase, e.Errors[0].NativeError, e.Message);
                    if (CErrorList.Count() == 0)
                        Result = QueryUpdate(Sql, ref RecordsAffected);
                }
            }
            catch
            {
                CheckConnectionError();
                if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                    Result = QueryUpdate(Sql, ref RecordsAffected);
            }
            return Result;
        }

        /// <summary>
        /// With no handler attached nothing happens, so any retry then depends only on the state of
        /// CErrorList.
        /// </summary>
        protected void DoError(int ErrorCode, int NativeErrorCode, string NativeMessage)
        {
            if (OnSetError != null)
                OnSetError(this, ErrorCode, NativeErrorCode, NativeMessage);
        }

        /// <summary>
        /// Rtorna um trecho de sql como "and Upper( FieldName ) like '%'||Upper(Find)||'%'
        /// </summary>
        protected string MakeSqlToFind(string Find, int FindType, string TableName, string FieldOrder)
        {
            // If either FieldOrder or Find is empty, Find comes back unchanged.
            if ((FieldOrder.Length > 0) && (Find.Length > 0))
            {
                // Doubles backslashes and single quotes, so it's becomes it''s inside the literal.
                Find = Find.Replace("\\", "\\\\").Replace("'", "''");
                // FindType 1 matches anywhere in the column through Like with % on both sides; any
                // other value requires equality.
                if (FindType == 1)
                    Find = " and Upper( " + TableName + "." + QuoteFieldName(FieldOrder) + ") Like '%" + Find + "%' ";
                else
                    Find = " and Upper( " + TableName + "." + QuoteFieldName(FieldOrder) + ") = '" + Find + "' ";
            }
            return Find;
        }

        private static string QuoteFieldName(string FieldName)
        {
            // Wraps the name in backticks and doubles any backtick inside, so a`b becomes `a``b`.
            return "`" + FieldName.Replace("`", "``") + "`";
        }

        /// <summary>
        /// Retorna um trecho de um sql para obter registros para usar em um grid com  página
        /// </summary>
        protected string MakeSqlToGrid(int RecordStatus, int RecordCount, int Page, string TableName, string Where, string Find, string FieldOrder, int FindType, int DirectionOrder, string SqlRecordPage)
        {
            // The filter is built first because RecordPage counts with SqlRecordPage plus the same
            // filter, which keeps the page clamp in line with the rows the grid query returns.
            Find = MakeSqlToFind(Find, FindType, TableName, FieldOrder);
            if (FieldOrder.Length > 0)
            {
                FieldOrder = " Order By " + QuoteFieldName(FieldOrder);
                // DirectionOrder 2 sorts descending; any other value keeps ascending order, and an
                // empty FieldOrder adds no ordering at all.
                if (DirectionOrder == 2)
                    FieldOrder += " DESC";
            }
            RecordPage(RecordStatus, RecordCount, Page, SqlRecordPage + Find);
            // Where and Find are joined as given, so Where must bring its own leading space and
            // keyword. Example: table Person, Where " Where Active=1", no find, FieldOrder Name,
            // page size 10 at position 20 give "Select * From Person Where Active=1 Order By
            // `Name` Limit 20,10".
            return "Select * From " + TableName + Where + Find + FieldOrder + " Limit " + NavigationRecordPosition + "," + RecordCount;
        }

        public string GetErrorMessage(int ErrorCode)
        {
            // Unknown codes give an empty string; RecordProtected uses fixed text instead of a
            // resource string.
            string Result = "";
            if (ErrorCode == CError.CannotConnectToDataBase)
                Result = Resources.GetString("CannotConnectToDataBase");
            else if (ErrorCode == CError.SqlExecute)
                Result = Resources.GetString("ErrorOnExecuteSql");
            else if (ErrorCode == CError.SqlInsert)
                Result = Resources.GetString("CannotInsertRecord");
            else if (ErrorCode == CError.SqlDelete)
                Result = Resources.GetString("CannotDeleteRecord");
            else if (ErrorCode == CError.SqlUpdate)
                Result = Resources.GetString("CannotUpdateRecord");
            else if (ErrorCode == CError.RecordProtected)
                Result = "\n\nRegistro protegido, não pode ser excluído!";
            return Result;
        }
    }
}
