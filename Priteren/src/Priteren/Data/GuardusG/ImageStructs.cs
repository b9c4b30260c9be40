/*
 * Models the Guardus G reader memory image as sequential, Pack = 1 structs that CRawStruct copies
 * to and from raw bytes by marshalling. Each struct that ends in a CRC byte gets its CRC-8 from
 * CRawStruct.CRC8, which marshals the current fields and checks every byte before that last one.
 * Packed flag bits are kept in private byte or word fields, exactly as they sit in memory, and
 * public properties read or write single bits or small bit groups in them through Bits/SetBits or
 * local helpers. Multi-byte identifiers are stored as separate byte fields, least significant
 * first, and reassembled by properties such as SerialNumber and TMEXFileName.
 */
using System;
using System.Globalization;
using System.Runtime.InteropServices;
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.CRC;
using Priteren.Common.Structs;

namespace Priteren.Data.GuardusG
{
    /// <summary>
    /// Raw bytes of the reader memory structs (Pack = 1, marshalled as laid out) and their CRC-8,
    /// which covers every byte but the last one, where the CRC itself is stored.
    /// </summary>
    internal static class CRawStruct
    {
        public static byte[] GetRawData(object value)
        {
            // Marshal.SizeOf of the boxed struct gives its marshalled size, which with Pack = 1 is
            // the plain sum of the field sizes. The array is pinned so StructureToPtr can write
            // straight into managed memory; fDeleteOld is false because the fresh buffer holds
            // nothing that needs freeing.
            byte[] data = new byte[Marshal.SizeOf(value)];
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
            handle.Free();
            return data;
        }

        public static bool SetRawData<T>(ref T value, byte[] data, int offset)
        {
            int size = Marshal.SizeOf(typeof(T));
            // Returns false when data is null, when offset is negative, or when fewer than size
            // bytes follow offset; value is then left unchanged. For example, a 4-byte _GUARDHLDY
            // read from a 10-byte array works at offset 6 but fails at offset 7, since 7 + 4 = 11
            // > 10.
            if (data == null || offset < 0 || offset + size > data.Length)
                return false;
            GCHandle handle = GCHandle.Alloc(data, GCHandleType.Pinned);
            // The offset is added to the pinned base address through ToInt64, and PtrToStructure
            // builds a new T from the bytes found there.
            value = (T)Marshal.PtrToStructure(new IntPtr(handle.AddrOfPinnedObject().ToInt64() + offset), typeof(T));
            handle.Free();
            return true;
        }

        public static byte CRC8(object value)
        {
            byte[] data = GetRawData(value);
            // The count passed is Length - 1, so the trailing CRC byte is left out. For _GUARDHLDY
            // (4 bytes), only Day, Month and Year are covered.
            return CCRC8.Calc(CCRC8.ResetValue, data, (uint)(data.Length - 1));
        }

        public static uint Bits(uint word, int bit, int count)
        {
            // Example: word 0xB0, bit 4, count 2 gives 0xB0 >> 4 = 0xB, and masking with 3 leaves
            // 3. Count must stay between 1 and 31: C# masks shift counts to five bits, so with
            // count 32 the term 1u << 32 equals 1 and the mask becomes 0.
            return (word >> bit) & ((1u << count) - 1);
        }

        public static void SetBits(ref uint word, int bit, int count, uint value)
        {
            // Clears the field first, then ORs in the shifted value; value bits above count are
            // cut off by the mask. Example: word 0xFF, bit 4, count 2, value 1 gives mask 0x30,
            // then 0xCF | 0x10 = 0xDF.
            uint mask = ((1u << count) - 1) << bit;
            word = (word & ~mask) | ((value << bit) & mask);
        }
    }

