/*
 * Reads or writes a block of device memory through the download interface, using the address,
 * length and hex bytes typed into the form. Run picks the operation from the button that was
 * pressed and the "Monitor Gx" box: reads go through either the monitor protocol or the
 * application protocol, and writes go through the application protocol. Each operation loops: it
 * handshakes, pauses one second and retries on failure, then transfers, resets the device and
 * stops, until it succeeds or m_canceled is set. Read bytes are logged as text. An embedded font
 * is copied into unmanaged memory for the log view and released in Dispose.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Downloadi;
using Priteren.Protocol;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Communication;

namespace GuardusTools
{
    /// <summary>
    /// Uses fmWorker members not declared here: m_downloadi, m_canceled, m_buttonPressed, the log
    /// and time-counter helpers, and the log view, OK button and group box laid out below.
    /// </summary>
    public class fmMemory : fmWorker
    {
        /// <summary>
        /// Chains to the main constructor with no download interface.
        /// </summary>
        public fmMemory()
            : this(null)
        {
        }

        /// <summary>
        /// Holds the one font loaded from resources; its memory is the block at m_fontData, so the
        /// collection is disposed before that block is freed.
        /// </summary>
        private System.Drawing.Text.PrivateFontCollection m_privateFontCollection = new System.Drawing.Text.PrivateFontCollection();
        /// <summary>
        /// Unmanaged copy of the font bytes, owned by this form; IntPtr.Zero means there is nothing
        /// left to free in Dispose.
        /// </summary>
        private IntPtr m_fontData = IntPtr.Zero;
        public fmMemory(IDownloadi download)
            : base(download)
        {
            // InitializeComponent must run first because SetCustomFont assigns the font to
            // m_logListView, and InitCustomFont must precede SetCustomFont so Families[0] exists.
            InitializeComponent();

            InitCustomFont();
            SetCustomFont();
        }

        private void InitCustomFont()
        {
            // Reads the whole "lucon" resource into a byte array before copying it to unmanaged
            // memory.
            System.IO.Stream fontStream = new System.IO.MemoryStream(GuardusTools.Properties.Resources.lucon);
            byte[] fontdata = new byte[fontStream.Length];
            fontStream.Read(fontdata, 0, (int)fontStream.Length);
            // AddMemoryFont takes a raw pointer that must stay valid while the collection uses the
            // font, so the bytes go to CoTaskMem that lives until Dispose rather than to a managed
            // array that could move.
            m_fontData = Marshal.AllocCoTaskMem(fontdata.Length);
            Marshal.Copy(fontdata, 0, m_fontData, fontdata.Length);
            m_privateFontCollection.AddMemoryFont(m_fontData, fontdata.Length);
            fontStream.Close();
        }

        private void SetCustomFont()
        {
            // Families[0] is the only family, since InitCustomFont adds a single font; the log
            // view gets it at 8 points.
            Font font = new Font(m_privateFontCollection.Families[0].Name, 8, FontStyle.Regular);
            m_logListView.Font = font;
        }

        /// <summary>
        /// Tries the TEST_BLOCK_MON handshake first and falls back to DATA_PROTECTED, each with a
        /// 1000 timeout; returns true if either succeeds, and the log line is updated with the
        /// outcome.
        /// </summary>
        protected bool MonHandshake()
        {
            LogWrite("Tentando handShake");
            bool ret = m_downloadi.TPHandshake(_HandshakeMode.TEST_BLOCK_MON, 1000);
            if (!ret)
            {
                ret = m_downloadi.TPHandshake(_HandshakeMode.DATA_PROTECTED, 1000);
            }
            if (ret)
            {
                LogUpdateLast("HandShake OK");
            }
            else
            {
                LogUpdateLast("HandShake falhou");
            }
            return ret;
        }

        /// <summary>
        /// Monitor-mode read: builds a CGxFwMonProtocol over m_downloadi after each successful
        /// MonHandshake, reads the requested block, resets and logs the bytes.
        /// </summary>
        protected void MonReadMemory()
        {
            CGxFwMonProtocol protocol;
            byte[] buffer = null;

            try
            {
                // Retries handshake and read until one read succeeds or the operation is canceled.
                while (!m_canceled)
                {
                    if (!MonHandshake())
                    {
                        // Waits one second before the next handshake attempt, so a missing device
                        // is polled once per second plus the handshake timeouts.
                        Thread.Sleep(1000);
                        continue;
                    }

                    protocol = new CGxFwMonProtocol(m_downloadi);

                    LogWrite("Lendo memória do Guardus.");
                    // The fields are parsed on every attempt; bad text makes GetUIntValue throw,
                    // which ends the whole operation through the outer catch.
                    uint address = GetUIntValue(m_addressBox.Text);
                    // With the default "0x0050" this is 80 bytes; values above 0xFFFF are narrowed
                    // by the ushort cast.
                    ushort datalength = (ushort)GetUIntValue(m_dataLentghBox.Text);
                    buffer = new byte[datalength];

                    TimeCounterStart();

                    if (!protocol.TPRead(address, ref buffer, 0, datalength, 1000))
                    {
                        // Nulling the buffer means a cancel right after a failed read logs no
                        // stale data; the loop then starts over from the handshake.
                        buffer = null;
                        LogUpdateLast("Erro lendo memória do Guardus");
                        continue;
                    }

                    TimeCounterStop();

                    // The device is reset only after a successful read, just before leaving the
                    // loop.
                    protocol.TPReset(1000);
                    break;
                }

                // Also covers the exit through cancellation, where the counter was started but
                // never stopped inside the loop.
                TimeCounterStop();
                if (buffer != null)
                {
                    LogWrite(CArray.ToString(buffer, 0, buffer.Length));
                }
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Handshake for the application protocol, delegated to
        /// ProcessCommunication.ProcessHandshake, with the same log lines as MonHandshake.
        /// </summary>
        protected bool HandShake()
        {
            LogWrite("Tentando handShake");
            bool ret = m_downloadi.ProcessCommunication.ProcessHandshake();
            if (ret)
            {
                LogUpdateLast("HandShake OK");
            }
            else
            {
                LogUpdateLast("HandShake falhou");
            }

            return ret;
        }

        /// <summary>
        /// Parses space-separated hex bytes, with or without a 0x prefix: "0x01 ab 7F" becomes
        /// {0x01, 0xAB, 0x7F}. Any bad token, including the empty one produced by a doubled space
        /// or an empty box, logs the exception and returns null.
        /// </summary>
        protected byte[] GetBufferValue(string value)
        {
            try
            {
                string[] buffBytes = value.ToUpper().Split(' ');
                byte[] buffer = new byte[buffBytes.Length];

                int i = 0;
                foreach (string str in buffBytes)
                {
                    if (str.StartsWith("0X"))
                    {
                        // Replace strips every "0X" in the token, not just the leading one.
                        buffer[i++] = byte.Parse(str.Replace("0X", ""), System.Globalization.NumberStyles.HexNumber);
                    }
                    else
                    {
                        buffer[i++] = byte.Parse(str, System.Globalization.NumberStyles.HexNumber);
                    }
                }

                return buffer;
            }
            catch (System.Exception ex)
            {
                LogWrite(ex.Message);
            }

            return null;
        }

        /// <summary>
        /// Hex only with a 0x prefix: "0x0050" becomes 80, while "50" is parsed as decimal 50.
        /// Parse errors are not caught here and reach the caller's handler.
        /// </summary>
        protected uint GetUIntValue(string value)
        {
            if (value.ToUpper().StartsWith("0X"))
            {
                value = value.ToUpper().Replace("0X", "");
                return uint.Parse(value, System.Globalization.NumberStyles.HexNumber);
            }
            else
            {
                return uint.Parse(value);
            }
        }

        /// <summary>
        /// Writes dataBuffer at the typed address, offset by the protocol's data memory base; the
        /// length is the buffer size narrowed to ushort. Returns false and logs if anything throws.
        /// </summary>
        protected bool WriteMemory(byte[] dataBuffer, IGuardusAppProtocol protocol)
        {
            try
            {
                uint address = GetUIntValue(m_addressBox.Text);
                ushort dataLenght = (ushort)dataBuffer.Length;

                // Recupera o endereço da memória de dados
                protocol.SetNotify(new EventHandler(OnProgressNotify));
                // The interface id and port only fill the progress info passed to TPWrite.
                _InterfaceId interfaceId = new _InterfaceId();
                m_downloadi.GetInterfaceId(ref interfaceId, 1000);
                _ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
                info.DownloadInterfaceCode = interfaceId.HardwareId;
                info.Port = m_downloadi.GetCommPort();
                // Integer division: a 10-byte buffer with a MaxDataLenToReceive of 32 gives 0,
                // clamped to 1 step, and 80 bytes give 2.
                info.TotalSteps = Math.Max(1, dataLenght / protocol.MaxDataLenToReceive);
                info.Status = _CommStatus.COMM_STATUS_UPLOADING;
                info.ElapseTime = TimeSpan.Zero;

                return protocol.TPWrite(protocol.GetDataMemoryAddr() + address, dataBuffer, 0, dataLenght, 1000, ref info);
            }

            catch (System.Exception ex)
            {
                LogWrite(ex.Message);
                dataBuffer = null;
            }

            return false;
        }

        /// <summary>
        /// Reads the typed length from the typed address into a new buffer; dataBuffer is null
        /// whenever an exception occurs.
        /// </summary>
        protected bool ReadMemory(out byte[] dataBuffer, IGuardusAppProtocol protocol)
        {
            try
            {
                uint address = GetUIntValue(m_addressBox.Text);
                ushort dataLength = (ushort)GetUIntValue(m_dataLentghBox.Text);

                // Recupera o endereço da memória de dados
                protocol.SetNotify(new EventHandler(OnProgressNotify));
                // Allocated before the transfer so the protocol fills a buffer of exactly the
                // requested size.
                dataBuffer = new byte[dataLength];

                _InterfaceId interfaceId = new _InterfaceId();
                m_downloadi.GetInterfaceId(ref interfaceId, 1000);
                _ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
                info.DownloadInterfaceCode = interfaceId.HardwareId;
                info.Port = m_downloadi.GetCommPort();
                info.TotalSteps = Math.Max(1, dataLength / protocol.MaxDataLenToReceive);
                info.Status = _CommStatus.COMM_STATUS_DOWNLOADING;
                info.ElapseTime = TimeSpan.Zero;

                // EEPROM reads are possible only when the box is checked and the protocol is a
                // CGuardusGProtocol; otherwise the checkbox has no effect.
                if (m_eeprom_check.Checked && protocol is CGuardusGProtocol)
                {
                    // The EEPROM path uses the raw address narrowed to 16 bits, without the data
                    // memory base, and does not take the progress info.
                    return ((CGuardusGProtocol)protocol).TPReadE2P((UInt16)address, ref dataBuffer, 0, (UInt16)dataBuffer.Length, 1000);
                }
                else
                {
                    // Data memory path: address is relative to GetDataMemoryAddr.
                    return protocol.TPRead(protocol.GetDataMemoryAddr() + address, ref dataBuffer, 0, (ushort)dataBuffer.Length, 1000, ref info);
                }
            }
            catch (System.Exception ex)
            {
                LogWrite(ex.Message);
                dataBuffer = null;
                return false;
            }
        }

        /// <summary>
        /// Application-protocol read loop, structured like MonReadMemory but with ProcessHandshake
        /// and a fresh protocol obtained from m_downloadi after each handshake.
        /// </summary>
        protected void ReadMemory()
        {
            IGuardusAppProtocol protocol;
            byte[] buffer = null;

            try
            {
                while (!m_canceled)
                {
                    if (!HandShake())
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    protocol = m_downloadi.GetGuardusAppProtocol();

                    LogWrite("Lendo memória do Guardus.");

                    TimeCounterStart();
                    if (!ReadMemory(out buffer, protocol))
                    {
                        buffer = null;
                        LogUpdateLast("Erro lendo memória do Guardus");
                        continue;
                    }

                    TimeCounterStop();

                    // Leaves the device with a command reset after the read succeeds.
                    protocol.TPReset(_GxResetFlags.COMMAND_RESET, 1000);
                    break;
                }

                TimeCounterStop();
                if (buffer != null)
                {
                    LogWrite(CArray.ToString(buffer, 0, buffer.Length));
                }
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        protected void WriteMemory()
        {
            try
            {
                // The data is parsed once before any handshake; null means GetBufferValue already
                // logged the error, so nothing is sent.
                byte[] dataBuffer = GetBufferValue(m_dataBox.Text);
                if (dataBuffer == null)
                {
                    return;
                }
                IGuardusAppProtocol protocol;
                while (!m_canceled)
                {
                    if (!HandShake())
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    protocol = m_downloadi.GetGuardusAppProtocol();

                    LogWrite("Gravando dados na memória do Guardus");
                    TimeCounterStart();

                    // A failed write repeats the whole handshake and write until success or
                    // cancel.
                    if (!WriteMemory(dataBuffer, protocol))
                    {
                        LogUpdateLast("Erro gravando dados na memória do Guardus");
                        continue;
                    }

                    TimeCounterStop();

                    LogUpdateLast("Gravando dados na memória do Guardus - OK");

                    TimeCounterStop();

                    protocol.TPReset(_GxResetFlags.COMMAND_RESET, 1000);
                    break;
                }

                TimeCounterStop();
            }
            catch (Exception ex)
            {
                LogWrite(ex.Message);
            }
        }

        /// <summary>
        /// Started and Finished bracket every run, including an unknown button.
        /// </summary>
        protected override void Run()
        {
            Started();

            // Read uses the monitor protocol when "Monitor Gx" is checked; the write path always
            // uses the application protocol.
            if (m_buttonPressed.Equals(m_readBtn))
            {
                if (m_monitorCheckBox.Checked)
                {
                    MonReadMemory();
                }
                else
                {
                    ReadMemory();
                }
            }
            else if (m_buttonPressed.Equals(m_OkBtn))
            {
                WriteMemory();
            }
            else
            {
                LogWrite("Comando desconhecido");
            }

            Finished();
        }

        /// <summary>
        /// Routes the read button through the base OK handler, and Run then tells the buttons apart
        /// through m_buttonPressed.
        /// </summary>
        private void m_readBtn_Click(object sender, EventArgs e)
        {
            base.OkBtn_Click(sender, e);
        }

        #region Windows Form Designer generated code

        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
            // Font cleanup runs after base disposal; the collection is released before the memory
            // it points to, and the pointer is reset so a second Dispose skips it.
            if (disposing && m_fontData != IntPtr.Zero)
            {
                m_privateFontCollection.Dispose();
                Marshal.FreeCoTaskMem(m_fontData);
                m_fontData = IntPtr.Zero;
            }
        }

        /// <summary>
        /// Reuses the base OK button as the write button "&amp;Gravar" and adds the address,
        /// length, data, EEPROM and monitor controls; the address defaults to "0x0000" and the
        /// length to "0x0050".
        /// </summary>
        private void InitializeComponent()
        {
            this.m_addressBox = new CustomComponents.MaskedTextBox();
            this.m_dataBox = new CustomComponents.MaskedTextBox();
            this.m_readBtn = new System.Windows.Forms.Button();
            this.m_dataLentghBox = new CustomComponents.MaskedTextBox();
            this.m_eeprom_check = new System.Windows.Forms.CheckBox();
            this.m_monitorCheckBox = new System.Windows.Forms.CheckBox();
            System.Windows.Forms.Label m_dataLabel = new System.Windows.Forms.Label();
            System.Windows.Forms.Label m_addressLabel = new System.Windows.Forms.Label();
            System.Windows.Forms.Label m_dataLengthLabel = new System.Windows.Forms.Label();
            this.groupBox2.SuspendLayout();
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
            this.m_logListView.Size = new System.Drawing.Size(454, 162);
            // 
            // m_progressLabel
            // 
            this.m_progressLabel.Location = new System.Drawing.Point(7, 9);
            // 
            // groupBox2
            // 
            this.groupBox2.Location = new System.Drawing.Point(10, 135);
            this.groupBox2.Size = new System.Drawing.Size(460, 181);
            // 
            // m_dataLabel
            // 
            m_dataLabel.AutoSize = true;
            m_dataLabel.Location = new System.Drawing.Point(7, 91);
            m_dataLabel.Name = "m_dataLabel";
            m_dataLabel.Size = new System.Drawing.Size(95, 13);
            m_dataLabel.TabIndex = 12;
            m_dataLabel.Text = "Dados para gravar";
            // 
            // m_addressLabel
            // 
            m_addressLabel.AutoSize = true;
            m_addressLabel.Location = new System.Drawing.Point(7, 51);
            m_addressLabel.Name = "m_addressLabel";
            m_addressLabel.Size = new System.Drawing.Size(81, 13);
            m_addressLabel.TabIndex = 13;
            m_addressLabel.Text = "Endereço (Hex)";
            // 
            // m_dataLengthLabel
            // 
            m_dataLengthLabel.AutoSize = true;
            m_dataLengthLabel.Location = new System.Drawing.Point(121, 51);
            m_dataLengthLabel.Name = "m_dataLengthLabel";
            m_dataLengthLabel.Size = new System.Drawing.Size(96, 13);
            m_dataLengthLabel.TabIndex = 20;
            m_dataLengthLabel.Text = "Tamanho do bloco";
            // 
            // m_addressBox
            // 
            this.m_addressBox.CanNotBeEmpty = false;
            this.m_addressBox.Location = new System.Drawing.Point(10, 68);
            this.m_addressBox.Masked = default(CustomComponents.MaskedTextBox.Mask);
            this.m_addressBox.MaxLength = 0;
            this.m_addressBox.Name = "m_addressBox";
            this.m_addressBox.Size = new System.Drawing.Size(108, 20);
            this.m_addressBox.TabIndex = 16;
            this.m_addressBox.Text = "0x0000";
            // 
            // m_dataBox
            // 
            this.m_dataBox.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.m_dataBox.CanNotBeEmpty = false;
            this.m_dataBox.Location = new System.Drawing.Point(10, 109);
            this.m_dataBox.Masked = default(CustomComponents.MaskedTextBox.Mask);
            this.m_dataBox.Name = "m_dataBox";
            this.m_dataBox.Size = new System.Drawing.Size(460, 20);
            this.m_dataBox.TabIndex = 17;
            // 
            // m_ReadBtn
            // 
            this.m_readBtn.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.m_readBtn.Location = new System.Drawing.Point(311, 322);
            this.m_readBtn.Name = "m_readBtn";
            this.m_readBtn.Size = new System.Drawing.Size(75, 23);
            this.m_readBtn.TabIndex = 18;
            this.m_readBtn.Text = "&Ler";
            this.m_readBtn.UseVisualStyleBackColor = true;
            this.m_readBtn.Click += new System.EventHandler(this.m_readBtn_Click);
            // 
            // m_dataLentghBox
            // 
            this.m_dataLentghBox.CanNotBeEmpty = false;
            this.m_dataLentghBox.Location = new System.Drawing.Point(124, 68);
            this.m_dataLentghBox.Masked = default(CustomComponents.MaskedTextBox.Mask);
            this.m_dataLentghBox.Name = "m_dataLentghBox";
            this.m_dataLentghBox.Size = new System.Drawing.Size(108, 20);
            this.m_dataLentghBox.TabIndex = 21;
            this.m_dataLentghBox.Text = "0x0050";
            // 
            // m_eeprom_check
            // 
            this.m_eeprom_check.AutoSize = true;
            this.m_eeprom_check.Location = new System.Drawing.Point(238, 70);
            this.m_eeprom_check.Name = "m_eeprom_check";
            this.m_eeprom_check.Size = new System.Drawing.Size(72, 17);
            this.m_eeprom_check.TabIndex = 22;
            this.m_eeprom_check.Text = "EEPROM";
            this.m_eeprom_check.UseVisualStyleBackColor = true;
            // 
            // m_monitorCheckBox
            // 
            this.m_monitorCheckBox.AutoSize = true;
            this.m_monitorCheckBox.Location = new System.Drawing.Point(316, 70);
            this.m_monitorCheckBox.Name = "m_monitorCheckBox";
            this.m_monitorCheckBox.Size = new System.Drawing.Size(77, 17);
            this.m_monitorCheckBox.TabIndex = 23;
            this.m_monitorCheckBox.Text = "Monitor Gx";
            this.m_monitorCheckBox.UseVisualStyleBackColor = true;
            // 
            // fmMemory
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Controls.Add(this.m_monitorCheckBox);
            this.Controls.Add(this.m_eeprom_check);
            this.Controls.Add(this.m_dataLentghBox);
            this.Controls.Add(this.m_addressBox);
            this.Controls.Add(this.m_dataBox);
            this.Controls.Add(m_dataLabel);
            this.Controls.Add(this.m_readBtn);
            this.Controls.Add(m_addressLabel);
            this.Controls.Add(m_dataLengthLabel);
            this.Name = "fmMemory";
            this.Text = "Memória";
            this.Controls.SetChildIndex(m_dataLengthLabel, 0);
            this.Controls.SetChildIndex(m_addressLabel, 0);
            this.Controls.SetChildIndex(this.m_readBtn, 0);
            this.Controls.SetChildIndex(m_dataLabel, 0);
            this.Controls.SetChildIndex(this.m_progressLabel, 0);
            this.Controls.SetChildIndex(this.m_dataBox, 0);
            this.Controls.SetChildIndex(this.m_addressBox, 0);
            this.Controls.SetChildIndex(this.m_progressBar, 0);
            this.Controls.SetChildIndex(this.m_OkBtn, 0);
            this.Controls.SetChildIndex(this.m_autoScrollCheckBox, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.Controls.SetChildIndex(this.m_dataLentghBox, 0);
            this.Controls.SetChildIndex(this.m_eeprom_check, 0);
            this.Controls.SetChildIndex(this.m_monitorCheckBox, 0);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        /// <summary>
        /// Parsed by GetUIntValue as the start address for every read and write.
        /// </summary>
        private CustomComponents.MaskedTextBox m_addressBox;
        private CustomComponents.MaskedTextBox m_dataBox;
        private System.Windows.Forms.Button m_readBtn;
        /// <summary>
        /// Parsed by GetUIntValue as the block length for reads; writes use the number of bytes
        /// typed instead.
        /// </summary>
        private CustomComponents.MaskedTextBox m_dataLentghBox;
        private System.Windows.Forms.CheckBox m_eeprom_check;
        private System.Windows.Forms.CheckBox m_monitorCheckBox;
    }
}
