// Stand-in for hardware that cannot be had here: the "USB Cable PnP" HID cable (VID 0x0461,
// PID 0x0020) with a Guardus reader behind it. With the environment variable GUARDUS_SIMULATOR
// set, usbGenericHidCommunication opens this device (Open) instead of a HidSharp one, so
// CDownloadHID, CDownloadHIDComm and CFTDI talk to it. The model: the cable's id, versions,
// serial number and build date; the reader's 32 KB data memory, its EEPROM (serial number and id
// block), its flash (the application firmware from 0x00001000), a clock, a battery charge and one
// identifier button ROM (also the DS9490R stand-in's button). Every reply is built from that model
// and from what was written to it. The cable's C0 frames (GetId, Engage, Reset, Timeout) and the
// reader's Gx frames, application and monitor commands, go through the library's own device side
// (CDownloadiV2Protocol, CGxFwAppProtocol and CGxProtocol: ProcessCommand and the On* handlers); the
// 5A commands, the reader's 1-Wire G commands and the bootloader's Intel HEX records are answered
// here. A report that is none of these comes back as it was sent (loopback). The reader answers
// on 1-Wire and infrared; with GUARDUS_SIMULATOR=ir on infrared only.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.CRC;
using Priteren.Common.Structs;
using Priteren.Data.GuardusG;
using Priteren.Protocol.C0C1Protocol;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using GxError = Priteren.Protocol.Hardware.GuardusGx.CGxProtocol._GxErrorCode;

namespace Priteren.Simulator
{
    public class CSimReader
    {
        /// <summary>
        /// The one simulated cable of the process; every open of the HID device reaches it.
        /// </summary>
        public static readonly CSimReader Device = new CSimReader();

        private const byte ACK = (byte)_GuardusResponse.TPCOM_ACK;
        private const byte NAK = (byte)_GuardusResponse.TPCOM_NACK;
        private const int ReportSize = 64;

        // The cable. Versions are decimal packed (1200 is 1.2.0); the low byte 0xA6 of the id
        // means "IR supported" to CDownloadHID and is the model the bootloader screen accepts.
        private const ushort CableId = 0xA6;
        private const byte CableHardware = 0;
        private const ushort CableMonitorVersion = 1100;
        private const ushort CableAppVersion = 1200;
        private const string CableName = "USB Cable PnP";
        private const string CableBuildDate = "20130617";
        private uint m_cableSerial = 0x00012345;

        // The reader: data memory (G addresses 0.., Gx 0x01000000..), EEPROM (G E2P addresses,
        // Gx 0x03000000..), clock, battery charge (80 weakest .. 152 strongest), the button
        // touching the cable (null: none) and the reader's id.
        private readonly byte[] m_memory = new byte[32768];
        private readonly byte[] m_eeprom = new byte[0x200];
        // 64 KB flash (Gx 0x00000000..): the monitor below 0x1000, the application firmware that
        // the monitor writes from 0x1000 (_GxMemoryMap.FlashMemory) on.
        private readonly byte[] m_flash = new byte[0x10000];
        public byte[] Button = Rom(0x01, 0x07123C5A);
        private const byte Battery = 140;
        // GUARDUS_SIMULATOR=ir: the reader answers on the infrared link only (a Gx reader).
        private readonly bool m_oneWire = Environment.GetEnvironmentVariable("GUARDUS_SIMULATOR") != "ir";
        private TimeSpan m_clockOffset;
        private const _GuardusType Model = _GuardusType.GuardusG5;
        private const byte ReaderHardware = 1;
        private const ushort MonitorVersion = 1100;
        private const ushort AppVersion = 2500;
        private const ushort Region = 0;

        private readonly object m_lock = new object();
        private readonly Queue<byte[]> m_toHost = new Queue<byte[]>();
        private readonly List<byte> m_pending = new List<byte>();
        private readonly CSimLink m_link = new CSimLink();
        private readonly CSimCable m_cable;
        private readonly CSimGx m_gx;
        private bool m_bootloader;
        private int m_address;

