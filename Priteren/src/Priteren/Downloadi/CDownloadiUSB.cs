/*
 * Drives USB Download-i interfaces through the port base class. The abstract class creates the
 * logger protocol objects and gives the T, G and Gx ones the parameterless TPHandshake. It wraps
 * 1-Wire payloads in a CRC8-checked frame built in one shared buffer, and on Open it reads the
 * interface id and starts the event thread. The 2008 subclass hands the handshake, id query and
 * local timeout to a CDownloadiV2Protocol. It then picks the application protocol, which
 * GetGuardusAppProtocol returns, and sends 0xC0 frames raw while every other frame goes out
 * wrapped for 1-Wire.
 */
#region

using System;
using System.Text;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Communication;
using Priteren.Communication.USB;
using Priteren.Downloadi.ProcessCommunication;
using Priteren.Protocol.C0C1Protocol;
using Priteren.Protocol.Hardware.CollectorGprs;
using Priteren.Protocol.Hardware.Downloadi;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;

#endregion

namespace Priteren.Downloadi
{
  #region Componentes Genericos

// ReSharper disable once InconsistentNaming
  public abstract class CDownloadiUSB : CUSBFTD2xxCommunication, IDownloadi
  {

    #region Protected Fields

    /// <summary>
    /// Size of the shared USB frame buffer. A frame is dataLen plus 7 bytes, so it bounds dataLen.
    /// </summary>
    protected const int _BUFFER_LEN = 512;
    /// <summary>
    /// GetMaxBufferSizeToSend returns this. CDownloadiUSBv2008 declares its own
    /// _MAX_DATA_LEN_TO_RECV of 128 and overrides GetMaxBufferSizeToReceive, so it reports 128, not
    /// the 240 below.
    /// </summary>
    protected const int _MAX_DATA_LEN_TO_SEND = 32;
    protected const int _MAX_DATA_LEN_TO_RECV = 240;
    /// <summary>
    /// Stays false unless CDownloadiUSBv2008.Open reads hardware id 0xA1. SetToIr in that class
    /// returns this flag.
    /// </summary>
    protected bool m_irSupport;

    protected CGuardusTProtocol m_guardusT;
    protected CGuardusGProtocol m_guardusG;
    protected CGxFwAppProtocol m_guardusGx;
    protected CGxFwMonProtocol m_guardusGxMon;
    protected CCollectorGPRSProtocol m_collectorGprs;
    /// <summary>
    /// Only ChooseGxProtocol and ChooseProtocol write this, and each sets it to null when no device
    /// is identified. It is null until one of them succeeds.
    /// </summary>
    protected IGuardusAppProtocol m_guardusAppProtocol;

    /// <summary>
    /// Every SendTo1Wire call builds its frame here instead of allocating a new array.
    /// </summary>
    protected byte[] m_USBSendBuffer;
    /// <summary>
    /// Open fills this through the virtual GetInterfaceId. The 2008 GetInterfaceId then returns
    /// this copy instead of querying again.
    /// </summary>
    protected _InterfaceId m_interfaceId;

    /// <summary>
    /// Responsável pela comunicação do serviço com a dll.
    /// </summary>
    protected CProcessComunication m_processCommunication;

    #endregion Protected Fields

    #region Public Constructors

    /// <summary>
    /// The Gx monitor and GPRS protocols are created like the others but, unlike the T, G and Gx
    /// protocols, do not get the TPHandshake callback.
    /// </summary>
    public CDownloadiUSB(int port)
      : base(port)
    {
      m_guardusT = new CGuardusTProtocol(this);
      m_guardusG = new CGuardusGProtocol(this);
      m_guardusGx = new CGxFwAppProtocol(this);
      m_guardusGxMon = new CGxFwMonProtocol(this);
      m_collectorGprs = new CCollectorGPRSProtocol(this);
      // Only the Gx application protocol is set to SleepONop.
      m_guardusGx.SleepONop = true;

      m_guardusT.TPHandshake = TPHandshake;
      m_guardusG.TPHandshake = TPHandshake;
      m_guardusGx.TPHandshake = TPHandshake;

      m_USBSendBuffer = new byte[_BUFFER_LEN];
      m_processCommunication = new CProcessComunication(this);
    }

