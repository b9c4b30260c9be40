/*
 * Shows two device structures, a program block and a variables block, as editable name/value rows
 * in two list views, and reads or writes them through the protocol object supplied by the injected
 * download interface. Read and Write each start a worker thread that keeps retrying handshake,
 * protocol lookup and transfer until one pass succeeds or the user cancels. The worker and the UI
 * thread share one ManualResetEvent: while it is signaled the worker keeps looping, and resetting
 * it ends the loop. The Set/Get methods marshal onto the UI thread, turning struct fields into hex
 * or boolean text and parsing that text back by row name.
 */
using Priteren.Data;
using Priteren.Data.GuardusG;
using Priteren.Protocol.Hardware.Guardus;
using Priteren.Protocol.Hardware.GuardusGx;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Threading;
using System.Windows.Forms;

namespace GuardusTools
{
    public class fmParams : Form
    {
        /// <summary>
        /// Shadows the WinForms ListViewItem inside this form, so every cast in the Get methods
        /// targets this class. The name sits in the first column and the value text in SubItems[1].
        /// The typed constructors format values as fixed-width hex or as bool text, and the
        /// matching getters parse that text back.
        /// </summary>
        private class ListViewItem : System.Windows.Forms.ListViewItem
        {
            public string GetValueStr()
            {
                return this.SubItems[1].Text;
            }

            public bool GetValueBool()
            {
                // bool.Parse accepts "True" or "False" in any letter case and throws
                // FormatException for any other text, such as "1".
                return bool.Parse(this.SubItems[1].Text);
            }

            public byte GetValueByte()
            {
                // HexNumber parsing takes bare hex digits with no "0x" prefix, so "0A" gives 10,
                // while "100" throws OverflowException because it exceeds a byte.
                return byte.Parse(this.SubItems[1].Text, System.Globalization.NumberStyles.HexNumber);
            }

            public ushort GetValueUShort()
            {
                // Same hex rule with a 16-bit range, so "012C" gives 300 and "10000" overflows.
                return ushort.Parse(this.SubItems[1].Text, System.Globalization.NumberStyles.HexNumber);
            }

            public uint GetValueUInt()
            {
                // Same hex rule with a 32-bit range, so "00010000" gives 65536.
                return uint.Parse(this.SubItems[1].Text, System.Globalization.NumberStyles.HexNumber);
            }

            public ListViewItem(string name, string value)
                : base(new string[] { name, value })
            {
                // Name is the key that the Get methods pass to Items[...], so it must match the
                // strings used there exactly. The text shown in the first column is a separate
                // property, and editing that label does not change the key.
                this.Name = name;
            }
            /// <summary>
            /// bool.ToString produces "True" or "False", which GetValueBool parses back.
            /// </summary>
            public ListViewItem(string name, bool value)
                : this(name, value.ToString())
            {
            }
            /// <summary>
            /// X2 pads to two hex digits, so 10 is shown as "0A".
            /// </summary>
            public ListViewItem(string name, byte value)
                : this(name, value.ToString("X2"))
            {
            }
            /// <summary>
            /// X4 pads to four hex digits, so 300 is shown as "012C".
            /// </summary>
            public ListViewItem(string name, ushort value)
                : this(name, value.ToString("X4"))
            {
            }

            /// <summary>
            /// X8 pads to eight hex digits, so 65536 is shown as "00010000".
            /// </summary>
            public ListViewItem(string name, uint value)
                : this(name,value.ToString("X8"))
            {
            }
        }

        /// <summary>
        /// Supplies both the handshake step and the protocol object that the worker loops use.
        /// </summary>
        private Priteren.Downloadi.IDownloadi m_downloadi;
        /// <summary>
        /// Holds only the most recently started worker thread; each Read or Write click replaces
        /// it.
        /// </summary>
        private Thread m_mainThread;
        /// <summary>
        /// Signaled means the worker should keep trying; reset means it should stop. Success,
        /// Cancel and form close all reset it, and the worker checks it once per loop pass.
        /// </summary>
        private ManualResetEvent m_runing;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.TableLayoutPanel tableLayoutPanel1;
        private CustomComponents.ListView m_guardVarsList;
        private System.Windows.Forms.ColumnHeader columnHeader3;
        private System.Windows.Forms.ColumnHeader columnHeader4;
        private CustomComponents.ListView m_guardProgList;
        private System.Windows.Forms.ColumnHeader columnHeader1;
        private System.Windows.Forms.ColumnHeader columnHeader2;
        private System.Windows.Forms.FlowLayoutPanel flowLayoutPanel1;
        private System.Windows.Forms.Button m_btWrite;
        private System.Windows.Forms.Button m_btRead;
        private System.Windows.Forms.Button m_btCancel;

        /// <summary>
        /// The event starts signaled, but Read and Write set it again themselves, because an
        /// earlier success or Cancel leaves it reset.
        /// </summary>
        public fmParams(Priteren.Downloadi.IDownloadi downloadi)
        {
            InitializeComponent();

            m_runing = new ManualResetEvent(true);
            m_downloadi = downloadi;
        }

        private delegate void SetBooleanDelegate(bool value);
        /// <summary>
        /// Called from worker threads at the start and end of each operation, so it marshals itself
        /// onto the UI thread before touching the buttons.
        /// </summary>
        private void SetWorking(bool value)
        {
            if (InvokeRequired)
            {
                // The worker's last call can come after the form was closed, when there is
                // nothing left to update.
                try
                {
                    Invoke(new SetBooleanDelegate(SetWorking), value);
                }
                catch (InvalidOperationException)
                {
                }
                return;
            }

            // While a worker runs, only Cancel is enabled, so Read and Write cannot start a second
            // worker from these buttons until SetWorking(false) runs.
            m_btCancel.Enabled = value;
            m_btRead.Enabled = !value;
            m_btWrite.Enabled = !value;
        }

