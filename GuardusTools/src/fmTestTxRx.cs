/*
 * Uploads each listed dump file to the Guardus data memory, reads that memory back and compares
 * the two byte by byte, marking each file's result in the list. Run walks the list by index.
 * GetFileName and SetFileStatus reach the list through Invoke, so Run can use them from a worker
 * thread. For each file Run does a handshake and SendFile, then a handshake and the inherited
 * MemoryDump, then the compare. Both transfers register OnProgressNotify, which picks the upload
 * or download bar from the status in the notify info. The file, transfer and compare loops all
 * test m_canceled, and a cancel ends with the remaining rows marked as canceled.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

using CustomComponents;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Downloadi;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;

namespace GuardusTools
{
	#region fmTestTxRx

	public class fmTestTxRx : fmMemoryDump
	{
		#region Objetos do Form

		private System.ComponentModel.IContainer components;
		/// <summary>
		/// Driven only by notifies whose status is Sending; its Maximum and Value come from the
		/// step counts of the info that SendFile builds.
		/// </summary>
		private ProgressBarEx m_uploadProgressBar;
		private SplitContainer splitContainer1;
		/// <summary>
		/// One row per file. Column 0 holds the full path that Run opens, and column 1 holds the
		/// status. The row index is the i that Run advances.
		/// </summary>
		private CustomComponents.ListView m_filesList;
		private ColumnHeader columnHeader1;
		private ColumnHeader columnHeader2;

		#endregion

		#region Criar o Form

		public fmTestTxRx() : this(null) 
		{ 
		}
		public fmTestTxRx(IDownloadi download) : base(download)
		{
			InitializeComponent();
		}

		#endregion

		#region Funcões basicas

		/// <summary>
		/// Upload progress drives the upload bar and clears the download bar; download progress
		/// drives only the download bar.
		/// </summary>
		protected override void OnProgressNotify(object sender, EventArgs args)
		{
			if (this.InvokeRequired)
			{
				// Re-posted with this form as the sender; the original sender is not passed on.
				this.Invoke(new EventHandler(OnProgressNotify), new object[] { this, args });
				return;
			}

			// Notifies whose first argument is not a _ProcessCommunicationInfo, or whose status is
			// neither Sending nor Receiving, change nothing.
			CNotifyArgs notifyArgs = (CNotifyArgs)args;

			if (notifyArgs.Args[0] is _ProcessCommunicationInfo)
			{
				_ProcessCommunicationInfo info = (_ProcessCommunicationInfo)notifyArgs.Args[0];

				if (info.Status == _CommStatus.Sending)
				{
					m_uploadProgressBar.Maximum = info.TotalSteps;
					m_uploadProgressBar.Value = info.CurrentStep;
                    m_progressBar.Value = 0;
                    return;
                }
                if (info.Status == _CommStatus.Receiving)
                {
                    // The download bar follows Percentage, while the upload bar follows step
                    // counts, so the two bars use different scales.
                    m_progressBar.Value = (int)info.Percentage;
                    return;
                }
			}
		}

		protected delegate String GetStringFromListView(int index);
        /// <summary>
        /// Returns null for an index past the end of the list (the lookup throws and is caught),
        /// which is how Run detects the last file.
        /// </summary>
        protected string GetFileName(int index)
		{
			try
			{
				if (this.InvokeRequired)
				{
					// Control.Invoke rethrows an exception raised on the UI thread back on this
					// thread, so the out-of-range lookup lands in the catch below on either path.
					return (String)this.Invoke(new GetStringFromListView(GetFileName), new object[] { index });
				}
				return m_filesList.Items[index].Text;
			}
			catch
			{
				return null;
			}
		}

		protected delegate void SetFileStatusDelegate(String status, int index);
		/// <summary>
		/// Unlike GetFileName there is no guard, so the index must name an existing row.
		/// </summary>
		protected void SetFileStatus(String status, int index)
		{
			if (this.InvokeRequired)
			{
				this.Invoke(new SetFileStatusDelegate(SetFileStatus), new object[] { status, index });
				return;
			}
			// Column 1 is the status column added by OpenDirectory for each file.
			m_filesList.Items[index].SubItems[1].Text = status;
		}

		/// <summary>
		/// Writes the whole file to the same data memory address that MemoryDump reads from, so the
		/// later read-back covers the same region. Returns false on any exception.
		/// </summary>
		private bool SendFile(String pathFileName, IGuardusAppProtocol protocol)
		{
			try
			{
				protocol.SetNotify(OnProgressNotify);

				// FileShare.ReadWrite lets the open succeed even when another process has the file
				// open for writing.
				FileStream file = File.Open(pathFileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
				byte[] data = new byte[file.Length];
				file.Read(data, 0, data.Length);
				file.Close();

				_InterfaceId interfaceId = new _InterfaceId();
				m_downloadi.GetInterfaceId(ref interfaceId, 1000);//IDENTIFY_COMMAND_TIMEOUT
				
				_ProcessCommunicationInfo info = new _ProcessCommunicationInfo();
				info.DownloadInterfaceCode = interfaceId.HardwareId;
				info.Port = m_downloadi.GetCommPort();
					
				// Integer division drops a final partial block from the step count, e.g. 1000
				// bytes with 256-byte blocks gives 3 steps.
				info.TotalSteps = (data.Length / protocol.MaxDataLenToSend);
				info.Status = _CommStatus.Sending;

				info.ElapseTime = TimeSpan.Zero;

				// The ushort cast keeps only the low 16 bits of the file length, so a file of
				// 65536 bytes or more is sent with a wrapped length.
				return protocol.TPWrite(protocol.GetDataMemoryAddr(), data, 0, (ushort)data.Length, 3000, ref info);
			}
			catch
			{
				return false;
			}
		}
		
		#endregion
		
		#region Operacoes usuario

		/// <summary>
		/// Each file goes through the statuses Enviando, Lendo and Comparando, then ends as
		/// Diferentes, Iguais or Cancelado.
		/// </summary>
		protected override void Run()
		{
			// Index into the file list; it only advances after a file finishes comparing, so a
			// cancel marks it and all later files as canceled.
			int i = 0;
			String fileName;
			IGuardusAppProtocol protocol;
			Byte[] dataBuffer = null;
			
			Started();

			try
			{
				while (!m_canceled)
				{
					fileName = GetFileName(i);
					if (fileName == null)
						break;

					//Enviar o arquivo.
					SetFileStatus("Enviando", i);
					while (!m_canceled)
					{
						LogWrite("Tentando handShake");
						if (!m_downloadi.ProcessCommunication.ProcessHandshake())
						{
							LogUpdateLast("HandShake falhou");

							Thread.Sleep(1000);

							continue;
						}
						LogUpdateLast("HandShake OK");
						
						protocol = m_downloadi.GetGuardusAppProtocol();

						LogWrite(String.Format("Gravando {0} na memória do Guardus", Path.GetFileName(fileName)));
						LogWrite("");

						// A new timer thread is started for each attempt and aborted once the
						// attempt ends.
						Thread counter = new Thread(new ThreadStart(TimeCounter));
						counter.Start();
						
						// The timer thread must be stopped on both outcomes, otherwise it keeps
						// counting into the next step.
						if (SendFile(fileName, protocol))
						{
							protocol.TPReset(_GxResetFlags.Reset, 1000);
							counter.Abort();
							break;
						}
						counter.Abort();

						LogUpdateLast("Erro gravando arquivo no Guardus");
						// A failed upload is not retried; the loop ends and the read and compare
						// still run for this file.
						break;
					}

					//Receber o arquivo.
					SetFileStatus("Lendo", i);
					// If a cancel ends this loop before a read succeeds, dataBuffer can be null.
					// The compare loop below also tests m_canceled, so its body never runs and
					// dataBuffer is never indexed; the cancel throw follows.
					while (!m_canceled)
					{
						LogWrite("Tentando handShake");
						if (!m_downloadi.ProcessCommunication.ProcessHandshake())
						{
							LogUpdateLast("HandShake falhou");

							Thread.Sleep(1000);

							continue;
						}
						LogUpdateLast("HandShake OK");

						protocol = m_downloadi.GetGuardusAppProtocol();

						LogWrite("Lendo memória do Guardus");
						LogWrite("");

						Thread counter = new Thread(new ThreadStart(TimeCounter));
						counter.Start();
						
						// Unlike the upload loop, a failed read retries with a fresh handshake
						// until it succeeds or the run is canceled.
						if (MemoryDump(out dataBuffer, protocol))
						{
							counter.Abort();
							protocol.TPReset(_GxResetFlags.Reset, 1000);
							break;
						}

						LogUpdateLast("Erro lendo memória do Guardus");
					}

					SetFileStatus("Comparando", i);

					//Comparar os arquivos
					LogWrite("Comparando arquivos");
					LogWrite("");

					// The file is read again from disk rather than reusing the bytes that SendFile
					// sent, because SendFile keeps no copy.
					FileStream file = File.Open(fileName, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
					byte[] data = new byte[file.Length];
					file.Read(data, 0, data.Length);
					file.Close();

					int errorCount = 0;
					String tempText;
					// Compares only as many bytes as the file holds; the dump is always 0x8000
					// bytes, so a longer file indexes past its end and throws.
					for (int j = 0; j < data.Length && !m_canceled; ++j)
					{
						if (data[j] != dataBuffer[j])
						{
							++errorCount;
							tempText = String.Format("addr: {0} - arquivo {1} : memória {2} *",
								j.ToString("X4"), data[j].ToString("X2"), dataBuffer[j].ToString("X2"));
							// Each mismatch overwrites the blank line written before it and then
							// opens a new one, keeping a blank last line for the next message.
							LogUpdateLast(tempText);
							LogWrite("");
						}
						Thread.Sleep(0);//para dar preferência a atividade do paniel de status.
					}

					// Throwing here lets the catch block mark this and every remaining file as
					// canceled.
					if (m_canceled)
						throw new Exception("Cancelado pelo usuário");

					SetFileStatus(errorCount > 0 ? "Diferentes" : "  Iguais", i);
					// Match percentage, e.g. 32768 bytes with 64 differing gives 32704 * 100 /
					// 32768 = 99.80%.
					LogUpdateLast(((data.Length - errorCount) * 100f / data.Length).ToString("f") + "% iguais");
					LogWrite("==========================");
					LogWrite("");
					
					++i;
				}
			}
			catch (Exception e)
			{
				// An exception other than a cancel is only logged, leaving each row's status as it
				// was and stopping the run at that file.
				if (m_canceled)
				{
					// Walks from the current index to the end of the list, stopping when
					// GetFileName returns null.
					while (GetFileName(i) != null)
					{
						// The post-increment marks row i and then moves to the next one, until
						// GetFileName finds no row.
						SetFileStatus("Cancelado", i++);
					}
				}
				LogWrite(e.Message);
			}

			Finished();

		}//Run()		
		
		#endregion
		
		#region Eventos do Form

		/// <summary>
		/// Handles the "..." button. The chosen folder is saved to settings, so the next dialog
		/// opens there.
		/// </summary>
		private void OpenDirectory(object sender, EventArgs e)
		{
			FolderBrowserDialog folder = new FolderBrowserDialog();
			folder.SelectedPath = Properties.Settings.Default.TestTxRxPathToFiles;

			if (folder.ShowDialog() != DialogResult.OK)
				return;

			Properties.Settings.Default.TestTxRxPathToFiles = folder.SelectedPath;

            // Files are appended to whatever is already listed, so choosing a folder twice lists
            // its files twice.
            foreach (String element in Directory.GetFiles(folder.SelectedPath, "*.dmp"))
            {
                // Directory.GetFiles returns full paths, so each row's Text is a path that Run can
                // open directly.
                m_filesList.Items.Add(element);
                // Adds the status subitem at index 1 that SetFileStatus writes to.
                m_filesList.Items[m_filesList.Items.Count - 1].SubItems.Add("Aguardando");
            }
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
		/// Moves the inherited controls and hides the decoder and G3 checkboxes, so Run here never
		/// reads them. The base log group and the new file list are placed in the two panels of a
		/// horizontal split container.
		/// </summary>
		private void InitializeComponent()
		{
            this.m_filesList = new CustomComponents.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.m_uploadProgressBar = new CustomComponents.ProgressBarEx();
            this.splitContainer1 = new System.Windows.Forms.SplitContainer();
            System.Windows.Forms.Button button1 = new System.Windows.Forms.Button();
            System.Windows.Forms.Label label1 = new System.Windows.Forms.Label();
            System.Windows.Forms.GroupBox groupBox1 = new System.Windows.Forms.GroupBox();
            this.groupBox2.SuspendLayout();
            groupBox1.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).BeginInit();
            this.splitContainer1.Panel1.SuspendLayout();
            this.splitContainer1.Panel2.SuspendLayout();
            this.splitContainer1.SuspendLayout();
            this.SuspendLayout();
            // 
            // m_decoderAutoOpen
            // 
            this.m_decoderAutoOpen.Location = new System.Drawing.Point(98, 333);
            this.m_decoderAutoOpen.Visible = false;
            // 
            // m_forceG3Protocol
            // 
            this.m_forceG3Protocol.Location = new System.Drawing.Point(218, 333);
            this.m_forceG3Protocol.Visible = false;
            // 
            // m_progressBar
            // 
            this.m_progressBar.Location = new System.Drawing.Point(12, 72);
            // 
            // m_OkBtn
            // 
            this.m_OkBtn.Location = new System.Drawing.Point(392, 329);
            // 
            // m_autoScrollCheckBox
            // 
            this.m_autoScrollCheckBox.Location = new System.Drawing.Point(15, 333);
            // 
            // m_logListView
            // 
            this.m_logListView.Size = new System.Drawing.Size(454, 116);
            // 
            // m_progressLabel
            // 
            this.m_progressLabel.Location = new System.Drawing.Point(12, 56);
            // 
            // groupBox2
            // 
            this.groupBox2.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)));
            this.groupBox2.Dock = System.Windows.Forms.DockStyle.Fill;
            this.groupBox2.Location = new System.Drawing.Point(0, 0);
            this.groupBox2.Size = new System.Drawing.Size(460, 135);
            // 
            // button1
            // 
            button1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            button1.Location = new System.Drawing.Point(448, 23);
            button1.Name = "button1";
            button1.Size = new System.Drawing.Size(27, 23);
            button1.TabIndex = 15;
            button1.Text = "...";
            button1.UseVisualStyleBackColor = true;
            button1.Click += new System.EventHandler(this.OpenDirectory);
            // 
            // label1
            // 
            label1.AutoSize = true;
            label1.Location = new System.Drawing.Point(12, 7);
            label1.Name = "label1";
            label1.Size = new System.Drawing.Size(41, 13);
            label1.TabIndex = 13;
            label1.Text = "Upload";
            // 
            // groupBox1
            // 
            groupBox1.Controls.Add(this.m_filesList);
            groupBox1.Dock = System.Windows.Forms.DockStyle.Fill;
            groupBox1.Location = new System.Drawing.Point(0, 0);
            groupBox1.Name = "groupBox1";
            groupBox1.Size = new System.Drawing.Size(460, 79);
            groupBox1.TabIndex = 6;
            groupBox1.TabStop = false;
            groupBox1.Text = "Arquivos";
            // 
            // m_filesList
            // 
            this.m_filesList.AllowCopyPaste = true;
            this.m_filesList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.m_filesList.ColumnsAutoResize = true;
            this.m_filesList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_filesList.FullRowSelect = true;
            this.m_filesList.Location = new System.Drawing.Point(3, 16);
            this.m_filesList.Name = "m_filesList";
            this.m_filesList.Size = new System.Drawing.Size(454, 60);
            this.m_filesList.TabIndex = 5;
            this.m_filesList.UseCompatibleStateImageBehavior = false;
            this.m_filesList.View = System.Windows.Forms.View.Details;
            // 
            // columnHeader1
            // 
            this.columnHeader1.Text = "Arquivo";
            this.columnHeader1.Width = 374;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Text = "Estado";
            this.columnHeader2.Width = 74;
            // 
            // m_uploadProgressBar
            // 
            this.m_uploadProgressBar.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.m_uploadProgressBar.Color1 = System.Drawing.Color.Navy;
            this.m_uploadProgressBar.Color2 = System.Drawing.Color.FromArgb(((int)(((byte)(192)))), ((int)(((byte)(192)))), ((int)(((byte)(255)))));
            this.m_uploadProgressBar.Location = new System.Drawing.Point(12, 23);
            this.m_uploadProgressBar.Name = "m_uploadProgressBar";
            this.m_uploadProgressBar.PrintValue = false;
            this.m_uploadProgressBar.Size = new System.Drawing.Size(430, 23);
            this.m_uploadProgressBar.TabIndex = 12;
            // 
            // splitContainer1
            // 
            this.splitContainer1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom)
                        | System.Windows.Forms.AnchorStyles.Left)
                        | System.Windows.Forms.AnchorStyles.Right)));
            this.splitContainer1.Location = new System.Drawing.Point(12, 101);
            this.splitContainer1.Margin = new System.Windows.Forms.Padding(0);
            this.splitContainer1.Name = "splitContainer1";
            this.splitContainer1.Orientation = System.Windows.Forms.Orientation.Horizontal;
            // 
            // splitContainer1.Panel1
            // 
            this.splitContainer1.Panel1.Controls.Add(groupBox1);
            // 
            // splitContainer1.Panel2
            // 
            this.splitContainer1.Panel2.Controls.Add(this.groupBox2);
            this.splitContainer1.Size = new System.Drawing.Size(460, 218);
            this.splitContainer1.SplitterDistance = 79;
            this.splitContainer1.TabIndex = 16;
            // 
            // fmTestTxRx
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Controls.Add(this.splitContainer1);
            this.Controls.Add(button1);
            this.Controls.Add(label1);
            this.Controls.Add(this.m_uploadProgressBar);
            this.Name = "fmTestTxRx";
            this.Text = "Teste Tx/Rx";
            this.Controls.SetChildIndex(this.m_forceG3Protocol, 0);
            this.Controls.SetChildIndex(this.m_decoderAutoOpen, 0);
            this.Controls.SetChildIndex(this.m_progressLabel, 0);
            this.Controls.SetChildIndex(this.m_progressBar, 0);
            this.Controls.SetChildIndex(this.m_OkBtn, 0);
            this.Controls.SetChildIndex(this.m_autoScrollCheckBox, 0);
            this.Controls.SetChildIndex(this.m_uploadProgressBar, 0);
            this.Controls.SetChildIndex(label1, 0);
            this.Controls.SetChildIndex(button1, 0);
            this.Controls.SetChildIndex(this.splitContainer1, 0);
            this.groupBox2.ResumeLayout(false);
            groupBox1.ResumeLayout(false);
            this.splitContainer1.Panel1.ResumeLayout(false);
            this.splitContainer1.Panel2.ResumeLayout(false);
            ((System.ComponentModel.ISupportInitialize)(this.splitContainer1)).EndInit();
            this.splitContainer1.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

		}

		#endregion

	}//fmTestTxRx

	#endregion

}//GuardusTools
