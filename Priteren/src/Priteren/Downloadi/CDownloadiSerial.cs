/*
 * Drives 1-Wire style exchanges over a serial port by sending each bit as one UART byte (0xFF for
 * a 1, 0x00 for a 0) at 115200 baud and reading back the bytes that return, with a 9600-baud 0xF0
 * exchange used for ResetPulse. Open confirms that the adapter answers its name line and then
 * starts the process-communication thread. TPHandshake works out which device protocol answers and
 * stores it in m_guardusAppProtocol, which GetGuardusAppProtocol hands out. The four protocol
 * objects are given the parameterless TPHandshake as a callback, so they can redo the handshake
 * with the last mode and timeout that worked. Most exchanges save Echo and SendMode, change them,
 * and restore them afterwards.
 */
#region

using System;
using System.IO.Ports;
using System.Threading;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Communication.RS232;
using Priteren.Downloadi.ProcessCommunication;
using Priteren.Protocol.C0C1Protocol;
using Priteren.Protocol.Hardware;
using Priteren.Protocol.Hardware.Aliado.ThePipe;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;

#endregion

namespace Priteren.Downloadi
{
  /// <summary>
  /// Serial implementation of IDownloadi; port handling comes from CRS232Communication, and the
  /// device protocol is picked at handshake time rather than at construction.
  /// </summary>
  public class CDownloadiSerial : CRS232Communication, IDownloadi
  {
    #region Public Properties

    public CGxFwAppProtocol GuardusGxProtocol
    {
      get { return m_guardusGx; }
    }

    public virtual bool IrSupport
    {
      get { return false; }
    }


    public CProcessComunication ProcessCommunication
    {
       get { return m_processCommunication; }
    }


    /// <summary>
    /// Only forwards to the process-communication object; nothing is stored here.
    /// </summary>
    public EventHandler OnNotify
    {
      get { return m_processCommunication.OnNotify; }
      set { m_processCommunication.OnNotify = value; }
    }

    #endregion

    #region Internal

    #region Private Variables

    /// <summary>
    /// Used by the parameterless TPHandshake and overwritten only after a handshake succeeds, so a
    /// failed attempt never replaces the last good settings.
    /// </summary>
    private _HandshakeMode m_lastHandshakeMode = _HandshakeMode.Application1Wire;
    private int m_lastHandshakeTimeout = 1000;

    #endregion

    #region Protected Variables

    protected CThePipeProtocol m_thePipeProtocol;
    protected CGuardusTProtocol m_guardusT;
    protected CGuardusGProtocol m_guardusG;
    protected CGxFwAppProtocol m_guardusGx;
    /// <summary>
    /// Null until a handshake succeeds, and set back to null by every failed handshake and by
    /// ResetInterface.
    /// </summary>
    protected IGuardusAppProtocol m_guardusAppProtocol;
    protected CProcessComunication m_processCommunication;
    #endregion

    #region Public methods

    public CDownloadiSerial(string portName)

      : base(portName)
    {
      m_thePipeProtocol = new CThePipeProtocol(this);
      m_guardusT = new CGuardusTProtocol(this);
      m_guardusG = new CGuardusGProtocol(this);
      m_guardusGx = new CGxFwAppProtocol(this);

      // Each protocol gets the same callback, so any of them can rerun the handshake with the
      // remembered mode and timeout.
      m_thePipeProtocol.TPHandshake = TPHandshake;
      m_guardusT.TPHandshake = TPHandshake;
      m_guardusG.TPHandshake = TPHandshake;
      m_guardusGx.TPHandshake = TPHandshake;
      m_processCommunication = new CProcessComunication(this);
    }

    #region IDownloadi Membders

    public IGuardusAppProtocol GetGuardusAppProtocol()
    {
      return m_guardusAppProtocol;
    }