    #endregion Public Constructors

    #region Public MEthods

    public override int GetMaxBufferSizeToSend()
    {
      return _MAX_DATA_LEN_TO_SEND;
    }

    public override int GetMaxBufferSizeToReceive()
    {
      return _MAX_DATA_LEN_TO_RECV;
    }

    public CGxFwMonProtocol GetGuardusMonProtocol()
    {
      return m_guardusGxMon;
    }

    public IGuardusAppProtocol GetGuardusAppProtocol()
    {
      return m_guardusAppProtocol;
    }

    public abstract bool SetTo1Wire();

    public abstract bool SetToIr();

    public abstract bool ChooseProtocol(int timeout);

    /// <summary>
    /// Reads the Guardus id through the Gx protocol. A CollectorGPRS model selects the GPRS
    /// protocol and any other model selects Gx. If the read fails, the exception path clears the
    /// protocol and returns false. The 2008 TPHandshake uses this for infrared application mode.
    /// </summary>
    protected bool ChooseGxProtocol(int timeout)
    {
      bool ret = true;
      try
      {
        _GuardusId guardusIdentifier = new _GuardusId();
        if (!m_guardusGx.TPReadGuardusId(ref guardusIdentifier, timeout))
        {
          throw new Exception("Erro identificando device.");
        }
        _GuardusType deviceType = guardusIdentifier.Model;
        if (deviceType == _GuardusType.CollectorGPRS)
        {
          m_guardusAppProtocol = m_collectorGprs;
        }
        else
        {
          m_guardusAppProtocol = m_guardusGx;
        }
      }
      catch (Exception)
      {
        m_guardusAppProtocol = null;
        ret = false;
      }

      return ret;
    }
    /// <summary>	Logo apos chamar opencomm ou opencomview</summary>
    public abstract bool GetInterfaceId(ref _InterfaceId interfaceId, int timeout);

    public abstract bool ResetInterface(CHardwareProtocol._ErrorCode errorCode, int timeout);

    public abstract bool TPHandshake(_HandshakeMode mode, int timeout);

    public abstract bool SetLocalTimeout(int timeout);

    /// <summary>
    /// Frame: 0x5A, 0x02, response length, 16-bit LSB timeout, data length, data, inverted CRC8.
    /// The timeout is (ReadTimeout - 20)/3, so 320 ms gives 100. Data is copied from offset.
    /// </summary>
    public bool SendTo1Wire(byte[] databuffer, int offset, int dataLen, int reponseLen)
    {
      bool ret = false;
      try
      {
        // Frame layout for dataLen 3: bytes 0 to 5 are the header, 6 to 8 the data, and index 9
        // holds the CRC, so 10 bytes are sent.
        m_USBSendBuffer[0] = 0x5A;
        m_USBSendBuffer[1] = 0x02;
        m_USBSendBuffer[2] = (byte)reponseLen;
        CUtil.EncodeWordLSB(m_USBSendBuffer, (ushort)((Configuration.ReadTimeout - 20) / 3), 3);
        m_USBSendBuffer[5] = (byte)dataLen;
        // If offset plus dataLen runs past databuffer, or the frame runs past the 512-byte buffer,
        // this throws and the catch returns false.
        System.Array.Copy(databuffer, offset, m_USBSendBuffer, 6, dataLen);
        // CRC8 starts from 0 and covers the header and the data, and its bitwise complement closes
        // the frame.
        m_USBSendBuffer[6 + dataLen] = (byte)~CCRC8.Calc(0, m_USBSendBuffer, (uint)(6 + dataLen));

        ret = base.Send(m_USBSendBuffer, 0, 7 + dataLen);
      }
      catch (Exception)
      {
        ret = false;
      }
      return ret;
    }