        private CSimReader()
        {
            // Serial number ROM: in the EEPROM at 2 (Gx) and in the data memory at 4 (G), with the
            // application version byte at 0x0D and the old id block at E2P 0x28.
            byte[] rom = Rom(0x72, 0x0001E240);
            Array.Copy(rom, 0, m_eeprom, 2, 8);
            Array.Copy(rom, 0, m_memory, 4, 8);
            m_memory[0x0D] = (byte)(AppVersion / 1000 << 4 | AppVersion / 100 % 10);
            _GUARDUSID_OLD id = new _GUARDUSID_OLD { Model = Model, HardwareVersion = ReaderHardware, FirmwareVersion = (byte)(MonitorVersion / 1000 << 4 | MonitorVersion / 100 % 10), Region = Region };
            Array.Copy(new byte[] { (byte)id.Model, id.HardwareVersion, id.FirmwareVersion, (byte)Region, (byte)(Region >> 8), id.ProcessCRC() }, 0, m_eeprom, 0x28, 6);

            m_cable = new CSimCable(m_link);
            m_cable.OnGetInterfaceId = (ref _InterfaceId iid) =>
            {
                iid.HardwareId = (_InterfaceCode)CableId;
                iid.MonFwVersion = CableMonitorVersion;
                iid.AppFwVersion = CableAppVersion;
                iid.SerialNumber = m_cableSerial;
                iid.MaxBufferSize = 255;
                iid.InterfaceName = CableName;
                return CHardwareProtocol._ErrorCode.Ok;
            };
            // Modes 0x10 and up engage the reader over infrared, the others over 1-Wire.
            m_cable.OnTPHandshake = mode => (m_oneWire || ((int)mode & 0x10) != 0) ? CHardwareProtocol._ErrorCode.Ok : CHardwareProtocol._ErrorCode.Timeout;
            m_cable.OnSetLocalTimeout = t => CHardwareProtocol._ErrorCode.Ok;
            m_cable.OnResetInterface = e => { m_bootloader = false; return CHardwareProtocol._ErrorCode.Ok; };

            m_gx = new CSimGx(m_link, this);
            m_gx.OnTPNop = () => GxError.Ok;
            m_gx.OnTPEngage = mode => GxError.Ok;
            m_gx.OnTPQuery = () => GxError.Ok;
            m_gx.OnTPSignaling = (led, notes) => GxError.Ok;
            m_gx.OnTPReset = flags => GxError.Ok;
            m_gx.OnTPSetDownloadRec = (process, device) => GxError.Ok;
            m_gx.OnTPSetClock = (t, restDay) => { Clock = t; return GxError.Ok; };
            m_gx.OnTPGetClock = (ref DateTime t) => { t = Clock; return GxError.Ok; };
            m_gx.OnTPBattery = (ref CBatteryInfo info) => { info.SetValue(Battery, new _GuardusId()); return GxError.Ok; };
            m_gx.OnTPRead = (uint address, ref byte[] data, ushort len, ref ushort done) => GxAccess(address, data, len, ref done, false);
            m_gx.OnTPWrite = (uint address, byte[] data, ushort len, ref ushort done) => GxAccess(address, data, len, ref done, true);
            m_gx.OnTPReadGuardusID = (ref _GuardusId gid) =>
            {
                gid.HardwareVersion = ReaderHardware;
                gid.Model = Model;
                gid.MonitorFirmwareVersion = MonitorVersion;
                gid.ApplicationFirmwareVersion = AppVersion;
                gid.RegionCode = Region;
                gid.SerialNumber = Sub(m_eeprom, 2, 8);
                return GxError.Ok;
            };
            m_gx.OnTPSetLearningMode = (process, mode) =>
            {
                int at = Marshal.SizeOf(typeof(_GUARDPROG)) + 2;
                _GUARDVARS vars = new _GUARDVARS();
                vars.SetRawData(m_memory, at);
                vars.CurrentState = mode == _LearningMode.Off ? _GuardusState.Ready : _GuardusState.Learning;
                vars.CRC = vars.ProcessCRC8();
                byte[] raw = vars.GetRawData();
                Array.Copy(raw, 0, m_memory, at, raw.Length);
                return GxError.Ok;
            };
            // A legacy frame carries a G command to the reader and its reply back.
            m_gx.OnTPLegacy = (byte[] command, int len, ref byte[] response, ref int responseLen) =>
            {
                byte[] reply = ProbeG(command);
                if (response.Length < reply.Length)
                    Array.Resize(ref response, reply.Length);
                reply.CopyTo(response, 0);
                responseLen = reply.Length;
                return GxError.Ok;
            };
        }

        internal DateTime Clock
        {
            get { return DateTime.Now + m_clockOffset; }
            set { m_clockOffset = value - DateTime.Now; }
        }

        /// <summary>
        /// The HID device for the vendor/product pair: a new handle on the one cable, or null for
        /// any other pair (usbGenericHidCommunication.SimulatedDevice).
        /// </summary>
        public static Stream Open(ushort vid, ushort pid)
        {
            return (vid == 0x0461 && pid == 0x0020) ? new CSimHidStream(Device) : null;
        }