    /// <summary>
    /// Program header of the reader memory, 0x02-0x4F (CGuadusProtocol._GuardusMemoryMap): the
    /// reader keeps a word at 0, _GUARDVARS follows at 0x50. Flags: ProgramParam1 (0x1C, word)
    /// and ProgramParam2 (0x1E) in the order of the params screen, one bit each; the later flags
    /// in the byte after the one-byte ChkpEntries (0x3E).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _GUARDPROG
    {
        /// <summary>
        /// Counted from the 0x02 base, the fields take 78 bytes, which puts CRC at 0x4F. Reserved
        /// is the word at 0x02 and ProbeType is the byte at 0x04.
        /// </summary>
        public ushort Reserved;
        public byte ProbeType;
        public byte ProbeCode0, ProbeCode1, ProbeCode2, ProbeCode3, ProbeCode4, ProbeCode5;
        public byte ProbeCRC;
        public byte RAMSize;
        public byte FWVersion;
        public uint SchedTblStart;
        public byte SchedEntries;
        public uint HldayTblStart;
        public byte HldayEntries;
        public uint TimeStamp;
        private ushort wProgramParam1;
        private byte bProgramParam2;
        public ushort AlarmInterval;
        public ushort Password;
        public uint SerNumTblStart;
        public byte SerNumEntries;
        public byte RouteStartIndex;
        public uint RouteTblStart;
        public ushort TourTimeout;
        public uint DataStart;
        public uint DataEnd;
        public ushort AppReserved;
        public uint ChkpTblStart;
        private byte nChkpEntries;
        /// <summary>
        /// Counted from the 0x02 base, nChkpEntries falls at 0x3D and this byte at 0x3E. It
        /// supplies bits 24-31 of Flags; only bits 24-26 have properties, so bits 27-31 keep
        /// whatever SetRawData loaded.
        /// </summary>
        private byte bProgramParam3;
        public uint EventStart;
        public uint EventEnd;
        public byte SchedLength;
        public byte TMEXFile0, TMEXFile1, TMEXFile2, TMEXFile3, TMEXFile4;
        public byte LowBattThreshold;
        public byte BadStatusTolerance;
        public byte CRC;

        private uint Flags
        {
            // Bits 0-15 come from wProgramParam1, 16-23 from bProgramParam2, 24-31 from
            // bProgramParam3. Example: 0x0001, 0x02, 0x04 give 0x04020001, which sets ReportRemain
            // (bit 0), AcceptOutOfSched (bit 17) and NoLearn (bit 26).
            get { return wProgramParam1 | (uint)bProgramParam2 << 16 | (uint)bProgramParam3 << 24; }
            set { wProgramParam1 = (ushort)value; bProgramParam2 = (byte)(value >> 16); bProgramParam3 = (byte)(value >> 24); }
        }
        private bool Flag(int bit) { return CRawStruct.Bits(Flags, bit, 1) != 0; }
        /// <summary>
        /// Reads the whole word, changes one bit and writes the word back through the Flags setter,
        /// so every other bit keeps its value.
        /// </summary>
        private void Flag(int bit, bool value) { uint flags = Flags; CRawStruct.SetBits(ref flags, bit, 1, value ? 1u : 0u); Flags = flags; }

        /// <summary>
        /// The map gives the word at 0x02 both names.
        /// </summary>
        public ushort Connect1 { get { return Reserved; } set { Reserved = value; } }
        /// <summary>
        /// Kept in one byte, so the high byte of the value is lost: setting 300 stores 44.
        /// </summary>
        public ushort ChkpEntries { get { return nChkpEntries; } set { nChkpEntries = (byte)value; } }
        /// <summary>
        /// Not in the reader's program block (memory map 0x02-0x4F): reads 0, a value set is not kept.
        /// </summary>
        public byte DescEntries { get { return 0; } set { } }

        public bool ReportRemain { get { return Flag(0); } set { Flag(0, value); } }
        public bool NoMusic { get { return Flag(1); } set { Flag(1, value); } }
        /// <summary>
        /// A one-bit flag behind a byte property: any nonzero value sets the bit, and reading gives
        /// only 0 or 1 (setting 2 reads back as 1).
        /// </summary>
        public byte ReportStart { get { return (byte)(Flag(2) ? 1 : 0); } set { Flag(2, value != 0); } }
        public bool SoundBeginPatrol { get { return Flag(3); } set { Flag(3, value); } }
        public bool LightBeginPatrol { get { return Flag(4); } set { Flag(4, value); } }
        public bool RequireOfficer { get { return Flag(5); } set { Flag(5, value); } }
        public byte ReportEnd { get { return (byte)(Flag(6) ? 1 : 0); } set { Flag(6, value != 0); } }
        public bool SoundEndPatrol { get { return Flag(7); } set { Flag(7, value); } }
        public bool LightEndPatrol { get { return Flag(8); } set { Flag(8, value); } }
        public bool WrapAround { get { return Flag(9); } set { Flag(9, value); } }
        public bool Premium { get { return Flag(10); } set { Flag(10, value); } }
        public bool ReadTMEX { get { return Flag(11); } set { Flag(11, value); } }
        public bool RouteProg { get { return Flag(12); } set { Flag(12, value); } }
        public bool Prog { get { return Flag(13); } set { Flag(13, value); } }
        public bool System { get { return Flag(14); } set { Flag(14, value); } }
        public bool OfficerReport { get { return Flag(15); } set { Flag(15, value); } }
        public bool bPassword { get { return Flag(16); } set { Flag(16, value); } }
        public bool AcceptOutOfSched { get { return Flag(17); } set { Flag(17, value); } }
        /// <summary>
        /// Works like ReportStart: bit 18, with any nonzero value stored as 1.
        /// </summary>
        public byte Reserved4 { get { return (byte)(Flag(18) ? 1 : 0); } set { Flag(18, value != 0); } }
        public bool Disable30s { get { return Flag(19); } set { Flag(19, value); } }
        public bool WetButton { get { return Flag(20); } set { Flag(20, value); } }
        public bool CanRevisitCP { get { return Flag(21); } set { Flag(21, value); } }
        public bool ModeSilence { get { return Flag(22); } set { Flag(22, value); } }
        public bool AcceptUnknown { get { return Flag(23); } set { Flag(23, value); } }
        public bool UseEventArea { get { return Flag(24); } set { Flag(24, value); } }
        public bool fForgetResetClear { get { return Flag(25); } set { Flag(25, value); } }
        public bool NoLearn { get { return Flag(26); } set { Flag(26, value); } }

        /// <summary>
        /// The reader's serial number: ProbeType, ProbeCode0..5 (least significant first), ProbeCRC,
        /// the ROM code TPReadSerialNumber reads at 0x04.
        /// </summary>
        public _IdentifierCode SerialNumber
        {
            get
            {
                _IdentifierCode code = new _IdentifierCode();
                code.Type = ProbeType;
                // Builds a 48-bit number with ProbeCode0 as the lowest byte. Example: ProbeCode0 =
                // 0x01 and ProbeCode5 = 0xAB, all others zero, give 0xAB0000000001.
                code.SerialNumber = ((ulong)ProbeCode5 << 40) | ((ulong)ProbeCode4 << 32) | ((ulong)ProbeCode3 << 24) |
                                    ((ulong)ProbeCode2 << 16) | ((ulong)ProbeCode1 << 8) | ProbeCode0;
                code.CRC = ProbeCRC;
                return code;
            }
            set
            {
                ProbeType = value.Type;
                // Only the low 48 bits of SerialNumber are kept; anything above bit 47 is dropped
                // by the byte casts.
                ulong serial = value.SerialNumber;
                ProbeCode5 = (byte)(serial >> 40); ProbeCode4 = (byte)(serial >> 32); ProbeCode3 = (byte)(serial >> 24);
                ProbeCode2 = (byte)(serial >> 16); ProbeCode1 = (byte)(serial >> 8); ProbeCode0 = (byte)serial;
                ProbeCRC = value.CRC;
            }
        }

        /// <summary>
        /// Up to five ASCII characters in TMEXFile0..4, padded with zeros.
        /// </summary>
        public string TMEXFileName
        {
            get
            {
                byte[] name = { TMEXFile0, TMEXFile1, TMEXFile2, TMEXFile3, TMEXFile4 };
                // IndexOf returns -1 when no zero byte is present, and then all five characters
                // are used. The bytes 'A', 'B', 0, 0, 0 give "AB".
                int length = Array.IndexOf(name, (byte)0);
                return global::System.Text.Encoding.ASCII.GetString(name, 0, length < 0 ? 5 : length);
            }
            set
            {
                byte[] name = new byte[5];
                // A null name leaves all five bytes zero, and names longer than five characters
                // are cut to five. Encoding.ASCII replaces any non-ASCII character with '?'.
                if (value != null)
                    global::System.Text.Encoding.ASCII.GetBytes(value, 0, Math.Min(5, value.Length), name, 0);
                TMEXFile0 = name[0]; TMEXFile1 = name[1]; TMEXFile2 = name[2]; TMEXFile3 = name[3]; TMEXFile4 = name[4];
            }
        }

        /// <summary>
        /// Only computes the CRC of the current fields; nothing is written to CRC, so the caller
        /// must compare or assign the result.
        /// </summary>
        public byte ProcessCRC8() { return CRawStruct.CRC8(this); }
        public byte[] GetRawData() { return CRawStruct.GetRawData(this); }
        /// <summary>
        /// Replaces every field, CRC included, with the bytes at offset; when it returns false the
        /// struct is left as it was.
        /// </summary>
        public bool SetRawData(byte[] data, int offset) { return CRawStruct.SetRawData(ref this, data, offset); }
    }

