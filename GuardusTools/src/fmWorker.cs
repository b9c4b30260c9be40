/*
 * Base form that runs work on a background thread and keeps the UI thread responsive. OkBtn_Click
 * starts the virtual Run on m_mainThread; a second click sets m_canceled, the shared stop flag
 * that TimeCounter's loop also reads. Started and Finished raise OnStarted and OnFinished through
 * Invoke, and the default handlers disable the other buttons, relabel the pressed button as a
 * cancel button, then restore everything. The log, clock and progress-bar helpers check
 * InvokeRequired and re-enter themselves on the UI thread when called from a worker. Closing the
 * form sets the stop flag and waits up to five seconds for Run to finish.
 */
using System;
using System.Threading;
using System.Windows.Forms;
using CustomComponents;
using Priteren.Downloadi;

namespace GuardusTools
{
    public partial class fmWorker : Form
    {
        /// <summary>
        /// Matches LogWrite(string, bool) so that overload can be re-entered on the UI thread
        /// through Invoke.
        /// </summary>
        protected delegate void SetStringToListView(string str, bool newLine);
        /// <summary>
        /// Tempo para fazer a leitura do relógio
        /// </summary>
        protected Thread m_timeCounter = null;
        /// <summary>
        /// Thread Principal.
        /// Esta thread deve executar o método Run()
        /// </summary>
        protected Thread m_mainThread;
        /// <summary>
        /// The button that started Run; while Run is active its text is replaced by the cancel
        /// label and restored from m_buttonLabel afterwards.
        /// </summary>
        protected Button m_buttonPressed = null;
        /// <summary>
        /// Componente responsável na execução da rede
        /// </summary>
        protected IDownloadi m_downloadi = null;
        /// <summary>
        /// Flag que indica que foi apertado o botão para cancelar a operação
        /// </summary>
        protected bool m_canceled = false;
        /// <summary>
        /// Read on every TimeCounter tick; false pauses the clock display without stopping the
        /// thread.
        /// </summary>
        private bool m_update_clock = true;
        /// <summary>
        /// Atualiza o relógio
        /// </summary>
        public bool UpdateClock
        {
            set
            {
                this.m_update_clock = value;
            }
            get
            {
                return this.m_update_clock;
            }
        }
        /// <summary>
        /// Obtém ou set o valor máximo para a barra de progresso.
        /// </summary>
        public int ProgressBarMaximum
        {
            get
            {
                return GetProgressBarValue(ProgressBarField.Maximum);
            }
            set
            {
                SetProgressBarValue(ProgressBarField.Maximum, value);
            }
        }
        /// <summary>
        /// Obtém ou set o valor mínimo para a barra de progresso.
        /// </summary>
        public int ProgressBarMinimum
        {
            get
            {
                return GetProgressBarValue(ProgressBarField.Minimum);
            }
            set
            {
                SetProgressBarValue(ProgressBarField.Minimum, value);
            }
        }
        /// <summary>
        /// Obtém ou set o valor atual para a barra de progresso.
        /// </summary>
        public int ProgressBarValue
        {
            get
            {
                return GetProgressBarValue(ProgressBarField.Value);
            }
            set
            {
                // Routed through SetProgressBarValue, which clamps the value to the bar's Minimum
                // and Maximum and can be called from any thread.
                SetProgressBarValue(ProgressBarField.Value, value);
            }
        }
        /// <summary>
        /// Text of m_buttonPressed saved by ProcessOnStarted and written back by ProcessOnFinished.
        /// </summary>
        protected string m_buttonLabel = "";

