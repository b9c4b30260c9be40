using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Data.GuardusG.PROGuard1Data;

namespace Priteren.Data.GuardusG
{
    /// <summary>
    /// A Guardus G1/G3 memory image and its file: _DATAHEADER (4 bytes), the 32760-byte memory,
    /// then the footer. In the memory: a ushort at 0, _GUARDPROG at 2, _GUARDVARS, the tables at
    /// the offsets _GUARDPROG gives (schedules, one checkpoint byte a circuit entry, holidays,
    /// serial numbers), the records from DataStart to MemUsed, and the PROGuard1 block from
    /// EventEnd + 1.
    /// </summary>
    public class CGuardusGData : IGuardusData
    {
        /// <summary>
        /// The footer starts at 4 + MemorySize from the file start, right after the header and the
        /// memory.
        /// </summary>
        public const int MemorySize = 32760;

        public _DATAHEADER DataHeader { get; set; }
        public _GUARDPROG GuardProg { get; set; }
        public _GUARDVARS GuardVars { get; set; }
        public CPROGuard1Data Proguard1Data { get; set; }
        public CDataFooter DataFooter { get; set; }
        public List<_GUARDSNUM> GuardSNumTable { get; private set; }
        public List<_GUARDSCHD> GuardSchdTable { get; private set; }
        public List<_GUARDCHKP> GuardChkpTable { get; private set; }
        public List<_GUARDHLDY> GuardHldyTable { get; private set; }
        public List<_GUARDREGDATA> GuardDataTable { get; private set; }

        /// <summary>
        /// Position of a numeric button in the serial number table (sorted 1..9, CLEAR, 0, ENTER)
        /// to its key.
        /// </summary>
        public static readonly Dictionary<byte, _NumericButtons> NumericButtonsMap = new Dictionary<byte, _NumericButtons>()
        {
            {0, _NumericButtons.One}, {1, _NumericButtons.Two}, {2, _NumericButtons.Three}, {3, _NumericButtons.Four},
            {4, _NumericButtons.Five}, {5, _NumericButtons.Six}, {6, _NumericButtons.Seven}, {7, _NumericButtons.Eight},
            {8, _NumericButtons.Nine}, {9, _NumericButtons.Cancel}, {10, _NumericButtons.Zero}, {11, _NumericButtons.Ok}
        };

        public CGuardusGData()
        {
            GuardSNumTable = new List<_GUARDSNUM>();
            GuardSchdTable = new List<_GUARDSCHD>();
            GuardChkpTable = new List<_GUARDCHKP>();
            GuardHldyTable = new List<_GUARDHLDY>();
            GuardDataTable = new List<_GUARDREGDATA>();
            Empty();
        }

        public void Empty()
        {
            DataHeader = new _DATAHEADER();
            GuardProg = new _GUARDPROG();
            GuardVars = new _GUARDVARS();
            Proguard1Data = new CPROGuard1Data();
            DataFooter = new CDataFooter();
            GuardSNumTable.Clear();
            GuardSchdTable.Clear();
            GuardChkpTable.Clear();
            GuardHldyTable.Clear();
            GuardDataTable.Clear();
        }

        /// <summary>
        /// Number of circuits: each one ends at a LastSched entry.
        /// </summary>
        public int GetPatrolCircuitCount()
        {
            // Trailing entries without LastSched do not form a circuit.
            return GuardSchdTable.FindAll(s => s.LastSched).Count;
        }

        /// <summary>
        /// Index of the first schedule entry of circuit n, or -1.
        /// </summary>
        public int FindPatrolCircuit(int n)
        {
            // With LastSched at indices 2 and 5: n = 0 gives 0, n = 1 gives 3, n = 2 gives -1; a
            // negative n also gives -1.
            int first = 0;
            for (int index = 0; index < GuardSchdTable.Count; index++)
            {
                if (!GuardSchdTable[index].LastSched)
                    continue;
                if (n-- == 0)
                    return first;
                first = index + 1;
            }
            return -1;
        }

        private static int DaysPerWeek(byte schedType)
        {
            switch ((_TourType)schedType)
            {
                case _TourType.EveryDay: return 1;
                case _TourType.OnlyOnWeekDays: return 5;
                case _TourType.OnlyOnWeekEnds: return 2;
                // Any other tour type counts all 7 days.
                default: return 7;
            }
        }