    /// <summary>
    /// Working variables of the reader, 0x50-0x8F, right after _GUARDPROG. VarsParam2 (0x67, two
    /// bytes): the error flags, then Reserved2 and Status (two bits each), Added, Learned,
    /// SpanWeek, SpanDay.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _GUARDVARS
    {
        public byte LastSerNumIndex;
        public uint LastWorkTime;
        public ushort wOpCount;
        public uint dwMemUsed;
        public uint LastTime;
        public ushort EvCount;
        public uint EventMemUsed;
        private byte bPoints;
        public _GuardusState CurrentState;
        private byte bErrors;
        private byte bSpan;
        public byte Today;
        public byte TodayControl;
        public uint AlarmCountdown;
        public byte RemainSerNum;
        public ushort ShortTimer;
        public byte AlreadyFailed;
        public byte FailTolerance;
        public ushort PowerUpCount;
        public uint PowerUpTime;
        public byte CurrentSchedIndex;
        public uint CurrentSchedPtr;
        public uint NextSchedPtr;
        public uint NextSerNumEntry;
        public uint LastResultRec;
        public uint RouteEndTime;
        public byte CRC;

        private static bool Get(byte flags, int bit) { return (flags & (1 << bit)) != 0; }
        /// <summary>
        /// Sets or clears one bit of the byte and leaves the other seven bits as they are.
        /// </summary>
        private static void Set(ref byte flags, int bit, bool value) { flags = (byte)(value ? flags | (1 << bit) : flags & ~(1 << bit)); }

        public ushort OpCount { get { return wOpCount; } set { wOpCount = value; } }
        public uint MemUsed { get { return dwMemUsed; } set { dwMemUsed = value; } }
        public bool SomePoints { get { return Get(bPoints, 0); } set { Set(ref bPoints, 0, value); } }
        public bool AnyPoints { get { return Get(bPoints, 1); } set { Set(ref bPoints, 1, value); } }
        /// <summary>
        /// The upper six bits of bPoints. The setter keeps the two low flag bits and drops value
        /// bits above six: Unused = 5 over bPoints 0b11 gives 0b10111 (0x17).
        /// </summary>
        public byte Unused { get { return (byte)(bPoints >> 2); } set { bPoints = (byte)((bPoints & 3) | (value << 2)); } }
        public bool OutOfMem { get { return Get(bErrors, 0); } set { Set(ref bErrors, 0, value); } }
        public bool DataError1 { get { return Get(bErrors, 1); } set { Set(ref bErrors, 1, value); } }
        public bool LowBatt { get { return Get(bErrors, 2); } set { Set(ref bErrors, 2, value); } }
        public bool DataError2 { get { return Get(bErrors, 3); } set { Set(ref bErrors, 3, value); } }
        public bool WrappedAround { get { return Get(bErrors, 4); } set { Set(ref bErrors, 4, value); } }
        public bool RouteType { get { return Get(bErrors, 5); } set { Set(ref bErrors, 5, value); } }
        public bool EvWrappedAround { get { return Get(bErrors, 6); } set { Set(ref bErrors, 6, value); } }
        public bool MasterAccess { get { return Get(bErrors, 7); } set { Set(ref bErrors, 7, value); } }
        public byte Reserved2 { get { return (byte)(bSpan & 3); } set { bSpan = (byte)((bSpan & ~3) | (value & 3)); } }
        /// <summary>
        /// Bits 2-3 of bSpan. Example: Status = 2 over bSpan 0xF3 clears bits 2-3 (already 0) and
        /// ORs in 8, giving 0xFB; reading it back gives (0xFB &gt;&gt; 2) &amp; 3 = 2. Values above
        /// 3 are masked down to their two low bits.
        /// </summary>
        public byte Status { get { return (byte)(bSpan >> 2 & 3); } set { bSpan = (byte)((bSpan & ~12) | (value & 3) << 2); } }
        public bool Added { get { return Get(bSpan, 4); } set { Set(ref bSpan, 4, value); } }
        public bool Learned { get { return Get(bSpan, 5); } set { Set(ref bSpan, 5, value); } }
        public bool SpanWeek { get { return Get(bSpan, 6); } set { Set(ref bSpan, 6, value); } }
        public bool SpanDay { get { return Get(bSpan, 7); } set { Set(ref bSpan, 7, value); } }

        /// <summary>
        /// Zeroes every field, CRC and the packed flag bytes included.
        /// </summary>
        public void Empty() { this = new _GUARDVARS(); }
        public byte ProcessCRC8() { return CRawStruct.CRC8(this); }
        public byte[] GetRawData() { return CRawStruct.GetRawData(this); }
        public bool SetRawData(byte[] data, int offset) { return CRawStruct.SetRawData(ref this, data, offset); }
    }

