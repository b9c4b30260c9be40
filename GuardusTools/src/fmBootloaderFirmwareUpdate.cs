/*
 * Updates the firmware of a USB cable through its bootloader from a Windows form, with the work
 * done in the Run override of the worker base class. Run opens an HID interface when none was
 * passed in and calls identify to read the model, hardware version, versions and serial number. It
 * then loads Intel Hex records from the file chosen through button1_Click, or from an image
 * embedded in the resources. Each record is sent in turn and must be answered with 0x1A; when that
 * answer is missing, Run steps back and resends. The interface held in m_downloadi is closed and
 * cleared when Run ends, whether or not the loop succeeded.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using IntelHex;
using System.IO;
using System.Threading;

using Priteren.Downloadi;
using Priteren.Communication.RS232;
using Priteren.Communication;

namespace GuardusTools
{
  public partial class fmBootloaderFirmwareUpdate : fmWorker
  {
    /// <summary>
    /// Path of a hex file chosen by the user, set by button1_Click; while it is null, Run uses the
    /// embedded image picked by hardware version.
    /// </summary>
    string m_firmwareFileName;

    public fmBootloaderFirmwareUpdate(IDownloadi download) :
      base(download)
    {
      InitializeComponent();
    }

    /// <summary>
    /// Picks the embedded image from the identified device. Only models 0xA6 and 0xA7 are accepted;
    /// hwVersion 0 selects the PIC18F4550 build and any other value selects the PIC18F45K50 build.
    /// Errors are logged and give false, with lines left empty or partly filled.
    /// </summary>
    protected bool FileLoadFromResouces(byte model, byte hwVersion, out List<IntelHexLine> lines)
    {
      bool retVal = false;
      lines = new List<IntelHexLine>();
      MemoryStream ms = null;
      StreamReader sr = null;
      try
      {
        LogWrite("\r\n");

        if (model != 0xA7 && model != 0xA6)
        {
          throw new Exception("Equipamento incompatível com este software");
        }

        byte[] file = null;
        if (hwVersion == 0)
        {
          file = Properties.Resources.USB_Cable_App_1_2_0_PIC18F4550;
          LogWrite("Selecionado firmware versão 1.2.0 para PIC18F4550");
        }
        else
        {
          file = Properties.Resources.USB_Cable_App_1_2_0_PIC18F45K50;
          LogWrite("Selecionado firmware versão 1.2.0 para PIC18F45K50");
        }

        ms = new MemoryStream(file);
        sr = new StreamReader(ms);

        // Both readers are closed in the finally block once parsing ends.
        retVal = FileLoad(sr, out lines);

      }
      catch (Exception ex)
      {
        LogWrite(String.Format("Erro carregando firwmare{0}{1}", "\r\n", ex.Message));
      }
      finally
      {
        if (sr != null) { sr.Close(); }
        if (ms != null) { ms.Close(); }
      }
      return retVal;
    }

    /// <summary>
    /// Parses one record per line until an EndOfFile record is read, so any lines after it are
    /// ignored. Running out of lines first throws; any failure is logged with the 1-based number of
    /// the line being read, and the method returns false.
    /// </summary>
    protected bool FileLoad(StreamReader sr, out List<IntelHexLine> lines)
    {
      bool retVal = true;
      Int32 lineNumber = 0;

      lines = new List<IntelHexLine>();
      try
      {
        IntelHexLine file_line;
        do
        {
          lineNumber++;
          var line = sr.ReadLine();
          if (line == null)
          {
            throw new Exception("Erro lendo arquivo");
          }

          file_line = IntelHexLine.Parse(line);
          lines.Add(file_line);

        } while (file_line.RecordType != IntelHexLine._RecordType.EndOfFile);
      }
      catch (Exception ex)
      {
        retVal = false;
        LogWrite(String.Format("{0}: {1}", lineNumber.ToString(), ex.Message));
      }
      return retVal;

    }

    /// <summary>
    /// Polls the device every 50 ms until a valid identification reply arrives or m_canceled is
    /// set; on cancel all outputs stay zero.
    /// </summary>
    protected void identify(out byte model, out byte hwVersion, out UInt16 loaderVersion, out UInt16 appVersion, out UInt32 serialNumber)
    {
      model = 0x00;
      hwVersion = 0x00;
      loaderVersion = 0x00;
      appVersion = 0x00;
      serialNumber = 0x00000000;

      Byte[] rec = new byte[14];

      // The request is an empty record with type 0xFF, which is not a standard Intel Hex record
      // type, and it carries its own checksum.
      IntelHexLine line = new IntelHexLine()
      {
        Address = 0,
        ByteCount = 0,
        Data = null,
        RecordType = (IntelHexLine._RecordType)(0xFF)
      };
      line.Checksum = line.ChecksunCalculate();

      byte[] cmd = line;

      m_downloadi.SetTimeout(50);
      while (!m_canceled)
      {

        Thread.Sleep(50);
        m_downloadi.Purge();
        m_downloadi.SetBytesToReceive(rec.Length);
        // Sending starts at offset 1, so the first byte of the converted record is not
        // transmitted; Run sends data records the same way.
        if (m_downloadi.Send(cmd, 1, cmd.Length - 1))
        {
          Int32 len = m_downloadi.Receive(rec, 0, rec.Length);
          if (len > 0)
          {
            // A reply starting with 0x1A is an acknowledgement; its last byte is a checksum over
            // the bytes between the first byte and the last.
            if (rec[0] == 0x1A)//Ok
            {
              Byte chk = 0;
              for (int n = 1; n < len - 1; n++)
              {
                chk += rec[n];
              }
              chk = (byte)(~chk);

              // Both the inverted sum and that value plus one (the two's-complement form) are
              // accepted; any other value discards the reply and polls again.
              if (chk != rec[len - 1])
              {
                chk++;
                if (chk != rec[len - 1])
                {
                  continue;
                }
              }

              model = rec[1];
              hwVersion = rec[2];

              LogWrite(String.Format("[{0}]\r\n", DateTime.Now.ToString()));
              LogWrite(String.Format("  Model:                   0x{0}", model.ToString("X2")));
              LogWrite(String.Format("  Hw.Version:          0x{0}", hwVersion.ToString("X2")));

              if (rec[1] == 0xA6 || rec[1] == 0xA7)
              {
                // The fields are read with BitConverter: serial number in bytes 3 to 6, loader
                // version in bytes 7 and 8, application version in bytes 9 and 10. A version of
                // 1200 is logged as 1.2.0 (1200/1000=1, (1200/100)%10=2, 1200%100=0).
                loaderVersion = BitConverter.ToUInt16(rec, 7);
                appVersion = BitConverter.ToUInt16(rec, 9);
                serialNumber = BitConverter.ToUInt32(rec, 3);

                LogWrite(String.Format("  Loader Ver.:          {0}.{1}.{2}", loaderVersion / 1000, (loaderVersion / 100) % 10, loaderVersion % 100));
                LogWrite(String.Format("  App. Ver.:             {0}.{1}.{2}", appVersion / 1000, (appVersion / 100) % 10, appVersion % 100));
                LogWrite(String.Format("  Serial Number:     0x{0}", serialNumber.ToString("X8")));
              }
              else
              {
                // Other models carry one-byte versions and a five-byte serial number, which is
                // logged from byte 12 down to byte 8.
                loaderVersion = rec[5];
                appVersion = rec[6];

                LogWrite(String.Format("  Featrues:            0x{0}{1}", rec[3].ToString("X2"), rec[4].ToString("X2")));
                LogWrite(String.Format("  Loader Ver.:         0x{0}", rec[5].ToString("X2")));
                LogWrite(String.Format("  App. Ver.:           0x{0}", rec[6].ToString("X2")));
                LogWrite(String.Format("  Partner Id:          0x{0}", rec[7].ToString("X2")));
                LogWrite(String.Format("  Serial Number:     0x{0}{1}{2}{3}{4}", rec[12].ToString("X2"), rec[11].ToString("X2"), rec[10].ToString("X2"), rec[9].ToString("X2"), rec[8].ToString("X2")));
              }

              return;
            }
          }
        }
      }
    }

    protected override void Run()
    {
      DateTime totalUpdateTimeBegin = DateTime.Now;

      LogClear(this, EventArgs.Empty);

      Started();
      try
      {
        LogWrite("Identificando Cabo USB PnP...");

        // Without an interface from the launcher, an HID cable is opened here; because the
        // interface is closed and cleared at the end, each later run opens a new one.
        if (m_downloadi == null)
        {
          m_downloadi = new CDownloadHID();
          if (!m_downloadi.Open())
          {
            throw new Exception("Cabo PnP não encontrado!");
          }
        }

        List<IntelHexLine> fileLines;
        Byte model = 0;

        // The transport mode is set before identify so that the identification request already
        // uses it.
        m_downloadi.SetTo1Wire();
        if (m_downloadi is CDownloadiSerial)
        {
          (m_downloadi as CDownloadiSerial).SendMode = TransmitionMode.tmPairBit;
        }
        if (m_downloadi is CDownloadHID)
        {
          (m_downloadi as CDownloadHID).SetToSendTransparent();
        }

        byte[] cmdData;


        byte bootModel, boothHwVersion;
        UInt16 bootLoaderVersion, bootAppVersion;
        UInt32 serialNumber;

        identify(out bootModel, out boothHwVersion, out bootLoaderVersion, out bootAppVersion, out serialNumber);

        // A file chosen by the user skips the model check that FileLoadFromResouces does.
        if (m_firmwareFileName != null)
        {
          var fs = new StreamReader(m_firmwareFileName);
          bool loaded = FileLoad(fs, out fileLines);
          fs.Close();
          if (!loaded)
          {
            throw new Exception("Firwmare inválido");
          }
        }
        else
        {
          if (!FileLoadFromResouces(bootModel, boothHwVersion, out fileLines))
          {
            throw new Exception("Firwmare inválido");
          }
        }

        // Holds the last Extended Segment Address seen; a record with data 0x00,0xF0 gives 0xF0.
        Int16 segment = 0;
        ProgressBarMinimum = 0;
        ProgressBarMaximum = fileLines.Count;
        ProgressBarValue = 0;

        m_downloadi.SetTimeout(1000);

        LogWrite("Iniciando atualização");
        int i = 0;
        while (i < fileLines.Count)
        {
          IntelHexLine record = fileLines[i];
          i++;

          if (m_canceled)
          {
            throw new Exception("Cancelado pelo usuário");
          }

          if (record.RecordType == IntelHexLine._RecordType.ExtendedSegmentAddress)
          {
            segment = (Int16)((record.Data[0] << 8) + record.Data[1]);
          }
          else if (record.RecordType == IntelHexLine._RecordType.Data)
          {
            // Data records are sent only while the segment is 0x0000 or 0x00F0; others are skipped
            // and not counted in the progress bar. Segment and end-of-file records are always
            // sent.
            if (segment != 0x00 && segment != 0xF0)
              continue;
          }

          cmdData = record;

          DateTime recordTime = DateTime.Now;

          m_downloadi.Purge();
          m_downloadi.SetBytesToReceive(1);

          recordTime = DateTime.Now;
          // Each record then waits up to 1000 ms for a single 0x1A byte.
          m_downloadi.Send(cmdData, 1, cmdData.Length - 1);

          Byte rec = 0;
          if (!m_downloadi.ReceiveByte(ref rec) || rec != 0x1A)
          {
            //retry
            i -= 2;
            if (i < 0)
            {
              i = 0;
            }
            Thread.Sleep(250);
            var l = String.Format("{0} : {1}", (record).ToString(), "*");
            LogWrite(l);
            continue;
          }
          else//OK
          {
            TimeSpan recordUpdateTimeout = DateTime.Now - recordTime;

            ProgressBarValue++;
          }
        }






      }
      catch (Exception ex)
      {
        LogWrite(ex.Message);
      }

      // The interface is closed even after an error, since the catch above swallows exceptions.
      if (m_downloadi != null)
      {
        m_downloadi.Close();
        m_downloadi = null;
      }

      LogWrite(String.Format("Atualização finalizada\r\nTempo total {0} segundos", (DateTime.Now - totalUpdateTimeBegin).TotalSeconds));


      Finished();


      m_canceled = true;

    }

    /// <summary>
    /// Keeps the chosen path for Run and assigns it to the settings property; the log is cleared so
    /// the chosen file is shown alone.
    /// </summary>
    private void button1_Click(object sender, EventArgs e)
    {
      OpenFileDialog od = new OpenFileDialog();
      od.Filter = "Intel Hex|*.hex|Todos|*.*";
      if (od.ShowDialog(this) == DialogResult.OK)
      {
        m_firmwareFileName = od.FileName;
        Properties.Settings.Default.PathBootloaderFirmwareFile = m_firmwareFileName;
        LogClear(this, EventArgs.Empty);
        LogWrite(String.Format("Arquivo: {0}", m_firmwareFileName));
      }
    }

    /// <summary>
    /// Sends the value from numericUpDown1 as a new serial number to the HID cable, with any error
    /// logged between Started and Finished.
    /// </summary>
    private void button2_Click(object sender, EventArgs e)
    {

      Started();

      try
      {
        var serialNumber = UInt32.Parse(numericUpDown1.Value.ToString(), System.Globalization.NumberStyles.HexNumber);
        (m_downloadi as CDownloadHID).SetSerialNumber(serialNumber);
      }
      catch (Exception ex)
      {
        LogWrite(ex.Message);
      }
      Finished();

    }
  }
}
