/*
 * Runs one of two Guardus GSM test jobs and shows device traffic in the log. When started from the
 * OK button, Run hosts a TCP endpoint on the chosen port and receives protocol callbacks through
 * the two listener interfaces this form implements. Those callbacks write identifiers and events
 * to the log and update the ID label and battery bar. From any other button, it asks for a file
 * and decodes the files in that file's folder as streams of GSM datagrams, starting at the offset
 * each file names. UI updates from other threads are routed back through Invoke.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;

using System.Windows.Forms;
using Priteren.Common;
using Priteren.Downloadi;
using Priteren.Protocol.Hardware.GuardusGsm;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Communication.TCPIP;


namespace GuardusTools
{
    using Constants = Priteren.Common.Constants;
    using Structs = Priteren.Common.Structs;
    public class fmT9TestGprs : fmWorker, GuardusGsmProtocolHandle.IListener, GuardusGsmProtocol.IListener
    {
        #region Windows Form Designer generated code
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        #endregion

        protected delegate void SetStringDelegate(string value);
        protected delegate void SetIntDelegate(int value);
        protected delegate string GetStringDelegate();


        /// <summary>
        /// Port the server listens on; the designer limits it to 0–65535 and starts it at 5120.
        /// </summary>
        private System.Windows.Forms.NumericUpDown m_tcpPort;
        private System.Windows.Forms.Label m_labelGuardusId;
        private CustomComponents.ProgressBarEx m_batteryBar;
        private System.Windows.Forms.Label label2;
        private System.Windows.Forms.Button button1;

        /// <summary>
        /// Listener callbacks and Run may arrive off the UI thread; InvokeRequired sends the call
        /// through Invoke so the label is only set on the UI thread.
        /// </summary>
        protected void SetGuardusLabel(string value)
        {
            if (InvokeRequired)
                Invoke(new SetStringDelegate(SetGuardusLabel), new object[] { value });
            else
                m_labelGuardusId.Text = value;
        }

        protected void SetBatteryValue(int value)
        {
            if (InvokeRequired)
                Invoke(new SetIntDelegate(SetBatteryValue), new object[] { value });
            else
            {
                // Clamps to 0–100 before assigning, e.g. a charge of 130 becomes 100.
                value = Math.Max(0, Math.Min(100, value));
                m_batteryBar.Value = value;
            }
        }
        /// <summary>
        /// Shows the dialog on the UI thread and hands the chosen path back across Invoke; the
        /// result is null when the user cancels.
        /// </summary>
        protected string OpenFileDialog()
        {
            string fn = null;

            if (InvokeRequired)
                fn = (string)Invoke(new GetStringDelegate(OpenFileDialog));
            else
            {
                OpenFileDialog fd = new OpenFileDialog();
                if (fd.ShowDialog(this) == DialogResult.OK)
                    fn = fd.FileName;
            }

            return fn;
        }

        public fmT9TestGprs()
            : base()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The client is given this form as its listener, so protocol callbacks land in the
        /// interface methods below. Meanwhile this thread checks the cancel flag once a second and
        /// closes the client once it is set.
        /// </summary>
        protected void RunServer()
        {
            CDownloadGuardusGsm client = new CDownloadGuardusGsm(this);
            client.Open((int)m_tcpPort.Value, null);

            while (!m_canceled)
                System.Threading.Thread.Sleep(1000);

            client.Close();
        }

        /// <summary>
        /// Reads text lines until one starts with "Offset=" and returns the number after it, e.g.
        /// "Offset=512" gives 512. It returns -1 when the stream ends, or cancel is set, before
        /// such a line. A malformed number makes Int32.Parse throw to the caller.
        /// </summary>
        protected int FindOffset(Stream fs)
        {
            int offset = -1;

            StreamReader sr = new StreamReader(fs);

            while (!m_canceled)
            {
                string line = sr.ReadLine();
                if (line == null)
                    break;
                if (line.StartsWith("Offset="))
                {
                    offset = Int32.Parse(line.Substring(7));
                    break;
                }
            }

            return offset;
        }

        protected void RunFileCheck()
        {
            try
            {
                LogClear(this, EventArgs.Empty);

                // A cancelled dialog gives null, and Directory.GetFiles throws on a null path, so
                // the catch below only logs the error.
                string[] filenames = Directory.GetFiles(Path.GetDirectoryName(OpenFileDialog()));

                foreach (string filename in filenames)
                {
                    FileStream fs = new FileStream(filename, FileMode.Open, FileAccess.Read);

                    int offset = FindOffset(fs);

                    // Only a positive offset moves the stream; datagrams are then read back to
                    // back until the position reaches the length.
                    if (offset > 0)
                        fs.Seek(offset, SeekOrigin.Begin);

                    List<GuardusGsmDatagram> datagramList = new List<GuardusGsmDatagram>();

                    while (fs.Position < fs.Length)
                    {

                        GuardusGsmDatagram datagram = new GuardusGsmDatagram();
                        datagram.ReadFrom(fs, 1000);
                        datagramList.Add(datagram);

                        // The logged sizes are the data length less 16 and twice that, e.g. a
                        // DataLength of 48 shows "(32 (x2: 64))".
                        LogWrite(string.Format(datagram.ToString() + " ({0} (x2: {1}))", datagram.DataLength - 16, (datagram.DataLength - 16) * 2));
                        LogWrite(CArray.ToStringTable(datagram.Data, 0, datagram.DataLength));
                    }

                    fs.Close();
                }
            }
            catch (Exception e)
            {
                // Any error ends the whole scan, including files not yet read.
                LogWrite(e.Message);
            }
        }
        protected override void Run()
        {
            Started();

            // The OK button starts the TCP server; any other value of m_buttonPressed runs the
            // file scan.
            if (m_buttonPressed == m_OkBtn)
            {
                RunServer();
            }
            else
            {
                RunFileCheck();
            }

            Finished();
        }
        #region IListener Members

        void GuardusGsmProtocolHandle.IListener.OnStart(Object sender, Object args)
        {
            try
            {
                // The remote address is read through the handle's client socket. If sender is not
                // that handle type or the socket is unavailable, the exception is swallowed and
                // the label keeps its old text.
                string addr = ((CTCPIPCommunication)((GuardusGsmProtocolHandle)sender).Client).Socket.RemoteEndPoint.ToString();
                SetGuardusLabel(string.Format("Conectado com {0}", addr));
            }
            catch (Exception)
            {

            }
        }

        void GuardusGsmProtocolHandle.IListener.OnDisconected(Object sender, Object args)
        {
            try
            {
                string addr = ((CTCPIPCommunication)((GuardusGsmProtocolHandle)sender).Client).Socket.RemoteEndPoint.ToString();
                SetGuardusLabel(string.Format("Desconectado de {0}", addr));
            }
            catch (Exception)
            {

            }
        }

        void GuardusGsmProtocol.IListener.OnReceivedGuardusId(Object sender, byte model, byte hardware, byte[] id)
        {
            Structs._GuardusId guardusId = new Structs._GuardusId();
            guardusId.Model = (Constants._GuardusType)model;
            guardusId.HardwareVersion = hardware;
            guardusId.SerialNumber = (Structs._IdentifierCode)id;
            // The checksum is computed from the fields just set, before ToString formats the ID
            // for the label.
            guardusId.CRC8 = guardusId.ProcessCRC();

            LogWrite("");
            SetGuardusLabel(string.Format("Conectado {0}", guardusId.ToString()));
        }

        void GuardusGsmProtocol.IListener.OnReceivedIdentifier(Object sender, UInt32 dateTime, byte[] id)
        {
            // The device time is a Unix timestamp, turned into a DateTime before formatting.
            DateTime d = CDateTime.UnixTimeToDateTime(dateTime);
            Structs._IdentifierCode code = (Structs._IdentifierCode)id;

            LogWrite(string.Format("{0}   : {1}", d.ToString("dd/MM/yyyy, HH:mm:ss"), code.ToString('F')));
        }

        void GuardusGsmProtocol.IListener.OnReceivedRcaEvent(Object sender, byte type, byte subtype, UInt32 dateTime, byte crc)
        {
            DateTime d = CDateTime.UnixTimeToDateTime(dateTime);
            string rec = CUtil.GetEnumValueDescription((Constants._RecordTypes)type);

            // The subtype is shown as two hex digits, e.g. 10 prints as "0A".
            LogWrite(string.Format("{0}   : {1}({2})", d.ToString("dd/MM/yyyy, HH:mm:ss"), rec, subtype.ToString("X2")));
        }

        void GuardusGsmProtocol.IListener.OnReceivedBatteryCharge(Object sender, byte charge)
        {
            SetBatteryValue(charge);
        }

        void GuardusGsmProtocol.IListener.OnReceiveEvent(Object sender, Int32 code, UInt32 dateTime, string reference, byte[] picture)
        {
            DateTime d = CDateTime.UnixTimeToDateTime(dateTime);
            // The reference is appended in brackets only when present.
            if (reference != null)
                LogWrite(string.Format("{0}   : Evento {1} [{2}]", d.ToString("dd/MM/yyyy, HH:mm:ss"), code.ToString(), reference));
            else
                LogWrite(string.Format("{0}   : Evento {1}", d.ToString("dd/MM/yyyy, HH:mm:ss"), code.ToString()));
        }


        void GuardusGsmProtocol.IListener.OnUnknownCommand(Object sender, GuardusGsmDatagram datagram)
        {
            LogWrite(string.Format("Unknown Command: [{0}]", datagram.ToString()));
        }

        void GuardusGsmProtocol.IListener.OnReceived(Object sender, GuardusGsmDatagram datagram)
        {
        }

        void GuardusGsmProtocol.IListener.OnDisconnect(Object sender)
        {
        }

        void GuardusGsmProtocol.IListener.OnInvert(Object sender)
        {
        }

        void GuardusGsmProtocol.IListener.OnAppVersion(Object sender, Int32 appVersionCode, String appVersionName)
        {
        }

        public void OnReceiveGuardusData(Object sender, Byte[] serial, Byte[] data)
        {
        }

        #endregion
        #region UI events

        /// <summary>
        /// Reuses the inherited OK-button handler with button1 as sender, so button1 starts a run
        /// the same way.
        /// </summary>
        private void button1_Click(object sender, EventArgs e)
        {
            OkBtn_Click(sender, e);
        }
        #endregion
        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Hides the inherited progress bar and label, and adds the port field, ID label, battery
        /// bar and button1.
        /// </summary>
        private void InitializeComponent()
        {
            this.m_tcpPort = new System.Windows.Forms.NumericUpDown();
            this.m_labelGuardusId = new System.Windows.Forms.Label();
            this.m_batteryBar = new CustomComponents.ProgressBarEx();
            this.label2 = new System.Windows.Forms.Label();
            this.button1 = new System.Windows.Forms.Button();
            System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
            this.groupBox2.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.m_tcpPort)).BeginInit();
            this.SuspendLayout();
            // 
            // m_progressBar
            // 
            this.m_progressBar.Location = new System.Drawing.Point(437, 9);
            this.m_progressBar.Size = new System.Drawing.Size(10, 10);
            this.m_progressBar.Visible = false;
            // 
            // m_logListView
            // 
            this.m_logListView.Font = new System.Drawing.Font("Liberation Mono", 8.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            // 
            // m_progressLabel
            // 
            this.m_progressLabel.Location = new System.Drawing.Point(421, 22);
            this.m_progressLabel.Visible = false;
            // 
            // label1
            // 
            label1.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(98, 320);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(35, 13);
            label1.TabIndex = 12;
            label1.Text = "Porta:";
            // 
            // m_tcpPort
            // 
            this.m_tcpPort.Anchor = ((System.Windows.Forms.AnchorStyles)(System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right));
            this.m_tcpPort.Location = new System.Drawing.Point(139, 318);
            this.m_tcpPort.Maximum = new decimal(new int[] {
            65535,
            0,
            0,
            0});
            this.m_tcpPort.Name = "m_tcpPort";
            this.m_tcpPort.Size = new System.Drawing.Size(81, 20);
            this.m_tcpPort.TabIndex = 13;
            this.m_tcpPort.Value = new decimal(new int[] {
            5120,
            0,
            0,
            0});
            // 
            // m_labelGuardusId
            // 
            this.m_labelGuardusId.AutoSize = true;
            this.m_labelGuardusId.Location = new System.Drawing.Point(12, 9);
            this.m_labelGuardusId.Name = "m_labelGuardusId";
            this.m_labelGuardusId.Size = new System.Drawing.Size(56, 13);
            this.m_labelGuardusId.TabIndex = 14;
            this.m_labelGuardusId.Text = "Guardus : ";
            // 
            // m_batteryBar
            // 
            this.m_batteryBar.Color1 = System.Drawing.Color.Red;
            this.m_batteryBar.Color2 = System.Drawing.Color.Green;
            this.m_batteryBar.Location = new System.Drawing.Point(64, 32);
            this.m_batteryBar.Name = "m_batteryBar";
            this.m_batteryBar.PrintValue = true;
            this.m_batteryBar.Size = new System.Drawing.Size(162, 16);
            this.m_batteryBar.TabIndex = 15;
            // 
            // label2
            // 
            this.label2.AutoSize = true;
            this.label2.Location = new System.Drawing.Point(12, 32);
            this.label2.Name = "label2";
            this.label2.Size = new System.Drawing.Size(46, 13);
            this.label2.TabIndex = 16;
            this.label2.Text = "Bateria: ";
            // 
            // button1
            // 
            this.button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.button1.Location = new System.Drawing.Point(311, 315);
            this.button1.Name = "button1";
            this.button1.Size = new System.Drawing.Size(75, 23);
            this.button1.TabIndex = 17;
            this.button1.Text = "button1";
            this.button1.UseVisualStyleBackColor = true;
            this.button1.Click += new System.EventHandler(this.button1_Click);
            // 
            // fmT9TestGprs
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Controls.Add(this.button1);
            this.Controls.Add(label1);
            this.Controls.Add(this.m_tcpPort);
            this.Controls.Add(this.m_labelGuardusId);
            this.Controls.Add(this.label2);
            this.Controls.Add(this.m_batteryBar);
            this.Name = "fmT9TestGprs";
            this.Text = "fmT9TestGprs";
            this.Controls.SetChildIndex(this.m_batteryBar, 0);
            this.Controls.SetChildIndex(this.label2, 0);
            this.Controls.SetChildIndex(this.m_progressLabel, 0);
            this.Controls.SetChildIndex(this.m_labelGuardusId, 0);
            this.Controls.SetChildIndex(this.m_progressBar, 0);
            this.Controls.SetChildIndex(this.m_tcpPort, 0);
            this.Controls.SetChildIndex(label1, 0);
            this.Controls.SetChildIndex(this.m_OkBtn, 0);
            this.Controls.SetChildIndex(this.m_autoScrollCheckBox, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.Controls.SetChildIndex(this.button1, 0);
            this.groupBox2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.m_tcpPort)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