    /// <summary>
    /// One schedule entry (10 bytes). Flags byte: PointSet (2 bits), LastSched, SchedFixed,
    /// SchedType (2 bits, _TourType), TourFinish, NextDaySched.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _GUARDSCHD
    {
        /// <summary>
        /// 10 bytes in all. There is no CRC byte and no raw-data helpers of its own.
        /// </summary>
        private byte bFlags;
        public ushort wSchedule;
        public ushort TourTimeOut;
        public byte Difference;
        public byte Connect1Type;
        public ushort PtrCheckpoints;
        public byte bTourCount;

        private uint Bits(int bit, int count) { return CRawStruct.Bits(bFlags, bit, count); }
        /// <summary>
        /// Widens the flags byte to uint for SetBits and narrows the result back to a byte; only
        /// bits 0-7 are ever used.
        /// </summary>
        private void Bits(int bit, int count, uint value) { uint flags = bFlags; CRawStruct.SetBits(ref flags, bit, count, value); bFlags = (byte)flags; }

        public PointSet PointSet { get { return (PointSet)Bits(0, 2); } set { Bits(0, 2, (uint)value); } }
        public bool LastSched { get { return Bits(2, 1) != 0; } set { Bits(2, 1, value ? 1u : 0u); } }
        public bool SchedFixed { get { return Bits(3, 1) != 0; } set { Bits(3, 1, value ? 1u : 0u); } }
        /// <summary>
        /// Two bits, values 0 to 3, matching the _TourType values; larger values are masked, so
        /// setting 5 stores 1.
        /// </summary>
        public byte SchedType { get { return (byte)Bits(4, 2); } set { Bits(4, 2, value); } }
        public bool TourFinish { get { return Bits(6, 1) != 0; } set { Bits(6, 1, value ? 1u : 0u); } }
        public bool NextDaySched { get { return Bits(7, 1) != 0; } set { Bits(7, 1, value ? 1u : 0u); } }
        public ushort Schedule { get { return wSchedule; } set { wSchedule = value; } }
        public byte TourCount { get { return bTourCount; } set { bTourCount = value; } }
    }