        /// <summary>
        /// One output report from the PC, report id first. A command may span reports; the rest
        /// of the report that ends it is padding, except further C0 frames.
        /// </summary>
        internal void Write(byte[] report, int offset, int count)
        {
            lock (m_lock)
            {
                for (int i = offset + 1; i < offset + count; i++)
                    m_pending.Add(report[i]);
                while (m_pending.Count > 0)
                {
                    int len = CommandLength();
                    if (len < 0)
                    {
                        ToHost(m_pending.ToArray());
                        m_pending.Clear();
                    }
                    if (len <= 0 || len > m_pending.Count)
                        return;
                    byte[] command = m_pending.GetRange(0, len).ToArray();
                    m_pending.RemoveRange(0, len);
                    if (m_pending.Count > 0 && m_pending[0] != (byte)CInfraredBuffer._ControlByte.BOF)
                        m_pending.Clear();
                    Execute(command);
                }
            }
        }

        /// <summary>
        /// The next input report for the PC (report id 0 first); TimeoutException when none comes
        /// within timeout ms.
        /// </summary>
        internal byte[] Read(int timeout)
        {
            lock (m_lock)
            {
                DateTime end = timeout < 0 ? DateTime.MaxValue : DateTime.Now.AddMilliseconds(timeout);
                while (m_toHost.Count == 0)
                {
                    double left = (end - DateTime.Now).TotalMilliseconds;
                    if (left <= 0)
                        throw new TimeoutException();
                    Monitor.Wait(m_lock, (int)Math.Min(left, int.MaxValue));
                }
                return m_toHost.Dequeue();
            }
        }

        /// <summary>
        /// Length of the command at the start of the pending bytes: 0 while it is incomplete,
        /// -1 when it is no command (loopback).
        /// </summary>
        private int CommandLength()
        {
            List<byte> p = m_pending;
            if (p[0] == (byte)CInfraredBuffer._ControlByte.BOF)
                return p.IndexOf((byte)CInfraredBuffer._ControlByte.EOF) + 1;
            if (p[0] == 0x5A)
            {
                if (p.Count < 6)
                    return 0;
                switch (p[1])
                {
                    case 0x02: case 0x03: case 0x82: case 0x83: return 7 + p[5];
                    case 0xAC: return 7;
                    default: return 3;
                }
            }
            // Intel HEX record (count, address, type, data, checksum): in bootloader mode, or the
            // identify record (type 0xFF) that starts it.
            return (m_bootloader || (p.Count > 3 && p[3] == 0xFF)) ? p[0] + 5 : -1;
        }

        private void Execute(byte[] c)
        {
            if (c[0] == (byte)CInfraredBuffer._ControlByte.BOF)
            {
                if (c[1] >= 0xA0 && c[1] <= 0xA3)
                    ToHost(m_link.Exchange(c, m_cable.Process));
                else
                    ToHost(m_link.Exchange(c, m_gx.Process));
                return;
            }
            if (c[0] != 0x5A)
            {
                Record(c);
                return;
            }
            // The CRC covers the whole request.
            int n = c.Length - 1;
            if (c[n] != (byte)~CCRC8.Calc(CCRC8.ResetValue, c, 0, n))
                return;
            switch (c[1])
            {
                case 0x90:
                    if (Button != null)
                        ToHost(WithCrc(Button));
                    break;
                case 0xAA:
                    ToHost(WithCrc(Encoding.ASCII.GetBytes(CableBuildDate)));
                    break;
                case 0xAB:
                    List<byte> id = new List<byte>();
                    Le(id, CableId, 2);
                    Le(id, CableMonitorVersion, 2);
                    Le(id, CableAppVersion, 2);
                    Le(id, m_cableSerial, 4);
                    Le(id, 255, 2);
                    id.AddRange(Encoding.ASCII.GetBytes(CableName));
                    id.Add(0);
                    ToHost(WithCrc(id.ToArray()));
                    break;
                case 0xAC:
                    m_cableSerial = BitConverter.ToUInt32(c, 2);
                    ToHost(WithCrc(new byte[] { ACK }));
                    break;
                case 0x02: case 0x03: case 0x82: case 0x83:
                    // 5A mode nReply timeout(2) len frame crc: the frame goes to the reader and
                    // nReply bytes come back, 0xFF where the reader sent none.
                    if (!m_oneWire && (c[1] & 0x80) == 0)
                        break;
                    byte[] frame = Sub(c, 6, c[5]);
                    byte[] reply = (frame.Length > 0 && frame[0] == (byte)CInfraredBuffer._ControlByte.BOF) ? m_link.Exchange(frame, m_gx.Process) : ProbeG(frame);
                    byte[] r = new byte[c[2]];
                    for (int i = 0; i < r.Length; i++)
                        r[i] = i < reply.Length ? reply[i] : (byte)0xFF;
                    ToHost(r);
                    break;
            }
        }