    /// <summary>
    /// 9 bytes: ASCII YYYYMMDD plus CRC. CRC8 over the whole reply must equal 0x35. A date that
    /// does not parse or is out of range becomes MaxValue but still returns true.
    /// </summary>
    public bool GetBuildDate(ref DateTime buildDateTime)
    {
      bool ret = true;

      byte[] sendBuffer = new byte[] { 0x5A, 0xAA, 0xBE };
      byte[] dataBuffer = new byte[9];

      // Stale bytes are discarded first, so the 9 bytes read below are the reply to this request.
      Purge();
      if (!base.Send(sendBuffer, 0, 3))
      {
        ret = false;
      }
      else if (Receive(dataBuffer, 0, 9) != 9)
      {
        ret = false;
      }
      else if (CCRC8.Calc(CCRC8.ResetValue, dataBuffer, 9) != 0x35)
      {
        ret = false;
      }
      else
      {
        int year;
        int month;
        int day;
        // For the digits "20080428" this gives year 2008, month 4 and day 28. TryParse leaves 0
        // for digits it cannot read, and the DateTime constructor then throws into the MaxValue
        // path.
        Int32.TryParse(Encoding.Default.GetString(new byte[] { dataBuffer[0], dataBuffer[1], dataBuffer[2], dataBuffer[3] }), out year);
        Int32.TryParse(Encoding.Default.GetString(new byte[] { dataBuffer[4], dataBuffer[5] }), out month);
        Int32.TryParse(Encoding.Default.GetString(new byte[] { dataBuffer[6], dataBuffer[7] }), out day);

        try
        {
          buildDateTime = new DateTime(year, month, day);
        }
        catch
        {
          buildDateTime = DateTime.MaxValue;
        }
      }

      return ret;
    }

    /// <summary>
    /// Repeats the last handshake that succeeded. Before any success it uses Application1Wire with
    /// 1000 ms.
    /// </summary>
    public bool TPHandshake()
    {
      return TPHandshake(m_lastHandshakeMode, m_lastHandshakeTimeout);
    }

    /// <summary>
    /// Only a successful derived TPHandshake writes these. The 2008 class stores the timeout after
    /// raising it to at least 2000.
    /// </summary>
    protected _HandshakeMode m_lastHandshakeMode = _HandshakeMode.Application1Wire;
    protected int m_lastHandshakeTimeout = 1000;


    /// <summary>
    /// A CRC8 of 0x35 over all 9 bytes and 0 over the first 8 gives an 8-byte ROM id. On no reply,
    /// the command goes out again with 0x02 as its last byte.
    /// </summary>
    public virtual bool TBFirst(ref _IdentifierCode identifier, int timeout)
    {
      bool ret;
      byte[] msgOut = new byte[] { 0x5A, 0x90, 0x7E };
      byte[] result = new byte[9];
      int count = 9;

      try
      {
        identifier.Empty();
        // The timeout applies to the read of exactly 9 reply bytes. A shorter reply takes the
        // resend branch.
        SetTimeout(timeout);
        if (base.Send(msgOut, 0, msgOut.Length) && (Receive(result, 0, count) == count))
        {
          ret = (CCRC8.Calc(0, result, (uint)result.Length) == 0x35);
          if (ret)
          {
            ret = (CCRC8.Calc(0, result, (uint)result.Length - 1) == 0);
          }
          if (ret)
          {
            // The ninth byte is dropped, and the 8 bytes whose CRC8 is 0 become the identifier.
            System.Array.Resize(ref result, 8);
            identifier = result;
          }
        }
        else
        {
          msgOut[2] = 0x02;
          // The result of this resend is ignored, so the call returns false whether or not it goes
          // out.
          base.Send(msgOut, 0, msgOut.Length);
          ret = false;
        }
      }
      catch (Exception)
      {
        ret = false;
      }

      return ret;
    }

    /// <summary>
    /// The interface id is read right after the port opens. Anything that fails closes the port
    /// again.
    /// </summary>
    override public bool Open()
    {
      try
      {
        // Order matters: the port must be open before the id query, and the event thread starts
        // only after the id is known. In the 2008 class, base.Open reaches that class's
        // GetInterfaceId through the virtual call.
        if (!base.Open())
        {
          throw new Exception("Erro abindo " + GetCommPort());
        }

        // get interface id
        m_interfaceId.Empty();
        if (!GetInterfaceId(ref m_interfaceId, 1000))
        {
          throw new Exception("Erro abindo " + GetCommPort());
        }

        // Start Event Thread
        if (!m_processCommunication.Start())
        {
          throw new Exception("Erro abindo " + GetCommPort());
        }

        return true;
      }
      catch (Exception)
      {
        // This is the virtual Close, so a failed Open also stops the event thread.
        Close();
        return false;
      }
    }