    /// <summary>
    /// A checkpoint of a fixed circuit: the first schedule entry of the circuit and the index of
    /// the checkpoint in the serial number table. The image keeps only CheckIndex (one byte).
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _GUARDCHKP
    {
        public byte bSchedIndex;
        public byte CheckIndex;

        /// <summary>
        /// Plain alias of bSchedIndex; the field and the property always hold the same value.
        /// </summary>
        public byte SchedIndex { get { return bSchedIndex; } set { bSchedIndex = value; } }
    }

    /// <summary>
    /// A holiday: day, month, years since 1900 (0xFF = every year) and CRC.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _GUARDHLDY
    {
        public byte Day;
        public byte Month;
        public byte Year;
        public byte CRC;

        /// <summary>
        /// CRC over Day, Month and Year only; the stored CRC byte is not part of it.
        /// </summary>
        public byte ProcessCRC8() { return CRawStruct.CRC8(this); }

        /// <summary>
        /// "%U": the date as hex unix time (a holiday of every year as 1970).
        /// </summary>
        public string ToString(string format)
        {
            if (format != "%U")
                return ToString();
            // Year 0xFF becomes 1970, and any other year is 1900 + Year, so 124 gives 2024. The
            // DateTime constructor throws ArgumentOutOfRangeException for an impossible date, such
            // as Month 0 or Day 31 in April.
            DateTime date = new DateTime(Year == 0xFF ? 1970 : 1900 + Year, Month, Day);
            return string.Format(new CConvetToHexString(), "{0:8}", CDateTime.DateTimeToUnixTime(date));
        }
    }