        /// <summary>
        /// Bootloader: the identify record (type 0xFF) is answered with the cable's model,
        /// hardware, serial, loader and application versions; every other record with 0x1A, and
        /// the end-of-file record leaves the bootloader.
        /// </summary>
        private void Record(byte[] c)
        {
            byte sum = 0;
            foreach (byte b in c)
                sum += b;
            if (sum != 0)
            {
                ToHost(new byte[] { NAK });
                return;
            }
            if (c[3] != 0xFF)
            {
                m_bootloader = c[3] != 1;
                ToHost(new byte[] { ACK });
                return;
            }
            m_bootloader = true;
            List<byte> r = new List<byte> { ACK, (byte)CableId, CableHardware };
            Le(r, m_cableSerial, 4);
            Le(r, CableMonitorVersion, 2);
            Le(r, CableAppVersion, 2);
            Le(r, 0, 2);
            byte chk = 0;
            for (int i = 1; i < r.Count; i++)
                chk += r[i];
            r.Add((byte)~chk);
            ToHost(r.ToArray());
        }

        /// <summary>
        /// The reader's answer to a 1-Wire G command (a CG1Frame: words low byte first, inverted
        /// CRC-16 at the end): status (0x1A) and data, then the inverted CRC-16 of both, low byte
        /// first; NAK alone for a bad CRC or an unknown or failed command.
        /// </summary>
        internal byte[] ProbeG(byte[] c)
        {
            CG1Frame q = new CG1Frame();
            CG1Frame r = new CG1Frame();
            r.AddData(ACK);
            try
            {
                q.DataBuffer = c;
                if (!q.First())
                    return new byte[] { NAK };
                _GuardusCommand command = (_GuardusCommand)q.GetNextByte();
                switch (command)
                {
                    case _GuardusCommand.TPCMD_RESET:
                    case _GuardusCommand.TPCMD_BEEPLED:
                        r.AddData(ACK);
                        break;
                    case _GuardusCommand.TPCMD_READ:
                        r.AddData(c[1]);
                        r.AddData(m_memory, m_address, c[1]);
                        m_address += c[1];
                        break;
                    case _GuardusCommand.TPCMD_WRITE:
                        Array.Copy(c, 2, m_memory, m_address, c[1]);
                        m_address += c[1];
                        break;
                    case _GuardusCommand.TPCMD_SETADDR:
                        uint address = q.GetNextDWord();
                        if (address >= m_memory.Length)
                            return new byte[] { NAK };
                        m_address = (int)address;
                        break;
                    case _GuardusCommand.TPCMD_WRITESTR:
                    case _GuardusCommand.TPCMD_VERIFYSTR:
                        // repeat, length, pattern: written or compared from the address on.
                        int n = c[1] * c[2];
                        bool same = true;
                        for (int i = 0; i < n; i++)
                        {
                            if (command == _GuardusCommand.TPCMD_WRITESTR)
                                m_memory[m_address + i] = c[3 + i % c[2]];
                            else
                                same &= m_memory[m_address + i] == c[3 + i % c[2]];
                        }
                        m_address += n;
                        r.AddData((byte)(command == _GuardusCommand.TPCMD_WRITESTR ? _GuardusResponse.TPCOM_ACK : same ? _GuardusResponse.TPCOM_TRUE : _GuardusResponse.TPCOM_FALSE));
                        break;
                    case _GuardusCommand.TPCMD_SETCLOCK:
                    case _GuardusCommand.TPCMD_SETCLOCKADV:
                        // second, minute, hour, [day of week,] day, month, year - 1900, in BCD.
                        int d = command == _GuardusCommand.TPCMD_SETCLOCK ? 4 : 5;
                        Clock = new DateTime(1900 + Bcd(c[d + 2]), Bcd(c[d + 1]), Bcd(c[d]), Bcd(c[3]), Bcd(c[2]), Bcd(c[1]));
                        break;
                    case _GuardusCommand.TPCMD_GETCLOCK:
                        r.AddData(CDateTime.DateTimeToUnixTime(Clock));
                        break;
                    case _GuardusCommand.TPCMD_READCLOCKADV:
                        DateTime t = Clock;
                        r.AddData((byte)7);
                        foreach (int v in new int[] { t.Second, t.Minute, t.Hour, (int)t.DayOfWeek + 1, t.Day, t.Month, t.Year - 1900 })
                            r.AddData(CUtil.ByteToBCD((byte)v));
                        r.AddData(CDateTime.DateTimeToUnixTime(t));
                        break;
                    case _GuardusCommand.TPCMD_QUERY:
                    case _GuardusCommand.TPCMD_PWORD:
                        break;
                    case _GuardusCommand.TPCMD_GETID:
                        // count, probe type and code, controls, state, status, power-ups and
                        // programming time (GuardVars / GuardProg in the data memory).
                        r.AddData((byte)19);
                        r.AddData(m_memory, 4, 7);
                        r.AddData(new byte[] { 0, 0, 0, m_memory[0x66], 0, 0 });
                        r.AddData((ushort)BitConverter.ToUInt16(m_memory, 0x74));
                        r.AddData(BitConverter.ToUInt32(m_memory, 0x18));
                        break;
                    case _GuardusCommand.TPCMD_STATUSREC:
                        // the 7-byte record that GuardVars.LastResultRec points at.
                        uint last = BitConverter.ToUInt32(m_memory, 0x87);
                        r.AddData((byte)7);
                        r.AddData(last + 7 <= m_memory.Length ? Sub(m_memory, (int)last, 7) : new byte[7]);
                        break;
                    case _GuardusCommand.TPCMD_BATTERY_NEW:
                        r.AddData(Battery);
                        break;
                    case _GuardusCommand.TPCMD_READ_E2P:
                        r.AddData(m_eeprom, q.GetNextWord(), 4);
                        break;
                    case _GuardusCommand.TPCMD_IMPACT_COUNT:
                        // 1 partial, 3 total (read), 2 clear partial.
                        if (c[1] == 2)
                            m_eeprom[0xFE] = m_eeprom[0xFF] = 0;
                        else
                            r.AddData(BitConverter.ToUInt16(m_eeprom, c[1] == 3 ? 0x100 : 0xFE));
                        break;
                    default:
                        return new byte[] { NAK };
                }
            }
            catch (Exception)
            {
                return new byte[] { NAK };
            }
            r.Close();
            return r.DataBuffer;
        }