    override public bool Close()
    {
      bool ret = true;
      try
      {
        if (m_processCommunication != null)
        {
          // With &= both Stop and base.Close run, so a failed Stop still closes the port while
          // making the result false.
          ret &= m_processCommunication.Stop();
        }
        ret &= base.Close();
        // This line runs even when m_processCommunication was null and, if it is, throws into the
        // catch.
        m_processCommunication.Status = _CommStatus.Disconnected;
      }
      catch
      {
        m_processCommunication.Status = _CommStatus.Error;
        ret = false;
      }
      return ret;
    }

    public override bool Send(byte data)
    {
      // Goes through the virtual Send(byte[], int, int). In the 2008 class, a single 0xC0 byte
      // therefore goes out raw and any other byte gets the 1-Wire frame.
      return Send(new byte[] { data }, 0, 1);
    }

    public bool SendTransparent(byte[] databuffer, int offset, int dataLen)
    {
      // Calls the base Send directly, skipping the override, so no 1-Wire frame is added.
      return base.Send(databuffer, offset, dataLen);
    }

    #endregion Public MEthods

    #region Privates variables

    public bool IrSupport
    {
      get { return m_irSupport; }
    }

    public CProcessComunication ProcessCommunication
    {
       get { return m_processCommunication; }
    }


    /// <summary>
    /// Explicit interface member, reachable only through an IDownloadi reference. It forwards to
    /// the event-thread object.
    /// </summary>
    EventHandler IDownloadi.OnNotify
    {
      get { return m_processCommunication.OnNotify; }
      set { m_processCommunication.OnNotify = value; }
    }

    #endregion
  }

  #endregion Componentes Genericos

  #region USB Device Específico

  public class CDownloadiUSBv2008 : CDownloadiUSB
  {

    #region Privates variables

    /// <summary>
    /// Hides the base constant. The override of GetMaxBufferSizeToReceive below returns this 128.
    /// </summary>
    private const int _MAX_DATA_LEN_TO_RECV = 128;
    /// <summary>
    /// Firmware build dates from this date on support the interface id query.
    /// </summary>
    protected static System.DateTime USB_2008_DATETIME = new System.DateTime(2008, 4, 28);

    private CDownloadiV2Protocol m_downloadiProtocol;
    #endregion

    #region Public Properties

    public CDownloadiV2Protocol DownloadiProtocol
    {
      get { return m_downloadiProtocol; }
      set { m_downloadiProtocol = value; }
    }

    #endregion

    #region Constructors

    public CDownloadiUSBv2008(int port)
      : base(port)
    {
        // This protocol object shares the port. The handshake, interface id and local timeout are
        // delegated to it.
        m_downloadiProtocol = new CDownloadiV2Protocol(this);
    }

    #endregion

    #region Overrides

    public override bool Open()
    {
      bool ret = base.Open();
      // Hardware id 0xA1 marks an interface with infrared support.
      if (ret && ((ushort)m_interfaceId.HardwareId == (ushort)0xa1))
      {
        m_irSupport = true;
      }
     // Runs even when Open failed, and its result is ignored. The value returned reflects only the
     // open.
     SetLocalTimeout(3000);
      return ret;
    }

    public override int GetMaxBufferSizeToSend()
    {
      return _MAX_DATA_LEN_TO_SEND;
    }

    public override int GetMaxBufferSizeToReceive()
    {
      return _MAX_DATA_LEN_TO_RECV;
    }

    /// <summary>
    /// Switching to 1-Wire needs no action here, and the call always reports success.
    /// </summary>
    public override bool SetTo1Wire()
    {
    
      return true;
    }

