/*
 * Reads, writes and tests a device clock over the download connection, and converts between a
 * date-time text and an 8-digit hex Unix timestamp. Run executes on the worker thread and, after
 * the spin-edit delay on each pass, calls ReadClock, SetClock, or SetClock once followed by
 * repeated TestClock, depending on which button started it. Each of these gets the protocol from
 * m_downloadi and handshakes when needed. They report 0, 50 and 100 progress through
 * OnProgressNotify and log results or errors, returning false instead of throwing.
 * m_legacyCheckBox is shared state read on the worker thread: it changes ReadClock's looping,
 * SetClock's reset and TestClock's protocol. The two arrow buttons work on the UI thread over the
 * same two text fields GetNewDateTime reads.
 */
using System;

using System.ComponentModel;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;
using Priteren.Common;
using Priteren.Downloadi;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Common.Log;
using Priteren.Protocol.Hardware.Guardus;

namespace GuardusTools
{
    /// <summary>
    /// The class is not partial, so members used here but not declared (m_downloadi, m_canceled,
    /// m_buttonPressed, m_OkBtn, m_progressBar, the log and time-counter helpers) come from
    /// fmWorker.
    /// </summary>
    public class fmDateTime : fmWorker
    {
        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.MaskedTextBox m_dateTimeTextBox;
        private System.Windows.Forms.MaskedTextBox m_dateTimeUnixTextBox;
        private System.Windows.Forms.Button m_dateTimeUnixToDateTimeBtn;
        private System.Windows.Forms.Button m_dateTimeToDateTimeUnixBtn;
        private System.Windows.Forms.Button m_readClockBtn;
        private System.Windows.Forms.GroupBox groupBox1;
        /// <summary>
        /// These two radio buttons decide which field GetNewDateTime reads; the date-time one
        /// starts checked.
        /// </summary>
        private System.Windows.Forms.RadioButton m_dateTimeUnixCheckBox;
        private System.Windows.Forms.RadioButton m_dateTimeCheckBox;
        /// <summary>
        /// Read on the worker thread at each use, so unchecking it ends a Legacy read loop at the
        /// end of the current pass.
        /// </summary>
        private System.Windows.Forms.CheckBox m_legacyCheckBox;
        private System.Windows.Forms.Button m_buttonTest;
        /// <summary>
        /// Its Value is read at the start of every Run pass, so a change applies from the next
        /// pass.
        /// </summary>
        private System.Windows.Forms.NumericUpDown m_delaySpinEdit;

        public fmDateTime()
            : this(null)
        {
        }
        /// <summary>
        /// InitializeComponent runs after the fmWorker constructor, so the base controls it moves
        /// and resizes (m_OkBtn, groupBox2, the log list) already exist.
        /// </summary>
        public fmDateTime(IDownloadi download) : base(download)
        {
            InitializeComponent();
        }

        /// <summary>
        /// Logs the attempt, then overwrites that same line with the outcome, so one log line ends
        /// showing OK or failure; the ProcessHandshake result is returned unchanged.
        /// </summary>
        protected bool HandShake()
        {
            LogWrite("Tentando handShake");
            bool rv = m_downloadi.ProcessCommunication.ProcessHandshake();
            if (rv)
            {
                LogUpdateLast("HandShake OK");
                return rv;
            }

            LogUpdateLast("HandShake falhou");
            return rv;
        }

