namespace Priteren.Downloadi.ProcessCommunication
{
    using Priteren.Common;
    using Priteren.Common.Constants;
    using Priteren.Common.Structs;
    using Priteren.Data.GuardusG;
    using Priteren.Protocol.Hardware.GuardusGx;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Runtime.InteropServices;
    using System.Threading;

    /// <summary>
    /// The bench tests that CProcessComunication.RunTools runs on a reader, over the application
    /// protocol chosen by the handshake.
    /// </summary>
    public class CGuardusTools
    {
        /// <summary>
        /// The tests to run. It travels as a raw block of its marshalled size (CommCenter RunTools).
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct _ToolsTestParams
        {
            public bool Communication;
            public bool InternalCodeValidate;
            public bool ClockAdjustment;
            public _RestDay RestDay;
            public bool ClockTest;
            public bool MemoryTest;
            public bool Programming;
            public bool ReadMasterButton;
            public bool ReadPatrolOfficer;
            public bool ReadEmployee;
            public bool ReadCheckPoint;
            public bool BatteryTest;
            public bool BatterySecondTest;

            public static explicit operator _ToolsTestParams(byte[] value)
            {
                GCHandle handle = GCHandle.Alloc(value, GCHandleType.Pinned);
                try
                {
                    return (_ToolsTestParams)Marshal.PtrToStructure(handle.AddrOfPinnedObject(), typeof(_ToolsTestParams));
                }
                finally
                {
                    handle.Free();
                }
            }

            public static explicit operator byte[](_ToolsTestParams value)
            {
                byte[] buffer = new byte[Marshal.SizeOf(typeof(_ToolsTestParams))];
                GCHandle handle = GCHandle.Alloc(buffer, GCHandleType.Pinned);
                Marshal.StructureToPtr(value, handle.AddrOfPinnedObject(), false);
                handle.Free();
                return buffer;
            }
        }

        private const int _TIMEOUT = 1000;
        private readonly AutoResetEvent m_continue = new AutoResetEvent(false);
        private volatile bool m_cancel;

        public EventHandler OnNotify;
        public IGuardusAppProtocol ApplicationProtocol;
        public _GuardusToolsTransactionInfo GuardusToolsTransactionInfo;

        public void SetCancel(object sender, EventArgs args)
        {
            m_cancel = true;
            m_continue.Set();
        }

        public void SetContinue(object sender, EventArgs args)
        {
            m_continue.Set();
        }

        /// <summary>
        /// Blocks until the operator continues; a cancel ends the run with an exception.
        /// </summary>
        public void WaitForContinue()
        {
            if (!m_cancel)
                m_continue.WaitOne();
            if (m_cancel)
                throw new Exception("Teste cancelado.");
        }

        private void Notify(object info)
        {
            if (OnNotify != null)
                OnNotify(this, new CNotifyArgs(new object[] { info, GuardusToolsTransactionInfo.TransactionCode }));
        }

        /// <summary>
        /// The reader's own identifier must carry a valid CRC.
        /// </summary>
        public bool CheckInternalCode(ref _IdentifierCode identifierCode)
        {
            _GuardusId guardusId = new _GuardusId();
            if (!ApplicationProtocol.TPReadGuardusId(ref guardusId, _TIMEOUT))
                return false;
            identifierCode = guardusId.SerialNumber;
            return identifierCode.IsValid();
        }

        /// <summary>
        /// Reads the clock twice, 2 s apart: it must advance as much as the PC clock, within the
        /// one second resolution of the reader.
        /// </summary>
        public bool ClockTest()
        {
            DateTime first = DateTime.MinValue, second = DateTime.MinValue;
            Stopwatch watch = Stopwatch.StartNew();
            if (!ApplicationProtocol.TPGetClock(ref first, _TIMEOUT))
                return false;
            Thread.Sleep(2000);
            if (!ApplicationProtocol.TPGetClock(ref second, _TIMEOUT))
                return false;
            double drift = (second - first).TotalSeconds - watch.Elapsed.TotalSeconds;
            return Math.Abs(drift) <= 1.5;
        }

