/*
 * Polls a Guardus device's battery level from a worker form until the user cancels. Run retries
 * the handshake once a second until it succeeds, reads the device id, then logs the battery value
 * every second until a read fails, when it starts over from the handshake. Any exception logs its
 * message and ends the loop, and Finished runs after the try block.
 */
using System;
using System.Windows.Forms;
using Priteren.Downloadi;
using GuardusTools.Properties;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Common.Structs;

namespace GuardusTools
{
  public partial class fmBatteryTest : fmWorker
  {
    public fmBatteryTest()
      :
      this(null)
    {
    }

    /// <summary>
    /// The progress bar and label are hidden; this test reports only through log lines.
    /// </summary>
    public fmBatteryTest(IDownloadi download)
      : base(download)
    {
      InitializeComponent();
      m_progressBar.Visible = false;
      m_progressLabel.Visible = false;
    }

    protected override void Run()
    {
      Started();

      try
      {
        IGuardusAppProtocol prot;
        _GuardusId guardusId = new _GuardusId();
        CBatteryInfo battInfo = new CBatteryInfo();
        int timeout;

        timeout = 1000;

        while (!m_canceled)
        {
          LogWrite("Tentando handShake");

          if (!m_downloadi.ProcessCommunication.ProcessHandshake())
          {
            LogUpdateLast("HandShake falhou");
            System.Threading.Thread.Sleep(1000);
            continue;
          }
          LogUpdateLast("HandShake OK");

          prot = m_downloadi.GetGuardusAppProtocol();

          LogWrite("Identificando Guardus.");
          if (!(prot.TPReadGuardusId(ref guardusId, timeout)))
          {
            LogWrite("Guardus não identificado.");
            // A failed id read goes straight back to the handshake, without the one-second pause.
            continue;
          }
          LogWrite(string.Format("Guardus: {0}", guardusId.SerialNumber.ToString('F')));

          while (!m_canceled)
          {
            if (!prot.TPBattery(ref battInfo, timeout))
            {
              LogWrite("Erro lendo bateria do Guardus.");
              break;
            }

            LogWrite(string.Format("Bateria: {0}% )", battInfo.Value));
            System.Threading.Thread.Sleep(1000);
          }
        }
      }
      catch (Exception err)
      {
        LogWrite(err.Message);
      }


      Finished();

    }
  }
}
