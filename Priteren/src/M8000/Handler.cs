/*
 * Wraps one device object that every Handler shares. It finds the device's port, reads its serial,
 * clock and record count, and downloads its records into Data. It reports progress to an optional
 * IEventListener. Each device call locks on the shared object, and the read-only properties give
 * whatever that object last received. DownloadData runs the steps in a fixed order: serial, the
 * M8000 check, date-time, record count, then the records. A failed step ends the download and
 * makes it return false.
 */
using System;
using M8000;
using System.Threading;
using System.Collections.Generic;

namespace M8000
{
    #region Manejador del Sonda

    public class Handler : IDisposable
    {
        #region IEventListener Interface

        /// <summary>
        /// Callbacks run synchronously on the thread that called SearchPort or DownloadData. All of
        /// them except OnDownloadFinished run while the shared device lock is held. OnSearchStarted
        /// and OnDownloadStarted receive null EventArgs.
        /// </summary>
        public interface IEventListener
        {
            void OnPortFound(object sender, Handler.EventArgsInt e);
            void OnSearchStarted(object sender, EventArgs e);
            void OnSearchFinished(object sender, Handler.EventArgsBool e);
            void OnProgressStepIt(object sender, Handler.EventArgsInt e);
            void OnDownloadStarted(object sender, EventArgs e);
            void OnDownloadFinished(object sender, Handler.EventArgsBool e);
        }
        #endregion

        #region EventArgs

        /// <summary>
        /// Carries either a progress percentage from 0 to 100 or a port number for OnPortFound.
        /// </summary>
        public class EventArgsInt : EventArgs
        {
            private int m_value;
            public int Value { get { return m_value; } set { m_value = value; } }
            public EventArgsInt(int value)
            {
                m_value = value;
            }
        }
        public class EventArgsString : EventArgs
        {
            private string m_value;
            public string Value { get { return m_value; } set { m_value = value; } }
            public EventArgsString(string value)
            {
                m_value = value;
            }
        }
        /// <summary>
        /// Carries the success result passed to OnSearchFinished and OnDownloadFinished.
        /// </summary>
        public class EventArgsBool : EventArgs
        {
            private bool m_value;
            public bool Value { get { return m_value; } set { m_value = value; } }
            public EventArgsBool(bool value)
            {
                m_value = value;
            }
        }
        #endregion

        #region members

        /// <summary>
        /// Static and shared by every Handler. All device calls lock on it, so calls from different
        /// instances run one at a time.
        /// </summary>
        public static M8000 s_M8000Mod = new M8000();

        /// <summary>
        /// Read from the shared object with no lock taken. DownloadData reads it only after
        /// ReadSerial has succeeded.
        /// </summary>
        public string Serial
        {
            get { return System.Convert.ToString(s_M8000Mod.Serial.ToString()); }
        }
        /// <summary>
        /// DownloadData reads this right after ReadRecordCount succeeds and uses it as the number
        /// of records to fetch.
        /// </summary>
        public int RecordCount
        {
            get { return System.Convert.ToInt32(s_M8000Mod.CantRegistros); }
        }

        /// <summary>
        /// Built by adding offsets to DateTime.MinValue instead of calling a constructor. For
        /// example, Ano "2015", Mes "3", Dia "7", Hora "14", Minuto "5" and Seg "9" give 2015-03-07
        /// 14:05:09.
        /// </summary>
        public DateTime DateTime
        {
            get
            {

                DateTime curDateTime = DateTime.MinValue;
                try
                {
                    UInt32 dt = DateTimeUnixFormat;
                    // Years are added to year 1, so Ano must be the full year number. Months work
                    // the same way: for example, Mes "3" adds 2 months and gives March. Any parse
                    // failure returns DateTime.MinValue.
                    curDateTime = curDateTime.AddYears((int.Parse(s_M8000Mod.Ano) - 1));
                    curDateTime = curDateTime.AddMonths((int.Parse(s_M8000Mod.Mes) - 1));
                    curDateTime = curDateTime.AddDays(int.Parse(s_M8000Mod.Dia) - 1);
                    curDateTime = curDateTime.AddHours(double.Parse(s_M8000Mod.Hora));
                    curDateTime = curDateTime.AddMinutes(double.Parse(s_M8000Mod.Minuto));
                    curDateTime = curDateTime.AddSeconds(double.Parse(s_M8000Mod.Seg));
                }
                catch
                {
                    curDateTime = DateTime.MinValue;
                }
                return curDateTime;
            }
        }
        /// <summary>
        /// Reads Msg2, which ReadDateTime empties before it asks the device for the date-time.
        /// </summary>
        public UInt32 DateTimeUnixFormat
        {
            get
            {
                decimal dt = 0;
                try
                {
                    // Msg2 is converted from hex to a decimal number of seconds. Any failure
                    // yields 0.
                    string strSec = (string)s_M8000Mod.Msg2;
                    string strDt = s_M8000Mod.StrToHex(ref strSec);
                    decimal dtSec = System.Convert.ToDecimal(strDt);
                    s_M8000Mod.ConvertStrSecToDateTime(ref dtSec);
                    dt = dtSec;
                }
                catch
                {
                    dt = 0;
                }
                return (UInt32)dt;
            }
        }
        public string Modelo
        {
            get { return System.Convert.ToString(s_M8000Mod.Modelo); }
        }
        public string Battery
        {
            get { return System.Convert.ToString(s_M8000Mod.Battery); }
        }
        public bool IsItM8000
        {
            // Only the last two characters of Serial decide the device kind. An exception from
            // Serial gives false.
            get { try { return Serial.EndsWith("24"); } catch { return false; } }
        }
        /// <summary>
        /// Uses the same suffix test as IsItM8000. The three suffixes differ, so at most one of
        /// these three properties is true for a given Serial.
        /// </summary>
        public bool IsItiButton
        {
            get { try { return Serial.EndsWith("01"); } catch { return false; } }
        }
        public bool IsItUsbAdapter
        {
            get { try { return Serial.EndsWith("81"); } catch { return false; } }
        }

