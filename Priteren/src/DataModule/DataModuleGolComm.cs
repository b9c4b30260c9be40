/*
 * Singleton data module that runs raw SQL and finds the timezone and daylight-saving settings for
 * a reader from its type and serial number. CreateInstance must run before getInstance returns
 * anything but null. It registers the instance with CDataModuleControl, so the instance shares the
 * main connection and the reconnect handling. getGuardusTimezone first tries a join that includes
 * daylight rows and keeps the row whose daylight window contains the current local time. Failing
 * that, it falls back to the timezone offset alone; exceptions are logged and yield null.
 */
using System;
using System.Text;
using System.Data.Odbc;
using ErrorControl;
using Priteren.Common.Log;
using Priteren.Common.Constants;

namespace DataModule
{
    public class GuardusTimezone
    {
        public int TimeZoneOffset { get; set; }
        public DateTime DayLightStart { get; set; }
        public DateTime DayLightEnd { get; set; }
        public int DayLightOffset { get; set; }

        /// <summary>
        /// Offsets print with at least four digits, so 60 shows as 0060 and -180 as -0180.
        /// </summary>
        public override string ToString()
        {
            StringBuilder sb = new StringBuilder();

            sb.Append("GuardusTimezone TimeZone:");
            sb.Append(String.Format(" Offset = {0},", this.TimeZoneOffset.ToString("D4")));
            sb.Append(String.Format(" DayLightStart= {0}, ", this.DayLightStart.ToString()));
            sb.Append(String.Format(" DayLightEnd = {0}, ", this.DayLightEnd.ToString()));
            sb.Append(String.Format(" DayLightOffset = {0}", this.DayLightOffset.ToString("D4")));

            return sb.ToString();
        }
    }

    public class CDataModuleGolComm : CDataModule
    {
        private static CDataModuleGolComm m_instance = null;

        public static CDataModuleGolComm getInstance()
        {
            return m_instance;
        }

        public static void CreateInstance()
        {
            m_instance = new CDataModuleGolComm();

            CDataModuleControl.SetConnectionTo(m_instance);
        }

        /// <summary>
        /// Declared with new, so it hides rather than overrides: the inherited query methods still
        /// call the base version, and only ExecuteSql here uses this one. When no error is
        /// recorded, it registers the instance again, which refreshes its Connection from the main
        /// module.
        /// </summary>
        protected new void CheckConnectionError()
        {
            base.CheckConnectionError();
            if (CErrorList.Count() == 0)
                CDataModuleControl.SetConnectionTo(m_instance);
        }

        /// <summary>
        /// Returns the open reader, which the caller must close, or null when no attempt succeeds;
        /// error recording and retries follow the base class pattern.
        /// </summary>
        public OdbcDataReader ExecuteSql(string sql)
        {
            OdbcDataReader dr = null;
            try
            {
                OdbcCommand cm = new OdbcCommand(sql, Connection);
                dr = cm.ExecuteReader();
                CErrorList.RetryCount = 0;
            }
            catch (OdbcException e)
            {
                CAppLog.LogMessage(this, e.Message);

                if (e.Errors.Count > 0)
                {
                    CErrorList.Add(CError.CannotConnectToDataBase, GetErrorMessage(CError.CannotConnectToDataBase), e.Errors[0].NativeError, e.Message);
                }
                else
                {
                    CErrorList.AddOdbcException(CError.SqlUpdate, GetErrorMessage(CError.SqlUpdate), e);
                }

                if (e.Errors.Count > 0)
                {
                    DoError(CError.CannotConnectToDataBase, e.Errors[0].NativeError, e.Message);
                    if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                        dr = ExecuteSql(sql);
                }
            }
            catch
            {
                CheckConnectionError();
                if ((CErrorList.RetryCount++ < _MAX_RETRY_) && (CErrorList.Count() == 0))
                {
                    dr = ExecuteSql(sql);
                }
            }

            return dr;
        }