    /// <summary>
    /// An identifier button of the serial number table (9 bytes): type, family code, six serial
    /// bytes (least significant first) and the CRC of the structure.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _GUARDSNUM
    {
        public _GuardusButtonType ItemType;
        public byte FamilyCode;
        public byte lpbSerialNum0, lpbSerialNum1, lpbSerialNum2, lpbSerialNum3, lpbSerialNum4, lpbSerialNum5;
        public byte StructCRC;

        public byte[] Serial
        {
            // Returns a new array on each call, so writing into it does not change the struct.
            get { return new byte[] { lpbSerialNum0, lpbSerialNum1, lpbSerialNum2, lpbSerialNum3, lpbSerialNum4, lpbSerialNum5 }; }
        }

        /// <summary>
        /// Takes the identifier text ToString writes: family code, serial bytes 5..0 (CRC optional),
        /// in hex.
        /// </summary>
        public void SetSerialNum(string identifier)
        {
            // Needs at least 14 hex characters: the first two are FamilyCode, and anything after
            // the fourteenth (such as a CRC) is ignored. Shorter or non-hex text throws. Example:
            // "01AABBCCDDEEFF" gives FamilyCode 0x01, lpbSerialNum5 = 0xAA and lpbSerialNum0 =
            // 0xFF. ItemType and StructCRC are left unchanged.
            FamilyCode = byte.Parse(identifier.Substring(0, 2), NumberStyles.HexNumber);
            byte[] serial = new byte[6];
            for (int i = 0; i < 6; i++)
                serial[5 - i] = byte.Parse(identifier.Substring(2 + 2 * i, 2), NumberStyles.HexNumber);
            lpbSerialNum0 = serial[0]; lpbSerialNum1 = serial[1]; lpbSerialNum2 = serial[2];
            lpbSerialNum3 = serial[3]; lpbSerialNum4 = serial[4]; lpbSerialNum5 = serial[5];
        }

        /// <summary>
        /// The button's ROM code, with its CRC-8 computed.
        /// </summary>
        private _IdentifierCode Code()
        {
            // Eight bytes in ROM order: family code, serial bytes 0 to 5, then a 0 in the CRC
            // position, which the next line fills in.
            _IdentifierCode code = new _IdentifierCode(new byte[] { FamilyCode, lpbSerialNum0, lpbSerialNum1, lpbSerialNum2, lpbSerialNum3, lpbSerialNum4, lpbSerialNum5, 0 }, 0, 8);
            // The CRC of the returned code is always recomputed, whatever StructCRC holds.
            code.CRC = code.ProcessCRC();
            return code;
        }

        /// <summary>
        /// Family code, serial bytes 5..0 and CRC-8 in hex, the text SetSerialNum reads.
        /// </summary>
        public override string ToString()
        {
            return Code().ToString();
        }

        public string ToString(char format)
        {
            return Code().ToString(format);
        }

        /// <summary>
        /// CRC of the stored struct bytes, checked against StructCRC; this is a different value
        /// from the ROM code CRC that Code() computes.
        /// </summary>
        public byte ProcessCRC8() { return CRawStruct.CRC8(this); }

        public static explicit operator _IdentifierCode(_GUARDSNUM sNum)
        {
            // The result carries the computed ROM code CRC, not StructCRC.
            return sNum.Code();
        }
    }

    /// <summary>
    /// A data record (7 bytes): type, subtype, unix time and CRC.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _GUARDREGDATA
    {
        public _RecordTypes RegType;
        public byte bRegSubType;
        public uint nUnixTime;
        public byte RegCRC;

        public byte RegSubType { get { return bRegSubType; } set { bRegSubType = value; } }
        public uint UnixTime { get { return nUnixTime; } set { nUnixTime = value; } }

        /// <summary>
        /// CRC over every byte before RegCRC; the result is returned but not stored.
        /// </summary>
        public byte ProcessCRC() { return CRawStruct.CRC8(this); }
    }

    /// <summary>
    /// A position record of the test area.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct _POSPOINT
    {
        /// <summary>
        /// Twelve bytes with no CRC byte, so CRawStruct.CRC8 has no stored value to check this
        /// struct against.
        /// </summary>
        public int Latitude;
        public int Longitude;
        public uint UnixTime;
    }
}