        /// <summary>
        /// Filled only by DownloadData, which clears it first. After a failed download it keeps the
        /// records added before the failure. Data returns this list itself, so callers see later
        /// changes.
        /// </summary>
        private List<string> m_data = new List<string>();
        public List<string> Data
        {
            get { return m_data; }
        }
        public int Port { get { return System.Convert.ToInt32(s_M8000Mod.NumPuerto); } }
        #endregion

        #region Implements

        /// <summary>
        /// The listener may be null, because every raise checks for null first.
        /// </summary>
        public Handler( IEventListener listener)
        { m_eventListener = listener; }

        /// <summary>
        /// Releases the shared port, which is also used by every other Handler instance.
        /// </summary>
        public void Dispose() { ReleasePort(); }
        /// <summary>
        /// Uses its own lock, not the device lock, so another thread can call it while SearchPort
        /// holds the device lock.
        /// </summary>
        public void CancelSearch()
        {
            lock (m_cancelSearchLock)
            {
                m_cancelSearch = true;
            }
        }
        public bool SearchPort()
        {
            bool success = false;
            lock (m_cancelSearchLock)
            {
                // The flag is reset here, so a CancelSearch made before the search starts has no
                // effect.
                m_cancelSearch = false;
            }
            try
            {
                lock (s_M8000Mod)
                {
                    if (m_eventListener != null)
                        m_eventListener.OnSearchStarted(this, null);
                    int numPort = 0;
                    int iQCom;
                    iQCom = 6;
                    const int maxTimeWait = 17;
                    const int startTime = 1;
                    if (m_eventListener != null)
                        m_eventListener.OnProgressStepIt(this, new EventArgsInt(0));
                    // Probes ports 1 to 17, one per second, and stops at the first hit. Progress
                    // is i*100/17, so port 9 reports 52. A cancel is only noticed between probes.
                    for (int i = startTime; i <= maxTimeWait && !success && !m_cancelSearch; ++i)
                    {
                        System.Threading.Thread.Sleep(1000);
                        if (m_eventListener != null)
                            m_eventListener.OnProgressStepIt(this, new EventArgsInt(i * 100 / maxTimeWait));
                        // Set again on each pass because numPort is passed by ref. After a hit,
                        // OnPortFound reports the value the call left in it.
                        numPort = i;
                        if (s_M8000Mod.M8000_BuscarPuerto(ref numPort, ref iQCom) == 1)
                        {
                            if (m_eventListener != null)
                                m_eventListener.OnPortFound(this, new EventArgsInt(numPort));
                            if (m_eventListener != null)
                                m_eventListener.OnProgressStepIt(this, new EventArgsInt(100));
                            success = true;
                        }
                    }
                    if (m_eventListener != null)
                        m_eventListener.OnSearchFinished(this, new EventArgsBool(success));
                }
            }
            catch
            {
                // If a device call or a callback throws, the result is false and OnSearchFinished
                // may never have been raised.
                success = false;
            }
            return success;
        }
        /// <summary>
        /// Any exception, including one from the conversion, gives false.
        /// </summary>
        public bool ReleasePort()
        {
            bool success = false;
            try
            {
                lock (s_M8000Mod)
                {
                    success = System.Convert.ToBoolean(s_M8000Mod.M8000_LiberarPuerto());
                }
            }
            catch
            {
                success = false;
            }
            return success;
        }
        public bool ReadSerial()
        {
            try
            {
                // DownloadData calls this while it already holds the same lock. A C# lock can be
                // taken again by the thread that holds it, so this does not deadlock.
                lock(s_M8000Mod)
                {
                    return (int)s_M8000Mod.M8000_LeerBoton() > 0;
                }
            }
            catch
            {
                return false;
            }
        }
        public bool ReadRecordCount()
        {
            try
            {
                lock(s_M8000Mod)
                {
                    return (int)s_M8000Mod.M8000_SoloCantidadRegistros() > 0;
                }
            }
            catch
            {
                return false;
            }
        }
        public bool ReadDateTime()
        {
            try
            {
                lock (s_M8000Mod)
                {
                    // Msg2 is emptied before the call; DateTimeUnixFormat reads it afterwards.
                    s_M8000Mod.Msg2 = "";
                    return (int)s_M8000Mod.M8000_DateTime() >= 1;
                }
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// A result greater than zero counts as success. Any exception gives false.
        /// </summary>
        public bool SetDateTime()
        {
            try
            {
                lock (s_M8000Mod)
                {
                    return System.Convert.ToUInt16(s_M8000Mod.M8000_ProgramaFechaHora()) > 0;
                }
            }
            catch
            {
                return false;
            }
        }
        public bool DownloadData()
        {
            bool success;
            try
            {
                lock (s_M8000Mod)
                {
                    if (m_eventListener != null)
                        m_eventListener.OnDownloadStarted(this, null);
                    m_data.Clear();
                    // Comando serial
                    if (!ReadSerial())
                        throw new Exception("Probe not detected.");
                    if (!IsItM8000)
                        throw new Exception("It is not a M8000 device.");
                    if (!ReadDateTime())
                        throw new Exception("Can not read dateTime.");
                    if (!ReadRecordCount())
                        throw new Exception("Can not read records counter.");

                    // Todos los registros
                    int recordCount = RecordCount;
                    if (recordCount > 0)
                    {
                        int countDown = System.Convert.ToInt32(s_M8000Mod.M8000_CantidadRegistros());
                        // Each download call returns two records, of 24 characters each, in
                        // TSNDateTime. An odd count such as 5 takes three calls and six entries;
                        // the extra entry is removed below.
                        for (int i = 0; i < recordCount; i += 2)
                        {
                            if (m_eventListener != null)
                                m_eventListener.OnProgressStepIt(this, new EventArgsInt(Math.Min((i * 100 / recordCount), 99)));
                            int result = System.Convert.ToInt32(s_M8000Mod.M8000_DescargaRegistros());
                            if (result != 1)
                                throw new Exception("The recorder has been disconnected");
                            // Slicing needs at least 48 characters in TSNDateTime. A shorter value
                            // throws, and the whole download then fails.
                            m_data.Add(s_M8000Mod.TSNDateTime.Substring(0, 24));
                            m_data.Add(s_M8000Mod.TSNDateTime.Substring(24, 24));
                        }
                        while (m_data.Count > recordCount)
                            m_data.RemoveAt(m_data.Count - 1);
                        if (m_eventListener != null)
                            m_eventListener.OnProgressStepIt(this, new EventArgsInt(100));
                    }

                    success = true;
                }
            }
            catch
            {
                // Every failure, including each explicit check above, ends up here. Data is not
                // cleared, so it can hold a partial set.
                success = false;
            }
            // Raised outside the lock, and also on failure, so a listener always sees the end of a
            // download.
            if (m_eventListener != null)
                m_eventListener.OnDownloadFinished(this, new EventArgsBool(success));
            return success;
        }
        /// <summary>
        /// Erases the records on the device only. Data stays as it was.
        /// </summary>
        public bool ClearData()
        {
            try
            {
                lock (s_M8000Mod)
                {
                    return System.Convert.ToInt32(s_M8000Mod.M8000_BorrarRegistros()) > 0;
                }
            }
            catch
            {
                return false;
            }
        }
        #endregion
        #region private members
        private IEventListener m_eventListener;
        /// <summary>
        /// Cleared at the start of each SearchPort and set by CancelSearch. The search loop tests
        /// it before each probe.
        /// </summary>
        private bool m_cancelSearch;
        private readonly object m_cancelSearchLock = new object();
        #endregion
    }
    #endregion
}