        public GuardusTimezone getGuardusTimezone(_GuardusType type, ulong serialNumber)
        {
            GuardusTimezone gtz = null;
            OdbcDataReader dr = null;

            try
            {
                string sql = "SELECT TimeZone.Time, DayLight.DateTimeStart, DayLight.DateTimeEnd, DayLight.AddTime FROM Reader LEFT JOIN Enterprise ON Enterprise.Code = Reader.EnterpriseCode LEFT JOIN TimeZone ON TimeZone.Code = Enterprise.TimeZoneCode LEFT JOIN DayLight ON DayLight.EnterpriseCode = Reader.EnterpriseCode WHERE Reader.TypeCode = '{0}' AND Reader.SerialNumber = '{1}'";
                // The type goes in as its byte value in decimal. The serial becomes at least 12
                // upper-case hex digits, of which the first 12 are kept, so 0x1A2B gives
                // "000000001A2B".
                sql = String.Format(sql, ((byte)type).ToString(), serialNumber.ToString("X12").Substring(0,12));

                dr = ExecuteSql(sql);
                // Rows are read only when the reader reports a positive RecordsAffected; otherwise
                // the query is logged and the simpler fallback runs.
                if (dr != null && dr.RecordsAffected > 0)
                {
                    // Each row replaces gtz, so without a match the last row read is returned.
                    while (dr.Read())
                    {
                        gtz = new GuardusTimezone();

                        // Read outside the inner try, so a timezone value that cannot be read as
                        // an integer lands in the outer catch and gives a null result.
                        gtz.TimeZoneOffset = dr.GetInt32(0);
                        // Verifica se utiliza horário de verão para a empresa
                        try
                        {
                            // A null in these left-joined columns makes the typed getters throw.
                            // The catch then uses DateTime.MaxValue for both ends, so the window
                            // test below is false for that row.
                            gtz.DayLightStart = dr.GetDateTime(1);
                            gtz.DayLightEnd = dr.GetDateTime(2);
                            gtz.DayLightOffset = dr.GetInt32(3);
                        }
                        catch (Exception)
                        {
                            gtz.DayLightStart = DateTime.MaxValue;
                            gtz.DayLightEnd = gtz.DayLightStart;
                            gtz.DayLightOffset = 0;
                        }
                        
                        // Verifica se esta ajustado para o horário de verão
                        DateTime now = DateTime.UtcNow;
                        // TimeZoneOffset is taken as minutes; -180 at 15:00 UTC gives 12:00 local.
                        now = now.AddMinutes(gtz.TimeZoneOffset);
                        // Stops at the first row whose start is before local time and whose end is
                        // after local time plus DayLightOffset; with an offset of 60, 12:00 needs
                        // an end after 13:00.
                        if (now > gtz.DayLightStart && now.AddMinutes(gtz.DayLightOffset) < gtz.DayLightEnd)
                            break;
                    }
                }
                else
                {
                    // Log para futura analise
                    CAppLog.LogMessage(this, String.Format("SQL1: {0}", sql));

                    sql = "SELECT TimeZone.Time FROM Reader RIGHT JOIN Enterprise ON Enterprise.Code = Reader.EnterpriseCode RIGHT JOIN TimeZone ON TimeZone.Code = Enterprise.TimeZoneCode WHERE Reader.TypeCode = '{0}' AND Reader.SerialNumber = '{1}'";
                    sql = String.Format(sql, ((byte)type).ToString(), serialNumber.ToString("X12").Substring(0,12));

                    // The first reader is closed before dr is reused for the fallback query.
                    if (dr != null)
                        dr.Close();
                    dr = ExecuteSql(sql);
                    // Only the first fallback row is used, with no daylight window.
                    if (dr != null && dr.RecordsAffected > 0 && dr.Read())
                    {
                        gtz = new GuardusTimezone();

                        gtz.TimeZoneOffset = dr.GetInt32(0);
                        gtz.DayLightStart = DateTime.MaxValue;
                        gtz.DayLightEnd = gtz.DayLightStart;
                        gtz.DayLightOffset = 0;
                    } 
                    else
                    {
                        // Log para futura analise
                        CAppLog.LogMessage(this, String.Format("SQL2: {0}", sql));
                    }
                }
            }
            catch (Exception e)
            {
                CAppLog.LogMessage(this, e.Message);

                gtz = null;
            }
            finally
            {
                // Closes whichever reader dr holds last, on success and on error alike.
                if (dr != null)
                    dr.Close();
            }

            return gtz;
        }
    }
}