        /// <summary>
        /// Capacity of the data area: its bytes, how many days of records it holds (totalWeeks is
        /// counted in days), the identifier reads and events expected a week.
        /// </summary>
        public static void CalcG1Capacity(_GUARDPROG guardProg, List<_GUARDSCHD> schedTable, ref int totalMemoryBytes, ref int totalWeeks,
                                          ref int tagsPerWeek, ref int eventsPerWeek)
        {
            totalMemoryBytes = (int)guardProg.DataEnd - (int)guardProg.DataStart;
            tagsPerWeek = 0;
            eventsPerWeek = 0;
            foreach (_GUARDSCHD sched in schedTable)
                if (sched.SchedFixed)
                    tagsPerWeek += (sched.TourCount + 1) * DaysPerWeek(sched.SchedType);
            int bytesPerWeek = tagsPerWeek * Marshal.SizeOf(typeof(_GUARDREGDATA));
            // In days: 7000 bytes at 700 bytes a week gives 7000 * 7 / 700 = 70. When DataEnd is
            // not above DataStart, the result is 0.
            totalWeeks = (bytesPerWeek > 0 && totalMemoryBytes > 0) ? totalMemoryBytes * 7 / bytesPerWeek : 0;
        }

        /// <summary>
        /// Memory for records (DataStart to DataEnd) and memory the program takes (tables and the
        /// PROGuard1 block).
        /// </summary>
        public static void CalcMemTotals(_GUARDPROG guardProg, List<_GUARDSCHD> schedTable, CPROGuard1Data proguard1Data,
                                         ref int totalDataMemory, ref int totalProgramMemory)
        {
            totalDataMemory = Math.Max(0, (int)guardProg.DataEnd - (int)guardProg.DataStart);
            // Everything below DataStart counts as program memory, plus the PROGuard1 block's
            // length.
            totalProgramMemory = (int)guardProg.DataStart + (proguard1Data != null ? proguard1Data.GetDataLength() : 0);
        }

        private static long Seek(Stream stream, long start, uint memoryOffset)
        {
            // Memory offsets count from the end of the 4-byte header, so offset 2 is _GUARDPROG.
            return stream.Position = start + 4 + memoryOffset;
        }

        private static bool Read<T>(GrdIO grdIO, List<T> table, int count)
        {
            for (int index = 0; index < count; index++)
            {
                // Reading stops at the first failure; items read before it stay in the table.
                object item = default(T);
                if (!grdIO.FiletoMemory(ref item))
                    return false;
                table.Add((T)item);
            }
            return true;
        }