        /// <summary>
        /// Gx read or write: 0x00000000.. is the flash, 0x01000000.. the data memory,
        /// 0x03000000.. the EEPROM; a block running past the end is cut there.
        /// </summary>
        private GxError GxAccess(uint address, byte[] data, ushort len, ref ushort done, bool write)
        {
            byte[] area = (address >> 24) == 0 ? m_flash : (address >> 24) == 1 ? m_memory : (address >> 24) == 3 ? m_eeprom : null;
            int offset = (int)(address & 0xFFFFFF);
            if (area == null || offset >= area.Length)
                return GxError.BadParmeter;
            done = (ushort)Math.Min(len, area.Length - offset);
            if (write)
                Array.Copy(data, 0, area, offset, done);
            else
                Array.Copy(area, offset, data, 0, done);
            return GxError.Ok;
        }

        /// <summary>
        /// Queues data for the PC in input reports of ReportSize bytes, the last padded with zeros.
        /// </summary>
        private void ToHost(byte[] data)
        {
            for (int i = 0; i < data.Length; i += ReportSize)
            {
                byte[] report = new byte[ReportSize + 1];
                Array.Copy(data, i, report, 1, Math.Min(ReportSize, data.Length - i));
                m_toHost.Enqueue(report);
            }
            Monitor.PulseAll(m_lock);
        }

        /// <summary>
        /// Dallas ROM code: family, 48-bit serial low byte first, CRC-8 of the seven.
        /// </summary>
        private static byte[] Rom(byte family, ulong serial)
        {
            byte[] rom = BitConverter.GetBytes(serial << 8);
            rom[0] = family;
            rom[7] = CCRC8.Calc(CCRC8.ResetValue, rom, 7);
            return rom;
        }

        private static byte[] WithCrc(byte[] data)
        {
            byte[] r = new byte[data.Length + 1];
            data.CopyTo(r, 0);
            r[data.Length] = (byte)~CCRC8.Calc(CCRC8.ResetValue, data, data.Length);
            return r;
        }

        private static byte[] Sub(byte[] data, int offset, int len)
        {
            byte[] r = new byte[len];
            Array.Copy(data, offset, r, 0, len);
            return r;
        }

        private static int Bcd(byte b)
        {
            return (b >> 4) * 10 + (b & 0x0F);
        }

        private static void Le(List<byte> r, uint v, int len)
        {
            for (int i = 0; i < len; i++)
                r.Add((byte)(v >> 8 * i));
        }
    }
}