    public override bool SetToIr()
    {
      return m_irSupport;
    }

    public override bool GetInterfaceId(ref _InterfaceId interfaceId, int timeout)
    {
      bool ret;
      // Only when the id is not cached yet: firmware built before 2008-04-28 has no id query and
      // fails.
      if ((m_interfaceId.HardwareId == null) || ((ushort)m_interfaceId.HardwareId == 0xFF))
      {
        DateTime dt = DateTime.MinValue;
        if (GetBuildDate(ref dt) && dt >= USB_2008_DATETIME)
        {
          ret = m_downloadiProtocol.GetInterfaceId(ref interfaceId, timeout);
        }
        else
        {
          ret = false;
        }
      }
      else
      {
        interfaceId = m_interfaceId;
        ret = true;
      }
      return ret;
    }

    public override bool ResetInterface(CHardwareProtocol._ErrorCode errorCode, int timeout)
    {
      // No reset is done, and the error code and timeout are ignored.
      return true;
    }

    public override bool TPHandshake(_HandshakeMode mode, int timeout)
    {
      // The handshake always gets at least 2 s.
      timeout = Math.Max(2000, timeout);

      bool ret;
      if (m_downloadiProtocol.TPHandshake(mode, timeout))
      {
        ret = true;
      }
      else
      {
        ret = false;
      }
      // Monitor modes stop after the handshake. Infrared application mode can only reach Gx or
      // GPRS.
      if (ret && ((mode != _HandshakeMode.MonitorIr) && (mode != _HandshakeMode.Monitor1Wire)))
      {
        if (mode == _HandshakeMode.ApplicationIr)
        {
          ret = ChooseGxProtocol(timeout);
        }
        else
        {
          ret = ChooseProtocol(timeout);
        }

      }
      if (ret)
      {
        m_lastHandshakeMode = mode;
        m_lastHandshakeTimeout = timeout;
      }
      return ret;
    }

    public override bool SetLocalTimeout(int timeout)
    {
      return m_downloadiProtocol.SetLocalTimeout(timeout);
    }

    /// <summary>
    /// Tries T when the serial number is a Coordinator, then G when the model is not a G3 with
    /// hardware version 3 or higher, then Gx. Unlike ChooseGxProtocol, it never selects the GPRS
    /// protocol.
    /// </summary>
    public override bool ChooseProtocol(int timeout)
    {
      _GuardusId guardusIdentifier = new _GuardusId();
      _IdentifierCode nodeAddressID = new _IdentifierCode();
      if (m_guardusT.TPReadSerialNumber(ref nodeAddressID, timeout) &&
          (nodeAddressID.Type == (byte)_IDTypeFamily.Coordinator))
      {
        m_guardusAppProtocol = m_guardusT;
      }
      else if (m_guardusG.TPReadGuardusId(ref guardusIdentifier, timeout) &&
               ((guardusIdentifier.Model != _GuardusType.GuardusG3) ||
                (guardusIdentifier.HardwareVersion < 3)))
      {
        m_guardusAppProtocol = m_guardusG;
      }
      else if (m_guardusGx.TPReadGuardusId(ref guardusIdentifier, timeout))
      {
        m_guardusAppProtocol = m_guardusGx;
      }
      else
      {
        m_guardusAppProtocol = null;
      }

      return m_guardusAppProtocol != null;
    }

    public override bool Send(byte[] databuffer, int offset, int dataLen)
    {
      bool ret;
      // Frames starting with 0xC0 go out raw. Everything else is wrapped for 1-Wire, and the
      // expected reply length comes from m_bytesToReceive.
      if (databuffer[offset] == 0xC0)
      {
        ret = base.Send(databuffer, offset, dataLen);
      }
      else
      {
        // The reply length passed in is m_bytesToReceive as it stands at the time of the call.
        ret = SendTo1Wire(databuffer, offset, dataLen, m_bytesToReceive);
      }
      return ret;
    }

    /// <summary>
    /// Speed changes are ignored. The interface keeps its own line settings.
    /// </summary>
    public override void SetSpeed(int value)
    {
    }


    #endregion

  }
  #endregion
}
