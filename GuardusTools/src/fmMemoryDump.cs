/*
 * Reads the 0x8000-byte data memory of a Guardus device through the download interface, saves it
 * as a .dmp file and can open it decoded as HTML. Run retries the handshake and the read until one
 * succeeds or the job is canceled, then resets the device. MemoryDump performs the single read and
 * reports progress through the protocol notifier. ShowDump moves itself onto the form's thread
 * before showing the decoded dump. The auto-open checkbox is persisted in application settings.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Text;
using System.Threading;
using System.Windows.Forms;

using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Downloadi;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;

namespace GuardusTools
{
	#region fmMemoryDump

	public class fmMemoryDump : fmWorker
	{
		#region Objetos do Form

		private System.ComponentModel.IContainer components;
		protected CheckBox m_decoderAutoOpen;
		protected CheckBox m_forceG3Protocol;

		#endregion

		#region Criar o Form

		public fmMemoryDump() : this(null) 
		{ 
		}
		public fmMemoryDump(IDownloadi download) : base(download)
		{
			InitializeComponent();

			// InitializeComponent has already attached DecoderAutoOpenCheckedChanged, so this
			// assignment writes the same value back to settings if it changes the box.
			m_decoderAutoOpen.Checked = Properties.Settings.Default.DecoderAutoOpen;
		}

		#endregion

		#region Funcões basicas

		/// <summary>
		/// Returns false with a null buffer on any exception; on a protocol failure it returns
		/// TPRead's false.
		/// </summary>
		protected bool MemoryDump(out byte[] dataBuffer, IGuardusAppProtocol protocol)
		{
			try
			{
				protocol.SetNotify(OnProgressNotify);

				dataBuffer = new byte[0x8000];

				_InterfaceId interfaceId = new _InterfaceId();
				m_downloadi.GetInterfaceId(ref interfaceId, 1000);//IDENTIFY_COMMAND_TIMEOUT
				
				_ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
				info.DownloadInterfaceCode = interfaceId.HardwareId;
				info.Port = m_downloadi.GetCommPort();
					
				// Integer division, e.g. a 256-byte maximum packet gives 128 steps.
				info.TotalSteps = 0x8000 / protocol.MaxDataLenToReceive;
				info.Status = _CommStatus.Receiving;

				info.ElapseTime = TimeSpan.Zero;

				// 0x8000 fits in ushort (maximum 65535), so the cast keeps the full length.
				return protocol.TPRead(protocol.GetDataMemoryAddr(), ref dataBuffer, 0, (ushort)dataBuffer.Length, 1000, ref info);
			}
			catch
			{
				dataBuffer = null;
				return false;
			}
		}

		private delegate void ShowDumpDelegate(object sender, string url);
		/// <summary>
		/// Safe to call from any thread: a call off the form's thread is re-invoked synchronously
		/// on it.
		/// </summary>
		protected void ShowDump(object sender, string fileName)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new ShowDumpDelegate(ShowDump), new object[] { sender, fileName });
				return;
			}

			try
			{
				fmShowHtml html = new fmShowHtml();
				html.Show(this, CDecoder.DecodeDump(fileName));
			}
			catch
			{
				MessageBox.Show("Erro decodificando o arquivo: " + fileName);
			}
		}

		#endregion

		#region Operacoes usuario

		protected override void Run()
		{
			IGuardusAppProtocol protocol;
			Byte[] dataBuffer = null;
			
			Started();
			
			try
			{
				_GuardusId guardusId = new _GuardusId();

				// dataBuffer is null on every exit except a successful read, so canceling skips
				// the file.
				while (!m_canceled)
				{
					LogWrite("Tentando handShake");
					if (!m_downloadi.ProcessCommunication.ProcessHandshake())
					{
						LogUpdateLast("HandShake falhou");

						// Waits one second between handshake attempts.
						Thread.Sleep(1000);

						continue;
					}
					LogUpdateLast("HandShake OK");

					// With the forced G3 option the ID read is skipped, so guardusId keeps its
					// initial value and names the file from that.
					if (m_forceG3Protocol.Checked)
					{
						protocol = new CGuardusGProtocol(m_downloadi);
					}
					else
					{
						protocol = m_downloadi.GetGuardusAppProtocol();

						protocol.TPSignaling(true, _GxNotes.Beep, _GxNotes.Beep.Length, 3000);

						if (protocol.TPReadGuardusId(ref guardusId, 1000))
						{
							LogWrite(String.Format("Guardus: {0}", guardusId.SerialNumber.ToString('F')));
						}
						else
						{
							LogWrite("Guardus não identificado.");
						}
					}

					LogWrite("Lendo memória do Guardus.");
					LogWrite("");

					// Restarted on every attempt, so the elapsed time covers only the last one.
					TimeCounterStart();

					if (MemoryDump(out dataBuffer, protocol))
					{
						protocol.TPReset(_GxResetFlags.Reset, 1000);
						break;
					}

					dataBuffer = null;
					LogUpdateLast("Erro lendo memória do Guardus");
				}//while (!m_canceled)

				TimeCounterStop();

				//mostra o dump lido.
				if (dataBuffer != null)
				{
					//grava o arquivo.
					if (!Directory.Exists(Properties.Settings.Default.PathToDumpFiles))
						Directory.CreateDirectory(Properties.Settings.Default.PathToDumpFiles);
                    
					string tempFileName = Path.Combine(Properties.Settings.Default.PathToDumpFiles, guardusId.SerialNumber.ToString()) + ".dmp";
					
					// File.Create truncates an existing file, so a new dump of the same serial
					// replaces the old one.
					FileStream file = File.Create(tempFileName);
					file.Write(dataBuffer, 0, dataBuffer.Length);
					file.Close();
					
					LogWrite(tempFileName);

					if (m_decoderAutoOpen.Checked)
					{
						ShowDump(this, tempFileName);
					}
				}
			}//try
			catch (Exception e)
			{
				LogWrite(e.Message);
			}

			// Reached after success, cancel or a logged exception alike.
			Finished();

		}//Run()		
		
		#endregion
		
		#region Eventos do Form

		private void DecoderAutoOpenCheckedChanged(object sender, EventArgs e)
		{
			// Stores the choice so the next instance of the form starts with it.
			Properties.Settings.Default.DecoderAutoOpen = m_decoderAutoOpen.Checked;
		}

		#endregion

		#region Code gerado pelo Visual Studio.NET

		protected override void Dispose(bool disposing)
		{
			if (disposing && (components != null) )
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// Resizes and moves the inherited controls, adds both checkboxes, then sets each of the
		/// listed controls to child index 0 in turn, so the last one set ends up in front.
		/// </summary>
		private void InitializeComponent()
		{
            this.m_decoderAutoOpen = new System.Windows.Forms.CheckBox();
            this.m_forceG3Protocol = new System.Windows.Forms.CheckBox();
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Location = new System.Drawing.Point(392, 322);
            // 
            // m_autoScrollCheckBox
            // 
            this.m_autoScrollCheckBox.Location = new System.Drawing.Point(15, 326);
            // 
            // m_logListView
            // 
            this.m_logListView.Size = new System.Drawing.Size(454, 243);
            // 
            // m_progressLabel
            // 
            this.m_progressLabel.Size = new System.Drawing.Size(55, 13);
            this.m_progressLabel.Text = "Download";
            // 
            // groupBox2
            // 
            this.groupBox2.Size = new System.Drawing.Size(460, 262);
            // 
            // m_decoderAutoOpen
            // 
            this.m_decoderAutoOpen.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_decoderAutoOpen.AutoSize = true;
            this.m_decoderAutoOpen.Checked = true;
            this.m_decoderAutoOpen.CheckState = System.Windows.Forms.CheckState.Checked;
            this.m_decoderAutoOpen.Location = new System.Drawing.Point(98, 326);
            this.m_decoderAutoOpen.Name = "m_decoderAutoOpen";
            this.m_decoderAutoOpen.Size = new System.Drawing.Size(114, 17);
            this.m_decoderAutoOpen.TabIndex = 12;
            this.m_decoderAutoOpen.Text = "Abrir com Decoder";
            this.m_decoderAutoOpen.UseVisualStyleBackColor = true;
            this.m_decoderAutoOpen.CheckedChanged += new System.EventHandler(this.DecoderAutoOpenCheckedChanged);
            // 
            // m_forceG3Protocol
            // 
            this.m_forceG3Protocol.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left)));
            this.m_forceG3Protocol.AutoSize = true;
            this.m_forceG3Protocol.Location = new System.Drawing.Point(218, 326);
            this.m_forceG3Protocol.Name = "m_forceG3Protocol";
            this.m_forceG3Protocol.Size = new System.Drawing.Size(117, 17);
            this.m_forceG3Protocol.TabIndex = 13;
            this.m_forceG3Protocol.Text = "forçar protocolo G3";
            this.m_forceG3Protocol.UseVisualStyleBackColor = true;
            // 
            // fmMemoryDump
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Controls.Add(this.m_decoderAutoOpen);
            this.Controls.Add(this.m_forceG3Protocol);
            this.Name = "fmMemoryDump";
            this.Text = "Dump de memória";
            this.Controls.SetChildIndex(this.m_forceG3Protocol, 0);
            this.Controls.SetChildIndex(this.m_decoderAutoOpen, 0);
            this.Controls.SetChildIndex(this.m_progressBar, 0);
            this.Controls.SetChildIndex(this.m_progressLabel, 0);
            this.Controls.SetChildIndex(this.m_OkBtn, 0);
            this.Controls.SetChildIndex(this.m_autoScrollCheckBox, 0);
            this.Controls.SetChildIndex(this.groupBox2, 0);
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

	}//fmMemoryDump

	#endregion

}//GuardusTools