        private delegate void SetGuadProgDelegate(_GUARDPROG value);
        /// <summary>
        /// Runs on the UI thread through Invoke. Unlike SetWorking, it lets an Invoke failure
        /// propagate to the caller, where Read's catch shows the message.
        /// </summary>
        private void SetGuardProg(_GUARDPROG guardProg)
        {
            if (InvokeRequired)
            {
                Invoke(new SetGuadProgDelegate(SetGuardProg), guardProg);
                return;
            }

            // Clearing first keeps each key unique across repeated reads; with duplicate names,
            // Items[key] would return only the first matching row.
            m_guardProgList.Items.Clear();
            // The constructor overload is chosen by the static type of each property, which fixes
            // the text width. GetGuardProg must read each row with the getter of that same width.
            // For example, a uint shown as "00010000" but read with GetValueUShort would overflow.
            m_guardProgList.Items.Add(new ListViewItem("wReserved", guardProg.Reserved));
            m_guardProgList.Items.Add(new ListViewItem("wConnect1", guardProg.Connect1));
            m_guardProgList.Items.Add(new ListViewItem("bProbeType", guardProg.ProbeType));
            m_guardProgList.Items.Add(new ListViewItem("lpbProbeCode5", guardProg.ProbeCode5));
            m_guardProgList.Items.Add(new ListViewItem("lpbProbeCode4", guardProg.ProbeCode4));
            m_guardProgList.Items.Add(new ListViewItem("lpbProbeCode3", guardProg.ProbeCode3));
            m_guardProgList.Items.Add(new ListViewItem("lpbProbeCode2", guardProg.ProbeCode2));
            m_guardProgList.Items.Add(new ListViewItem("lpbProbeCode1", guardProg.ProbeCode1));
            m_guardProgList.Items.Add(new ListViewItem("lpbProbeCode0", guardProg.ProbeCode0));
            m_guardProgList.Items.Add(new ListViewItem("bProbeCRC", guardProg.ProbeCRC));
            m_guardProgList.Items.Add(new ListViewItem("bRAMSize", guardProg.RAMSize));
            m_guardProgList.Items.Add(new ListViewItem("bFWVersion", guardProg.FWVersion));            
            m_guardProgList.Items.Add(new ListViewItem("dwSchedTblStart", guardProg.SchedTblStart));
            m_guardProgList.Items.Add(new ListViewItem("nSchedEntries", guardProg.SchedEntries));
            m_guardProgList.Items.Add(new ListViewItem("dwHldayTblStart", guardProg.HldayTblStart));
            m_guardProgList.Items.Add(new ListViewItem("nHldayEntries", guardProg.HldayEntries));
            m_guardProgList.Items.Add(new ListViewItem("dwTimeStamp", guardProg.TimeStamp));
            // Passed as a string, so this text must still parse with GetValueBool, which
            // GetGuardProg uses to read this row back.
            m_guardProgList.Items.Add(new ListViewItem("ReportRemain", guardProg.ReportRemain.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("NoMusic", guardProg.NoMusic.ToString()));
            // No ToString here, so a typed overload formats it, and GetGuardProg reads it back as
            // a hex byte.
            m_guardProgList.Items.Add(new ListViewItem("ReportStart", guardProg.ReportStart));
            m_guardProgList.Items.Add(new ListViewItem("SoundBeginPatrol", guardProg.SoundBeginPatrol.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("LightBeginPatrol", guardProg.LightBeginPatrol.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("RequireOfficer", guardProg.RequireOfficer.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("ReportEnd", guardProg.ReportEnd));
            m_guardProgList.Items.Add(new ListViewItem("SoundEndPatrol", guardProg.SoundEndPatrol.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("LightEndPatrol", guardProg.LightEndPatrol.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("WrapAround", guardProg.WrapAround.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("Premium", guardProg.Premium.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("ReadTMEX", guardProg.ReadTMEX.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("RouteProg", guardProg.RouteProg.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("Prog", guardProg.Prog.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("System", guardProg.System.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("OfficerReport", guardProg.OfficerReport.ToString()));
            // This key is distinct from the "wPassword" row further down; each maps to its own
            // field.
            m_guardProgList.Items.Add(new ListViewItem("bPassword", guardProg.bPassword.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("AcceptOutOfSched", guardProg.AcceptOutOfSched.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("Reserved4", guardProg.Reserved4));
            m_guardProgList.Items.Add(new ListViewItem("Disable30s", guardProg.Disable30s.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("WetButton", guardProg.WetButton.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("CanRevisitCP", guardProg.CanRevisitCP.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("ModeSilence", guardProg.ModeSilence.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("AcceptUnknown", guardProg.AcceptUnknown.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("UseEventArea", guardProg.UseEventArea.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("fForgetResetClear", guardProg.fForgetResetClear.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("NoLearn", guardProg.NoLearn.ToString()));
            m_guardProgList.Items.Add(new ListViewItem("wAlarmInterval", guardProg.AlarmInterval));
            m_guardProgList.Items.Add(new ListViewItem("wPassword", guardProg.Password));
            m_guardProgList.Items.Add(new ListViewItem("dwSerNumTblStart", guardProg.SerNumTblStart));
            m_guardProgList.Items.Add(new ListViewItem("nSerNumEntries", guardProg.SerNumEntries));
            m_guardProgList.Items.Add(new ListViewItem("nRouteStartIndex", guardProg.RouteStartIndex));
            m_guardProgList.Items.Add(new ListViewItem("dwRouteTblStart", guardProg.RouteTblStart));
            m_guardProgList.Items.Add(new ListViewItem("wTourTimeout", guardProg.TourTimeout));
            m_guardProgList.Items.Add(new ListViewItem("dwDataStart", guardProg.DataStart));
            m_guardProgList.Items.Add(new ListViewItem("dwDataEnd", guardProg.DataEnd));
            m_guardProgList.Items.Add(new ListViewItem("AppReserved", guardProg.AppReserved));
            m_guardProgList.Items.Add(new ListViewItem("dwChkpTblStart", guardProg.ChkpTblStart));
            m_guardProgList.Items.Add(new ListViewItem("nChkpEntries", guardProg.ChkpEntries));
            m_guardProgList.Items.Add(new ListViewItem("dwEventStart", guardProg.EventStart));
            m_guardProgList.Items.Add(new ListViewItem("dwEventEnd", guardProg.EventEnd));
            m_guardProgList.Items.Add(new ListViewItem("bSchedLength", guardProg.SchedLength));
            m_guardProgList.Items.Add(new ListViewItem("lpbTMEXFile0", guardProg.TMEXFile0));
            m_guardProgList.Items.Add(new ListViewItem("lpbTMEXFile1", guardProg.TMEXFile1));
            m_guardProgList.Items.Add(new ListViewItem("lpbTMEXFile2", guardProg.TMEXFile2));
            m_guardProgList.Items.Add(new ListViewItem("lpbTMEXFile3", guardProg.TMEXFile3));
            m_guardProgList.Items.Add(new ListViewItem("lpbTMEXFile4", guardProg.TMEXFile4));
            m_guardProgList.Items.Add(new ListViewItem("bLowBattThreshold", guardProg.LowBattThreshold));
            m_guardProgList.Items.Add(new ListViewItem("nDescEntries", guardProg.DescEntries));
            m_guardProgList.Items.Add(new ListViewItem("bBadStatusTolerance", guardProg.BadStatusTolerance));
            // Shown for inspection only. GetGuardProg never reads this row and recomputes the
            // checksum instead, so editing it has no effect on a write.
            m_guardProgList.Items.Add(new ListViewItem("bCRC", guardProg.CRC));        
        }

        private delegate _GUARDPROG GetGuadProgDelegate();
        /// <summary>
        /// Rebuilds the program struct from the list rows. It must run on the UI thread because it
        /// reads controls, so a worker call goes through Invoke, which returns a boxed object and
        /// rethrows any exception on the calling thread.
        /// </summary>
        private _GUARDPROG GetGuardProg()
        {
            if (InvokeRequired)
                return (_GUARDPROG)Invoke(new GetGuadProgDelegate(GetGuardProg), new object[] { });

            _GUARDPROG result = new _GUARDPROG();

            // Items[key] returns null when no row has that Name, for example on a Write before any
            // Read. The method call then throws, and the exception reaches Write's catch, which
            // shows its message.
            result.Reserved = ((ListViewItem)m_guardProgList.Items["wReserved"]).GetValueUShort();
            result.Connect1 = ((ListViewItem)m_guardProgList.Items["wConnect1"]).GetValueUShort();
            result.ProbeType = ((ListViewItem)m_guardProgList.Items["bProbeType"]).GetValueByte();
            result.ProbeCode5 = ((ListViewItem)m_guardProgList.Items["lpbProbeCode5"]).GetValueByte();
            result.ProbeCode4 = ((ListViewItem)m_guardProgList.Items["lpbProbeCode4"]).GetValueByte();
            result.ProbeCode3 = ((ListViewItem)m_guardProgList.Items["lpbProbeCode3"]).GetValueByte();
            result.ProbeCode2 = ((ListViewItem)m_guardProgList.Items["lpbProbeCode2"]).GetValueByte();
            result.ProbeCode1 = ((ListViewItem)m_guardProgList.Items["lpbProbeCode1"]).GetValueByte();
            result.ProbeCode0 = ((ListViewItem)m_guardProgList.Items["lpbProbeCode0"]).GetValueByte();
            result.ProbeCRC = ((ListViewItem)m_guardProgList.Items["bProbeCRC"]).GetValueByte();
            result.RAMSize = ((ListViewItem)m_guardProgList.Items["bRAMSize"]).GetValueByte();
            result.FWVersion = ((ListViewItem)m_guardProgList.Items["bFWVersion"]).GetValueByte();
            result.SchedTblStart = ((ListViewItem)m_guardProgList.Items["dwSchedTblStart"]).GetValueUInt();
            result.SchedEntries = ((ListViewItem)m_guardProgList.Items["nSchedEntries"]).GetValueByte();
            result.HldayTblStart = ((ListViewItem)m_guardProgList.Items["dwHldayTblStart"]).GetValueUInt();
            result.HldayEntries = ((ListViewItem)m_guardProgList.Items["nHldayEntries"]).GetValueByte();
            result.TimeStamp = ((ListViewItem)m_guardProgList.Items["dwTimeStamp"]).GetValueUInt();
            result.ReportRemain = ((ListViewItem)m_guardProgList.Items["ReportRemain"]).GetValueBool();
            result.NoMusic = ((ListViewItem)m_guardProgList.Items["NoMusic"]).GetValueBool();
            result.ReportStart = ((ListViewItem)m_guardProgList.Items["ReportStart"]).GetValueByte();
            result.SoundBeginPatrol = ((ListViewItem)m_guardProgList.Items["SoundBeginPatrol"]).GetValueBool();
            result.LightBeginPatrol = ((ListViewItem)m_guardProgList.Items["LightBeginPatrol"]).GetValueBool();
            result.RequireOfficer = ((ListViewItem)m_guardProgList.Items["RequireOfficer"]).GetValueBool();
            result.ReportEnd = ((ListViewItem)m_guardProgList.Items["ReportEnd"]).GetValueByte();
            result.SoundEndPatrol = ((ListViewItem)m_guardProgList.Items["SoundEndPatrol"]).GetValueBool();
            result.LightEndPatrol = ((ListViewItem)m_guardProgList.Items["LightEndPatrol"]).GetValueBool();
            result.WrapAround = ((ListViewItem)m_guardProgList.Items["WrapAround"]).GetValueBool();
            result.Premium = ((ListViewItem)m_guardProgList.Items["Premium"]).GetValueBool();
            result.ReadTMEX = ((ListViewItem)m_guardProgList.Items["ReadTMEX"]).GetValueBool();
            result.RouteProg = ((ListViewItem)m_guardProgList.Items["RouteProg"]).GetValueBool();
            result.Prog = ((ListViewItem)m_guardProgList.Items["Prog"]).GetValueBool();
            result.System = ((ListViewItem)m_guardProgList.Items["System"]).GetValueBool();
            result.OfficerReport = ((ListViewItem)m_guardProgList.Items["OfficerReport"]).GetValueBool();
            result.bPassword = ((ListViewItem)m_guardProgList.Items["bPassword"]).GetValueBool();
            result.AcceptOutOfSched = ((ListViewItem)m_guardProgList.Items["AcceptOutOfSched"]).GetValueBool();
            result.Reserved4 = ((ListViewItem)m_guardProgList.Items["Reserved4"]).GetValueByte();
            result.Disable30s = ((ListViewItem)m_guardProgList.Items["Disable30s"]).GetValueBool();
            result.WetButton = ((ListViewItem)m_guardProgList.Items["WetButton"]).GetValueBool();
            result.CanRevisitCP = ((ListViewItem)m_guardProgList.Items["CanRevisitCP"]).GetValueBool();
            result.ModeSilence = ((ListViewItem)m_guardProgList.Items["ModeSilence"]).GetValueBool();
            result.AcceptUnknown = ((ListViewItem)m_guardProgList.Items["AcceptUnknown"]).GetValueBool();
            result.UseEventArea = ((ListViewItem)m_guardProgList.Items["UseEventArea"]).GetValueBool();
            result.fForgetResetClear = ((ListViewItem)m_guardProgList.Items["fForgetResetClear"]).GetValueBool();
            result.NoLearn = ((ListViewItem)m_guardProgList.Items["NoLearn"]).GetValueBool();
            result.AlarmInterval = ((ListViewItem)m_guardProgList.Items["wAlarmInterval"]).GetValueUShort();
            result.Password = ((ListViewItem)m_guardProgList.Items["wPassword"]).GetValueUShort();
            result.SerNumTblStart = ((ListViewItem)m_guardProgList.Items["dwSerNumTblStart"]).GetValueUInt();
            result.SerNumEntries = ((ListViewItem)m_guardProgList.Items["nSerNumEntries"]).GetValueByte();
            result.RouteStartIndex = ((ListViewItem)m_guardProgList.Items["nRouteStartIndex"]).GetValueByte();
            result.RouteTblStart = ((ListViewItem)m_guardProgList.Items["dwRouteTblStart"]).GetValueUInt();
            result.TourTimeout = ((ListViewItem)m_guardProgList.Items["wTourTimeout"]).GetValueUShort();
            result.DataStart = ((ListViewItem)m_guardProgList.Items["dwDataStart"]).GetValueUInt();
            result.DataEnd = ((ListViewItem)m_guardProgList.Items["dwDataEnd"]).GetValueUInt();
            result.AppReserved = ((ListViewItem)m_guardProgList.Items["AppReserved"]).GetValueUShort();
            result.ChkpTblStart = ((ListViewItem)m_guardProgList.Items["dwChkpTblStart"]).GetValueUInt();
            // This row is read with the 16-bit getter, so the text must fit in four hex digits.
            result.ChkpEntries = ((ListViewItem)m_guardProgList.Items["nChkpEntries"]).GetValueUShort();
            result.EventStart = ((ListViewItem)m_guardProgList.Items["dwEventStart"]).GetValueUInt();
            result.EventEnd = ((ListViewItem)m_guardProgList.Items["dwEventEnd"]).GetValueUInt();
            result.SchedLength = ((ListViewItem)m_guardProgList.Items["bSchedLength"]).GetValueByte();
            result.TMEXFile0 = ((ListViewItem)m_guardProgList.Items["lpbTMEXFile0"]).GetValueByte();
            result.TMEXFile1 = ((ListViewItem)m_guardProgList.Items["lpbTMEXFile1"]).GetValueByte();
            result.TMEXFile2 = ((ListViewItem)m_guardProgList.Items["lpbTMEXFile2"]).GetValueByte();
            result.TMEXFile3 = ((ListViewItem)m_guardProgList.Items["lpbTMEXFile3"]).GetValueByte();
            result.TMEXFile4 = ((ListViewItem)m_guardProgList.Items["lpbTMEXFile4"]).GetValueByte();
            result.LowBattThreshold = ((ListViewItem)m_guardProgList.Items["bLowBattThreshold"]).GetValueByte();
            result.DescEntries = ((ListViewItem)m_guardProgList.Items["nDescEntries"]).GetValueByte();
            result.BadStatusTolerance = ((ListViewItem)m_guardProgList.Items["bBadStatusTolerance"]).GetValueByte();
            // The checksum is computed after every field has been assigned, so it sees the final
            // values; a field assigned after this line would not be covered.
            result.CRC = result.ProcessCRC8();


            return result;
        }

        private delegate _GUARDVARS GetGuadVarsDelegate();
        /// <summary>
        /// Mirror of GetGuardProg for the variables block, with the same thread marshalling and
        /// missing-row behaviour.
        /// </summary>
        private _GUARDVARS GetGuardVars()
        {
            if (InvokeRequired)
                return (_GUARDVARS)Invoke(new GetGuadVarsDelegate(GetGuardVars));

            _GUARDVARS result = new _GUARDVARS();            

            result.LastSerNumIndex = ((ListViewItem)m_guardVarsList.Items["bLastSerNumIndex"]).GetValueByte();
            result.LastWorkTime = ((ListViewItem)m_guardVarsList.Items["dwLastWorkTime"]).GetValueUInt();
            result.OpCount = ((ListViewItem)m_guardVarsList.Items["wOpCount"]).GetValueUShort();
            result.MemUsed = ((ListViewItem)m_guardVarsList.Items["dwMemUsed"]).GetValueUInt();
            result.LastTime = ((ListViewItem)m_guardVarsList.Items["dwLastTime"]).GetValueUInt();
            result.EvCount = ((ListViewItem)m_guardVarsList.Items["wEvCount"]).GetValueUShort();
            result.EventMemUsed = ((ListViewItem)m_guardVarsList.Items["dwEventMemUsed"]).GetValueUInt();
            result.SomePoints = ((ListViewItem)m_guardVarsList.Items["SomePoints"]).GetValueBool();
            result.AnyPoints = ((ListViewItem)m_guardVarsList.Items["AnyPoints"]).GetValueBool();
            result.Unused = ((ListViewItem)m_guardVarsList.Items["Unused"]).GetValueByte();
            // The row holds the raw byte, and it is cast back to the enum here; any byte value is
            // accepted, whether or not it names an enum member.
            result.CurrentState = (_GuardusState)((ListViewItem)m_guardVarsList.Items["bCurrentState"]).GetValueByte();
            result.OutOfMem = ((ListViewItem)m_guardVarsList.Items["OutOfMem"]).GetValueBool();
            result.DataError1 = ((ListViewItem)m_guardVarsList.Items["DataError1"]).GetValueBool();
            result.LowBatt = ((ListViewItem)m_guardVarsList.Items["LowBatt"]).GetValueBool();
            result.DataError2 = ((ListViewItem)m_guardVarsList.Items["DataError2"]).GetValueBool();
            result.WrappedAround = ((ListViewItem)m_guardVarsList.Items["WrappedAround"]).GetValueBool();
            result.RouteType = ((ListViewItem)m_guardVarsList.Items["RouteType"]).GetValueBool();
            result.EvWrappedAround = ((ListViewItem)m_guardVarsList.Items["EvWrappedAround"]).GetValueBool();
            result.MasterAccess = ((ListViewItem)m_guardVarsList.Items["MasterAccess"]).GetValueBool();
            result.Reserved2 = ((ListViewItem)m_guardVarsList.Items["Reserved2"]).GetValueByte();
            result.Status = ((ListViewItem)m_guardVarsList.Items["Status"]).GetValueByte();
            result.Added = ((ListViewItem)m_guardVarsList.Items["Added"]).GetValueBool();
            result.Learned = ((ListViewItem)m_guardVarsList.Items["Learned"]).GetValueBool();
            result.SpanWeek = ((ListViewItem)m_guardVarsList.Items["SpanWeek"]).GetValueBool();
            result.SpanDay = ((ListViewItem)m_guardVarsList.Items["SpanDay"]).GetValueBool();
            result.Today = ((ListViewItem)m_guardVarsList.Items["bToday"]).GetValueByte();
            result.TodayControl = ((ListViewItem)m_guardVarsList.Items["bTodayControl"]).GetValueByte();
            result.AlarmCountdown = ((ListViewItem)m_guardVarsList.Items["dwAlarmCountdown"]).GetValueUInt();
            result.RemainSerNum = ((ListViewItem)m_guardVarsList.Items["bRemainSerNum"]).GetValueByte();
            result.ShortTimer = ((ListViewItem)m_guardVarsList.Items["wShortTimer"]).GetValueUShort();
            result.AlreadyFailed = ((ListViewItem)m_guardVarsList.Items["bAlreadyFailed"]).GetValueByte();
            result.FailTolerance = ((ListViewItem)m_guardVarsList.Items["bFailTolerance"]).GetValueByte();
            result.PowerUpCount = ((ListViewItem)m_guardVarsList.Items["wPowerUpCount"]).GetValueUShort();
            result.PowerUpTime = ((ListViewItem)m_guardVarsList.Items["dwPowerUpTime"]).GetValueUInt();
            result.CurrentSchedIndex = ((ListViewItem)m_guardVarsList.Items["bCurrentSchedIndex"]).GetValueByte();
            result.CurrentSchedPtr = ((ListViewItem)m_guardVarsList.Items["dwCurrentSchedPtr"]).GetValueUInt();
            result.NextSchedPtr = ((ListViewItem)m_guardVarsList.Items["dwNextSchedPtr"]).GetValueUInt();
            result.NextSerNumEntry = ((ListViewItem)m_guardVarsList.Items["dwNextSerNumEntry"]).GetValueUInt();
            result.LastResultRec = ((ListViewItem)m_guardVarsList.Items["dwLastResultRec"]).GetValueUInt();
            result.RouteEndTime = ((ListViewItem)m_guardVarsList.Items["dwRouteEndTime"]).GetValueUInt();
            // As in GetGuardProg, the checksum is computed last from the parsed fields, and the
            // bCRC row is ignored.
            result.CRC = result.ProcessCRC8();

            return result;
        }

        private delegate void SetGuadVarsDelegate(_GUARDVARS value);
        /// <summary>
        /// Marshals onto the UI thread, then replaces every variables row. As with the program
        /// list, each overload's width must match the getter in GetGuardVars.
        /// </summary>
        private void SetGuardVars(_GUARDVARS guardVars)
        {
            if (InvokeRequired)
            {
                Invoke(new SetGuadVarsDelegate(SetGuardVars), guardVars);
                return;
            }

            m_guardVarsList.Items.Clear();
            m_guardVarsList.Items.Add(new ListViewItem("bLastSerNumIndex", guardVars.LastSerNumIndex));
            m_guardVarsList.Items.Add(new ListViewItem("dwLastWorkTime", guardVars.LastWorkTime));
            m_guardVarsList.Items.Add(new ListViewItem("wOpCount", guardVars.OpCount));
            m_guardVarsList.Items.Add(new ListViewItem("dwMemUsed", guardVars.MemUsed));
            m_guardVarsList.Items.Add(new ListViewItem("dwLastTime", guardVars.LastTime));
            m_guardVarsList.Items.Add(new ListViewItem("wEvCount", guardVars.EvCount));
            m_guardVarsList.Items.Add(new ListViewItem("dwEventMemUsed", guardVars.EventMemUsed));
            m_guardVarsList.Items.Add(new ListViewItem("SomePoints", guardVars.SomePoints));
            m_guardVarsList.Items.Add(new ListViewItem("AnyPoints", guardVars.AnyPoints));
            m_guardVarsList.Items.Add(new ListViewItem("Unused", guardVars.Unused));
            // Cast to byte so the enum is shown as two hex digits, which GetGuardVars parses back
            // with GetValueByte.
            m_guardVarsList.Items.Add(new ListViewItem("bCurrentState", (byte)guardVars.CurrentState));
            m_guardVarsList.Items.Add(new ListViewItem("OutOfMem", guardVars.OutOfMem));
            m_guardVarsList.Items.Add(new ListViewItem("DataError1", guardVars.DataError1));
            m_guardVarsList.Items.Add(new ListViewItem("LowBatt", guardVars.LowBatt));
            m_guardVarsList.Items.Add(new ListViewItem("DataError2", guardVars.DataError2));
            m_guardVarsList.Items.Add(new ListViewItem("WrappedAround", guardVars.WrappedAround));
            m_guardVarsList.Items.Add(new ListViewItem("RouteType", guardVars.RouteType));
            m_guardVarsList.Items.Add(new ListViewItem("EvWrappedAround", guardVars.EvWrappedAround));
            m_guardVarsList.Items.Add(new ListViewItem("MasterAccess", guardVars.MasterAccess));
            m_guardVarsList.Items.Add(new ListViewItem("Reserved2", guardVars.Reserved2));
            m_guardVarsList.Items.Add(new ListViewItem("Status", guardVars.Status));
            m_guardVarsList.Items.Add(new ListViewItem("Added", guardVars.Added));
            m_guardVarsList.Items.Add(new ListViewItem("Learned", guardVars.Learned));
            m_guardVarsList.Items.Add(new ListViewItem("SpanWeek", guardVars.SpanWeek));
            m_guardVarsList.Items.Add(new ListViewItem("SpanDay", guardVars.SpanDay));
            m_guardVarsList.Items.Add(new ListViewItem("bToday", guardVars.Today));
            m_guardVarsList.Items.Add(new ListViewItem("bTodayControl", guardVars.TodayControl));
            m_guardVarsList.Items.Add(new ListViewItem("dwAlarmCountdown", guardVars.AlarmCountdown));
            m_guardVarsList.Items.Add(new ListViewItem("bRemainSerNum", guardVars.RemainSerNum));
            m_guardVarsList.Items.Add(new ListViewItem("wShortTimer", guardVars.ShortTimer));
            m_guardVarsList.Items.Add(new ListViewItem("bAlreadyFailed", guardVars.AlreadyFailed));
            m_guardVarsList.Items.Add(new ListViewItem("bFailTolerance", guardVars.FailTolerance));
            m_guardVarsList.Items.Add(new ListViewItem("wPowerUpCount", guardVars.PowerUpCount));
            m_guardVarsList.Items.Add(new ListViewItem("dwPowerUpTime", guardVars.PowerUpTime));
            m_guardVarsList.Items.Add(new ListViewItem("bCurrentSchedIndex", guardVars.CurrentSchedIndex));
            m_guardVarsList.Items.Add(new ListViewItem("dwCurrentSchedPtr", guardVars.CurrentSchedPtr));
            m_guardVarsList.Items.Add(new ListViewItem("dwNextSchedPtr", guardVars.NextSchedPtr));
            m_guardVarsList.Items.Add(new ListViewItem("dwNextSerNumEntry", guardVars.NextSerNumEntry));
            m_guardVarsList.Items.Add(new ListViewItem("dwLastResultRec", guardVars.LastResultRec));
            m_guardVarsList.Items.Add(new ListViewItem("dwRouteEndTime", guardVars.RouteEndTime));
            // Displayed only; GetGuardVars recomputes the checksum instead of reading this row.
            m_guardVarsList.Items.Add(new ListViewItem("bCRC", guardVars.CRC));
        }

        /// <summary>
        /// Worker body for the Read button: it retries until it reads both structures, refreshes
        /// both lists and then stops.
        /// </summary>
        private void Read()
        {

            // Re-arms the loop, because a previous success or Cancel left the event reset.
            m_runing.Set();
            SetWorking(true);

            try
            {
                IGuardusAppProtocol guardusAppProtocol = null;
                int timeout = 1000;

                // WaitOne(1) returns at once while the event is signaled. After a reset it waits 1
                // ms, returns false and the loop ends.
                while (m_runing.WaitOne(1))
                {
                    // A failed handshake waits a second before retrying, so an absent device is
                    // polled about once per second.
                    if (!m_downloadi.ProcessCommunication.ProcessHandshake())
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    guardusAppProtocol = m_downloadi.GetGuardusAppProtocol();

                    // No device protocol yet: the loop retries with only the 1 ms check as delay.
                    if (guardusAppProtocol == null)
                        continue;
                
                    // Only these two protocol implementations are accepted. Any other protocol is
                    // skipped and the loop tries again.
                    if (!((guardusAppProtocol is CGuardusGProtocol) || (guardusAppProtocol is CGxFwAppProtocol)))
                        continue; 

                    _GUARDPROG newGuardProg = new _GUARDPROG();
                    _GUARDVARS newGuardVars = new _GUARDVARS();


                    // The || short-circuits, so if the program read fails the variables are not
                    // read. Either failure restarts the whole pass, including the handshake.
                    if ((!guardusAppProtocol.TPReadGuardProg(ref newGuardProg, timeout))
                        || (!guardusAppProtocol.TPReadGuardVars(ref newGuardVars, timeout)))
                    {
                        continue;
                    }

                    // Its return value is not checked; the pass continues to update the lists
                    // either way.
                    guardusAppProtocol.TPReset(_GxResetFlags.negUpdateGuardProg, timeout);
                    // Both lists are updated only after both reads succeed, so the two lists
                    // always come from the same pass.
                    SetGuardProg(newGuardProg);
                    SetGuardVars(newGuardVars);

                    // Success stops the loop by resetting the same event that Cancel resets.
                    m_runing.Reset();


                }
            }
            catch (Exception ex)
            {
                // Any exception ends the operation without retry and shows only its message; the
                // buttons are restored below.
                MessageBox.Show(ex.Message);
            }

            // Runs after both normal exit and exceptions, re-enabling Read and Write.
            SetWorking(false);
        }

        /// <summary>
        /// Worker body for the Write button: it sends the edited structures and retries until both
        /// writes succeed or the user cancels.
        /// </summary>
        private void Write()
        {
            m_runing.Set();
            SetWorking(true);

            try
            {
                IGuardusAppProtocol guardusAppProtocol = null;
                int timeout = 1000;
                // The list contents are captured once, before the loop, so edits made while the
                // worker retries are not sent. A row whose text fails to parse stops the write
                // here with a message.
                _GUARDPROG newGuardProg = GetGuardProg();
                _GUARDVARS newGuardVars = GetGuardVars();

                while (m_runing.WaitOne(1))
                {
                    if (!m_downloadi.ProcessCommunication.ProcessHandshake())
                    {
                        Thread.Sleep(1000);
                        continue;
                    }

                    guardusAppProtocol = m_downloadi.GetGuardusAppProtocol();

                    if (guardusAppProtocol == null)
                      continue;
		    
                    if (!((guardusAppProtocol is CGuardusGProtocol) || (guardusAppProtocol is CGxFwAppProtocol)))
                        continue;

                    // The program is written before the variables. If the variables write fails
                    // after the program write succeeded, the next pass writes the program again.
                    if ((!guardusAppProtocol.TPWriteGuardProg(newGuardProg, timeout))
                            || (!guardusAppProtocol.TPWriteGuardVars(newGuardVars, timeout)))
                        continue;
                    
                    // Called after both writes succeed. Its result is not checked, and unlike
                    // Read, the lists are not refreshed afterwards.
                    guardusAppProtocol.TPReset(_GxResetFlags.negUpdateGuardProg, timeout);
                    
                    m_runing.Reset();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }

            SetWorking(false);
        }

        private void OnReadClick(object sender, EventArgs e)
        {

            // Each click starts a fresh thread; the button is disabled only once the new thread
            // calls SetWorking(true).
            m_mainThread = new Thread(new ThreadStart(Read));
            m_mainThread.Start();
        }

        private void OnCancelClick(object sender, EventArgs e)
        {
            // Only signals the loop. A protocol call already in progress, or the one-second
            // handshake sleep, completes before the worker sees the reset and exits.
            m_runing.Reset();
        }

        private void OnWriteWriteClick(object sender, EventArgs e)
        {
            m_mainThread = new Thread(new ThreadStart(Write));
            m_mainThread.Start();
        }

        private void OnFormClose(object sender, FormClosedEventArgs e)
        {
            // Closing the form stops the worker loop at its next check; the thread may still call
            // back into the form through Invoke after this, which SetWorking lets fail quietly.
            OnCancelClick(sender, e);

        }

        /// <summary>
        /// Shared by both lists. A double-click on exactly one selected row opens a dialog with the
        /// row's name as title and its value text for editing.
        /// </summary>
        private void m_guardProgList_DoubleClick(object sender, EventArgs e)
        {
            ListView list = (ListView)sender;

            // Enables in-place editing of the name column. This is safe for lookups because the
            // Get methods match rows on Name, not on the displayed text.
            list.LabelEdit = true;
            // The variables list does not disable multi-select, so a double-click there with
            // several rows selected does nothing.
            if (list.SelectedItems.Count == 1)
            {
                fmEditItem fmEdit = new fmEditItem();

                fmEdit.Text = list.SelectedItems[0].Text;
                fmEdit.Value = list.SelectedItems[0].SubItems[1].Text;

                if (fmEdit.ShowDialog() == DialogResult.OK)
                {
                    // The text is stored without checking; it is parsed only when Write calls the
                    // Get methods, and a bad value surfaces then as an error message.
                    list.SelectedItems[0].SubItems[1].Text = fmEdit.Value;
                }
            }
        }

        /// <summary>
        /// Disposes the designer container when there is one, then the form itself.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Stacks the program list, then the variables list, in two equal rows, with a 26-pixel
        /// button strip below. It wires each button to its handler, both lists' double-click to the
        /// shared editor, and FormClosed to OnFormClose.
        /// </summary>
        private void InitializeComponent()
        {
            this.tableLayoutPanel1 = new System.Windows.Forms.TableLayoutPanel();
            this.flowLayoutPanel1 = new System.Windows.Forms.FlowLayoutPanel();
            this.m_btWrite = new System.Windows.Forms.Button();
            this.m_btRead = new System.Windows.Forms.Button();
            this.m_btCancel = new System.Windows.Forms.Button();
            this.m_guardVarsList = new CustomComponents.ListView();
            this.columnHeader3 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader4 = new System.Windows.Forms.ColumnHeader();
            this.m_guardProgList = new CustomComponents.ListView();
            this.columnHeader1 = new System.Windows.Forms.ColumnHeader();
            this.columnHeader2 = new System.Windows.Forms.ColumnHeader();
            this.tableLayoutPanel1.SuspendLayout();
            this.flowLayoutPanel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // tableLayoutPanel1
            // 
            this.tableLayoutPanel1.ColumnCount = 1;
            this.tableLayoutPanel1.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.Controls.Add(this.m_guardVarsList, 0, 1);
            this.tableLayoutPanel1.Controls.Add(this.m_guardProgList, 0, 0);
            this.tableLayoutPanel1.Controls.Add(this.flowLayoutPanel1, 0, 2);
            this.tableLayoutPanel1.Dock = System.Windows.Forms.DockStyle.Fill;
            this.tableLayoutPanel1.Location = new System.Drawing.Point(0, 0);
            this.tableLayoutPanel1.Name = "tableLayoutPanel1";
            this.tableLayoutPanel1.RowCount = 3;
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Percent, 50F));
            this.tableLayoutPanel1.RowStyles.Add(new System.Windows.Forms.RowStyle(System.Windows.Forms.SizeType.Absolute, 26F));
            this.tableLayoutPanel1.Size = new System.Drawing.Size(487, 353);
            this.tableLayoutPanel1.TabIndex = 0;
            // 
            // flowLayoutPanel1
            // 
            this.flowLayoutPanel1.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.flowLayoutPanel1.Controls.Add(this.m_btWrite);
            this.flowLayoutPanel1.Controls.Add(this.m_btRead);
            this.flowLayoutPanel1.Controls.Add(this.m_btCancel);
            this.flowLayoutPanel1.Location = new System.Drawing.Point(242, 326);
            this.flowLayoutPanel1.Margin = new System.Windows.Forms.Padding(0);
            this.flowLayoutPanel1.Name = "flowLayoutPanel1";
            this.flowLayoutPanel1.Size = new System.Drawing.Size(245, 27);
            this.flowLayoutPanel1.TabIndex = 1;
            // 
            // m_btWrite
            // 
            this.m_btWrite.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Right)));
            this.m_btWrite.Location = new System.Drawing.Point(3, 3);
            this.m_btWrite.Name = "m_btWrite";
            this.m_btWrite.Size = new System.Drawing.Size(75, 23);
            this.m_btWrite.TabIndex = 0;
            this.m_btWrite.Text = "Gravar";
            this.m_btWrite.UseVisualStyleBackColor = true;
            this.m_btWrite.Click += new System.EventHandler(this.OnWriteWriteClick);
            // 
            // m_btRead
            // 
            this.m_btRead.Location = new System.Drawing.Point(84, 3);
            this.m_btRead.Name = "m_btRead";
            this.m_btRead.Size = new System.Drawing.Size(75, 23);
            this.m_btRead.TabIndex = 1;
            this.m_btRead.Text = "Ler";
            this.m_btRead.UseVisualStyleBackColor = true;
            this.m_btRead.Click += new System.EventHandler(this.OnReadClick);
            // 
            // m_btCancel
            // 
            this.m_btCancel.Location = new System.Drawing.Point(165, 3);
            this.m_btCancel.Name = "m_btCancel";
            this.m_btCancel.Size = new System.Drawing.Size(75, 23);
            this.m_btCancel.TabIndex = 2;
            this.m_btCancel.Text = "Cancelar";
            this.m_btCancel.UseVisualStyleBackColor = true;
            this.m_btCancel.Click += new System.EventHandler(this.OnCancelClick);
            // 
            // m_guardVarsList
            // 
            this.m_guardVarsList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader3,
            this.columnHeader4});
            this.m_guardVarsList.ColumnsAutoResize = true;
            this.m_guardVarsList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_guardVarsList.FullRowSelect = true;
            this.m_guardVarsList.Location = new System.Drawing.Point(3, 166);
            this.m_guardVarsList.Name = "m_guardVarsList";
            this.m_guardVarsList.Size = new System.Drawing.Size(481, 157);
            this.m_guardVarsList.TabIndex = 2;
            this.m_guardVarsList.UseCompatibleStateImageBehavior = false;
            this.m_guardVarsList.View = System.Windows.Forms.View.Details;
            this.m_guardVarsList.DoubleClick += new System.EventHandler(this.m_guardProgList_DoubleClick);
            // 
            // columnHeader3
            // 
            this.columnHeader3.Width = 364;
            // 
            // columnHeader4
            // 
            this.columnHeader4.Width = 112;
            // 
            // m_guardProgList
            // 
            this.m_guardProgList.Columns.AddRange(new System.Windows.Forms.ColumnHeader[] {
            this.columnHeader1,
            this.columnHeader2});
            this.m_guardProgList.ColumnsAutoResize = true;
            this.m_guardProgList.Dock = System.Windows.Forms.DockStyle.Fill;
            this.m_guardProgList.FullRowSelect = true;
            this.m_guardProgList.Location = new System.Drawing.Point(3, 3);
            this.m_guardProgList.MultiSelect = false;
            this.m_guardProgList.Name = "m_guardProgList";
            this.m_guardProgList.Size = new System.Drawing.Size(481, 157);
            this.m_guardProgList.TabIndex = 0;
            this.m_guardProgList.UseCompatibleStateImageBehavior = false;
            this.m_guardProgList.View = System.Windows.Forms.View.Details;
            this.m_guardProgList.DoubleClick += new System.EventHandler(this.m_guardProgList_DoubleClick);
            // 
            // columnHeader1
            // 
            this.columnHeader1.Width = 364;
            // 
            // columnHeader2
            // 
            this.columnHeader2.Width = 112;
            // 
            // fmParams
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(487, 353);
            this.Controls.Add(this.tableLayoutPanel1);
            this.Name = "fmParams";
            this.Text = "GuardProg / GuardVars";
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.OnFormClose);
            this.tableLayoutPanel1.ResumeLayout(false);
            this.flowLayoutPanel1.ResumeLayout(false);
            this.ResumeLayout(false);
        }
    }
}