        public bool LoadFrom(Stream stream)
        {
            try
            {
                Empty();
                long start = stream.Position;
                GrdIO grdIO = new GrdIO();
                grdIO.DataStream = stream;
                grdIO.Offset = (uint)start;
                object item = new _DATAHEADER();
                if (!grdIO.FiletoMemory(ref item)) return false;
                DataHeader = (_DATAHEADER)item;
                // Skips the ushort at memory offset 0.
                Seek(stream, start, 2);
                item = new _GUARDPROG();
                if (!grdIO.FiletoMemory(ref item)) return false;
                GuardProg = (_GUARDPROG)item;
                // _GUARDVARS follows _GUARDPROG directly, so there is no seek between them.
                item = new _GUARDVARS();
                if (!grdIO.FiletoMemory(ref item)) return false;
                GuardVars = (_GUARDVARS)item;
                _GUARDPROG prog = GuardProg;

                Seek(stream, start, prog.SchedTblStart);
                if (!Read(grdIO, GuardSchdTable, prog.SchedEntries)) return false;
                // The checkpoint bytes of a circuit start at PtrCheckpoints; they belong to the
                // circuit's first entry.
                int first = 0;
                for (int index = 0; index < GuardSchdTable.Count; index++)
                {
                    _GUARDSCHD sched = GuardSchdTable[index];
                    // Only a circuit's first entry loads bytes, and only when it is fixed, uses
                    // PointSet v1 or v2, and has a non-zero pointer; TourCount bytes are read.
                    if (index == first && sched.SchedFixed && (sched.PointSet == PointSet.v1 || sched.PointSet == PointSet.v2) && sched.PtrCheckpoints != 0)
                    {
                        Seek(stream, start, sched.PtrCheckpoints);
                        for (int point = 0; point < sched.TourCount; point++)
                        {
                            _GUARDCHKP chkp = new _GUARDCHKP();
                            chkp.SchedIndex = (byte)index;
                            chkp.CheckIndex = (byte)stream.ReadByte();
                            GuardChkpTable.Add(chkp);
                        }
                    }
                    if (sched.LastSched)
                        first = index + 1;
                }
                Seek(stream, start, prog.HldayTblStart);
                if (!Read(grdIO, GuardHldyTable, prog.HldayEntries)) return false;
                Seek(stream, start, prog.SerNumTblStart);
                if (!Read(grdIO, GuardSNumTable, prog.SerNumEntries)) return false;

                int recordSize = Marshal.SizeOf(typeof(_GUARDREGDATA));
                uint memUsed = GuardVars.MemUsed;
                // Once wrapped, the records from MemUsed to DataEnd are read before those from
                // DataStart to MemUsed. SaveTo writes the list in that order from DataStart.
                if (GuardVars.WrappedAround && memUsed < prog.DataEnd)
                {
                    Seek(stream, start, memUsed);
                    // A partial record at the end is dropped: 10 bytes with 4-byte records gives
                    // 2.
                    if (!Read(grdIO, GuardDataTable, (int)(prog.DataEnd - memUsed) / recordSize)) return false;
                }
                Seek(stream, start, prog.DataStart);
                if (memUsed > prog.DataStart && !Read(grdIO, GuardDataTable, (int)(memUsed - prog.DataStart) / recordSize)) return false;

                item = Proguard1Data;
                if (!grdIO.FiletoMemory(ref item)) return false;
                Proguard1Data = (CPROGuard1Data)item;

                // The footer sits at a fixed place, however far the PROGuard1 read went.
                stream.Position = start + 4 + MemorySize;
                item = new CDataFooter();
                // The result is not checked; a missing footer does not fail the load and leaves an
                // empty footer.
                grdIO.FiletoMemory(ref item);
                DataFooter = (CDataFooter)item ?? new CDataFooter();
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool SaveTo(Stream stream)
        {
            try
            {
                long start = stream.Position;
                GrdIO grdIO = new GrdIO();
                grdIO.DataStream = stream;
                grdIO.Offset = (uint)start;
                _GUARDPROG prog = GuardProg;
                grdIO.MemorytoFile(DataHeader);
                // Two zero bytes for the ushort at memory offset 0, so _GUARDPROG lands at offset
                // 2.
                stream.Write(new byte[2], 0, 2);
                grdIO.MemorytoFile(prog);
                grdIO.MemorytoFile(GuardVars);
                Seek(stream, start, prog.SchedTblStart);
                foreach (_GUARDSCHD sched in GuardSchdTable)
                    grdIO.MemorytoFile(sched);
                // One byte a checkpoint, kept once for each circuit: the entries of its first patrol.
                Seek(stream, start, prog.ChkpTblStart);
                // The bytes of all circuits follow one another from ChkpTblStart, in schedule
                // order.
                int first = 0;
                for (int index = 0; index < GuardSchdTable.Count; index++)
                {
                    // Only checkpoints whose SchedIndex is a circuit's first entry are written.
                    if (index == first)
                        foreach (_GUARDCHKP chkp in GuardChkpTable)
                            if (chkp.SchedIndex == index)
                                stream.WriteByte(chkp.CheckIndex);
                    if (GuardSchdTable[index].LastSched)
                        first = index + 1;
                }
                Seek(stream, start, prog.HldayTblStart);
                foreach (_GUARDHLDY hldy in GuardHldyTable)
                    grdIO.MemorytoFile(hldy);
                Seek(stream, start, prog.SerNumTblStart);
                foreach (_GUARDSNUM sNum in GuardSNumTable)
                    grdIO.MemorytoFile(sNum);
                Seek(stream, start, prog.DataStart);
                foreach (_GUARDREGDATA data in GuardDataTable)
                    grdIO.MemorytoFile(data);
                // SetLength does not move the position; it only makes the stream reach EventEnd.
                if (stream.Length < start + 4 + prog.EventEnd + 1)
                    stream.SetLength(start + 4 + prog.EventEnd + 1);
                if (!grdIO.MemorytoFile(Proguard1Data))
                    return false;
                // The stream ends up at least header plus memory long, or longer if the block ran
                // past it.
                stream.SetLength(Math.Max(stream.Position, start + 4 + MemorySize));
                return grdIO.MemorytoFile(DataFooter);
            }
            catch (Exception)
            {
                return false;
            }
        }

        public bool LoadFrom(string fileName)
        {
            // Errors opening the file are thrown, not turned into false.
            using (FileStream stream = new FileStream(fileName, FileMode.Open, FileAccess.Read))
                return LoadFrom(stream);
        }

        public bool SaveTo(string fileName)
        {
            // FileMode.Create replaces an existing file.
            using (FileStream stream = new FileStream(fileName, FileMode.Create, FileAccess.ReadWrite))
                return SaveTo(stream);
        }
    }
}