        /// <summary>
        /// Writes the complement of each block of the data memory, reads it back and restores the
        /// original contents.
        /// </summary>
        public bool MemotyTest()
        {
            uint start = ApplicationProtocol.GetDataMemoryAddr();
            uint length = ApplicationProtocol.GetDataMemoryLenght();
            int block = Math.Min(ApplicationProtocol.MaxDataLenToSend, ApplicationProtocol.MaxDataLenToReceive);
            byte[] original = new byte[block];
            byte[] pattern = new byte[block];
            byte[] check = new byte[block];
            for (uint offset = 0; offset < length; offset += (uint)block)
            {
                if (m_cancel)
                    return false;
                UInt16 count = (UInt16)Math.Min(block, length - offset);
                uint address = start + offset;
                if (!ApplicationProtocol.TPRead(address, ref original, 0, count, _TIMEOUT))
                    return false;
                for (int i = 0; i < count; i++)
                    pattern[i] = (byte)~original[i];
                bool ok = ApplicationProtocol.TPWrite(address, pattern, 0, count, _TIMEOUT)
                    && ApplicationProtocol.TPRead(address, ref check, 0, count, _TIMEOUT);
                for (int i = 0; ok && i < count; i++)
                    ok = check[i] == pattern[i];
                if (!ApplicationProtocol.TPWrite(address, original, 0, count, _TIMEOUT) || !ok)
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Leaves the reader with an empty programming: no schedules, holidays, identifiers or
        /// checkpoints.
        /// </summary>
        public bool DefaultGuardusGProgramming()
        {
            _GUARDPROG prog = new _GUARDPROG();
            if (!ApplicationProtocol.TPReadGuardProg(ref prog, _TIMEOUT))
                return false;
            prog.SchedEntries = 0;
            prog.HldayEntries = 0;
            prog.SerNumEntries = 0;
            prog.RouteStartIndex = 0;
            prog.ChkpEntries = 0;
            prog.CRC = prog.ProcessCRC8();
            return ApplicationProtocol.TPWriteGuardProg(prog, _TIMEOUT);
        }

        /// <summary>
        /// A GuardusT holds no programming tables; it is left with its data cleared.
        /// </summary>
        public bool DefaultGuardusTProgramming()
        {
            return ApplicationProtocol.TPReset(_GxResetFlags.THRClear | _GxResetFlags.RCAClear, _TIMEOUT);
        }

        /// <summary>
        /// Reads the identifiers of one type from the reader's serial number table. With
        /// waitOperator the operator first works the reader and then continues.
        /// </summary>
        public bool ReadButtons(_GuardusButtonType type, bool waitOperator, out _IdentifierCode[] buttons, ref _GuardusToolsStatusInfo status)
        {
            buttons = new _IdentifierCode[0];
            if (waitOperator)
            {
                status.Status = _GuardusToolsStatus.Waiting;
                Notify(status);
                WaitForContinue();
                status.Status = _GuardusToolsStatus.Running;
                Notify(status);
            }
            _GUARDPROG prog = new _GUARDPROG();
            if (!ApplicationProtocol.TPReadGuardProg(ref prog, _TIMEOUT))
                return false;
            int size = Marshal.SizeOf(typeof(_GUARDSNUM));
            byte[] table = new byte[prog.SerNumEntries * size];
            if (table.Length > 0 && !ApplicationProtocol.TPRead(ApplicationProtocol.GetDataMemoryAddr() + prog.SerNumTblStart, ref table, 0, (UInt16)table.Length, _TIMEOUT))
                return false;
            List<_IdentifierCode> found = new List<_IdentifierCode>();
            for (int offset = 0; offset < table.Length; offset += size)
            {
                _GUARDSNUM entry = new _GUARDSNUM();
                if (CRawStruct.SetRawData(ref entry, table, offset) && entry.ItemType == type)
                    found.Add((_IdentifierCode)entry);
            }
            buttons = found.ToArray();
            return true;
        }

        /// <summary>
        /// Reads the battery charge. secondTestFollows only tells that another reading is taken
        /// after the operator continues; this reading is the same.
        /// </summary>
        public bool TestBattery(bool secondTestFollows, ref CBatteryInfo batteryInfo)
        {
            return ApplicationProtocol.TPBattery(ref batteryInfo, _TIMEOUT);
        }
    }
}
