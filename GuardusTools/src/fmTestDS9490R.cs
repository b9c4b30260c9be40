/*
 * Exercises a DS9490R 1-Wire adapter and the Guardus protocol from a worker form. Run first calls
 * TestV2, whose handshake handler runs TestDump to read 32768 bytes from the device into a file.
 * It then opens a raw adapter session and, until cancel, lists every device on the bus, logging
 * the files of families 0x08 and 0x09 and the temperature of family 0x10. GetFILEList, GetROMList,
 * ReadTemperature and ReadTempScratch do the low-level steps, all sharing state_buffer. Exceptions
 * inside Run's try block are swallowed, so Finished follows.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using MelriVan.Dallas;
using Priteren.Protocol;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using Priteren.Common.Structs;
using System.IO;
using Priteren.Downloadi;
using Priteren.Downloadi.ProcessCommunication;

namespace GuardusTools
{
  public class fmTestDS9490R : fmWorker
  {
    private System.ComponentModel.IContainer components;
    /// <summary>
    /// One state area handed to every DS9490R call in the class, either whole or as a reference to
    /// its first byte.
    /// </summary>
    protected byte[] state_buffer = new byte[5120];

    public fmTestDS9490R()
    {
      InitializeComponent();

    }

    public void OnNotifier(Object sender, EventArgs args)
    {
    }

    /// <summary>
    /// Polls TMExtendedStartSession for about one second. Zero means no session yet, so it sleeps 1
    /// ms and tries again; a negative result throws at once; a positive result is the handle and is
    /// returned. If the second passes with results still zero, it throws.
    /// </summary>
    int WaitForSession(short portnum, short porttype)
    {
      int ret;
      byte cdelay = 0;
      DateTime time_out;

      time_out = DateTime.Now.AddMilliseconds(1000);
      do
      {
        ret = DS9490R.TMExtendedStartSession(portnum, porttype, cdelay);
        if (ret == 0)
          System.Threading.Thread.Sleep(1);
        else if (ret < 0)
          throw new Exception("No Hardware Driver for this type found!");
      }
      while (ret == 0 && DateTime.Now < time_out);
      if (ret == 0)
        throw new Exception("ERROR, Could not get a sesson on the 1-Wire network!\n");


      return ret;
    }

    /// <summary>
    /// directoryPath is passed by ref to the haveSPU directory change, and the overload below then
    /// lists from whatever path it holds afterwards.
    /// </summary>
    List<DS9490R.FileEntry> GetFILEList(int session_handle)
    {
      DS9490R.DirectoryPath directoryPath = new DS9490R.DirectoryPath();

      if (DS9490R.TMChangeDirectory(session_handle, state_buffer, DS9490R.Operation.haveSPU, ref directoryPath) < 0)
      {
        throw new Exception("Cant not change directory");
      }

      return GetFILEList(session_handle, directoryPath);
    }

    /// <summary>
    /// Returns this directory's files first, followed by the files of each subdirectory in listing
    /// order, gathered by recursion; the subdirectory entries themselves are not returned. Any
    /// failed directory change throws.
    /// </summary>
    List<DS9490R.FileEntry> GetFILEList(int session_handle, DS9490R.DirectoryPath directoryPath)
    {
      List<DS9490R.FileEntry> lfe = new List<DS9490R.FileEntry>();

      if (DS9490R.TMChangeDirectory(session_handle, state_buffer, DS9490R.Operation.arbitrary, ref directoryPath) < 0)
      {
        throw new Exception("Cant not change directory");
      }

      // Get the first file in root directory and put it in buffer
      DS9490R.FileEntry fe;
      List<DS9490R.FileEntry> subdirs = new List<DS9490R.FileEntry>();
      // The listing goes on while TMFirstFile or TMNextFile returns a positive value, so an empty
      // directory yields no entries.
      short ret = DS9490R.TMFirstFile(session_handle, state_buffer, out fe);
      while (ret > 0)
      {
        // An extension of 0x7F marks a subdirectory entry. It is kept and walked after this level
        // has been listed.
        if (fe.extension == 0x7F)
        {
          subdirs.Add(fe);
        }
        else
        {
          lfe.Add(fe);
        }
        ret = DS9490R.TMNextFile(session_handle, state_buffer, out fe);
      }

      // Each subdirectory's 4-byte name is appended to this level's path and the walk recurses
      // into it. Entries has no bounds check, so very deep nesting would overrun it.
      foreach (DS9490R.FileEntry sub in subdirs)
      {
        // NumEntries is raised only around the recursive call, so the path again names this level
        // when the next subdirectory's name is written into the same slot.
        Array.Copy(sub.name, (short)0, directoryPath.Entries[directoryPath.NumEntries], 0, 4);
        directoryPath.NumEntries++;
        lfe.AddRange(GetFILEList(session_handle, directoryPath));
        directoryPath.NumEntries--;
      }

      // The walk into a subdirectory left the device there; this level's directory is set again.
      if ((subdirs.Count > 0) &&
          (DS9490R.TMChangeDirectory(session_handle, state_buffer, DS9490R.Operation.arbitrary, ref directoryPath) < 0))
      {
        throw new Exception("Cant not change directory");
      }

      return lfe;
    }

    /// <summary>
    /// TMFirst and TMNext return 1 while a device is found. Each ROM is read into its own new
    /// 9-element array, so list entries share no storage. An empty bus gives an empty list.
    /// </summary>
    List<short[]> GetROMList(int session_handle)
    {
      short i;
      List<short[]> lrom = new List<short[]>();

      // Look for first device
      i = DS9490R.TMFirst(session_handle, ref state_buffer[0]);
      while (i == 1)
      {
        short[] rom = new short[9];

        // Get Rom
        DS9490R.TMRom(session_handle, ref state_buffer[0], ref rom[0]);
        lrom.Add(rom);

        // Look for next device
        i = DS9490R.TMNext(session_handle, ref state_buffer[0]);
      } // while device

      return lrom;
    }

    /// <summary>
    /// TMAccess must return 1, else 0 is returned. Eight TMTouchByte(0xFF) results fill buf[0..7]
    /// and a ninth is read and discarded, so buf needs at least 8 bytes; ReadTemperature passes 9,
    /// leaving temp[8] zero.
    /// </summary>
    short ReadTempScratch(int session_handle, byte[] buf)
    {
      if (DS9490R.TMAccess(session_handle, ref state_buffer[0]) != 1)
        return 0;

      // READ SCRATCHPAD BE
      DS9490R.TMTouchByte(session_handle, 0xBE);

      for (short i = 0; i < 8; i++)
        buf[i] = (byte)DS9490R.TMTouchByte(session_handle, 0xFF);
      DS9490R.TMTouchByte(session_handle, 0xFF);

      return 1;
    }

    /// <summary>
    /// Returns 1 and sets current_temp on success. It returns 0 when a device access or scratchpad
    /// read fails or countPerC is zero, and -100 when TMTouchBit(1) does not return 1. current_temp
    /// is written only on success.
    /// </summary>
    short ReadTemperature(int session_handle, ref float current_temp)
    {
      short status;
      float temperature;

      // BEGIN TEMPERATURE CONVERSION
      if (DS9490R.TMAccess(session_handle, ref state_buffer[0]) != 1)
        return 0;

      DS9490R.TMTouchByte(session_handle, 0xB8);

      // PERFORM TEMPERATURE CONVERSION
      if (DS9490R.TMAccess(session_handle, ref state_buffer[0]) != 1)
        return 0;

      // The strong 5 V level is set before the 0x44 byte and stays on through the whole one-second
      // busy wait below, until the level is set back to normal.
      DS9490R.TMOneWireLevel(session_handle, DS9490R.Operation.arbitrary, DS9490R.LevelMode.strong5V, DS9490R.Primed.primeSPU);
      DS9490R.TMTouchByte(session_handle, 0x44);

      // Wait for conversion to complete
      DateTime wait_time = DateTime.Now.AddMilliseconds(1000);
      while (DateTime.Now < wait_time)
      {
        DS9490R.TMValidSession(session_handle);
      }

      DS9490R.TMOneWireLevel(session_handle, DS9490R.Operation.arbitrary, DS9490R.LevelMode.normal, DS9490R.Primed.noPrime);

      if (DS9490R.TMTouchBit(session_handle, 1) != 1)
        return -100;

      // Reading scratchpad memmory
      byte[] temp = new byte[9];
      if (ReadTempScratch(session_handle, temp) != 1)
        return 0;

      // temp[0] is the low byte; when bit 0 of temp[1] is set, the high byte becomes 0xFF.
      // Example: temp[0]=0xCE with that bit set gives 0xFFCE, which is -50, then -25 after the
      // division.
      status = temp[0];
      if ((temp[1] & 1) == 1)
        status |= unchecked((short)0xFF00);

      // Integer division: status 50 and status 51 both give 25, so the lowest bit is dropped
      // before the fraction below is added.
      temperature = status / 2;

      byte countRemain = temp[6];
      byte countPerC = temp[7];
      if (temp[7] == 0x00)
        return 0;

      // With temperature 25, countRemain 12 and countPerC 16: 25 - 0.25 + 4/16 = 25.0; countRemain
      // 4 gives 25 - 0.25 + 12/16 = 25.5.
      current_temp = temperature - ((float)0.25) + ((float)(countPerC - countRemain) / countPerC);

      return 1;
    }

    /// <summary>
    /// Creates or overwrites fileName with the first length bytes; length must not exceed
    /// buffer.Length.
    /// </summary>
    protected void SaveBuffer(string fileName, byte[] buffer, int length)
    {
      FileStream fs = new FileStream(fileName, FileMode.Create);
      fs.Write(buffer, 0, length);

      fs.Flush();
      fs.Close();
    }

    /// <summary>
    /// Formats the first length bytes as uppercase two-digit hex, each followed by a space, so
    /// {0x0A, 0xFF} becomes "0A FF ".
    /// </summary>
    protected void PrintBuffer(byte[] buffer, int length)
    {
      if (length == 0)
        return;

      StringBuilder stringBuffer = new StringBuilder();
      stringBuffer.Clear();
      for (int i = 0; i < length; i++)
      {
        stringBuffer.Append(string.Format("{0} ", buffer[i].ToString("X2")));
      }
    }

    /// <summary>
    /// Hooks the handshake and identifier handlers, requests identifier-mode handshakes with 1000,
    /// then blocks, polling once a second until the download closes; unlike TestV2 it neither
    /// checks m_canceled nor calls Close.
    /// </summary>
    protected void TestDownloadDS9490R()
    {
      CDownloadDS9490R download;

      download = new CDownloadDS9490R();
      download.Open();
      download.ProcessCommunication.OnHandshake = new EventHandler(ProcessOnHandshake);

      download.ProcessCommunication.OnIdentifierRead = new OnIdentifierReadDelegate(ProcessOnIdentifierRead);
      download.ProcessCommunication.TryToReadButton = true;

      download.ProcessCommunication.HandshakeParams.Add(new _handshakeParm(_HandshakeMode.IDENTIFIER, 1000));

      while (download.IsOpen())
        System.Threading.Thread.Sleep(1000);
    }

    private void download_OnMessage(string msg)
    {
      LogWrite(msg);
    }

    public void ProcessOnIdentifierRead(Priteren.Common.Structs._IdentifierCode identifier)
    {
      LogWrite(identifier.ToString('F'));
    }

    /// <summary>
    /// Runs each command once with a 5000 timeout and logs OK or Erro per step; a failure never
    /// stops later steps. dt starts as DateTime.MinValue, and whatever TPReceiveClock leaves in it
    /// is sent back by TPSendClock.
    /// </summary>
    protected void TestCommands(CGuardusGProtocol protocol)
    {
      int timeout;

      timeout = 5000;
      byte[] buffer = new byte[128];

      LogWrite("\r\nTPBattery:");
      byte value = 0;
      if (!protocol.TPTestBattery(ref value, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite(string.Format("OK. 0x{0}", value.ToString("X2")));
      }

      LogWrite("\r\nTPReceiveClock:");
      DateTime dt = DateTime.MinValue;
      if (!protocol.TPReceiveClock(ref dt, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite(string.Format("OK. {0}", dt.ToString()));
      }

      LogWrite("\r\nTPSendClock:");
      if (!protocol.TPSendClock(dt, _RestDay.Day_sat, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite("OK.");
      }

      LogWrite("\r\nTPReceiveStatusID:");
      _GuardusIdStatus guardusIdStatus;
      guardusIdStatus = new _GuardusIdStatus();
      if (!protocol.TPReceiveStatusID(ref guardusIdStatus, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite(string.Format("OK. {0}", guardusIdStatus.ToString()));
      }

      LogWrite("\r\nTPQuery:");
      if (!protocol.TPQuery(timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        // TPQuery has no output argument, so this logs the status read earlier by
        // TPReceiveStatusID.
        LogWrite(string.Format("OK. {0}", guardusIdStatus.ToString()));
      }

      // Filling 0..127 lets the sequence pair and the later write/read round trip be checked
      // against each byte's index; (byte)buffer.Length is 128, which fits in a byte.
      for (int i = 0; i < buffer.Length; i++)
      {
        buffer[i] = (byte)i;
      }

      LogWrite("\r\nTPSendString:");
      if (!protocol.TPSendSequence(0x00, buffer, (byte)buffer.Length, 2, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite("OK.");
      }

      LogWrite("\r\nTPCheckSequence:");
      if (!protocol.TPCheckSequence(0x00, buffer, (byte)buffer.Length, 2, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite("OK.");
      }

      LogWrite("\r\nTPBeep:");
      if (!protocol.TPBeep(_GuardusBeep.GUARDUS_BEEP_3, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite("OK.");
      }

      LogWrite("\r\nTPSetAddress:");
      if (!protocol.TPSetAddress(0, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite("OK.");
      }

      for (int i = 0; i < buffer.Length; i++)
      {
        buffer[i] = (byte)i;
      }
      LogWrite("\r\nTPWrite:");
      DateTime t1 = DateTime.Now;
      if (!protocol.TPWrite(0, buffer, 0, (ushort)buffer.Length, timeout))
      {
        LogWrite("ERRO.");
      }
      else
      {
        LogWrite(string.Format("OK. {0}", (DateTime.Now - t1).ToString()));
      }

      // Zeroing the buffer before TPRead means the check below can only match on data read back
      // from the device.
      for (int i = 0; i < buffer.Length; i++)
      {
        buffer[i] = 0;
      }

      LogWrite("\r\nTPRead:");
      t1 = DateTime.Now;
      if (!protocol.TPRead(0, ref buffer, 0, (ushort)buffer.Length, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite(string.Format("OK. {0}", (DateTime.Now - t1).ToString()));
      }

      LogWrite("\r\nVerificando dados:");
      for (int i = 0; i < buffer.Length; i++)
      {
        if (buffer[i] != (byte)i)
        {
          LogWrite("Erro");
          break;
        }
      }
      LogWrite("OK.");

      LogWrite("\r\nTPReset:");
      if (!protocol.TPReset(_GxResetFlags.RESETBIT_INITIALIZE, timeout))
      {
        LogWrite("Erro");
      }
      else
      {
        LogWrite("OK.");
      }

      LogWrite("==================================\r\n");

    }

    /// <summary>
    /// Reads 32768 bytes from address 0 and writes them, after a fixed 4-byte header, to a
    /// ~G1&lt;hex Unix time&gt;.tmp file in PathToDumpFiles. The file is written whether the read
    /// succeeded or not.
    /// </summary>
    protected void TestDump(CGuardusGProtocol protocol)
    {
      byte[] buffer;
      int timeout;
      DateTime t1;
      _ProcessCommunicationInfo ProcessInfo;

      timeout = 1000;
      buffer = new byte[16384*2];
      ProcessInfo = new _ProcessCommunicationInfo();
      ProcessInfo.DownloadInterfaceCode = _InterfaceCode.DUMP_FILE;
      ProcessInfo.Port = "0";

      try
      {
        protocol.DebugPrint += new CGuadusProtocol.DebugPrintDelegate(protocol_DebugPrint);

        LogWrite("\r\nDump:");

        // The counter is sized in blocks: a MaxDataLenToReceive of 128 would give 32768 / 128 =
        // 256.
        ProcessInfo.Reset(buffer.Length / protocol.MaxDataLenToReceive);
        ProcessInfo.Status = _CommStatus.DOWNLOAD_BEGIN;

        t1 = DateTime.Now;
        if (!protocol.TPRead(0, ref buffer, 0, (ushort)(buffer.Length), timeout, ref ProcessInfo))
        {
          LogWrite(string.Format("Erro. {0}", (DateTime.Now - t1).ToString()));
        }
        else
        {
          LogWrite(string.Format("OK. {0}", (DateTime.Now - t1).ToString()));
        }

        uint time;
        time = CDateTime.DateTimeToUnixTime(DateTime.Now);

        // X4 pads to at least four hex digits; time 0x5F5E1000 gives ~G15F5E1000.tmp. Two dumps in
        // the same second share a name, and FileMode.Create overwrites the earlier one.
        FileStream fs = new FileStream(Path.Combine(Properties.Settings.Default.PathToDumpFiles, string.Format("~G1{0}.tmp", time.ToString("X4"))), FileMode.Create, FileAccess.ReadWrite);
        fs.Write(new byte[4] { 0xF8, 0x7F, 0x00, 0x00 }, 0, 4);
        fs.Write(buffer, 0, buffer.Length);

        fs.Close();
      }
      finally
      {
        // Runs on every exit, even after an exception: DebugPrint is unhooked, the device reset,
        // then 3 s wait. Removing a freshly built delegate works because delegates compare equal
        // by target and method.
        protocol.DebugPrint -= new CGuadusProtocol.DebugPrintDelegate(protocol_DebugPrint);
        protocol.TPReset(_GuardusReset.RESETBIT_INITIALIZE, timeout);
        System.Threading.Thread.Sleep(3000);
      }
    }

    private void protocol_DebugPrint(object sender, string msg)
    {
      LogUpdateLast(msg);
    }

    /// <summary>
    /// Expects CNotifyArgs whose Args is an object array with a _ProcessCommunicationInfo at index
    /// 0. The bar changes only in DOWNLOAD_BEGIN or DOWNLOAD_FINISHED state; other args or a failed
    /// cast are ignored without a message.
    /// </summary>
    void ProcessProtocolNotify(object sender, EventArgs args)
    {
      try
      {
        if (args is CNotifyArgs)
        {
          _ProcessCommunicationInfo processInfo = (_ProcessCommunicationInfo)((object[])((CNotifyArgs)args).Args)[0];

          if (processInfo.Status == _CommStatus.DOWNLOAD_BEGIN || processInfo.Status == _CommStatus.DOWNLOAD_FINISHED)
            ProgressBarValue = processInfo.Percentage;
        }
      }
      catch
      { }
    }

    /// <summary>
    /// sender must be a CProcessComunication whose protocol is a CGuardusGProtocol; notifications
    /// are hooked before TestDump starts. Any exception, including a failed cast, is only logged.
    /// </summary>
    protected void ProcessOnHandshake(object sender, EventArgs agrs)
    {
      try
      {
        CGuardusGProtocol protocol = (CGuardusGProtocol)((CProcessComunication)sender).Downloadi.GetGuardusAppProtocol();
        protocol.SetNotify(new EventHandler(ProcessProtocolNotify));
        TestDump(protocol);
      }
      catch (Exception ex)
      {
        LogWrite(ex.Message);
      }
    }
    
    /// <summary>
    /// The first session call on port 1, type 0 has its result discarded. Until cancel, each pass
    /// sends two bytes, reads 32768 bytes one TMTouchByte at a time with progress after each, saves
    /// them to teste.dmp and waits a second.
    /// </summary>
    protected void TestGuardus()
    {
      short port_num = 1;
      short port_type = 5;
      byte cdelay = 0;

      DS9490R.TMExtendedStartSession((short)1, (short)0, cdelay);
      int res;


      //  Reads the default port_num and port_type from registry
      if (DS9490R.TMReadDefaultPort(ref port_num, ref port_type) < 1)
        throw new Exception("ERROR, Could not read the default port_num and port_type from registry!\n");

      string buffer = "";

      res = DS9490R.Get_Version(ref buffer);
      if (res < 1)
        throw new Exception("Error, Can not get version");

      // Determines the driver type
      if (DS9490R.TMGetTypeVersion(port_type, ref buffer) < 0)
        throw new Exception("No Hardware Driver for this type found!");

      // Zero (network not free) and negative (no driver) both throw; only a positive handle
      // reaches the loop.
      int new_session_handle = DS9490R.TMExtendedStartSession(port_num, port_type, cdelay);

      //waits to get a session by the 1-Wire Network
      if (new_session_handle == 0)
      {
        throw new Exception("\nWaiting to get access to the 1-Wire network\n");

      }
      else if (new_session_handle < 0) // something wrong with driver
        throw new Exception("No Hardware Driver for this type found!");
      else if (new_session_handle > 0)  // Ok, handle opened 
      {
        DS9490R.TMSetup(new_session_handle);
        DS9490R.TMOverAccess(new_session_handle, ref state_buffer[0]);

        int sucess;
        _ProcessCommunicationInfo ProcessInfo;

        byte[] buf = new byte[32768];
        int len = buf.Length;
        ProcessInfo = new _ProcessCommunicationInfo();
        ProcessInfo.Status = _CommStatus.DOWNLOAD_BEGIN;
        // One CNotifyArgs is built and its Args[0] slot reused for every notification: first 0,
        // then ProcessInfo.
        CNotifyArgs dpargs = new CNotifyArgs(new object[1]);
        ((object[])dpargs.Args)[0] = 0; ;
        OnProgressNotify(this, dpargs);
        while (!m_canceled)
        {
          DS9490R.TMTouchByte(new_session_handle, 0xcc);
          DS9490R.TMTouchByte(new_session_handle, 0xaa);
          System.Threading.Thread.Sleep(1);

          sucess = 0; ;
          ProcessInfo.Percentage = 0;
          for (int i = 0; i < buf.Length; i++)
          {
            buf[i] = (byte)DS9490R.TMTouchByte(new_session_handle, 0xff);
            if (buf[i] == 0xAA)
              ++sucess;
            else
              ++sucess;
            // Integer math with len 32768: byte 16384 reports 50 and the last byte, 32767, reports
            // 99.
            ProcessInfo.Percentage = (byte)(((i) * 100) / len);
            ((object[])dpargs.Args)[0] = ProcessInfo;
            OnProgressNotify(this, dpargs);
          }
          PrintBuffer(buf, sucess);
          SaveBuffer(Path.Combine(Properties.Settings.Default.PathToDumpFiles, "teste.dmp"), buf, sucess);
          System.Threading.Thread.Sleep(1000);


        } // while
      } // session > 0
      // Reached on cancel; the session is ended and closed, then an exception with an empty
      // message is thrown, so the method never returns normally.
      DS9490R.TMEndSession(new_session_handle);
      DS9490R.TMClose(new_session_handle);
      throw new Exception("");

    }

    /// <summary>
    /// Handshake is assigned to a single handler, so one handshake runs TestDump once. The loop
    /// stops on cancel or when the download closes.
    /// </summary>
    protected void TestV2()
    {
      CDownloadDS9490R download;

      download = new CDownloadDS9490R();
      download.Open();
      download.ProcessCommunication.OnHandshake = new EventHandler(ProcessOnHandshake);

      download.ProcessCommunication.OnIdentifierRead = new OnIdentifierReadDelegate(ProcessOnIdentifierRead);
      download.ProcessCommunication.TryToReadButton = true;

      download.ProcessCommunication.HandshakeParams.Add(new _handshakeParm(_HandshakeMode.IDENTIFIER, 1000));

      while (!m_canceled && download.IsOpen())
        System.Threading.Thread.Sleep(1000);

      download.Close();
    }

    /// <summary>
    /// Runs TestV2 first; on cancel the bare exception jumps to the empty catch and then Finished.
    /// Otherwise it opens a session on the registry's default port and rescans the bus each pass
    /// until cancel.
    /// </summary>
    protected override void Run()
    {
      Started();
      try
      {
        TestV2();
        if (m_canceled)
          throw new Exception();

        short port_num = 1;
        short port_type = 5;
        byte cdelay = 0;

        //  Reads the default port_num and port_type from registry
        if (DS9490R.TMReadDefaultPort(ref port_num, ref port_type) < 1)
          throw new Exception("ERROR, Could not read the default port_num and port_type from registry!\n");

        // Starts as 50 NUL characters passed by ref to the version calls, and is reused later for
        // every log line.
        string buffer = new string('\0', 50);

        // Reading the DS9490R version
        if (DS9490R.Get_Version(ref buffer) < 1)
          throw new Exception("Error, Can not get version");

        // Determines the driver type
        if (DS9490R.TMGetTypeVersion(port_type, ref buffer) < 0)
          throw new Exception("No Hardware Driver for this type found!");

        // Get session with DS9490R
        int new_session_handle = DS9490R.TMExtendedStartSession(port_num, port_type, cdelay);

        //waits to get a session by the 1-Wire Network
        if (new_session_handle == 0)
        {
          throw new Exception("\nWaiting to get access to the 1-Wire network\n");
        }
        else if (new_session_handle < 0) // something wrong with driver
          throw new Exception("No Hardware Driver for this type found!");

        // if Ok, handle opened 
        if (new_session_handle > 0)
        {
          if (DS9490R.TMSetup(new_session_handle) != 1)
            throw new Exception("1-Wire network setup failed!");

          while (!m_canceled)
          {
            List<short[]> lrom;
            lrom = GetROMList(new_session_handle);

            // The log is cleared each pass, so it shows only the latest scan. With no device found
            // there is no sleep, and the next scan starts at once.
            LogClear(this, null);
            if (lrom.Count > 0)
            {

              foreach (short[] rom in lrom)
              {
                // Family byte, then rom[6] down to rom[1], then rom[7]:
                // {0x10,0xA1,0xB2,0xC3,0xD4,0xE5,0xF6,0x8C} prints 10-F6E5D4C3B2A1-8C; rom[8] is
                // not shown.
                buffer = string.Format("{0}-{1}{2}{3}{4}{5}{6}-{7}",
                      rom[0].ToString("X2"),
                      rom[6].ToString("X2"),
                      rom[5].ToString("X2"),
                      rom[4].ToString("X2"),
                      rom[3].ToString("X2"),
                      rom[2].ToString("X2"),
                      rom[1].ToString("X2"),
                      rom[7].ToString("X2"));
                LogWrite(buffer);

                // Read Device
                DS9490R.TMRom(new_session_handle, ref state_buffer[0], ref rom[0]);

                // Get device common information
                DS9490R.Specification spec = new DS9490R.Specification();
                DS9490R.TMGetFamilySpec(new_session_handle, state_buffer, ref spec);
                // Description is a NUL-padded char array; only the text before its first NUL is
                // logged.
                buffer = "  " + new string(spec.Description).Substring(0, Array.IndexOf(spec.Description, '\0'));
                LogWrite(buffer);

                if (rom[0] == 0x08 || rom[0] == 0x09) // iButton
                {
                  List<DS9490R.FileEntry> lfe = null;

                  // Get FILE list
                  lfe = GetFILEList(new_session_handle);

                  // Processa arquivos
                  if (lfe != null)
                  {
                    foreach (DS9490R.FileEntry fe in lfe)
                      {
                        buffer = string.Format("  File name: {0}", new string(fe.name));
                        LogWrite(buffer);

                        // Read FILE contents
                        byte[] file_buffer = new byte[7140];
                        short file_handle;

                        // Each file is opened, read with the 7140-byte buffer size as the limit,
                        // and closed before its text is logged; cont is the count TMReadFile
                        // returns.
                        file_handle = DS9490R.TMOpenFile(new_session_handle, state_buffer, fe);
                        // File buffer size
                        short len = (short)file_buffer.Length;
                        // Read FILE contents
                        short cont = DS9490R.TMReadFile(new_session_handle, ref state_buffer[0], file_handle, ref file_buffer[0], len);
                        DS9490R.TMCloseFile(new_session_handle, ref state_buffer[0], file_handle);

                        // A negative cont means the read failed, so nothing is shown.
                        buffer = "    " + Encoding.ASCII.GetString(file_buffer).Substring(0, cont < 0 ? 0 : cont);
                        LogWrite(buffer);

                    }
                  }
                }
                else if (rom[0] == 0x10) //Temperature sensor
                {
                  float etemp = 0.0F;

                  // Both the 0 and -100 failure results show as Erro.
                  if (ReadTemperature(new_session_handle, ref etemp) == 1)
                    buffer = "  Temp: " + etemp.ToString("f");
                  else
                    buffer = "  Temp: Erro";
                  LogWrite(buffer);
                }
              } // foreach rom
              System.Threading.Thread.Sleep(1000);
            }

          } // while
        } // session > 0
        // Reached only when cancel ends the loop; an exception jumps past it to the empty catch.
        DS9490R.TMEndSession(new_session_handle);
      }
      catch (Exception)
      {
      }
      Finished();


    } // run

    protected override void Dispose(bool disposing)
    {
      if (disposing && (components != null))
      {
        components.Dispose();
      }
      base.Dispose(disposing);
    }

    /// <summary>
    /// groupBox2 comes from fmWorker; both layouts are suspended so the size and title changes lay
    /// out once.
    /// </summary>
    private void InitializeComponent()
    {
      this.groupBox2.SuspendLayout();
      this.SuspendLayout();
      // 
      // fmTestDS9490R
      // 
      this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
      this.ClientSize = new System.Drawing.Size(487, 353);
      this.Name = "fmTestDS9490R";
      this.Text = "Teste DS9490R";
      this.groupBox2.ResumeLayout(false);
      this.ResumeLayout(false);
      this.PerformLayout();
    }
  }
}