        /// <summary>
        /// Marshals to the UI thread, because progress is reported from the worker thread running
        /// Run; only an int first argument moves the bar.
        /// </summary>
        protected override void OnProgressNotify(object sender, System.EventArgs args)
        {
            // Invoke blocks the worker until the UI thread has run this method again with the same
            // args and this form as sender.
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(OnProgressNotify), new object[] { this, args });
                return;
            }
            // Any EventArgs that is not a CNotifyArgs would throw on this cast; a non-int first
            // element leaves the bar unchanged.
            CNotifyArgs NotifyArgs = (CNotifyArgs)args;
            if (NotifyArgs.Args[0] is int)
                m_progressBar.Value = (int)NotifyArgs.Args[0];
        }
        /// <summary>
        /// Returns true after reading (once, or until cancelled in Legacy mode) and sending the
        /// reset, and false on any failure with the exception message logged.
        /// </summary>
        protected bool ReadClock()
        {
            // Comente esta linha para desativar o log de debug
            CDebugLog.ClassList.Add(typeof(CG1Buffer));

            bool rv;
            try
            {
                int Progress = 0;
                // One CNotifyArgs is reused for all three progress steps by overwriting Args[0];
                // the boxed int stored there is what OnProgressNotify tests.
                CNotifyArgs args = new CNotifyArgs(new Object[] { Progress });
                args.Args[0] = 0;
                OnProgressNotify(this, args);

                var iProtocol = m_downloadi.GetGuardusAppProtocol();
                // Verifica se existe conexão, se não original cai fora solicitando conexão
                if ((iProtocol == null) || (!iProtocol.TPQuery(250)))
                {
                    // Short pause before the handshake after a failed or missing query.
                    Thread.Sleep(50);
                    // A failed handshake throws an Exception with an empty message, so the catch
                    // logs an empty line after HandShake's own failure line.
                    if (!HandShake())
                        throw new Exception("");
                }
                // The protocol is fetched again because a handshake can replace the one read
                // before it.
                iProtocol = m_downloadi.GetGuardusAppProtocol();

                
                args.Args[0] = 50;
                OnProgressNotify(this, args);

                LogWrite("Lendo relógio do Guardus.");

                // Somente para log. Comente a qualquer momento
                DateTime dateTime = new DateTime();
                // The time counter is started only for a single read; in Legacy mode it is not
                // started.
                if (!m_legacyCheckBox.Checked)
                    TimeCounterStart();
                string strHex, strDateTime;
                // Set to false after the first reading, so later passes rewrite the last log line
                // instead of adding lines.
                bool first = true;
                // With Legacy checked this loops once per second, rewriting the last log line,
                // until cancelled; otherwise it reads exactly once.
                do
                {
                    // Somente para log. Comente a qualquer momento
                    if (iProtocol is CGuardusGProtocol)
                    {
                        // On a CGuardusGProtocol the clock is first awaited with TPReceiveClock,
                        // and TPGetClock is asked only if that fails.
                        if (!((CGuardusGProtocol)iProtocol).TPReceiveClock(ref dateTime, 1000))
                            if (!iProtocol.TPGetClock(ref dateTime, 1000))
                                throw new Exception("Erro Lendo Relógio do Guardus");                        
                    }
                    else
                        if (!iProtocol.TPGetClock(ref dateTime, 1000))
                            throw new Exception("Erro Lendo Relógio do Guardus");

                    // The same formatter and "8" format are used in SetClock and in the
                    // DateTime-to-Unix button, so all three show the timestamp alike.
                    strHex = String.Format(new CConvetToHexString(), "{0:8}", CDateTime.DateTimeToUnixTime(dateTime));
                    strDateTime = String.Format("Guardus: {0} - [0x{1}]", dateTime.ToString("dd/MM/yyyy HH:mm:ss"), strHex);

                    // The PC time is logged once, beside the first device reading, so the two can
                    // be compared by eye.
                    if (first)
                    {
                        LogWrite(String.Format("Windows: {0}", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
                        LogWrite(strDateTime);
                        first = false;
                    }
                    else
                        LogUpdateLast(strDateTime);

                    // Cancellation is tested only after this sleep and the read before it, so
                    // stopping waits for the current pass.
                    if (m_legacyCheckBox.Checked)
                        Thread.Sleep(1000);

                } while ((m_legacyCheckBox.Checked) && (!m_canceled));

                TimeCounterStop();

                args.Args[0] = 100;
                OnProgressNotify(this, args);

                LogWrite("Lendo relógio do Guardus - OK.");

                // Both reset flags are sent after reading; the result is not checked.
                iProtocol.TPReset(_GxResetFlags.GuardusGtReset | _GxResetFlags.AndroidGtReset, 1000);

                rv = true;
            }
            catch (Exception exc)
            {
                // Progress stays at the last value reported before the failure, 0 or 50, because
                // the 100 step is skipped.
                rv = false;
                LogWrite(exc.Message);
            }
            
            return rv;
        }

        /// <summary>
        /// Returns the time to write, from the text box or the hex field according to the radio
        /// buttons, and falls back to the PC's current time on any parse error, so bad input never
        /// stops a write.
        /// </summary>
        protected DateTime GetNewDateTime()
        {
            try
            {
                // The checks go in order, so if both radio buttons were checked, the date-time
                // text would win.
                if (m_dateTimeCheckBox.Checked)
                {
                    // The text must match the pattern exactly, with two-digit day, month, hour,
                    // minute and second; anything else throws and the catch returns the PC time.
                    return System.DateTime.ParseExact(m_dateTimeTextBox.Text, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                }
                else if (m_dateTimeUnixCheckBox.Checked)
                {
                    // Accepts the hex value with or without a 0x prefix in either case; e.g.
                    // "0x5F5E1000" parses as 0x5F5E1000 seconds.
                    return CDateTime.UnixTimeToDateTime(uint.Parse(m_dateTimeUnixTextBox.Text.ToUpper().Replace("0X", ""), NumberStyles.HexNumber));
                }
                else
                {
                    // Reached only when neither radio button is checked.
                    return System.DateTime.Now;
                }
            }
            catch
            {
                // Any exception lands here, such as a FormatException or OverflowException from
                // either parse, e.g. a hex value longer than eight digits, which does not fit a
                // uint.
                return System.DateTime.Now;
            }
        }
        /// <summary>
        /// Always handshakes first, unlike ReadClock and TestClock, which try a query first;
        /// returns true once the write is accepted, false with the message logged otherwise.
        /// </summary>
        protected bool SetClock()
        {
            bool rv;
            try
            {
                int Progress = 0;
                CNotifyArgs args = new CNotifyArgs(new Object[] { Progress });
                args.Args[0] = 0;
                OnProgressNotify(this, args);

                
                if (!HandShake())
                    throw new Exception("");
                
                args.Args[0] = 50;
                OnProgressNotify(this, args);

                LogWrite("Gravando relógio do Guardus.");
                
                // The counter spans the write and the optional reset and is stopped before the
                // value is logged.
                TimeCounterStart();
                // Gravando hora nova
                IGuardusAppProtocol iProtocol = m_downloadi.GetGuardusAppProtocol();
                // The value to write is resolved only after the handshake, so it is as fresh as
                // possible.
                DateTime dateTime = GetNewDateTime();
                

                // A false reply throws, which skips progress 100, the reset and the value log.
                if (!iProtocol.TPSetClock(dateTime, Priteren.Common.Constants._RestDay.Default, 250))
                    throw new Exception("Erro gravando Relógio do Guardus");

                args.Args[0] = 100;
                OnProgressNotify(this, args);

                LogUpdateLast("Gravando relógio do Guardus - OK.");

                // The reset after writing is skipped in Legacy mode.
                if (!m_legacyCheckBox.Checked)
                    iProtocol.TPReset(_GxResetFlags.GuardusGtReset | _GxResetFlags.AndroidGtReset, 1000);

                // The logged time is the value that was sent, not one read back from the device.
                String strHex = String.Format(new CConvetToHexString(), "{0:8}", CDateTime.DateTimeToUnixTime(dateTime));
                String strDateTime = String.Format("{0} - [0x{1}]", dateTime.ToString("dd/MM/yyyy HH:mm:ss"), strHex);

                
                TimeCounterStop();

                LogWrite(strDateTime);

                rv = true;
            }
            catch (Exception exc)
            {
                rv = false;
                LogWrite(exc.Message);
            }
            return rv;
        }

        /// <summary>
        /// Converts a Unix timestamp and returns false, logging the first differing field, unless
        /// every field matches the expected values.
        /// </summary>
        protected bool CheckDateAndTime(uint dateTime, byte second, byte minute, byte hour, byte day, byte month, int year)
        {
            bool rv;
            try
            {
                DateTime query = CDateTime.UnixTimeToDateTime(dateTime);

                if (query.Second != second)
                    throw new Exception(String.Format("Unix: {0} Sengundos:{1}", dateTime, second));
                if (query.Minute != minute)
                    throw new Exception(String.Format("Unix: {0} minutos:{1}", dateTime, minute));
                if (query.Hour != hour)
                    throw new Exception(String.Format("Unix: {0} hora:{1}", dateTime, hour));
                if (query.Day != day)
                    throw new Exception(String.Format("Unix: {0} dia:{1}", dateTime, day));
                if (query.Month != month)
                    throw new Exception(String.Format("Unix: {0} mês:{1}", dateTime, month));
                if (query.Year != year)
                    throw new Exception(String.Format("Unix: {0} ano:{1}", dateTime, year));

                rv = true;

            }
            catch (Exception exc)
            {
                rv = false;
                LogWrite(exc.Message);
            }

            return rv;
        }

        /// <summary>
        /// Returns true when every field matches, or when fields differ but the clocks are at most
        /// one second apart; otherwise it returns false and logs both clocks.
        /// </summary>
        protected bool TestClock()
        {
            bool rv = true;
            // These stay at their initial values if the failure comes before the clocks are read,
            // which the catch relies on.
            UInt32 unixTimePC = 0;
            DateTime clockGuardus = DateTime.MinValue;
            DateTime clockPC = DateTime.MinValue;
            try
            {
                // Lendo relógio do Guardus
                IGuardusAppProtocol iProtocol = m_downloadi.GetGuardusAppProtocol();
                if ((iProtocol == null) || (!iProtocol.TPQuery(250)))
                {
                    if (!HandShake())
                        throw new Exception("");
                }
                iProtocol = m_downloadi.GetGuardusAppProtocol();
                // With Legacy checked, a CGxFwAppProtocol is wrapped in CDownloadLegacy so the
                // clock is read through the legacy protocol path.
                if ((iProtocol is CGxFwAppProtocol) && m_legacyCheckBox.Checked)
                    iProtocol = (new CDownloadLegacy((CGxFwAppProtocol)iProtocol)).GetGuardusAppProtocol();

                // This read uses a 250 timeout rather than ReadClock's 1000, so a slow reply fails
                // this test pass instead of being waited for.
                if (!iProtocol.TPGetClock(ref clockGuardus, 250))
                    throw new Exception("Erro Lendo Relógio do Guardus");

                // The PC time is taken only after the device reply arrives, so the measured gap
                // includes the read latency of up to 250 ms.
                clockPC = DateTime.Now;
                unixTimePC = CDateTime.DateTimeToUnixTime(clockPC);

                // Fields are compared from year down to second so the first mismatch names the
                // largest unit that differs.
                if (clockGuardus.Year != clockPC.Year)
                    throw new Exception("Ano do Guardus diferente do ano do PC");

                if (clockGuardus.Month != clockPC.Month)
                    throw new Exception("Mês do Guardus diferente mês ano do PC");

                if (clockGuardus.Day != clockPC.Day)
                    throw new Exception("Dia do Guardus diferente do ano do PC");

                if (clockGuardus.Hour != clockPC.Hour)
                    throw new Exception("Hora do Guardus diferente da hora do PC");

                if (clockGuardus.Minute != clockPC.Minute)
                    throw new Exception("Minutos do Guardus diferente dos minutos do PC");

                if (clockGuardus.Second != clockPC.Second)
                    throw new Exception("Segundos do Guardus diferente dos segundos do PC");
            }
            catch (Exception exc)
            {
                // If the exception came before both clocks were read, the PC clock is still
                // DateTime.MinValue, so the failure is reported whatever the gap.
                TimeSpan diff;
                // The gap is taken as an absolute value. For example, device 10:00:00.4 and PC
                // 10:00:01.2 give 0.8 s, and swapping the two clocks gives the same result.
                if (clockGuardus > clockPC)
                    diff = clockGuardus - clockPC;
                else
                    diff = clockPC - clockGuardus;
                // A mismatch in any field is forgiven when the two clocks are at most one second
                // apart, so a read that straddles a second boundary (e.g. 10:00:59.9 vs
                // 10:01:00.1, which differs in minute and second) still passes; only a larger gap
                // logs the error and fails.
                if ((clockPC == DateTime.MinValue) || (diff.TotalSeconds > 1))
                {
                    rv = false;
                    LogWrite(exc.Message);
                    string str = "* * * ERRO no teste do relógio: * * *\r\n";
                    // unixTimePC is still 0 if the failure came before the PC clock was taken, so
                    // the PC line then shows 00000000.
                    str += String.Format("    Guardus: {0} [0x{1}]\r\n", clockGuardus.ToString(), CDateTime.DateTimeToUnixTime(clockGuardus).ToString("X8"));
                    str += String.Format("    PC:          {0} [0x{1}]\r\n", clockPC.ToString(), unixTimePC.ToString("X8"));
                    LogWrite(str);
                }
            }

            return rv;
        }

        /// <summary>
        /// The worker body: Started is called before the loop, and Finished after it, whether the
        /// loop ended by a break or by cancellation.
        /// </summary>
        protected override void Run()
        {
            UpdateClock = false;
            
            Started();
            
            Boolean first = true;
            // Cancellation is checked only between passes; a Legacy ReadClock loop checks
            // m_canceled on its own.
            while (!m_canceled)
            {
                // The delay between passes comes from the spin edit (0 to 65536 ms, 250 by
                // default), the gap between writing and reading the clock.
                Thread.Sleep((int)m_delaySpinEdit.Value);

                // m_buttonPressed selects the action; read and write stop the loop on success and
                // retry on failure, while the test runs until cancelled.
                if (m_buttonPressed.Equals(m_readClockBtn))
                {
                    if (ReadClock())
                        break;
                }
                else if (m_buttonPressed.Equals(m_OkBtn))
                {
                    if (SetClock())
                        break;
                }
                else if (m_buttonPressed.Equals(m_buttonTest))
                {
                    // On the first pass the clock is written once, and testing starts only after a
                    // successful write; a failed write retries on the next pass, after the same
                    // delay.
                    if (first)
                    {
                        if (!SetClock())
                            continue;
                        first = false;
                    }
                    // Each passing test rewrites the last log line, so a run of passes shows one
                    // moving timestamp; on the first pass this replaces the value line SetClock
                    // logged. A failure appends lines instead.
                    if (TestClock())
                        LogUpdateLast(String.Format("{0} OK!", DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss")));
                    else{
                        
                        LogWrite(String.Format("FALHOU!"));
                    }
                }

            }
            Finished();
            
        }
        /// <summary>
        /// Handles the read button's Click, as wired in InitializeComponent. Only the field
        /// reference is cleared; the "&gt;" control stays on the form with its handler.
        /// </summary>
        private void button3_Click(object sender, EventArgs e)
        {
            // This clears the field of the DateTime-to-Unix button, not of the read button, before
            // starting the worker through the base OK handler.
            m_dateTimeToDateTimeUnixBtn = null;
            base.OkBtn_Click(sender, e);
        }
        /// <summary>
        /// Handles the "&gt;" button on the UI thread; parse errors are shown in a message box
        /// rather than logged.
        /// </summary>
        private void DateTimeToUnixDateTimeBtn(object sender, EventArgs e)
        {
            try
            {
                DateTime dateTime = System.DateTime.ParseExact(m_dateTimeTextBox.Text, "dd/MM/yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                // The timestamp is written as 8 hex digits and shown with a 0x prefix, which the
                // reverse conversion strips again.
                string hexString = String.Format(new CConvetToHexString(), "{0:8}", CDateTime.DateTimeToUnixTime(dateTime));
                m_dateTimeUnixTextBox.Text = "0x" + hexString;
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Handles the "&lt;" button; the 0x prefix is optional in either case, and any parse or
        /// conversion error is shown in a message box, unlike GetNewDateTime, which falls back to
        /// the PC time.
        /// </summary>
        private void DateTimeUnixToDateTimeBtn_Click(object sender, EventArgs e)
        {
            try
            {
                DateTime dateTime = CDateTime.UnixTimeToDateTime(uint.Parse(m_dateTimeUnixTextBox.Text.ToUpper().Replace("0X",""), NumberStyles.HexNumber));
                m_dateTimeTextBox.Text = dateTime.ToString("dd/MM/yyyy HH:mm:ss");
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }

        }

        /// <summary>
        /// Goes through the same base OK handler as the read button; Run tells the three actions
        /// apart through m_buttonPressed.
        /// </summary>
        private void ButtonTest_Click(object sender, EventArgs e)
        {
            base.OkBtn_Click(sender, e);
        }
        /// <summary>
        /// components is disposed only on the Dispose() path and only when it was created; the base
        /// disposal always follows.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
        /// <summary>
        /// Layout is suspended and resumed around the whole setup, and BeginInit/EndInit on the
        /// spin edit let its Maximum of 65536 be set before its Value of 250. Each SetChildIndex(…,
        /// 0) brings a control to the front, so the last one called, m_delaySpinEdit, ends on top.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_dateTimeTextBox = new System.Windows.Forms.MaskedTextBox();
            this.m_dateTimeUnixTextBox = new System.Windows.Forms.MaskedTextBox();
            this.m_dateTimeUnixToDateTimeBtn = new System.Windows.Forms.Button();
            this.m_dateTimeToDateTimeUnixBtn = new System.Windows.Forms.Button();
            this.m_readClockBtn = new System.Windows.Forms.Button();
            this.groupBox1 = new System.Windows.Forms.GroupBox();
            this.m_dateTimeUnixCheckBox = new System.Windows.Forms.RadioButton();
            this.m_dateTimeCheckBox = new System.Windows.Forms.RadioButton();
            this.m_legacyCheckBox = new System.Windows.Forms.CheckBox();
            this.m_buttonTest = new System.Windows.Forms.Button();
            this.m_delaySpinEdit = new System.Windows.Forms.NumericUpDown();
            this.groupBox2.SuspendLayout();
            this.groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_delaySpinEdit)).BeginInit();
            this.SuspendLayout();
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Location = new System.Drawing.Point(392, 322);
            this.m_OkBtn.Text = "&Gravar";
            // 
            // m_autoScrollCheckBox
            // 
            this.m_autoScrollCheckBox.Location = new System.Drawing.Point(15, 326);
            // 
            // m_logListView
            // 
            this.m_logListView.Size = new System.Drawing.Size(454, 217);
            // 
            // groupBox2
            // 
            this.groupBox2.Location = new System.Drawing.Point(10, 80);
            this.groupBox2.Size = new System.Drawing.Size(460, 236);
            // 
            // m_dateTimeTextBox
            // 
            this.m_dateTimeTextBox.Location = new System.Drawing.Point(10, 58);
            this.m_dateTimeTextBox.Mask = "00/00/0000 90:00:00";
            this.m_dateTimeTextBox.Name = "m_dateTimeTextBox";
            this.m_dateTimeTextBox.Size = new System.Drawing.Size(119, 20);
            this.m_dateTimeTextBox.TabIndex = 13;
            // 
            // m_dateTimeUnixTextBox
            // 
            this.m_dateTimeUnixTextBox.Location = new System.Drawing.Point(203, 58);
            this.m_dateTimeUnixTextBox.Name = "m_dateTimeUnixTextBox";
            this.m_dateTimeUnixTextBox.Size = new System.Drawing.Size(100, 20);
            this.m_dateTimeUnixTextBox.TabIndex = 14;
            // 
            // m_dateTimeUnixToDateTimeBtn
            // 
            this.m_dateTimeUnixToDateTimeBtn.Location = new System.Drawing.Point(175, 57);
            this.m_dateTimeUnixToDateTimeBtn.Name = "m_dateTimeUnixToDateTimeBtn";
            this.m_dateTimeUnixToDateTimeBtn.Size = new System.Drawing.Size(22, 23);
            this.m_dateTimeUnixToDateTimeBtn.TabIndex = 15;
            this.m_dateTimeUnixToDateTimeBtn.Text = "<";
            this.m_dateTimeUnixToDateTimeBtn.UseVisualStyleBackColor = true;
            this.m_dateTimeUnixToDateTimeBtn.Click += new System.EventHandler(this.DateTimeUnixToDateTimeBtn_Click);
            // 
            // m_dateTimeToDateTimeUnixBtn
            // 
            this.m_dateTimeToDateTimeUnixBtn.Location = new System.Drawing.Point(135, 57);
            this.m_dateTimeToDateTimeUnixBtn.Name = "m_dateTimeToDateTimeUnixBtn";
            this.m_dateTimeToDateTimeUnixBtn.Size = new System.Drawing.Size(22, 23);
            this.m_dateTimeToDateTimeUnixBtn.TabIndex = 16;
            this.m_dateTimeToDateTimeUnixBtn.Text = ">";
            this.m_dateTimeToDateTimeUnixBtn.UseVisualStyleBackColor = true;
            this.m_dateTimeToDateTimeUnixBtn.Click += new System.EventHandler(this.DateTimeToUnixDateTimeBtn);
            // 
            // m_readClockBtn
            // 
            this.m_readClockBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_readClockBtn.Location = new System.Drawing.Point(311, 322);
            this.m_readClockBtn.Name = "m_readClockBtn";
            this.m_readClockBtn.Size = new System.Drawing.Size(75, 23);
            this.m_readClockBtn.TabIndex = 17;
            this.m_readClockBtn.Text = "&Ler";
            this.m_readClockBtn.UseVisualStyleBackColor = true;
            this.m_readClockBtn.Click += new System.EventHandler(this.button3_Click);
            // 
            // groupBox1
            // 
            this.groupBox1.Controls.Add(this.m_dateTimeUnixCheckBox);
            this.groupBox1.Controls.Add(this.m_dateTimeCheckBox);
            this.groupBox1.Location = new System.Drawing.Point(309, 48);
            this.groupBox1.Name = "groupBox1";
            this.groupBox1.Size = new System.Drawing.Size(161, 31);
            this.groupBox1.TabIndex = 18;
            this.groupBox1.TabStop = false;
            this.groupBox1.Text = "Gravar";
            // 
            // m_dateTimeUnixCheckBox
            // 
            this.m_dateTimeUnixCheckBox.AutoSize = true;
            this.m_dateTimeUnixCheckBox.Location = new System.Drawing.Point(111, 13);
            this.m_dateTimeUnixCheckBox.Name = "m_dateTimeUnixCheckBox";
            this.m_dateTimeUnixCheckBox.Size = new System.Drawing.Size(44, 17);
            this.m_dateTimeUnixCheckBox.TabIndex = 1;
            this.m_dateTimeUnixCheckBox.Text = "Hex";
            this.m_dateTimeUnixCheckBox.UseVisualStyleBackColor = true;
            // 
            // m_dateTimeCheckBox
            // 
            this.m_dateTimeCheckBox.AutoSize = true;
            this.m_dateTimeCheckBox.Checked = true;
            this.m_dateTimeCheckBox.Location = new System.Drawing.Point(6, 13);
            this.m_dateTimeCheckBox.Name = "m_dateTimeCheckBox";
            this.m_dateTimeCheckBox.Size = new System.Drawing.Size(81, 17);
            this.m_dateTimeCheckBox.TabIndex = 0;
            this.m_dateTimeCheckBox.TabStop = true;
            this.m_dateTimeCheckBox.Text = "Data e hora";
            this.m_dateTimeCheckBox.UseVisualStyleBackColor = true;
            // 
            // m_legacyCheckBox
            // 
            this.m_legacyCheckBox.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_legacyCheckBox.AutoSize = true;
            this.m_legacyCheckBox.Location = new System.Drawing.Point(90, 326);
            this.m_legacyCheckBox.Name = "m_legacyCheckBox";
            this.m_legacyCheckBox.Size = new System.Drawing.Size(61, 17);
            this.m_legacyCheckBox.TabIndex = 19;
            this.m_legacyCheckBox.Text = "Legacy";
            this.m_legacyCheckBox.UseVisualStyleBackColor = true;
            // 
            // m_buttonTest
            // 
            this.m_buttonTest.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_buttonTest.Location = new System.Drawing.Point(230, 322);
            this.m_buttonTest.Name = "m_buttonTest";
            this.m_buttonTest.Size = new System.Drawing.Size(75, 23);
            this.m_buttonTest.TabIndex = 20;
            this.m_buttonTest.Text = "Teste";
            this.m_buttonTest.UseVisualStyleBackColor = true;
            this.m_buttonTest.Click += new System.EventHandler(this.ButtonTest_Click);
            // 
            // m_delaySpinEdit
            // 
            this.m_delaySpinEdit.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_delaySpinEdit.Location = new System.Drawing.Point(159, 324);
            this.m_delaySpinEdit.Maximum = new decimal(new int[] {
            65536,
            0,
            0,
            0});
            this.m_delaySpinEdit.Name = "m_delaySpinEdit";
            this.m_delaySpinEdit.Size = new System.Drawing.Size(65, 20);
            this.m_delaySpinEdit.TabIndex = 21;
            this.m_delaySpinEdit.Tag = "Delay entre gravação e leitura do relógio (ms)";
            this.m_delaySpinEdit.Value = new decimal(new int[] {
            250,
            0,
            0,
            0});
            // 
            // fmDateTime
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Controls.Add(this.m_delaySpinEdit);
            this.Controls.Add(this.m_buttonTest);
            this.Controls.Add(this.m_legacyCheckBox);
            this.Controls.Add(this.groupBox1);
            this.Controls.Add(this.m_readClockBtn);
            this.Controls.Add(this.m_dateTimeToDateTimeUnixBtn);
            this.Controls.Add(this.m_dateTimeTextBox);
            this.Controls.Add(this.m_dateTimeUnixTextBox);
            this.Controls.Add(this.m_dateTimeUnixToDateTimeBtn);
            this.Name = "fmDateTime";
            this.Text = "Data e hora";
            this.Controls.SetChildIndex(this.m_dateTimeUnixToDateTimeBtn, 0);
            this.Controls.SetChildIndex(this.m_dateTimeUnixTextBox, 0);
            this.Controls.SetChildIndex(this.m_dateTimeTextBox, 0);
            this.Controls.SetChildIndex(this.m_progressBar, 0);
            this.Controls.SetChildIndex(this.m_progressLabel, 0);
            this.Controls.SetChildIndex(this.m_OkBtn, 0);
            this.Controls.SetChildIndex(this.m_autoScrollCheckBox, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.Controls.SetChildIndex(this.m_dateTimeToDateTimeUnixBtn, 0);
            this.Controls.SetChildIndex(this.m_readClockBtn, 0);
            this.Controls.SetChildIndex(this.groupBox1, 0);
            this.Controls.SetChildIndex(this.m_legacyCheckBox, 0);
            this.Controls.SetChildIndex(this.m_buttonTest, 0);
            this.Controls.SetChildIndex(this.m_delaySpinEdit, 0);
            this.groupBox2.ResumeLayout(false);
            this.groupBox1.ResumeLayout(false);
            this.groupBox1.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_delaySpinEdit)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
    }
}