    /// <summary>
    /// Sets 115200 baud, 8 data bits, no parity, two stop bits, byte-by-byte send and receive, 100
    /// ms timeouts, RTS on and DTR off; returns false only if applying the settings throws.
    /// </summary>
    public virtual bool SetTo1Wire()
    {
      try
      {
        Echo = true;
        m_config.SendMode = TransmitionMode.Byte;
        m_config.RecvMode = TransmitionMode.Byte;
        m_config.BaudRate = 115200;
        m_config.Parity = Parity.None;
        m_config.DataBits = 8;
        m_config.StopBits = StopBits.Two;
        m_config.ReadTimeout = 100;
        m_config.WriteTimeout = 100;
        m_config.DtrEnable = false;
        m_config.RtsEnable = true;
        AplyConfig();
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public virtual bool SetToIr()
    {
      return false;
    }

    /// <summary>
    /// Both arguments are ignored; dropping the protocol and waiting 3 s makes the next TPHandshake
    /// detect the device again.
    /// </summary>
    public virtual bool ResetInterface(CHardwareProtocol._ErrorCode errorCode, int timeout)
    {
      m_guardusAppProtocol = null;
      System.Threading.Thread.Sleep(3000);
      return true;
    }


    /// <summary>
    /// Writes fixed values into the caller's struct after clearing it; no port traffic is involved.
    /// </summary>
    public virtual bool GetInterfaceId(ref _InterfaceId interfaceId, int timeout)
    {
      try
      {
        interfaceId.Empty();
        interfaceId.HardwareId = _InterfaceCode.DownloadiSerial;
        interfaceId.InterfaceName = "Download-i Serial";
        return true;
      }
      catch (Exception)
      {
        return false;
      }
    }

    public bool TPHandshake()
    {
      return TPHandshake(m_lastHandshakeMode, m_lastHandshakeTimeout);
    }

    /// <summary>
    /// Queries the current protocol first, and runs full detection only if there is no protocol or
    /// the query fails. Modes other than the three handled here fail and clear the protocol.
    /// </summary>
    public virtual bool TPHandshake(_HandshakeMode mode, int timeout)
    {
      bool ret = false;

      try
      {
        if (m_guardusAppProtocol != null)
        {
          ret = m_guardusAppProtocol.TPQuery(timeout);
        }
        if (!ret)
        {
          m_guardusAppProtocol = null;
          switch (mode)
          {
            case _HandshakeMode.ApplicationTouch:
            case _HandshakeMode.Application1Wire:
              SetTo1Wire();
              // The handshake loop gets an extra second over the caller's timeout, so 1000 becomes
              // a 2000 ms deadline, while SelectProtocol keeps the original value.
              if (HandShakeSequence(mode, (timeout + 1000)))
              {
                ret = SelectProtocol(timeout);
              }
              break;

            case _HandshakeMode.ThePipe:
              SetTo1Wire();
              ret = ThePipeHandshake(timeout);
              if (ret)
              {
                m_guardusAppProtocol = m_thePipeProtocol;
                ret = true;
              }
              break;
            default:
              m_guardusAppProtocol = null;
              ret = false;
              break;
          }
        }
      }
      catch (Exception)
      {
        ret = false;
      }
      // Remember the settings only on success; on any failure, including an exception, the
      // protocol is cleared so stale state is not reused.
      if (ret)
      {
        m_lastHandshakeMode = mode;
        m_lastHandshakeTimeout = timeout;
      }
      else
      {
        m_guardusAppProtocol = null;
      }

      return ret;
    }

    /// <summary>
    /// Walks a single search path bit by bit and returns the first 8-byte identifier found, least
    /// significant bit first; the port settings are restored on every path, and a failure adds an
    /// 800 ms pause.
    /// </summary>
    public bool TBFirst(ref _IdentifierCode identifier, int timeout)
    {
      identifier.Empty();
      SetTo1Wire();
      TransmitionMode tmode = SendMode;
      SendMode = TransmitionMode.Buffer;
      bool b_echo = Echo;
      Echo = false;
      bool ret;
      byte count;
      // SetData stays 0, so bitPosition (starting at 1) never equals or falls below it; whenever
      // both read bits are 0, the code therefore takes the 0 branch.
      byte bitPosition = 1;
      byte arrayIndex = 0;
      byte Byte = 1;
      byte nSegTest;
      byte[] SendData = new byte[2] { 1, 1 };
      byte[] ReadData = new byte[2];
      byte SetData = 0;
      byte[] myId = new byte[8];
      try
      {
        SetBuadRate(115200);
        SetTimeout(timeout);
        CommPort.BreakState = true;
        System.Threading.Thread.Sleep(50);
        CommPort.BreakState = false;
        // Only reset codes 1 and 2 (exactly two, or more than two bytes read back) are accepted as
        // a device being present.
        byte resetResult = TouchReset();
        if (resetResult != 1 && resetResult != 2)
        {
          ret = false;
        }
        else
        {
          ret = true;
        }

        if (ret)
        {
          count = TouchByte(0xF0);
          do
          {
            TouchBits(SendData, ReadData, 2);
            // Combines the bit and its complement: {1,0} gives 2 and selects bit 1, {0,1} gives 1
            // and selects bit 0, {0,0} gives 0 and falls to the SetData rule, and {1,1} gives 3
            // and aborts.
            count = (byte)(ReadData[0] << 1);
            count |= ReadData[1];
            if (count == 3)
            {
              ret = false;
              break;
            }
            else
            {
              if (count > 0)
              {
                nSegTest = ((count & 0x01) == 0x00) ? (byte)1 : (byte)0;
              }
              else if (bitPosition < SetData)
              {
                nSegTest = ((myId[arrayIndex] & Byte) > 0) ? (byte)1 : (byte)0;
              }
              else
              {
                nSegTest = (bitPosition == SetData) ? (byte)1 : (byte)0;
              }
              if (nSegTest == 1)
              {
                myId[arrayIndex] |= Byte;
              }
              else
              {
                myId[arrayIndex] &= (byte)(~Byte);
              }

              // Writes the chosen direction bit back so that the search continues along that path;
              // the value read here is not used afterwards.
              nSegTest = TouchBit(nSegTest) ? (byte)1 : (byte)0;

              bitPosition++;
              // The mask moves left; after eight shifts it wraps to 0, which moves to the next
              // byte and restarts the mask at 1, so the loop ends after 64 bits.
              Byte <<= 1;
              if (Byte == 0)
              {
                arrayIndex++;
                Byte++;
              }
            }

            /* loop until through all ROM bytes 0-7 */
          } while (arrayIndex < 8);
        }
        if (ret)
        {
          // A CRC-8 over all eight bytes, including the stored check byte, comes out 0 only when
          // the identifier is intact.
          if (CCRC8.Calc(0, myId, (uint)myId.Length) == 0)
          {
            identifier = myId;
          }
          else
          {
            ret = false;
          }
        }
      }
      catch (Exception)
      {
        ret = false;
      }
      SendMode = tmode;
      Echo = b_echo;
      if (!ret)
      {
        System.Threading.Thread.Sleep(800);
      }
      return ret;
    }

    /// <summary>
    /// Any failed step, whether opening the port, the echoed name line or starting the thread,
    /// throws into the catch, which closes the port and returns false.
    /// </summary>
    override public bool Open()
    {
      try
      {
        m_processCommunication.Status = _CommStatus.Starting;
        if (!(base.Open()))
        {
          throw new Exception("Erro abrindo " + GetCommPort());
        }
        System.Threading.Thread.Sleep(100);
        SetTo1Wire();
        base.Purge();
        // The adapter must return this exact line or the port is treated as the wrong device.
        CommPort.WriteLine("Download-i Serial");
        if (CommPort.ReadLine() != "Download-i Serial")
        {
          throw new Exception("Erro abrindo" + GetCommPort());
        }

        // Start Event Thread
        if (!m_processCommunication.Start())
        {
          throw new Exception("Erro abrindo" + GetCommPort());
        }

        return true;
      }
      catch (Exception)
      {
        base.Close();
        return false;
      }
    }

    override public bool Close()
    {
      bool ret;
      try
      {
        // The && means base.Close runs only if stopping the thread succeeded; the status becomes
        // Disconnected even when ret is false, and Error only on an exception.
        ret = m_processCommunication.Stop() && base.Close();
        m_processCommunication.Status = _CommStatus.Disconnected;
      }
      catch
      {
        ret = false;
        m_processCommunication.Status = _CommStatus.Error;
      }
      return ret;
    }

    /// <summary>
    /// The order of the checks matters: a Coordinator serial number selects GuardusT; otherwise
    /// GuardusG answers for anything except a G3 with hardware version 3 or higher; that case, for
    /// example a G3 with version 3, goes to Gx, which alone uses Buffer send mode.
    /// </summary>
    public bool SelectProtocol(int timeout)
    {
      _GuardusId guardusIdentifier = new _GuardusId();
      _IdentifierCode nodeAddressID = new _IdentifierCode();
      if (m_guardusT.TPReadSerialNumber(ref nodeAddressID, timeout) &&
          (nodeAddressID.Type == (byte)_IDTypeFamily.Coordinator))
      {
        SendMode = TransmitionMode.Byte;
        m_guardusAppProtocol = m_guardusT;
      }
      else if (m_guardusG.TPReadGuardusId(ref guardusIdentifier, timeout) &&
               ((guardusIdentifier.Model != _GuardusType.GuardusG3) || (guardusIdentifier.HardwareVersion < 3)))
      {
        SendMode = TransmitionMode.Byte;
        m_guardusAppProtocol = m_guardusG;
      }
      else if (m_guardusGx.TPReadGuardusId(ref guardusIdentifier, timeout))
      {
        SendMode = TransmitionMode.Buffer;
        m_guardusAppProtocol = m_guardusGx;
      }
      else
      {
        m_guardusAppProtocol = null;
      }

      return m_guardusAppProtocol != null;
    }

    #endregion //IDownload

    #endregion //public Methods

    #region Private Methods

    /// <summary>
    /// Makes up to 10 attempts, 5 ms apart, at 9600 baud with a 20 ms timeout. A reply passes when
    /// its low nibble is 0 and its high nibble is not all ones, so an unchanged 0xF0 fails and 0xE0
    /// passes. The baud rate and Echo are restored afterwards, but the 20 ms timeout is left in
    /// place.
    /// </summary>
    private bool ResetPulse()
    {
      bool st = false;
      byte[] buffer = new byte[] { 0xF0 };
// ReSharper disable once RedundantAssignment
      byte b = 0;
      bool echo = Echo;
      Echo = false;
      SetTimeout(20);
      SetBuadRate(9600);
      try
      {
        for (int i = 0; (i < 10) && (!st); i++)
        {
          Thread.Sleep(5);
          if (Send(buffer, 0, 1) == true && ReceiveByte(ref b) == true)
          {
            st = (((b & 0x0F) == 0x00) && ((b & 0xF0) != 0xF0)) ? true : false;
          }
          else
          {
            st = false;
          }
        }
      }
      catch (Exception)
      {
        st = false;
      }
      SetBuadRate(115200);
      Echo = echo;

      return st;
    }

    static byte[] _handshakeSequenceG = new byte[]{
       0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0x00, 0xFF, 0xFF, 0xFF, 0xFF, 
       0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 
       0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 
       0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 
       0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF,
       0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF, 0xFF}; // Comando unico 
    /// <summary>
    /// Sends the whole table in one Buffer-mode write, throws away whatever was received, restores
    /// the send mode and waits 20 ms; the result is always true.
    /// </summary>
    private bool SendHandShakeSequenceG()
    {
      TransmitionMode tmode = SendMode;
      SendMode = TransmitionMode.Buffer;
      Send(_handshakeSequenceG, 0, _handshakeSequenceG.Length);
      Purge();
      SendMode = tmode;
      System.Threading.Thread.Sleep(20);
      return true;
    }

    /// <summary>
    /// After a reset, 0x55 and then eight 0x00 bytes must each read back unchanged; the loop stops
    /// at the first mismatch.
    /// </summary>
    private bool SendHandShakeSequenceT()
    {
      bool ret = true;

      TransmitionMode tmode = SendMode;
      SendMode = TransmitionMode.Buffer;
      bool b_echo = Echo;
      Echo = false;

      TouchReset();
      ret = TouchByte(0x55) == 0x55;
      for (int i = 0; (i < 8) && (ret); i++)
      {
        ret = TouchByte(0x00) == 0x00;
      }


      SendMode = tmode;
      Echo = b_echo;
      System.Threading.Thread.Sleep(20);
      return ret;
    }

    static byte[] _Query = new byte[] { 0x09, 0x3f, 0xF9 };
    /// <summary>
    /// startTime is really the deadline. Each pass pulses a serial break, resets, and skips to the
    /// next pass if ResetPulse fails. The pass succeeds as soon as the matching query answers, and
    /// this method only clears the protocol, leaving the choice to SelectProtocol.
    /// </summary>
    bool HandShakeSequence(_HandshakeMode mode, int timeout)
    {
      bool ret = false;
      DateTime startTime = DateTime.Now.AddMilliseconds(timeout);
      m_guardusAppProtocol = null;

      while (DateTime.Now < startTime && !ret)
      {
        CommPort.BreakState = true;
        Thread.Sleep(1);
        CommPort.BreakState = false;
        TouchReset();
        if (!ResetPulse())
        {
          Thread.Sleep(1);
          continue;
        }
        if (mode == _HandshakeMode.ApplicationTouch)
        {
          if (SendHandShakeSequenceT() && m_guardusT.TPQuery(20))
          {
            ret = true;
          }
        }
        else
        {
          if (SendHandShakeSequenceG())
          {
            if (m_guardusG.TPQuery(50))
            {
              ret = true;
            }
            else if (m_guardusGx.TPQuery(50))
            {
              ret = true;
            }
            else
            {
              // Neither G nor Gx answered, so the line is reset again before the next pass.
              ResetPulse();
            }
          }
        }
      }

      return ret;
    }

    /// <summary>
    /// Makes up to five attempts at 57600 baud, each sending 0x50 four times, the last one with
    /// Echo off, and expecting 0x51 back. A failed attempt restores Echo and waits 500 ms, so the
    /// worst case is about 5 s. The port is left at 57600 baud.
    /// </summary>
    private bool ThePipeHandshake(int timeout)
    {
      bool ret = false;
      for (int tryCount = 0; tryCount < 5 && !ret; tryCount++)
      {
        bool b_echo = Echo;
        try
        {
          SetBuadRate(57600);
          Purge();
          System.Threading.Thread.Sleep(500);
          if (!Send((0x50)))
          {
            throw new Exception("Erro fazendo handshake com The Pipe");
          }
          if (!Send((0x50)))
          {
            throw new Exception("Erro fazendo handshake com The Pipe");
          }
          System.Threading.Thread.Sleep(10);
          if (!Send((0x50)))
          {
            throw new Exception("Erro fazendo handshake com The Pipe");
          }
          System.Threading.Thread.Sleep(15);
          Echo = false;
          if (!Send((0x50)))
          {
            throw new Exception("Erro fazendo handshake com The Pipe");
          }
          System.Threading.Thread.Sleep(15);
          byte b = 0;
          if (!ReceiveByte(ref b))
          {
            throw new Exception("Erro fazendo handshake com The Pipe");
          }
          Echo = b_echo;
          if (b != 0x51)
          {
            throw new Exception("Erro fazendo handshake com The Pipe");
          }
        }
        catch (Exception)
        {
          Echo = b_echo;
          System.Threading.Thread.Sleep(500);
          ret = false;
          continue;
        }
        ret = true;
      }
      return ret;
    }

    #region TVector

// ReSharper disable once InconsistentNaming
    private byte TouchReset()
    {
      // Reads up to 20 bytes and maps the count to a code: none gives 3, one gives 0, two give 1,
      // more than two give 2.
      byte ret;
      byte[] buffer = new byte[20];
      int count;
      count = Receive(buffer, 0, buffer.Length);

      if (count < 1)
      {
        ret = 0x3;
      }
      else if (count == 1)
      {
        ret = 0x0;
      }
      else if (count > 2)
      {
        ret = 0x2;
      }
      else
      {
        ret = 0x1;
      }
      return ret;
    }

// ReSharper disable once InconsistentNaming
    private byte TouchByte(byte bOutCh)
    {
      // Expands the byte least significant bit first, so 0xF0 goes out as four 0x00 followed by
      // four 0xFF, then rebuilds the reply from bit 0 of each returned byte. A send failure
      // returns 0x00 and a short read returns 0xFF.
      byte bInCh = 0x00, i;
      byte[] lpbOutBuffer = new byte[8];
      byte[] lpbInBuffer = new byte[8];

      for (i = 0; i < 8; i++)
      {
        lpbOutBuffer[i] = (byte)(((bOutCh & 0x01) != 0) ? 0xFF : 0x00);
        bOutCh = (byte)(bOutCh >> 1);
      }

      if (!Send(lpbOutBuffer, 0, 8))
      {
        return 0x00;
      }
      if (Receive(lpbInBuffer, 0, 8) != 8)
      {
        return 0xFF;
      }

      for (i = 0; i < 8; i++)
      {
        bInCh = (byte)(bInCh >> 1);
        bInCh = (byte)(bInCh | ((lpbInBuffer[i] & 0x01) != 0 ? 0x80 : 0x00));
      }

      return bInCh;
    }

    /// <summary>
    /// Sends nCount expanded bits but always reads back exactly two bytes, so the callers here use
    /// it with nCount 2.
    /// </summary>
    private bool TouchBits(byte[] lpbOutBuffer, byte[] lpbInBuffer, int nCount)
    {
      int i;
      byte[] lpbTmpOut = new byte[nCount];
      byte[] lpbTmpIn = new byte[2];

      for (i = 0; i < nCount; i++)
      {
        lpbTmpOut[i] = (byte)(((lpbOutBuffer[i] & 0x01) != 0) ? 0xFF : 0x00);
      }

      if (!Send(lpbTmpOut, 0, nCount))
      {
        return false;
      }

      if (Receive(lpbTmpIn, 0, 2) != 2)
      {
        return false;
      }

      
     
      lpbInBuffer[0] = (byte)(lpbTmpIn[0] & 0x01);
      lpbInBuffer[1] = (byte)(lpbTmpIn[1] & 0x01);

      return true;
    }

// ReSharper disable once InconsistentNaming
    private bool TouchBit(byte bOutBit)
    {
      // The result tells only whether one byte went out and one came back; the value of the
      // returned bit is discarded.
      byte[] lpbInBuffer = new byte[1];
      byte[] lpbOutBuffer = new byte[1];
      lpbOutBuffer[0] = (byte)(((bOutBit & 0x01) == 0x1) ? 0xFF : 0x00);

      return Send(lpbOutBuffer, 0, 1) && Receive(lpbInBuffer, 0, 1) == 1
               ? true
               : false;
    }

    #endregion

    #endregion Private Methods

    #endregion
  }
}
