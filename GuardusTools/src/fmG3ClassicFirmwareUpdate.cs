/*
 * Sends a firmware image to a Guardus device over the download interface. Run loads the whole
 * image from 00001000.BIN in the configured dump-file folder and then keeps trying to reach the
 * device. A monitor query, or failing that a handshake, must succeed first. Then the beep/LED,
 * activate and update commands are sent in that order, the last one with the full image.
 */
using System;
using System.IO;

using Priteren.Common;
using Priteren.Downloadi;
using Priteren.Protocol.Hardware.Guardus;

namespace GuardusTools
{
    public class fmG3ClassicFirmwareUpdate : fmWorker
    {
        #region codigo gerado pelo designer
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;
        #endregion


        public fmG3ClassicFirmwareUpdate(IDownloadi download)
            : base(download)
        {
            InitializeComponent();
        }
        protected override void Run()
        {
            // The same timeout value is passed to every protocol and handshake call below.
            int timeout = 2000;

            Started();

            byte[] data;
            try
            {
                FileStream fs = new FileStream(Path.Combine(Properties.Settings.Default.PathToDumpFiles, "00001000.BIN"), FileMode.Open, FileAccess.Read);

                // The buffer is sized from the file length, so the whole image is held in memory
                // and sent in one TPMUpdate call.
                data = new byte[fs.Length];
                fs.Read(data, 0, data.Length);
                fs.Close();
            }
            catch (Exception e)
            {
                // A missing firmware file ends the run instead of the worker thread.
                LogWrite(e.Message);
                Finished();
                return;
            }

            CGuardusMonProtocol protocol = new CGuardusMonProtocol(m_downloadi);

            int counter = 0;
            // The loop ends on success or cancel. Every error is logged and retried after one second.
            while (!m_canceled)
            {
                try
                {

                    // A query answer means the device is already responding, so the handshake is
                    // skipped; only when both fail is the attempt counted and retried, without
                    // throwing.
                    if (!protocol.TPMQuery(timeout))
                    {
                        if (!m_downloadi.TPHandshake(_HandshakeMode.TPHandshake, timeout))
                        {
                            LogWrite(String.Format("Tentando Handshake {0}", counter++));
                            System.Threading.Thread.Sleep(1000);
                            continue;
                        }
                    }

                    // Any of these three commands failing throws, so the next pass starts again
                    // from the query.
                    if (!protocol.TPMBeepLed(CGuardusMonProtocol.BeepType.BeepLedAll, 1, timeout))
                        throw new Exception("TPMBeepLed - Sem resposta");

                    if (!protocol.TPMActive(timeout))
                        throw new Exception("Erro desativando firmware");

                    if (!protocol.TPMUpdate(data, 0, data.Length, timeout))
                        throw new Exception("Erro desativando firmware");

                    LogWrite("Finalizado");
                    break;

                }
                catch (Exception e)
                {
                    LogWrite(e.Message);
                    System.Threading.Thread.Sleep(1000);
                }

            }
            Finished();
        }

        #region Windows Form Designer generated code

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        private void InitializeComponent()
        {
            this.groupBox2.SuspendLayout();
            this.SuspendLayout();
            // 
            // fmG3ClassicFirmwareUpdate
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Name = "fmG3ClassicFirmwareUpdate";
            this.Text = "fmG3ClassicFirmwareUpdate";
            this.groupBox2.ResumeLayout(false);
            this.ResumeLayout(false);
            this.PerformLayout();

        }
        #endregion
    }
}