        private delegate int GetProgressBarDelegate(ProgressBarField field);
        /// <summary>
        /// Selects which bar property the shared get/set helpers touch, so one delegate type covers
        /// all three properties.
        /// </summary>
        private enum ProgressBarField
        {
            Maximum,
            Minimum,
            Value
        }
        private delegate void SetProgressBarDelegate(ProgressBarField field, int value);
        /// <summary>
        /// Evento que notifica início de execução.
        /// </summary>
        public event EventHandler OnStarted;
        /// <summary>
        /// Evento que notifica fim de execução
        /// </summary>
        public event EventHandler OnFinished;
        protected void LogClear(object sender, EventArgs args)
        {
            if (this.InvokeRequired)
            {
                // The re-invoked call passes null for the event args.
                this.Invoke(new EventHandler(LogClear), new object[] { sender, null });
                return;
            }
            m_logListView.Items.Clear();
        }
        /// <summary>
        /// Overwrites the last lines of the log instead of appending; TimeCounter uses this to keep
        /// rewriting the clock line.
        /// </summary>
        protected void LogUpdateLast(string msg)
        {
            LogWrite(msg, false);
        }
        protected void LogWrite(string msg)
        {
            LogWrite(msg, true);
        }
        /// <summary>
        /// Does not check InvokeRequired, so callers must already be on the UI thread, and index
        /// plus lines.Length must not exceed Items.Count.
        /// </summary>
        protected void LogWrite(string[] lines, int index)
        {
            foreach (string line in lines)
            {
                m_logListView.Items[index++].Text = line;
            }
        }
        protected void LogWrite(string msg, bool newLine)
        {
            // Any exception is swallowed, so log calls never throw back into the worker.
            try
            {
                if (this.InvokeRequired)
                {
                    this.Invoke(new SetStringToListView(LogWrite), new object[] { msg, newLine });
                    return;
                }
                // Removes '\n' and splits on '\r', so "a\r\nb" becomes the two lines "a" and "b",
                // while text without '\r' stays a single line.
                string[] lines = msg.Replace("\n", "").Split(new char[] { '\r' });
                if (newLine)
                {
                    foreach (string line in lines)
                    {
                        m_logListView.Items.Add(line);
                    }
                }
                else
                {
                    // Targets the last lines.Length items, e.g. with 10 items and 2 lines it
                    // rewrites items 8 and 9.
                    int indexStart = m_logListView.Items.Count - lines.Length;
                    foreach (string line in lines)
                    {
                        // Only positive start indexes are overwritten; with one item and a
                        // one-line message indexStart is 0, so the line is appended as a second
                        // item.
                        if (indexStart > 0)
                        {
                            m_logListView.Items[indexStart++].Text = line;
                        }
                        else
                        {
                            m_logListView.Items.Add(line);
                        }
                    }
                }
                if (this.m_autoScrollCheckBox.Checked)
                {
                    m_logListView.Items[m_logListView.Items.Count - 1].EnsureVisible();
                }
                m_logListView.Update();
            }
            catch (Exception)
            {
            }
        }
        private int GetProgressBarValue(ProgressBarField field)
        {
            int ret;
            if (this.InvokeRequired)
            {
                // Invoke returns an object, so the result is cast back; the worker blocks until
                // the UI thread has read the value.
                ret = (int)this.Invoke(new GetProgressBarDelegate(GetProgressBarValue), new object[] { field });
            }
            else
            {
                switch (field)
                {
                    case ProgressBarField.Maximum:
                        ret = m_progressBar.Maximum;
                        break;
                    case ProgressBarField.Minimum:
                        ret = m_progressBar.Minimum;
                        break;
                    case ProgressBarField.Value:
                        ret = m_progressBar.Value;
                        break;
                    default:
                        throw new Exception("Invalid field");
                }
            }
            return ret;
        }
        private void SetProgressBarValue(ProgressBarField field, int value)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new SetProgressBarDelegate(SetProgressBarValue), new object[] { field, value });
                return;
            }
            switch (field)
            {
                case ProgressBarField.Maximum:
                    m_progressBar.Maximum = value;
                    break;
                case ProgressBarField.Minimum:
                    m_progressBar.Minimum = value;
                    break;
                case ProgressBarField.Value:
                    // Clamps out-of-range values, e.g. with Maximum 100 a value of 150 sets 100,
                    // and with Minimum 0 a value of -5 sets 0.
                    if (value > m_progressBar.Maximum)
                    {
                        m_progressBar.Value = m_progressBar.Maximum;
                    }
                    else if (value < m_progressBar.Minimum)
                    {
                        m_progressBar.Value = m_progressBar.Minimum;
                    }
                    else
                    {
                        m_progressBar.Value = value;
                    }
                    break;
                default:
                    break;
            }
        }
        public fmWorker()
            : this (null)
        {
        }
        public fmWorker(IDownloadi download)
        {
            InitializeComponent();
            this.m_downloadi = download;
            // Because the handlers are virtual, overrides in derived forms run on every Started
            // and Finished call.
            OnStarted += new EventHandler(ProcessOnStarted);
            OnFinished += new EventHandler(ProcessOnFinished);
        }
        protected void Started()
        {
            if (OnStarted != null)
            {
                // Invoke runs the handlers on the UI thread and blocks the calling worker until
                // they return.
                this.Invoke(new EventHandler(OnStarted), new object[] { this, null });
            }
        }
        protected void Finished()
        {
            try
            {
                if (OnFinished != null)
                {                    
                    this.Invoke(new EventHandler(OnFinished), new object[] { this, null });
                }
                // Also cleared here, so the next OkBtn_Click starts a new run even if an override
                // of ProcessOnFinished leaves the field set.
                this.m_mainThread = null;
            }
            catch
            {
            }
        }
        /// <summary>
        /// Faz atualizar o relógio
        /// </summary>
        protected void TimeCounter()
        {
            DateTime start = DateTime.Now;
            while (!m_canceled)
            {
                System.Threading.Thread.Sleep(33);
                try
                {
                    if (UpdateClock)
                    {
                        // Elapsed time is formatted as hh:mm:ss plus fractional digits, and the
                        // first 11 characters keep hundredths, e.g. "00:01:05.12"; a shorter
                        // string throws, the catch skips that tick, and the clock refreshes about
                        // every 33 ms.
                        LogUpdateLast((DateTime.Now - start).ToString().Substring(0, 11));
                    }
                }
                catch
                {
                }
            }
        }
        protected void TimeCounterStart()
        {
            // Starts a clock thread only if none is running, so repeated calls do not create extra
            // threads.
            if (m_timeCounter == null)
            {
                m_timeCounter = new Thread(new ThreadStart(TimeCounter));
                m_timeCounter.Start();
            }
        }
        protected void TimeCounterStop()
        {
            if (m_timeCounter != null)
            {
                m_timeCounter.Abort();
            }
            // Cleared even when no thread existed, so a later TimeCounterStart always creates a
            // fresh thread.
            m_timeCounter = null;
        }
        protected virtual void ProcessOnFinished(object sender, EventArgs e)
        {
            this.m_mainThread = null;
            if (m_buttonPressed != null)
            {
                // Restores the label saved when the run started; then every control on the form,
                // not only buttons, is enabled again.
                m_buttonPressed.Text = this.m_buttonLabel;
            }
            // Habilita os controles
            foreach (Control control in this.Controls)
            {
                control.Enabled = true;
            }
        }
        protected virtual void ProcessOnStarted(object sender, EventArgs e)
        {
            if (m_buttonPressed != null)
            {
                m_buttonLabel = m_buttonPressed.Text;
            }
            // Desabilita os controles
            foreach (Control control in this.Controls)
            {
                // Every button except the pressed one is disabled, and the pressed one becomes the
                // cancel button handled by OkBtn_Click.
                if (!control.Equals(m_buttonPressed) && control is Button)
                {
                    control.Enabled = false;
                }
            }
            if (m_buttonPressed != null)
            {
                m_buttonPressed.Text = "&Cancelar";
            }
        }
        protected virtual void OnProgressNotify(object sender, EventArgs args)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new EventHandler(OnProgressNotify), new object[] { this, args });
                return;
            }
            // args must be a CNotifyArgs whose Args is an object[]; the bar is updated only when
            // its first element is a _ProcessCommunicationInfo.
            Priteren.Common.CNotifyArgs ea = (Priteren.Common.CNotifyArgs)args;
            // Atualiza o progress bar
            if (((object[])ea.Args)[0] is Priteren.Common.Structs._ProcessCommunicationInfo)
            {
                Priteren.Common.Structs._ProcessCommunicationInfo pInfo = (Priteren.Common.Structs._ProcessCommunicationInfo)((object[])ea.Args)[0];
                // Percentagem (each screen reports its progress under its own status)
                m_progressBar.Value = (int)pInfo.Percentage;
            }
        }
        /// <summary>
        /// Does nothing here; since it is virtual, a derived form's override is what m_mainThread
        /// executes.
        /// </summary>
        protected virtual void Run()
        {
        }

        protected virtual void OkBtn_Click(object sender, EventArgs e)
        {
            if (m_mainThread == null)
            {
                // A sender that is not a Button, such as a direct call with null, leaves no button
                // to relabel.
                if (sender is Button)
                {
                    m_buttonPressed = (Button)sender;
                }
                else
                {
                    m_buttonPressed = null;
                }
                m_canceled = false;
                m_mainThread = new Thread(new ThreadStart(Run));
                m_mainThread.Start();
            }
            else
            {
                // While Run is active, the click only raises the stop flag and disables the button
                // until ProcessOnFinished enables it again.
                m_canceled = true;
                ((Button)sender).Enabled = false;
            }
        }
        private void CloseBtn_Click(object sender, EventArgs e)
        {
            // Closing triggers fmWorker_FormClosed, which raises the stop flag and waits for Run.
            Close();
        }
        private void fmWorker_FormClosed(object sender, FormClosedEventArgs e)
        {
            // Termina a execução do Run
            m_canceled = true;
            // Local copy, because Finished can null the field from the worker while this handler
            // waits.
            Thread mainThread = m_mainThread;
            if (mainThread != null)
            {
                // Gives Run up to 5 seconds to finish after the cancel flag before interrupting
                // it. Messages are pumped meanwhile so its Invoke calls can complete.
                DateTime limit = DateTime.Now.AddMilliseconds(5000);
                while (!mainThread.Join(50) && DateTime.Now < limit)
                {
                    Application.DoEvents();
                }
                if (mainThread.IsAlive)
                {
                    // Interrupt only takes effect when the thread is blocked in a sleep, wait or
                    // join, or next enters one.
                    mainThread.Interrupt();
                }
            }
        }
    }
}
