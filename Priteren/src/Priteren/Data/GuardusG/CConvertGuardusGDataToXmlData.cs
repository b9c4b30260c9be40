/*
 * Converts Guardus G reader data in both directions between the XML model (Xml.Data,
 * CGuardusXmlData) and the binary CGuardusGData image. Going to the reader, ImportFrom runs the
 * Set methods in a fixed order on one CGuardusGData: header, program block, variables, identifier
 * table, schedules, holidays and the PROGuard1 side data. PrepareProgramming then lays out the
 * memory map and refreshes CRCs before the footer is reset, and later steps read counts and
 * offsets that earlier ones left in GuardProg and GuardSNumTable. Going to XML, ConvertToXml
 * builds the Download, Enterprise and Reader parts, and GetReaderAttributes assembles the reader
 * part from Get methods that each read the same CGuardusGData. Numeric XML fields are hex strings
 * on both sides: the import parses them with NumberStyles.HexNumber and the export formats them
 * through CConvetToHexString; errors in most steps are rethrown as
 * CConvertGuardusGDataToXmlDataException with a Portuguese message naming the step.
 */
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using Priteren.Common;
using Priteren.Data.Xml;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System;
using Priteren.Data.GuardusG.PROGuard1Data;
using System.Globalization;

namespace Priteren.Data.GuardusG {
  /// <summary>
  /// Both stream overrides and the typed overloads go through this one class. It declares no fields
  /// of its own, so every method works only on the CGuardusGData and XML objects it is given, and
  /// several of them change those objects in place: the XML identifier array is sorted and data
  /// records are rewritten.
  /// </summary>
  public class CConvertGuardusGDataToXmlData : CConvertGuardusDataToXmlData {
    #region Métodos SetCXXXX
    /// <summary>
    /// Starts the image with a header holding two fixed values; the 32760 here is the same constant
    /// PrepareProgramming uses as the top of reader memory. It must run before SetGuardProg, which
    /// reads DataHeader.nSizeMemGuardus for its end-of-memory fields.
    /// </summary>
    private void SetDataHeader(ref CGuardusGData guardusData) {
      try {
        _DATAHEADER dataHeader = new _DATAHEADER();
        dataHeader.SizeMemGuardus = 32760;
        dataHeader.ParamCommcenter = 43605;
        guardusData.DataHeader = dataHeader;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando Cabeçalho do arquivo.", err);
      }
    }
    /// <summary>
    /// Fills the program block from Reader.Information[0], Reader.Program.ParametersProgram[0] and
    /// Download[0]; indexing element 0 throws when any of those arrays is null or empty, which ends
    /// the import through the catch below. Every table pointer is parked at usProgStartPos with
    /// zero entries, because the tables are filled by later steps and PrepareProgramming recomputes
    /// the whole layout.
    /// </summary>
    private void SetGuardProg(Xml.Data xmlData, ref CGuardusGData guardusData) {
      try {
        byte   byByte;
        // First byte after the fixed _GUARDPROG and _GUARDVARS blocks. It is only a provisional
        // start for each table; PrepareProgramming adds a leading ushort and the sizes of the
        // tables that come before each one.
        ushort usProgStartPos = (ushort)(Marshal.SizeOf(typeof(_GUARDPROG)) + Marshal.SizeOf(typeof(_GUARDVARS)));

        _GUARDPROG guardProg = new _GUARDPROG();
        guardProg.Reserved = 0;                       /* Not used - set to zero */
        _IdentifierCode xmlSerialNumber = new _IdentifierCode();
        xmlSerialNumber.Type = 114;
        // The XML serial is a hex string; UInt64.Parse throws on null or non-hex text, so a reader
        // without a readable serial cannot be imported. ProcessCRC is called after Type and
        // SerialNumber are set so the checksum covers both.
        xmlSerialNumber.SerialNumber = UInt64.Parse(xmlData.Reader.Information[0].SerialNumber, NumberStyles.HexNumber);
        xmlSerialNumber.CRC = xmlSerialNumber.ProcessCRC();
        guardProg.SerialNumber = xmlSerialNumber;
        guardProg.RAMSize = 15;                       /* Must be 15 (??) */
        _Version xmlFirmwareVersion = xmlData.Reader.Information[0].FirmwareVersion == null ? new _Version(0, 0, 0, 0) : (_Version)xmlData.Reader.Information[0].FirmwareVersion;
        // Major goes to the high nibble and Minor to the low one: version 2.3 gives (2 << 4) | 3 =
        // 0x23. Each part fits only 0 to 15, and the byte cast keeps the low eight bits, so larger
        // parts do not round-trip.
        guardProg.FWVersion = (byte)((xmlFirmwareVersion.Major << 4) | (xmlFirmwareVersion.Minor));
        guardProg.SchedTblStart = usProgStartPos;
        guardProg.SchedEntries = 0;
        guardProg.HldayTblStart = usProgStartPos;
        guardProg.HldayEntries = 0x00;
        // Stamped with the local time of the conversion, not with a value from the XML.
        guardProg.TimeStamp = CDateTime.DateTimeToUnixTime(DateTime.Now);
        guardProg.ReportRemain = false;             /* Dialog continues after ending two patrols */
        guardProg.NoMusic = false;              /* Allow noises and music */
        // The flag pattern used for most parameters: the XML string is read as a hex byte, any
        // nonzero value means true ("01" or "FF"), and "00", a null string or text that does not
        // parse gives false.
        if (byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].SoundBeginPatrol, NumberStyles.HexNumber, null, out byByte))
          guardProg.SoundBeginPatrol = byByte != 0;         /* Allow noise before and after patrol */
        else
          guardProg.SoundBeginPatrol = false;
        if (byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].LightBeginPatrol, NumberStyles.HexNumber, null, out byByte))
          guardProg.LightBeginPatrol = byByte != 0;
        else
          guardProg.LightBeginPatrol = false;
        if (byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].RequirePatrolOfficer, NumberStyles.HexNumber, null, out byByte))
          guardProg.RequireOfficer = byByte != 0;             /* Operator ID before patrol */
        else
          guardProg.RequireOfficer = false;
        if (byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].SoundEndPatrol, NumberStyles.HexNumber, null, out byByte))
          guardProg.SoundEndPatrol = byByte != 0;
        else
          guardProg.SoundEndPatrol = false;
        if (byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].LightEndPatrol, NumberStyles.HexNumber, null, out byByte))
          guardProg.LightEndPatrol = byByte != 0;
        else
          guardProg.LightEndPatrol = false;
        guardProg.WrapAround = true;            /* Wrap if memory full */
        guardProg.Premium = false;            /* No premium options */
        // The TryParse result is ignored here; on failure TryParse leaves byByte at 0, so the flag
        // comes out false. The same field is read again further down, just before the TMEX file
        // name is chosen.
        byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].ReadTMEX, NumberStyles.HexNumber, null, out byByte);
        guardProg.ReadTMEX = byByte != 0;              /* Read touch button */
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].LearnMode, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        // Inverted mapping: LearnMode "00" sets RouteProg true and any nonzero learn mode sets it
        // false. PrepareProgramming sets RouteProg again from the learn state stored in GuardVars.
        guardProg.RouteProg = !(byByte != 0);               /* Learn serial numbers */
        guardProg.Prog = true;                /* Allow programming */
        guardProg.System = false;             /* Normal mode */
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].InformPatrolStatusAfterIdentification, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        guardProg.OfficerReport = byByte != 0;              /* Report after end of each patrol */
        ushort usPassword = 0x00;
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].PasswordProtected, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        // The password counts only when PasswordProtected is nonzero and Password parses as a hex
        // ushort; if the password text fails, the flag drops to false and TryParse leaves
        // usPassword at 0. Example: "01" with "1A2B" stores 0x1A2B with bPassword true, while "01"
        // with "XYZ" stores 0 with bPassword false. Because && short-circuits, an unprotected
        // program never parses Password and stores 0.
        if ((byByte != 0) && (!ushort.TryParse(xmlData.Reader.Program.ParametersProgram[0].Password, NumberStyles.HexNumber, null, out usPassword)))
          byByte = 0x00;
        guardProg.Password = (ushort)usPassword;
        guardProg.bPassword = byByte != 0;
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].AcceptCheckPointOutOfSchedule, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        guardProg.AcceptOutOfSched = (byByte != 0);           /* Out-of-schedule punches are accepted */
        // A missing or unreadable delay defaults to 1, so the 30-second window stays on; only an
        // explicit "00" sets Disable30s. The export writes 0 back when Disable30s is set and 1
        // otherwise.
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].DelayBetweenReadSameIdentifier, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x01;
        guardProg.Disable30s = (byByte == 0);             /* Enable 30-second window */
        guardProg.WetButton = true;             /* Enable wet button */
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].CanReadCheckPointAgain, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        guardProg.CanRevisitCP = byByte != 0;
        // SoundAfterReadIdentifier takes precedence, and there 0 means silent. Only if it is
        // missing or unreadable is the ModeSilence field used, where 1 means silent; with neither,
        // sound stays on. The export writes back only SoundAfterReadIdentifier.
        if (byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].SoundAfterReadIdentifier, NumberStyles.HexNumber, null, out byByte))
          guardProg.ModeSilence = byByte == 0;
        else if (byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].ModeSilence, NumberStyles.HexNumber, null, out byByte))
          guardProg.ModeSilence = byByte == 1;
        else
          guardProg.ModeSilence = false;
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].AcceptAnyIdentifier, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        guardProg.AcceptUnknown = (byByte != 0);
        guardProg.UseEventArea = false;           /* No event area */
        // Inverted: CleanDataAfterDownload "00" sets fForgetResetClear true and any nonzero value
        // sets it false; a missing value also gives false. The export reverses the same mapping.
        if (byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].CleanDataAfterDownload, NumberStyles.HexNumber, null, out byByte))
          guardProg.fForgetResetClear = byByte == 0;
        else
          guardProg.fForgetResetClear = false;
        guardProg.NoLearn = false;            /* Always allow learning */
        ushort alarmInterval = 0x00;
        // Hex ushort, 0 when missing or unreadable; the export writes AlarmInterval back with a
        // four-digit format.
        if (!ushort.TryParse(xmlData.Reader.Program.ParametersProgram[0].IntervalBetweenInformBeginPatrol, NumberStyles.HexNumber, null, out alarmInterval))
          alarmInterval = 0x00;
        guardProg.AlarmInterval = alarmInterval;
        guardProg.SerNumTblStart = usProgStartPos;  /* Serial numbers go at the end of schedules */
        guardProg.SerNumEntries = 0;             /* None */
        guardProg.RouteStartIndex = 0x000;            /* No serial numbers for learn mode */
        guardProg.RouteTblStart = usProgStartPos;
        ushort patrolTimeOut = 0x00;
        // Stored unchanged as TourTimeout; GetPatrolCircuitItem divides TourTimeout by 60 when it
        // rebuilds circuit durations.
        if (!ushort.TryParse(xmlData.Reader.Program.ParametersProgram[0].PatrolTimeout, NumberStyles.HexNumber, null, out patrolTimeOut))
          patrolTimeOut = 0x00;
        guardProg.TourTimeout = patrolTimeOut;
        guardProg.DataStart = usProgStartPos;            /* Start of free memory = end of program */
        // DataEnd, EventStart and EventEnd all start at the header's memory size, which leaves an
        // empty event area; a complete PrepareProgramming replaces all three.
        guardProg.DataEnd = guardusData.DataHeader.nSizeMemGuardus;              /* End of usable memory, less checksum */
        ushort xmlSoftwareVersion = 0x00;
        // Download[0] must exist here as well. PrepareProgramming overwrites AppReserved with a
        // fixed value, so this copy lasts only until then.
        if (!ushort.TryParse(xmlData.Download[0].SoftwareVersion, NumberStyles.HexNumber, null, out xmlSoftwareVersion))
          xmlSoftwareVersion = 0x00;
        guardProg.AppReserved = xmlSoftwareVersion;
        guardProg.ChkpTblStart = usProgStartPos;    /* No checkpoint table */
        guardProg.ChkpEntries = 0;               /* No entries */
        guardProg.EventStart = guardusData.DataHeader.nSizeMemGuardus;          /* No event area */
        guardProg.EventEnd = guardusData.DataHeader.nSizeMemGuardus;            /* No event area */
        // Size in bytes of one schedule entry; PrepareProgramming multiplies it by SchedEntries to
        // place the checkpoint table after the schedule table.
        guardProg.SchedLength = (byte)Marshal.SizeOf(typeof(_GUARDSCHD));  
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].ReadTMEX, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        guardProg.ReadTMEX = byByte != 0;
        // The XML file name is used only when TMEX reading is on and a name is given; otherwise
        // "GRD1" is stored. A complete PrepareProgramming stores the same "GRD1" name again.
        if (guardProg.ReadTMEX && (xmlData.Reader.Program.ParametersProgram[0].TMEXFileName != null))
          guardProg.TMEXFileName = xmlData.Reader.Program.ParametersProgram[0].TMEXFileName;
        else
          guardProg.TMEXFileName = "GRD1";
        // Defaults when missing or unreadable: 96 for the battery threshold and 1 for the bad
        // status tolerance.
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].LowBattThreshold, NumberStyles.HexNumber, null, out byByte))
          byByte = 96;
        guardProg.LowBattThreshold = byByte;
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].BadStatusTolerance, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x01;
        guardProg.BadStatusTolerance = byByte;
        // The CRC is computed after every field above. SetGuardSNum, SetGuardSchd and SetGuardHldy
        // later change the entry counts, and a complete PrepareProgramming recomputes it once the
        // layout is final.
        guardProg.CRC = guardProg.ProcessCRC8();
        guardusData.GuardProg = guardProg;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando GuardProg", err);
      }
    }
    /// <summary>
    /// Builds the variables block of a freshly programmed reader: counters, timers and flags are
    /// cleared and the memory pointers are set to GuardProg.DataStart and GuardProg.EventStart, so
    /// this must run after SetGuardProg. The LearnMode hex byte decides the starting state: 0 gives
    /// Idle, any nonzero value gives Learning, and 1 and 2 also set Added and Learned. A value such
    /// as 3 gives Learning with neither flag.
    /// </summary>
    private void SetGuardVars(Xml.Data xmlData, ref CGuardusGData guardusData) {
      try {
        byte byByte;

        _GUARDVARS guardVars = new _GUARDVARS();   
        guardVars.LastSerNumIndex = 0x00;      
        guardVars.LastWorkTime = 0x00;        /* none */
        guardVars.wOpCount = 0x00;            /* None */
        // Empty data area: the write pointer starts at the first free byte after the program.
        guardVars.dwMemUsed = guardusData.GuardProg.DataStart;          /* No data so far */
        guardVars.LastTime = 0x00;            /* None */
        guardVars.EvCount = 0x00;             /* 0 Events */
        guardVars.EventMemUsed = guardusData.GuardProg.EventStart;      /* No event area */
        guardVars.SomePoints = false;         /* No points were scanned */
        guardVars.AnyPoints = false;          /* No Any points were scanned */
        guardVars.Unused = 0;             
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].LearnMode, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        guardVars.CurrentState = ((byByte == 0x00) ? _GuardusState.Idle : _GuardusState.Learning);   
        guardVars.OutOfMem = false;           /* No out-of-memory was reached */
        guardVars.DataError1 = false;
        guardVars.LowBatt = false;
        guardVars.DataError2 = false;
        guardVars.WrappedAround = false;      /* No wrap around */
        guardVars.RouteType = false;          /* Not a civil police patrol */
        guardVars.EvWrappedAround = false;    /* No wrap around for events */
        guardVars.MasterAccess = false;       /* Does not have permission to enter setup mode */
        guardVars.Status = 0;                 /* No unrecorded events */
        guardVars.Reserved2 = 0;              /* Set to 0 */
        // Example: LearnMode "02" gives CurrentState Learning, Added false and Learned true;
        // PrepareProgramming reads Learned to decide whether a new route is learned.
        guardVars.Added = (byByte   == 0x01);
        guardVars.Learned = (byByte  == 0x02);
        guardVars.SpanWeek = false;           /* Daily schedule */
        guardVars.SpanDay = false;            /* Daily schedule */
        guardVars.Today = 0x00;               /* Close Day */
        guardVars.TodayControl = 0x00;        /* Close day */
        guardVars.AlarmCountdown = 0x00;      /* timed out since no patrol began */
        guardVars.RemainSerNum = 0x00;        /* none */
        guardVars.ShortTimer = 0x00;          /* None */
        guardVars.AlreadyFailed = 0x00;       /* no failed tours */
        // Defaults to 0. PrepareProgramming empties this whole block but saves and restores
        // FailTolerance, so it is the only field here copied across unchanged.
        if (!byte.TryParse(xmlData.Reader.Program.ParametersProgram[0].FailTolerance, NumberStyles.HexNumber, null, out byByte))
          byByte = 0x00;
        guardVars.FailTolerance = byByte;
        guardVars.PowerUpCount = 0x00;        /* No power-ups so far */
        guardVars.PowerUpTime = 0x00;
        guardVars.CurrentSchedIndex = 0x000;      
        guardVars.CurrentSchedPtr = 0x00000;      
        guardVars.NextSchedPtr = 0x00000;       
        guardVars.NextSerNumEntry = guardusData.GuardProg.DataStart;    
        guardVars.LastResultRec = 0x00;
        guardVars.RouteEndTime = 0x000;          
        // CRC after all fields; a complete PrepareProgramming computes it again after rebuilding
        // the block.
        guardVars.CRC = guardVars.ProcessCRC8();                   
        guardusData.GuardVars = guardVars;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando área de variáveis", err);
      }
    }
    /// <summary>
    /// Orders two identifier records that already share a type (Compare calls it only then, so only
    /// a's Type is checked). Numeric keypad buttons are ranked by key: descriptions "1" to "9" rank
    /// 1 to 9, CLEAR 10, "0" 11 and ENTER 12, with CLEAR and ENTER matched case-insensitively. Any
    /// other numeric description makes int.Parse throw; Array.Sort reports that as an
    /// InvalidOperationException, which SetGuardSNum rethrows with its own message. Other types
    /// sort by string.Compare on Description, which puts a null description before any text.
    /// </summary>
    int SortByDescription(IdentifierTableRec a, IdentifierTableRec b) {
      if (byte.Parse(a.Type, NumberStyles.HexNumber) == (byte)_GuardusButtonType.G1SN_NUMERIC) {
        int A, B;
        // Example: keys described "3", "CLEAR", "0" and "enter" get ranks 3, 10, 11 and 12, and
        // sort in that order.
        if (a.Description.ToUpper().Equals("CLEAR"))
          A = 10;
        else
            if (a.Description.ToUpper().Equals("0"))
              A = 11;
            else
              if (a.Description.ToUpper().Equals("ENTER"))
                A = 12;
              else
                A = int.Parse(a.Description);
        if (b.Description.ToUpper().Equals("CLEAR"))
          B = 10;
        else
          if (b.Description.ToUpper().Equals("0"))
            B = 11;
          else
            if (b.Description.ToUpper().Equals("ENTER"))
              B = 12;
            else
              B = int.Parse(b.Description);
        return A.CompareTo(B);
      }
      else {
        return string.Compare(a.Description, b.Description);
      }
    }
    /// <summary>
    /// Ranks records by type: numeric, master, officer, other, checkpoint, additional, then all
    /// remaining types, and two remaining types of different kinds compare equal. Records of one
    /// type are ordered by SortByDescription. Trace: a checkpoint against a master reaches the
    /// typeB master test first and returns 1, so the master comes first. This order makes the five
    /// types SetGuardSNum keeps a prefix of the sorted array, so a position below the kept count in
    /// the sorted XML array is also the position in GuardSNumTable, and checkpoints come last among
    /// them.
    /// </summary>
    private int Compare(IdentifierTableRec a, IdentifierTableRec b) {
      _GuardusButtonType typeA = (_GuardusButtonType)byte.Parse(a.Type, NumberStyles.HexNumber);
      _GuardusButtonType typeB = (_GuardusButtonType)byte.Parse(b.Type, NumberStyles.HexNumber);
      // Equal records return 0 before any type ranking.
      if (a.Equals(b))
        return 0;
      if (typeA.Equals(typeB))
        return SortByDescription(a, b);
      else if (typeA == _GuardusButtonType.G1SN_NUMERIC)
        return -1;
      else if (typeB == _GuardusButtonType.G1SN_NUMERIC)
        return 1;
      else if (typeA == _GuardusButtonType.G1SN_MASTER)
        return -1;
      else if (typeB == _GuardusButtonType.G1SN_MASTER)
        return 1;
      else if (typeA == _GuardusButtonType.G1SN_OFFICER)
        return -1;
      else if (typeB == _GuardusButtonType.G1SN_OFFICER)
        return 1;
      else if (typeA == _GuardusButtonType.G1SN_OTHER)
        return -1;
      else if (typeB == _GuardusButtonType.G1SN_OTHER)
        return 1;
      else if (typeA == _GuardusButtonType.G1SN_CHECKPOINT)
        return -1;
      else if (typeB == _GuardusButtonType.G1SN_CHECKPOINT)
        return 1;
      else if (typeA == _GuardusButtonType.G1SN_ADDITIONAL)
        return -1;
      else if (typeB == _GuardusButtonType.G1SN_ADDITIONAL)
        return 1;
      else
        return 0;
    }
    /// <summary>
    /// Rebuilds GuardSNumTable from the XML identifier table. The XML array itself is sorted in
    /// place with Compare, so every later step that indexes Reader.IdentifierTable sees the sorted
    /// order. Additional buttons are stored later in Proguard1Data.AdditionalButtons by
    /// SetProgGuard1Data. This must run before SetGuardSchd, which counts the checkpoints stored
    /// here.
    /// </summary>
    private void SetGuardSNum(Xml.Data xmlData, ref CGuardusGData guardusGData) {
      try {
        // Cleared first so a repeated call does not append to an earlier table.
        guardusGData.GuardSNumTable.Clear();
        if (xmlData.Reader.IdentifierTable != null) {
          int itemCount = xmlData.Reader.IdentifierTable.Length;
          Array.Sort(xmlData.Reader.IdentifierTable, Compare);
          for (int index = 0; index < itemCount; index++) {
            _GuardusButtonType itemType = (_GuardusButtonType)byte.Parse(xmlData.Reader.IdentifierTable[index].Type, NumberStyles.HexNumber);
            // Only these five types go into the reader table; additional buttons and every other
            // type are left out.
            if (itemType == _GuardusButtonType.G1SN_CHECKPOINT || itemType == _GuardusButtonType.G1SN_OFFICER || itemType == _GuardusButtonType.G1SN_MASTER ||
                itemType == _GuardusButtonType.G1SN_OTHER || itemType == _GuardusButtonType.G1SN_NUMERIC) {
              _GUARDSNUM tableItem = new _GUARDSNUM();
              tableItem.ItemType = itemType;
              tableItem.SetSerialNum(xmlData.Reader.IdentifierTable[index].Identifier);
              // Type and serial are set before the CRC so the checksum covers them.
              tableItem.StructCRC = tableItem.ProcessCRC8();
              guardusGData.GuardSNumTable.Add(tableItem);
            }
          }
        }
        _GUARDPROG guardProg = guardusGData.GuardProg;
        // Stored as a byte, so the entry count holds only up to 255; the other GuardProg fields
        // are written back unchanged.
        guardProg.SerNumEntries = (byte)guardusGData.GuardSNumTable.Count;
        guardusGData.GuardProg = guardProg;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando tabela de números seriais", err);
      }
    }
    /// <summary>
    /// Adds the schedule entries for one patrol circuit. Times are minutes; for EveryDay they run
    /// over a week (7 × 24 × 60 = 10080) and for every other type over a day (1440). With
    /// maxDuration 0 the circuit becomes a window of two unfixed entries, its start and its closing
    /// entry, the latter carrying the patrol count. Otherwise one fixed entry is added per patrol
    /// start, spaced by the interval, each with its own checkpoint references.
    /// </summary>
    private void TranslateSched(Xml.Data xmlData, byte schedType, uint beginTime, uint endTime, byte patrolNumbers, uint maxDuration, byte anyPointsCount, byte sequenceExecution,
                                byte minimalDifferentPatrol, byte connectiType, CircuitCheckPointTableRec[] circuitCheckPointTable, ref CGuardusGData guardusGData) {
      try {
        ushort maxMinutes = (ushort)((schedType == (byte)_TourType.EveryDay) ? 7 * 24 * 60 : 24 * 60);
        ushort intervalBeetweenPatrol;
        // A begin not before the end means the span wraps past the end of the period. Example: a
        // daily circuit from 1320 to 360 with 4 patrols gives (360 + 1440 − 1320) / 4 = 120
        // minutes. A patrolNumbers of 0 makes this division throw, which the catch rethrows.
        if (beginTime >= endTime)
          intervalBeetweenPatrol = (ushort)((endTime + maxMinutes - beginTime) / patrolNumbers);
        else
          intervalBeetweenPatrol = (ushort)((endTime - beginTime) / patrolNumbers);
        if (maxDuration == 0) {
          _GUARDSCHD serviceSched = new _GUARDSCHD();
          serviceSched.PointSet = PointSet.v0;
          serviceSched.LastSched = false;
          serviceSched.SchedFixed = false;
          serviceSched.SchedType = schedType;
          serviceSched.TourFinish = false;
          // The modulo folds the time into the period; a begin below the period length is stored
          // as it is.
          serviceSched.Schedule = (ushort)(beginTime % maxMinutes);
          // The interval is stored multiplied by 60, and GetPatrolCircuitItem divides TourTimeOut
          // by 60 to recover it; an interval above 1092 does not fit the ushort.
          serviceSched.TourTimeOut = (ushort)(intervalBeetweenPatrol * 60);
          serviceSched.Difference = minimalDifferentPatrol;
          serviceSched.Connect1Type = connectiType;
          // 0xFFFF marks an entry with no checkpoint list; PrepareSchedTable turns it into 0.
          serviceSched.PtrCheckpoints = (ushort)0xFFFF;
          serviceSched.TourCount = 0;
          serviceSched.NextDaySched = false;
          _GUARDSCHD lastSched = new _GUARDSCHD();
          lastSched.PointSet = PointSet.v0;
          lastSched.LastSched = true;
          lastSched.SchedFixed = false;
          lastSched.SchedType = schedType;
          lastSched.TourFinish = false;
          lastSched.Schedule = (ushort)(endTime % maxMinutes);
          lastSched.TourTimeOut = (ushort)(intervalBeetweenPatrol * 60);
          lastSched.Difference = minimalDifferentPatrol;
          lastSched.Connect1Type = connectiType;
          lastSched.PtrCheckpoints = (ushort)0xFFFF;
          // The closing entry carries the patrol count in TourCount; GetPatrolCircuitItem reads it
          // back as PatrolNumbers.
          lastSched.TourCount = patrolNumbers;
          // Only weekday and weekend circuits whose end is not after their begin mark the closing
          // entry as falling on the next day.
          lastSched.NextDaySched = ((schedType == (byte)_TourType.OnlyOnWeekEnds) || (schedType == (byte)_TourType.OnlyOnWeekDays)) && !(endTime > beginTime);
          guardusGData.GuardSchdTable.Add(serviceSched);
          guardusGData.GuardSchdTable.Add(lastSched);
        }
        else {
          // Unfolds a wrapping span so the loop counts straight up: 1320 to 360 becomes 1320 to
          // 1800.
          if (beginTime >= endTime)
            endTime += maxMinutes;
          ushort firstCheckIndex = 0;
          // A span shorter than the patrol count, such as 3 minutes for 4 patrols, divides to 0,
          // and the loop below would never advance.
          if (intervalBeetweenPatrol == 0)
            throw new CConvertGuardusGDataToXmlDataException("Intervalo entre rondas nulo.");
          // Trace of 1320 to 1800 every 120 on a daily circuit: times 1320, 1440, 1560 and 1680
          // are stored as Schedule 1320, 0, 120 and 240, and only the 1680 entry is LastSched,
          // because 1680 + 120 reaches 1800. When the span is not a multiple of the interval one
          // more entry is made: a span of 10 with 3 patrols gives interval 3 and starts at +0, +3,
          // +6 and +9.
          for (uint time = beginTime; time < endTime; time += intervalBeetweenPatrol) {
            if (time == beginTime)
              firstCheckIndex = (ushort)guardusGData.GuardSchdTable.Count;
            _GUARDSCHD guardusSched = new _GUARDSCHD();
            // The plain set applies when there is no checkpoint list, no any-points count and no
            // sequence. Sequence execution picks v1, otherwise a list picks v2, and an any-points
            // count then overrides either choice with v3 below.
            bool usePointSet0 = (Equals(circuitCheckPointTable, null) || circuitCheckPointTable.Length == 0) && anyPointsCount == 0 && sequenceExecution == 0;
            if (sequenceExecution != 0)
              guardusSched.PointSet = PointSet.v1;
            else
              guardusSched.PointSet = usePointSet0 ? PointSet.v0 : PointSet.v2;
            // For weekday and weekend circuits, an entry whose unfolded time reached 1440 or more
            // is flagged as belonging to the next day.
            guardusSched.NextDaySched = ((schedType == (byte)_TourType.OnlyOnWeekEnds) || (schedType == (byte)_TourType.OnlyOnWeekDays)) && !(time < maxMinutes);
            // The last patrol is the entry whose next start would reach the unfolded end.
            guardusSched.LastSched = (time + intervalBeetweenPatrol) >= endTime;
            guardusSched.SchedFixed = true;
            guardusSched.SchedType = schedType;
            guardusSched.TourFinish = false;
            guardusSched.Schedule = (ushort)(time % maxMinutes);
            // Every fixed entry gets the circuit's maximum duration, stored multiplied by 60 like
            // the window interval.
            guardusSched.TourTimeOut = (ushort)(maxDuration * 60);
            // The first patrol of a circuit gets Difference 0 and later ones get the configured
            // minimum; GetPatrolCircuitItem reads the value back from the circuit's last entry.
            guardusSched.Difference = (time != beginTime) ? minimalDifferentPatrol : (byte)0;
            guardusSched.Connect1Type = connectiType;
            guardusSched.PtrCheckpoints = (ushort)0xFFFF;
            if (usePointSet0)
              guardusSched.TourCount = 0;
            else
              if (anyPointsCount > 0) {
                guardusSched.PointSet = PointSet.v3;
                guardusSched.TourCount = anyPointsCount;
              }
              else {
                // TourCount is the length of the circuit's checkpoint list. Each listed checkpoint
                // is matched by exact string equality against the sorted XML identifier table. The
                // first match adds a _GUARDCHKP whose SchedIndex is this entry's index (the entry
                // is added right after, so the current Count is its index) and whose CheckIndex is
                // the identifier's sorted position, which is also its GuardSNumTable position. A
                // checkpoint with no match adds nothing but still counts in TourCount.
                guardusSched.TourCount = (byte)circuitCheckPointTable.Length;
                guardusSched.PtrCheckpoints = firstCheckIndex;
                for (int circuitPointIndex = 0; circuitPointIndex < circuitCheckPointTable.Length; circuitPointIndex++)
                  for (int serialNumberIndex = 0; serialNumberIndex < xmlData.Reader.IdentifierTable.Length; serialNumberIndex++)
                    if (circuitCheckPointTable[circuitPointIndex].CheckPoint == xmlData.Reader.IdentifierTable[serialNumberIndex].Identifier) {
                      _GUARDCHKP inGuardusCheckPoint = new _GUARDCHKP();
                      // Cast to byte, so only the first 256 schedule entries can be referenced.
                      inGuardusCheckPoint.SchedIndex = (byte)guardusGData.GuardSchdTable.Count;
                      inGuardusCheckPoint.CheckIndex = (byte)serialNumberIndex;
                      guardusGData.GuardChkpTable.Add(inGuardusCheckPoint);
                      break;
                    }
              }
            guardusGData.GuardSchdTable.Add(guardusSched);
          }
        }
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando entrada na tabela de horários de ronda", err);
      }
    }
    /// <summary>
    /// Translates every XML schedule that has ParametersCircuit into schedule entries, then stores
    /// the entry counts. itemIndex is declared outside the try so the error message can name the
    /// circuit that failed. Every circuit field except ConnectiType goes through byte.Parse or
    /// uint.Parse, so one missing or non-hex field aborts the whole import; an unreadable
    /// ConnectiType becomes 0xFF.
    /// </summary>
    private void SetGuardSchd(Xml.Data xmlData, ref CGuardusGData guardusGData) {
      int itemIndex = 0x00;
      try {
        byte schedType;
        uint beginTime;
        uint endTime;
        byte patrolNumbers;
        uint maxDuration;
        byte anyPointsCount; 
        byte sequenceExecution; 
        byte minimalDifferentPatrol;
        byte connectiType;
        CircuitCheckPointTableRec[] circuitCheckPointTable;
        // Number of checkpoint entries already in GuardSNumTable, so SetGuardSNum must have run
        // first.
        int checkPointSerialNumbers = 0;
        foreach (_GUARDSNUM it in guardusGData.GuardSNumTable)
          if (it.ItemType == _GuardusButtonType.G1SN_CHECKPOINT)
            checkPointSerialNumbers += 1;
        if (xmlData.Reader.Program.Schedule != null) {
          for (itemIndex = 0; itemIndex < xmlData.Reader.Program.Schedule.Length; itemIndex++) {
            // Schedules without circuit parameters are skipped and add no entries.
            if (xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit != null  &&  xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit.Length > 0) {
              schedType = byte.Parse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].Type, NumberStyles.HexNumber);
              beginTime = uint.Parse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].BeginTime, NumberStyles.HexNumber);
              endTime = uint.Parse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].EndTime, NumberStyles.HexNumber);
              patrolNumbers = byte.Parse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].PatrolNumbers, NumberStyles.HexNumber);
              maxDuration = uint.Parse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].MaxDuration, NumberStyles.HexNumber);
              anyPointsCount = byte.Parse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].AnyPointsCount, NumberStyles.HexNumber); ;
              sequenceExecution = byte.Parse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].SequenceExecution, NumberStyles.HexNumber);
              minimalDifferentPatrol = byte.Parse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].MinimalDifferentPatrol, NumberStyles.HexNumber);
              if (!byte.TryParse(xmlData.Reader.Program.Schedule[itemIndex].ParametersCircuit[0].ConnectiType, NumberStyles.HexNumber, null, out connectiType))
                connectiType = 0xff;
              circuitCheckPointTable = xmlData.Reader.Program.Schedule[itemIndex].CircuitCheckPointTable;
              
              // A non-sequenced circuit that lists as many checkpoints as the reader holds is
              // treated as having no list; only the counts are compared, not the identifiers. With
              // 5 checkpoints stored and 5 listed, the circuit is sent without checkpoint
              // references.
              if (sequenceExecution == 0 && circuitCheckPointTable != null && circuitCheckPointTable.Length == checkPointSerialNumbers)
                circuitCheckPointTable = null;

              TranslateSched(xmlData, schedType, beginTime, endTime, patrolNumbers, maxDuration, anyPointsCount, sequenceExecution, 
                             minimalDifferentPatrol, connectiType, circuitCheckPointTable, ref guardusGData);
            }
          }
        }
        _GUARDPROG guardProg = guardusGData.GuardProg;
        // Both counts are cast to byte.
        guardProg.SchedEntries = (byte)guardusGData.GuardSchdTable.Count;
        guardProg.ChkpEntries = (byte)guardusGData.GuardChkpTable.Count;
        guardusGData.GuardProg = guardProg;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException(string.Format("Erro criando tabela de horários de rondas\r\nErro na ronda {0}", itemIndex), err);
      }
    }
    /// <summary>
    /// Copies each XML holiday into GuardHldyTable as day, month and year bytes and stores the
    /// count in GuardProg. The XML DateTime is a hex Unix time, and uint.Parse throws on a missing
    /// value, which ends the import.
    /// </summary>
    private void SetGuardHldy(Xml.Data xmlData, ref CGuardusGData guardusGData) {
      try {
        _GUARDPROG guardProg = guardusGData.GuardProg;
        if (xmlData.Reader.Program.Holiday != null) {
          _GUARDHLDY item;
          DateTime itemDateTime;
          for (int index = 0; index < xmlData.Reader.Program.Holiday.Length; index++) {
            item = new _GUARDHLDY();
            itemDateTime = CDateTime.UnixTimeToDateTime(uint.Parse(xmlData.Reader.Program.Holiday[index].DateTime, NumberStyles.HexNumber));
            // A date falling in 1970 is stored with year byte 0xFF instead of 70; any other year Y
            // is stored as Y − 1900, which fits a byte only through 2155.
            if (itemDateTime.Year == 1970)
              item.Year = 0xFF;
            else
              item.Year = (byte)(itemDateTime.Year - 1900);
            item.Day = (byte)itemDateTime.Day;
            item.Month = (byte)itemDateTime.Month;
            // CRC after day, month and year are set.
            item.CRC = item.ProcessCRC8();
            guardusGData.GuardHldyTable.Add(item);
          }
        }
        guardProg.HldayEntries = (byte)guardusGData.GuardHldyTable.Count;
        guardusGData.GuardProg = guardProg;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando tabela de feriados", err);
      }
    }
    /// <summary>
    /// Fills the PROGuard1 side data section by section: parameters, event table, button
    /// descriptions, additional buttons, profile, groups and interface settings, then calls
    /// Validate. _strNow holds the name of the current section so the error message says where it
    /// failed. It must run after SetGuardSNum, since the description keys and group button
    /// positions depend on the sorted identifier order.
    /// </summary>
    private void SetProgGuard1Data(Xml.Data xmlData, ref CGuardusGData guardusGData) {
      string _strNow = "";
      try {
        guardusGData.Proguard1Data.Empty();

        _strNow = "Parâmetros da programação";
        guardusGData.Proguard1Data.Params.Version = 2177;
        guardusGData.Proguard1Data.Params.GuardusDescription = xmlData.Reader.Information[0].Description;
        guardusGData.Proguard1Data.Params.Valid = 1;
        ushort xmlSoftwareVersion = 0x00;
        // ModuleVersion is parsed as a decimal number, unlike the hex fields elsewhere; unreadable
        // text gives 0.
        if (!ushort.TryParse(xmlData.Download[0].ModuleVersion, out xmlSoftwareVersion))
          xmlSoftwareVersion = 0x00;
        guardusGData.Proguard1Data.Params.VersionSoftUseOCX = xmlSoftwareVersion;
        guardusGData.Proguard1Data.Params.NameSoftUseOCX = xmlData.Download[0].ModuleName;
        // Local time of the conversion; the export writes it back only when Params.StructVersion
        // is 2 or more.
        guardusGData.Proguard1Data.Params.ProgDateTime = CDateTime.DateTimeToUnixTime(DateTime.Now);

        _strNow = "Tabela de eventos";
        guardusGData.Proguard1Data.EventsTable.Empty();
        if (xmlData.Reader.EventTable != null)
          for (int index = 0; index < xmlData.Reader.EventTable.Length; index++) {
            _DWORD_STRING_PAIR eventItem = new _DWORD_STRING_PAIR();
            // Event codes are hex. A unit, when present, is joined to the description with a tab,
            // and GetReaderEventTableAttributes splits the value at the first tab to get both
            // back, so a tab inside a description would also be split there on export.
            eventItem.key = UInt32.Parse(xmlData.Reader.EventTable[index].Code, NumberStyles.HexNumber);
            if (xmlData.Reader.EventTable[index].Unit != null)
              eventItem.Value = xmlData.Reader.EventTable[index].Description + "\t" + xmlData.Reader.EventTable[index].Unit;
            else
              eventItem.Value = xmlData.Reader.EventTable[index].Description;
            guardusGData.Proguard1Data.EventsTable.Add(eventItem);
          }

        _strNow = "Tabela de descrições de botões e botões adicionais";
        guardusGData.Proguard1Data.ButtonsDescMap.Empty();
        if (xmlData.Reader.IdentifierTable != null) {
          byte descriptionIndex = 0;
          _GuardusButtonType descriptionIndexType = _GuardusButtonType.G1SN_UNKNOWN;
          for (int index = 0; index < xmlData.Reader.IdentifierTable.Length; index++) {
            _GuardusButtonType buttonType = (_GuardusButtonType)byte.Parse(xmlData.Reader.IdentifierTable[index].Type, NumberStyles.HexNumber);
            // Numeric keypad buttons get neither a description entry nor a position. Additional
            // buttons are stored with their description in AdditionalButtons, with family code and
            // serial taken by parsing the identifier through a temporary _GUARDSNUM.
            if (buttonType != _GuardusButtonType.G1SN_NUMERIC) {
              if (buttonType == _GuardusButtonType.G1SN_ADDITIONAL) {
                _GUARDSNUM additionalButton = new _GUARDSNUM();
                _StButtonEntry additionalButtonEntry = new _StButtonEntry();
                additionalButton.SetSerialNum(xmlData.Reader.IdentifierTable[index].Identifier);
                additionalButtonEntry.Description = xmlData.Reader.IdentifierTable[index].Description;
                additionalButtonEntry.FamilyCode = additionalButton.FamilyCode;
                additionalButtonEntry.SerialNumber = additionalButton.Serial;
                guardusGData.Proguard1Data.AdditionalButtons.Add(additionalButtonEntry);
              }
              else {
                // Positions restart at 0 whenever the type changes. This counts per type only
                // because SetGuardSNum sorted the array by type, so each type forms one run.
                if (descriptionIndexType != buttonType) {
                  descriptionIndexType = buttonType;
                  descriptionIndex = 0;
                }
                if (xmlData.Reader.IdentifierTable[index].Description != null) {
                  _DWORD_STRING_PAIR descItem = new _DWORD_STRING_PAIR();
                  // The key is (position within type << 8) + type. For example, the third button
                  // of type 3 gets (2 << 8) + 3 = 0x0203. GetButtonDesc on the read path counts
                  // the same way, so both sides must agree. Buttons without a description take
                  // up their position too.
                  descItem.key = ((uint)descriptionIndex << 8);
                  descItem.key += byte.Parse(xmlData.Reader.IdentifierTable[index].Type, NumberStyles.HexNumber);
                  descItem.Value = xmlData.Reader.IdentifierTable[index].Description;
                  guardusGData.Proguard1Data.ButtonsDescMap.Add(descItem);
                }
                descriptionIndex++;
              }
            }
          }
        }

        _strNow = "Tabela de Botões adicionais";
        // The profile is copied from Profile[0] only when the XML has a profile array and the
        // current Profile.Name is not null.
        if ((xmlData.Reader.Program.Profile != null) && (guardusGData.Proguard1Data.Profile.Name != null)) {
          guardusGData.Proguard1Data.Profile.Empty();
          guardusGData.Proguard1Data.Profile.Name = xmlData.Reader.Program.Profile[0].Name;
          guardusGData.Proguard1Data.Profile.AdditionalButton = xmlData.Reader.Program.Profile[0].AdditionalButton;
          guardusGData.Proguard1Data.Profile.AdditionalButtons = xmlData.Reader.Program.Profile[0].AdditionalButtons;
          guardusGData.Proguard1Data.Profile.Checkpoint = xmlData.Reader.Program.Profile[0].Checkpoint;
          guardusGData.Proguard1Data.Profile.Checkpoints = xmlData.Reader.Program.Profile[0].Checkpoints;
          guardusGData.Proguard1Data.Profile.Employee = xmlData.Reader.Program.Profile[0].Employee;
          guardusGData.Proguard1Data.Profile.Employees = xmlData.Reader.Program.Profile[0].Employees;
          guardusGData.Proguard1Data.Profile.Event = xmlData.Reader.Program.Profile[0].Event;
          guardusGData.Proguard1Data.Profile.Events = xmlData.Reader.Program.Profile[0].Events;
          guardusGData.Proguard1Data.Profile.IncompletePatrol = xmlData.Reader.Program.Profile[0].IncompletePatrol;
          guardusGData.Proguard1Data.Profile.MasterButton = xmlData.Reader.Program.Profile[0].MasterButton;
          guardusGData.Proguard1Data.Profile.MasterButtons = xmlData.Reader.Program.Profile[0].MasterButtons;
          guardusGData.Proguard1Data.Profile.PatrolFailure = xmlData.Reader.Program.Profile[0].PatrolFailure;
          guardusGData.Proguard1Data.Profile.PatrolNotPerformed = xmlData.Reader.Program.Profile[0].PatrolNotPerformed;
          guardusGData.Proguard1Data.Profile.PatrolOfficer = xmlData.Reader.Program.Profile[0].PatrolOfficer;
          guardusGData.Proguard1Data.Profile.PatrolOfficers = xmlData.Reader.Program.Profile[0].PatrolOfficers;
          guardusGData.Proguard1Data.Profile.PatrolSuccess = xmlData.Reader.Program.Profile[0].PatrolSuccess;
          guardusGData.Proguard1Data.Profile.ReportHeader = xmlData.Reader.Program.Profile[0].ReportHeader;
        }
        _strNow = "Tabela de grupos";
        guardusGData.Proguard1Data.GroupsArray.Clear();
        // Rows of the XML group table are grouped by consecutive equal Name. A row whose name
        // differs from the open group starts a new group, and a group is stored when the next row
        // has another name or the table ends, so rows with one name that are not adjacent become
        // separate groups with the same name.
        if (xmlData.Reader.Program.GroupsTable != null) {
          _PROG1Group item =  new _PROG1Group();
          for (int index = 0; index < xmlData.Reader.Program.GroupsTable.Length; index++) {
            if (item.Name != xmlData.Reader.Program.GroupsTable[index].Name) {
              item = new _PROG1Group();
              item.Events = new CDwArray();
              item.AdditionalButtons = new CPROG1DataGenericList<_StButtonEntry>(STRUCTS_ID.AdditionalButtons);
              item.Buttons = new CDwArray();
              item.Name = xmlData.Reader.Program.GroupsTable[index].Name;
            }
            byte identifierType = byte.Parse(xmlData.Reader.Program.GroupsTable[index].Type, NumberStyles.HexNumber);
            // Event rows store their hex code. Additional-button rows store the serial and copy
            // the description of the stored additional button whose 'U' string equals the
            // identifier. Every other row stores the position of the first identifier with the
            // same text in the sorted XML table, which GetReaderProgramGroupsTable uses as a
            // GuardSNumTable index; a row whose identifier is not found is dropped.
            if (identifierType == (byte)_GuardusButtonType.G1SN_EVENT)
              item.Events.Add(uint.Parse(xmlData.Reader.Program.GroupsTable[index].Identifier, NumberStyles.HexNumber));
            else if (identifierType == (byte)_GuardusButtonType.G1SN_ADDITIONAL) {
              _StButtonEntry entry = new _StButtonEntry();
              entry.SetSerialNum(xmlData.Reader.Program.GroupsTable[index].Identifier);
              // With no matching additional button the entry keeps no description.
              for (int i = 0; i < guardusGData.Proguard1Data.AdditionalButtons.Count; i++)
                if (guardusGData.Proguard1Data.AdditionalButtons[i].ToString('U') == xmlData.Reader.Program.GroupsTable[index].Identifier) {
                  entry.Description = guardusGData.Proguard1Data.AdditionalButtons[i].Description;
                  break;
                }
              item.AdditionalButtons.Add(entry);
            }
            else {
              for (uint indexButton = 0; indexButton < xmlData.Reader.IdentifierTable.Length; indexButton++) {
                if (xmlData.Reader.IdentifierTable[indexButton].Identifier == xmlData.Reader.Program.GroupsTable[index].Identifier) {
                  item.Buttons.Add(indexButton);
                  break;
                }
              }
            }
            // Look-ahead: the group is stored at its last row, once all its members are added.
            if ((index + 1 == xmlData.Reader.Program.GroupsTable.Length) || (item.Name != xmlData.Reader.Program.GroupsTable[index + 1].Name))
              guardusGData.Proguard1Data.GroupsArray.Add(item);
          }
        }
     
        _strNow = "Programação do Remota";
        // Both interface settings are emptied first, so a program without interface data clears
        // them. Each part is filled on a local copy and assigned back, using only the first
        // network and the first modem record.
        guardusGData.Proguard1Data.ISPPProg.Empty();
        guardusGData.Proguard1Data.ModemProg.Empty();
        if (xmlData.Reader.Program.Interface != null) {
          _strNow = "Programação do Remote-i ISP";
          if (xmlData.Reader.Program.Interface.Network != null && xmlData.Reader.Program.Interface.Network.Length > 0) {
            CRiISPProg riISPProg = guardusGData.Proguard1Data.ISPPProg;
            SetNetworkProgramming(xmlData.Reader.Program.Interface.Network[0], ref riISPProg);
            guardusGData.Proguard1Data.ISPPProg = riISPProg;
          }
          _strNow = "Programação do modem";
          if (xmlData.Reader.Program.Interface.Modem != null && xmlData.Reader.Program.Interface.Modem.Length > 0) {
            CModemProg modemProg = guardusGData.Proguard1Data.ModemProg;
            SetModemProgramming(xmlData.Reader.Program.Interface.Modem[0], ref modemProg);
            guardusGData.Proguard1Data.ModemProg = modemProg;
          }
        }
        // Validate runs after every section is filled.
        guardusGData.Proguard1Data.Validate();
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException(string.Format("Erro criando CPROGuard1Data [{0}]", _strNow), err);
      }
    }
    /// <summary>
    /// Marks schedule entries whose start is already past as finished and turns checkpoint pointers
    /// into offsets in the checkpoint table, using the current local clock. It reads SchedEntries
    /// and ChkpTblStart from guardusGData.GuardProg, so PrepareProgramming stores the final
    /// GuardProg before calling it.
    /// </summary>
    public void PrepareSchedTable(ref CGuardusGData guardusGData) {
      try {
        DateTime now = DateTime.Now;
        // Weekday with Monday as 0 and Sunday as 6: DayOfWeek counts Sunday as 0, so (0 + 6) % 7 =
        // 6 and Monday gives (1 + 6) % 7 = 0.
        byte nowWeek = (byte)(((((byte)now.DayOfWeek) + 6) % 7));
        int nowHour = now.Hour;
        int nowMinute = now.Minute;
        ushort chkpTblStartIndex;
        chkpTblStartIndex = (ushort)guardusGData.GuardProg.ChkpTblStart;
        for (int index = 0; index < guardusGData.GuardProg.SchedEntries; index++) {
          _GUARDSCHD tableSchedItem = guardusGData.GuardSchdTable[index];
          switch ((_TourType)tableSchedItem.SchedType) {
            case _TourType.EveryDay: 
              // Week-long schedules compare against minutes since Monday 00:00: Wednesday 10:30 is
              // 2 × 1440 + 630 = 3510, so an entry at 3000 is finished and one at 4000 is not.
              tableSchedItem.TourFinish = (tableSchedItem.Schedule < (ushort)(nowWeek * 1440 + nowHour * 60 + nowMinute));
              break;
            case _TourType.EvDayExceptSunday: 
              // The other types compare minutes of the day, the weekday type only from Monday to
              // Friday (nowWeek below 5) and the weekend type only on Saturday and Sunday. A type
              // not listed keeps the TourFinish it already has.
              tableSchedItem.TourFinish = (tableSchedItem.Schedule < (ushort)(nowHour * 60 + nowMinute));
              break;
            case _TourType.OnlyOnWeekDays: 
              tableSchedItem.TourFinish = ((nowWeek < 5) && (tableSchedItem.Schedule < (ushort)(nowHour * 60 + nowMinute)));
              break;
            case _TourType.OnlyOnWeekEnds: 
              tableSchedItem.TourFinish = ((nowWeek >= 5) && (tableSchedItem.Schedule < (ushort)(nowHour * 60 + nowMinute)));
              break;
          }
          // Entries of circuits with a checkpoint list all receive the running offset, which
          // advances by TourCount only at each circuit's LastSched entry. Example: ChkpTblStart
          // 200 and two circuits of 3 and 2 checkpoints give 200 to every entry of the first and
          // 203 to every entry of the second. Entries without a list get 0.
          if (tableSchedItem.PtrCheckpoints != 0xFFFF) {
            tableSchedItem.PtrCheckpoints = chkpTblStartIndex;
            if (tableSchedItem.LastSched)
              chkpTblStartIndex += tableSchedItem.TourCount;
          }
          else
            tableSchedItem.PtrCheckpoints = 0;
          // A finished window start also marks the following entry, its closing entry, as
          // finished; index is advanced so the loop does not evaluate the closing entry on its
          // own.
          if (tableSchedItem.TourFinish && !tableSchedItem.SchedFixed) {
            guardusGData.GuardSchdTable[index++] = tableSchedItem;
            if (index >= guardusGData.GuardProg.SchedEntries)
              break;
            tableSchedItem = guardusGData.GuardSchdTable[index];
            tableSchedItem.TourFinish = true;
            guardusGData.GuardSchdTable[index] = tableSchedItem;
          }
          // Writes back the entry the step ended on, which after the branch above is the closing
          // entry.
          guardusGData.GuardSchdTable[index] = tableSchedItem;
        }
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando PrepareSchedTable.", err);
      }
    }
    /// <summary>
    /// Finishes the image once every table is filled: counts the non-route identifiers, limits
    /// checkpoint counts, derives the learn state and lays out the memory map from the table sizes.
    /// With complete false it stops after the layout, sets the state to Idle and stores the blocks
    /// without new CRCs. With complete true it also sizes the data and event areas, rebuilds the
    /// variables block and calls PrepareSchedTable; ImportFrom passes true.
    /// </summary>
    private void PrepareProgramming(ref CGuardusGData guardusGData, bool complete) {
      try {
        _GUARDPROG guardusProg = guardusGData.GuardProg;
        _GUARDVARS guardusVars = guardusGData.GuardVars;
        CPROGuard1Data guardusProg1 = guardusGData.Proguard1Data;
        byte strStructVerLo = (byte)(((guardusGData.Proguard1Data.Params.Version - 1024) & 0xFF));
        _GUARDSNUM guardSNum;
        //Coloca o indice de inicio das Ultilmas rondas.
        for (int index = 0; index < guardusProg.SerNumEntries; index++) {
          // RouteStartIndex starts at 0 from SetGuardProg and ends as the number of non-checkpoint
          // entries; since checkpoints sort last, it is also the index of the first checkpoint.
          // Example: 4 officer and master entries followed by 6 checkpoints give 4.
          guardSNum = guardusGData.GuardSNumTable[index];
          if (guardSNum.ItemType != _GuardusButtonType.G1SN_CHECKPOINT)
            guardusProg.RouteStartIndex++;
        }
        bool NoLearn = true;
        bool LastSched = true;
        ushort ChkpEntries = 0;
        for (int index = 0; index < guardusGData.GuardProg.SchedEntries; index++) {
          _GUARDSCHD guardSched = guardusGData.GuardSchdTable[index];
          if (guardusGData.GuardSchdTable[index].SchedFixed) {
            switch (guardSched.PointSet) {
              case PointSet.v2:
              case PointSet.v1: {
                  // The number of checkpoints stored in the reader; a circuit listing more has
                  // bTourCount set to it. With 10 entries and RouteStartIndex 4, a circuit listing
                  // 8 gets 6.
                  byte bAuxByte = (byte)(guardusProg.SerNumEntries - guardusProg.RouteStartIndex);
                  if (guardSched.TourCount > bAuxByte)
                    guardSched.bTourCount = bAuxByte;
                  // LastSched starts true and then holds the previous entry's flag, so only the
                  // first entry of each circuit adds its TourCount and each circuit's checkpoint
                  // list is counted once.
                  if (LastSched) {
                    ChkpEntries += guardSched.TourCount;
                  }
                  // Any fixed entry using a checkpoint list, a sequence or an any-points count
                  // clears NoLearn.
                  NoLearn = false;
                  break;
                }
                case PointSet.v3: {
                  NoLearn = false;
                  break;
                }
                case PointSet.v0:
                  break;
              }
            // A point set with no points left falls back to the plain set.
            if ((guardSched.PointSet != PointSet.v0) && (guardSched.TourCount == 0))
              guardSched.PointSet = PointSet.v0;
          }
          LastSched = guardSched.LastSched;
          guardusGData.GuardSchdTable[index] = guardSched;
        }

        bool NoData = ((guardusVars.CurrentState == _GuardusState.Learning));
        // LearnMode 2, which SetGuardVars stores as Learned: a new route is learned.
        bool NoRoute = guardusVars.Learned;
        if (NoData) {
          guardusProg.RouteProg = false;
          // Without a route, learning drops the checkpoint part of the table and keeps only the
          // non-checkpoint entries, unless a fixed circuit uses points and learning is refused.
          if (NoRoute && NoLearn)
            guardusProg.SerNumEntries = guardusProg.RouteStartIndex;
        }
        else
          guardusProg.RouteProg = true;

        // Fixed value that replaces the software version SetGuardProg stored.
        guardusProg.AppReserved = 512;

        guardusProg.ChkpEntries = ChkpEntries;
        guardusProg.SchedLength = (byte)Marshal.SizeOf(typeof(_GUARDSCHD));

        // Top of the usable area: the memory size less the PROGuard1 block length and one more
        // byte. Example: GetDataLength 2000 gives 32760 − 2000 − 1 = 30759.
        ushort DownloadData = (ushort)(32760 - guardusProg1.GetDataLength() - 1);

        guardusProg.Prog = true;
        guardusProg.NoMusic = false;
        guardusProg.WrapAround = true;
        // Inverted: the stored NoLearn ends true when some fixed circuit uses points.
        guardusProg.NoLearn = !NoLearn;

        // The tables follow each other after a leading ushort and the program and variables
        // blocks: schedules (SchedEntries × SchedLength bytes), checkpoint references (one byte
        // per entry), holidays, serial numbers, then data. RouteTblStart points into the serial
        // table at the first checkpoint. Example with 3 schedules of length L: ChkpTblStart is
        // SchedTblStart + 3L, and with 5 checkpoint references HldayTblStart is 5 bytes later.
        guardusProg.SchedTblStart = (uint)(sizeof(ushort) + Marshal.SizeOf(typeof(_GUARDPROG)) + Marshal.SizeOf(typeof(_GUARDVARS)));
        guardusProg.ChkpTblStart = (uint)(guardusProg.SchedTblStart + guardusProg.SchedEntries * guardusProg.SchedLength + 0);
        guardusProg.HldayTblStart = guardusProg.ChkpTblStart + guardusProg.ChkpEntries;
        guardusProg.SerNumTblStart = (uint)(guardusProg.HldayTblStart + (guardusProg.HldayEntries * Marshal.SizeOf(typeof(_GUARDHLDY))));
        guardusProg.RouteTblStart = (uint)(guardusProg.SerNumTblStart + (guardusProg.RouteStartIndex * Marshal.SizeOf(typeof(_GUARDSNUM))));
        guardusProg.DataStart = (uint)(guardusProg.SerNumTblStart + (guardusProg.SerNumEntries * Marshal.SizeOf(typeof(_GUARDSNUM))));
        guardusProg.DataEnd = DownloadData;

        // The partial path leaves CRCs, event area and schedule flags as they were.
        if (!complete) {
          guardusVars.CurrentState = _GuardusState.Idle;
          guardusGData.GuardProg = guardusProg;
          guardusGData.GuardVars = guardusVars;
          guardusGData.Proguard1Data = guardusProg1;
          return;
        }

        // faz os calculos da capacidade
        int totalMemoryBytes = 0;
        int totalWeeks = 0;
        int numberOfTagsPerWeek = 0;
        int numberOfEventPerWeek = 0;
        // Capacity figures are computed from the program block and the schedule table; only the
        // memory total and totalWeeks are used below.
        CGuardusGData.CalcG1Capacity(guardusProg, guardusGData.GuardSchdTable, 
                                     ref totalMemoryBytes, ref totalWeeks, ref numberOfTagsPerWeek, ref numberOfEventPerWeek);

        // Less than 7 in totalWeeks leaves no event area.
        if (totalWeeks / 7 == 0)
          guardusProg.UseEventArea = false;

        // SummarizeWeeks is capped at totalWeeks / 7, so the data area below does not assume more
        // weeks than that.
        if ((ushort)guardusProg1.Params.SummarizeWeeks > (totalWeeks / 7))
          guardusProg1.Params.SummarizeWeeks = (byte)(totalWeeks / 7);

        // Keeps the division below away from zero.
        if (totalWeeks == 0)
          totalWeeks = 1;

        // Example: 7000 bytes over totalWeeks 14 with SummarizeWeeks 2 gives 7000 / 14 × 2 × 7 × 7
        // = 49000; the integer division happens first.
        uint usFinalMem = (uint)(totalMemoryBytes / totalWeeks * guardusProg1.Params.SummarizeWeeks * 7 * 7);
        
        guardusProg.TMEXFileName = "GRD1";

        // With the event area on, events start usFinalMem bytes after DataStart; otherwise the
        // area starts and ends at DownloadData and is empty. Data then runs up to EventStart.
        guardusProg.EventStart = guardusProg.UseEventArea ? guardusProg.DataStart + usFinalMem : DownloadData;
        guardusProg.EventEnd = DownloadData;

        guardusProg.DataEnd = guardusProg.EventStart;

        // CRC after the last program field; nothing below changes guardusProg.
        guardusProg.CRC = guardusProg.ProcessCRC8();

        // Empty clears the variables block, so FailTolerance is saved and restored around it.
        byte byForget = guardusVars.FailTolerance;
        guardusVars.Empty();
        guardusVars.FailTolerance = byForget;

        // Nothing recorded yet: data and event pointers sit at the start of their areas.
        guardusVars.MemUsed = guardusProg.DataStart;
        guardusVars.EventMemUsed = guardusProg.EventStart;
        guardusVars.OpCount = 0;

        // Not learning gives Idle. Learning with Learned and no fixed circuit using points gives
        // Learning with Learned, writing from RouteTblStart, which equals DataStart because
        // SerNumEntries was cut to RouteStartIndex above. Any other learning value gives Learning
        // with Added, writing at DataStart.
        if (NoData == false)
          guardusVars.CurrentState = _GuardusState.Idle;
        else {
          // Learning without a route is refused when a fixed circuit uses points: the reader is
          // stored as Idle.
          if ((NoRoute) && (!NoLearn)) {
            guardusVars.CurrentState = _GuardusState.Idle;
          }
          else {
            guardusVars.CurrentState = _GuardusState.Learning;
            if (NoRoute == false) {
              guardusVars.Added = true;
              guardusVars.NextSerNumEntry = guardusProg.DataStart;
            }
            else {
              guardusVars.Learned = true;
              guardusVars.NextSerNumEntry = guardusProg.RouteTblStart;
            }
          }
        }
        guardusVars.Status = 0;
        // CRC last, then both blocks are stored before PrepareSchedTable reads them from
        // guardusGData.
        guardusVars.CRC = guardusVars.ProcessCRC8();
        guardusGData.GuardProg = guardusProg;
        guardusGData.GuardVars = guardusVars;
        guardusGData.Proguard1Data = guardusProg1;
        PrepareSchedTable(ref guardusGData);
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro preparando a programação do guardus", err);
      }
    }
    /// <summary>
    /// Footer of a freshly built image: zero time, interface type and enterprise code, new id and
    /// battery objects, and an empty interface string.
    /// </summary>
    private void SetDataFooter(ref CGuardusGData guardusData) {
      try {
        CDataFooter dataFooter = new CDataFooter();
        dataFooter.UnixTime = 0x00;
        dataFooter.InterfaceType = 0x00;
        dataFooter.GuardusId = new _GuardusId();
        dataFooter.BatteryInfo = new CBatteryInfo();
        dataFooter.EnterpriseCode = 0x00;
        dataFooter.InterfaceString = "";
        guardusData.DataFooter = dataFooter;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro finalizando o arquivo.", err);
      }
    }
    #endregion

    #region Métodos de interface
    /// <summary>
    /// Runs the import steps in the order their data needs: the header before GuardProg, GuardProg
    /// before GuardVars, and the identifier table (which also sorts the XML array) before schedules
    /// and the PROGuard1 data. PrepareProgramming comes after all tables so its layout and counts
    /// see the final sizes. The target is emptied first, so nothing from an earlier load remains,
    /// and step exceptions pass through here unwrapped.
    /// </summary>
    public void ImportFrom(Xml.Data xmlData, CGuardusGData guardusGData) {
      guardusGData.Empty();
      SetDataHeader(ref guardusGData);
      SetGuardProg(xmlData, ref guardusGData);
      SetGuardVars(xmlData, ref guardusGData);
      SetGuardSNum(xmlData, ref guardusGData);
      SetGuardSchd(xmlData, ref guardusGData);
      SetGuardHldy(xmlData, ref guardusGData);
      SetProgGuard1Data(xmlData, ref guardusGData);
      PrepareProgramming(ref guardusGData, true);
      SetDataFooter(ref guardusGData);
    }
    /// <summary>
    /// A null source is rejected, and every failure, step errors included, is wrapped again with a
    /// conversion message.
    /// </summary>
    public void ConvertToGuardusData(CGuardusXmlData guardusXmlData, CGuardusGData guardusGData) {
      try {
        if (guardusXmlData == null)
          throw new CConvertGuardusGDataToXmlDataException("Origem de dados inválida");
        if (guardusGData == null)
          guardusGData = new CGuardusGData();
        ImportFrom(guardusXmlData, guardusGData);
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro convertendo dado XML para GuardusData", err);
      }
    }
    /// <summary>
    /// Reads the XML from srcStream, converts it into a new CGuardusGData and writes the binary
    /// image to dstStream; a false result from SaveTo becomes an exception.
    /// </summary>
    public override void ConvertToGuardusData(System.IO.Stream srcStream, System.IO.Stream dstStream) {
      CGuardusXmlData xmlData = CGuardusXmlData.LoadFrom(srcStream);
      CGuardusGData guardusData = new CGuardusGData();
      ConvertToGuardusData(xmlData, guardusData);
      if (!guardusData.SaveTo(dstStream))
        throw new CConvertGuardusGDataToXmlDataException("Erro gravando dados do Guardus");
    }
    /// <summary>
    /// The cast throws InvalidCastException for any IGuardusData that is not a CGuardusGData, and
    /// that exception is not wrapped.
    /// </summary>
    public override void ConvertToGuardusData(CGuardusXmlData guardusXmlData, IGuardusData guardusData) {
      ConvertToGuardusData(guardusXmlData, (CGuardusGData)guardusData);
    }

    #endregion

    #region Converte GuardusData para Xml
    //
    // GetReaderInformationAtributes
    //
    public InformationAttributesRec GetReaderInformationAtributes(CGuardusGData guardusGData) {
      // Memory totals come from CalcMemTotals. Numbers go through CConvetToHexString with the
      // value after the colon as the format, matching the hex strings the import parses. Battery
      // and impact counts are written only when the footer holds them.
      try {
        int totalDataMemory = 0;
        int totalProgramMemory = 0;
        CGuardusGData.CalcMemTotals(guardusGData.GuardProg, guardusGData.GuardSchdTable, guardusGData.Proguard1Data, ref totalDataMemory, ref totalProgramMemory);
        CConvetToHexString conv = new CConvetToHexString();
        InformationAttributesRec itemInfo = new InformationAttributesRec();
        itemInfo.Description = guardusGData.Proguard1Data.Params.GuardusDescription;
        if (guardusGData.DataFooter.BatteryInfo != null)
          itemInfo.Battery = string.Format(conv, "{0:4}", (int)guardusGData.DataFooter.BatteryInfo.Value);
        itemInfo.FirmwareVersion = guardusGData.DataFooter.GuardusId.ApplicationFirmwareVersion.ToString();
        // Twelve uppercase hex digits; SetGuardProg parses the same text back with HexNumber.
        itemInfo.SerialNumber = guardusGData.GuardProg.SerialNumber.ToString("X12");
        itemInfo.TotalDataMemory = string.Format(conv, "{0:4}", totalDataMemory);
        itemInfo.TotalProgramMemory = string.Format(conv, "{0:4}", totalProgramMemory);
        // A G3 reader with hardware version above 1 is reported with model code 13 instead of its
        // enum value.
        if (guardusGData.DataFooter.GuardusId.Model == _GuardusType.GuardusG3 &&
            guardusGData.DataFooter.GuardusId.HardwareVersion > 1) {
          itemInfo.Model = string.Format(conv, "{0:4}", (ushort)13);
        }
        else {
          itemInfo.Model = string.Format(conv, "{0:4}", (ushort)guardusGData.DataFooter.GuardusId.Model);
        }
        itemInfo.HardwareVersion = string.Format(conv, "{0:4}", guardusGData.DataFooter.GuardusId.HardwareVersion);
        if (guardusGData.DataFooter.Probe.StrongImpactCount != null) {
          itemInfo.StrongImpactCountTotal = guardusGData.DataFooter.Probe.StrongImpactCount.Total;
          itemInfo.StrongImpactCountPartial = guardusGData.DataFooter.Probe.StrongImpactCount.Partial;
        }
        return itemInfo;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando InformationAttributesRec", err);
      }
    }
    //
    // GetReaderIdentifierTableAttributes
    //
    public IdentifierTableRec[] GetReaderIdentifierTableAttributes(CGuardusGData guardusGData) {
      // Lists the reader table entries first and the additional buttons after them, the same split
      // the import made. Descriptions come from GetButtonDesc with a position that restarts at 0
      // whenever the type changes, mirroring the keys SetProgGuard1Data built. EVENT is only a
      // starting value; since descriptionIndex also starts at 0, the first entry gets position 0
      // either way. Returns null when both lists are empty.
      try {
        int guardCount = guardusGData.GuardSNumTable.Count + guardusGData.Proguard1Data.AdditionalButtons.Count;
        IdentifierTableRec[] identifierTable = null;
        if (guardCount > 0) {
          CConvetToHexString conv = new CConvetToHexString();
          identifierTable = new IdentifierTableRec[guardCount];
          byte index = 0;
          byte descriptionIndex = 0;
          _GuardusButtonType type = _GuardusButtonType.G1SN_EVENT;
          for (int rootIndex = 0; rootIndex < guardusGData.GuardSNumTable.Count; rootIndex++) {
            if (guardusGData.GuardSNumTable[rootIndex].ItemType != type)
              descriptionIndex = 0;
            type = guardusGData.GuardSNumTable[rootIndex].ItemType;
            IdentifierTableRec itemID = new IdentifierTableRec();
            itemID.Description = guardusGData.Proguard1Data.GetButtonDesc(type, descriptionIndex++);
            itemID.Identifier = guardusGData.GuardSNumTable[rootIndex].ToString();
            itemID.Type = string.Format(conv, "{0:2}", (byte)guardusGData.GuardSNumTable[rootIndex].ItemType);
            identifierTable[index++] = itemID;
          }
          for (int additionalIndex = 0; additionalIndex < guardusGData.Proguard1Data.AdditionalButtons.Count; additionalIndex++) {
            IdentifierTableRec itemID = new IdentifierTableRec();
            itemID.Description = guardusGData.Proguard1Data.AdditionalButtons[additionalIndex].Description;
            itemID.Identifier = guardusGData.Proguard1Data.AdditionalButtons[additionalIndex].ToString();
            itemID.Type = string.Format(conv, "{0:2}", (byte)_GuardusButtonType.G1SN_ADDITIONAL);
            identifierTable[index++] = itemID;
          }
        }
        return identifierTable;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando IdentifierTableRec[]", err);
      }
    }
    //
    // GetReaderEventTableAttributes
    //
    public EventTableRec[] GetReaderEventTableAttributes(CGuardusGData guardusGData) {
      // Splits each stored value at its first tab into Description and Unit, undoing the join made
      // on import; a value without a tab is all description. Returns null for an empty table.
      try {
        EventTableRec[] eventTable = null;
        CConvetToHexString conv = new CConvetToHexString();
        if (guardusGData.Proguard1Data.EventsTable.Count > 0) {
          eventTable = new EventTableRec[guardusGData.Proguard1Data.EventsTable.Count];
          int indexDest = 0;
          for (int indexOrg = 0; indexOrg < guardusGData.Proguard1Data.EventsTable.Count; indexOrg++) {
            eventTable[indexOrg] = new EventTableRec();
            eventTable[indexOrg].Code = string.Format(conv, "{0:2}", guardusGData.Proguard1Data.EventsTable[indexOrg].key);
            indexDest = guardusGData.Proguard1Data.EventsTable[indexOrg].Value.IndexOf('\t');
            if (indexDest != -1) {
              eventTable[indexOrg].Description = guardusGData.Proguard1Data.EventsTable[indexOrg].Value.Remove(indexDest, guardusGData.Proguard1Data.EventsTable[indexOrg].Value.Length - indexDest);
              eventTable[indexOrg].Unit = guardusGData.Proguard1Data.EventsTable[indexOrg].Value.Substring(indexDest + 1);
            }
            else
              eventTable[indexOrg].Description = guardusGData.Proguard1Data.EventsTable[indexOrg].Value;
          }
        }
        return eventTable;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando IdentifierTableRec[]", err);
      }
    }
    //
    // GetReaderFullReportAttributes
    //
    public FullReportRec[] GetReaderFullReportAttributes(CGuardusGData guardusGData) {
      // Walks GuardDataTable with a hand-moved index, since some records are merged with their
      // neighbours. Each step makes a FullReportRec with type, subtype and time, fills the
      // type-specific fields, then advances index once and keeps the record unless it was set to
      // null. The footer's battery object is updated by SetValue for each battery record. Returns
      // null when the table is empty.
      List<FullReportRec> fullReportRecs = null;
      CConvetToHexString conv = new CConvetToHexString();
      _IdentifierCode identifierCode = new _IdentifierCode();
      identifierCode.Empty();
      try {
        if (guardusGData.GuardDataTable.Count > 0) {
          fullReportRecs = new List<FullReportRec>();
          CBatteryInfo batteryInfo = guardusGData.DataFooter.BatteryInfo;
          int index = 0;
          while (index < guardusGData.GuardDataTable.Count) {
            FullReportRec newRecord = new FullReportRec();
            newRecord.Type = string.Format(conv, "{0:2}", (byte)guardusGData.GuardDataTable[index].RegType);
            newRecord.SubType = string.Format(conv, "{0:2}", (byte)guardusGData.GuardDataTable[index].RegSubType);
            newRecord.DateTime = string.Format(conv, "{0:8}", guardusGData.GuardDataTable[index].UnixTime);
            try {
              switch ((_RecordTypes)guardusGData.GuardDataTable[index].RegType) {
                case _RecordTypes.BatteryCharge:
                  batteryInfo.SetValue(guardusGData.GuardDataTable[index].RegSubType, guardusGData.DataFooter.GuardusId);
                  newRecord.SubType = string.Format(conv, "{0:2}", guardusGData.GuardDataTable[index].RegSubType);
                  newRecord.Battery = string.Format(conv, "{0:4}", (int)batteryInfo.Value);
                  break;
                // RegSubType is the record's index into GuardSNumTable.
                case _RecordTypes.Checkpoint:
                  identifierCode = (_IdentifierCode)guardusGData.GuardSNumTable[(int)guardusGData.GuardDataTable[index].RegSubType];
                  newRecord.Identifier = identifierCode.ToString();
                  break;
                case _RecordTypes.Download:
                  batteryInfo.SetValue(guardusGData.GuardDataTable[index].RegSubType, guardusGData.DataFooter.GuardusId);
                  newRecord.SubType = string.Format(conv, "{0:2}", guardusGData.GuardDataTable[index].RegSubType);
                  newRecord.Battery = string.Format(conv, "{0:4}", (int)batteryInfo.Value);
                  break;
                case _RecordTypes.FirmwareUpdate:
                  break;
                case _RecordTypes.TMEX:
                  break;
                case _RecordTypes.LowBattery:
                  batteryInfo.SetValue(guardusGData.GuardDataTable[index].RegSubType, guardusGData.DataFooter.GuardusId);
                  newRecord.SubType = string.Format(conv, "{0:2}", guardusGData.GuardDataTable[index].RegSubType);
                  newRecord.Battery = string.Format(conv, "{0:4}", (int)batteryInfo.Value);
                  break;
                case _RecordTypes.MasterButton:
                  newRecord.Identifier = guardusGData.GuardSNumTable[(int)guardusGData.GuardDataTable[index].RegSubType].ToString();
                  break;
                case _RecordTypes.OtherButton:
                  // A run of other-button records for numeric keys is rewritten in place as Keypad
                  // records, with the key mapped through NumericButtonsMap and a new CRC, and
                  // continue re-reads the same index so the Keypad case decodes it. The data table
                  // of guardusGData is changed by this call, so a later export sees Keypad records
                  // directly.
                  if (guardusGData.GuardSNumTable[(int)guardusGData.GuardDataTable[index].RegSubType].ItemType == _GuardusButtonType.G1SN_NUMERIC) {
                    int next = index;
                    while (next < guardusGData.GuardDataTable.Count &&
                           guardusGData.GuardDataTable[next].RegType == _RecordTypes.OtherButton &&
                           guardusGData.GuardSNumTable[(int)guardusGData.GuardDataTable[next].RegSubType].ItemType == _GuardusButtonType.G1SN_NUMERIC) {
                      _GUARDREGDATA td = guardusGData.GuardDataTable[next];
                      td.RegType = _RecordTypes.Keypad;
                      td.bRegSubType = (byte)CGuardusGData.NumericButtonsMap[td.bRegSubType];
                      td.RegCRC = td.ProcessCRC();
                      guardusGData.GuardDataTable[next] = td;
                      next++;
                    }
                    continue;
                  }
                  else
                    newRecord.Identifier = guardusGData.GuardSNumTable[(int)guardusGData.GuardDataTable[index].RegSubType].ToString();
                  break;
                case _RecordTypes.Keypad: {
                    int eventCode = 0;
                    bool needReferenceEntryFlag = false;
                    bool addEntryFlag = false;
                    bool addCancelFlag = false;
                    // Digits accumulate as a decimal number: keys 1, 2 and Ok give event code 12.
                    // If EventRequiresReference is true for that code, the digits up to the next
                    // Ok become Value: keys 4, Ok, 7, 5, Ok give EventCode 4 and Value 75. Cancel
                    // ends the run with no record, and the loop stops at the first completed entry
                    // or cancel, leaving index on that key.
                    while ((!addEntryFlag && !addCancelFlag) && index < guardusGData.GuardDataTable.Count && guardusGData.GuardDataTable[index].RegType == _RecordTypes.Keypad) {
                      switch ((_NumericButtons)guardusGData.GuardDataTable[index].bRegSubType) {
                        case _NumericButtons.Zero:
                          eventCode *= 10;
                          break;
                        case _NumericButtons.One:
                          eventCode = eventCode * 10 + 1;
                          break;
                        case _NumericButtons.Two:
                          eventCode = eventCode * 10 + 2;
                          break;
                        case _NumericButtons.Three:
                          eventCode = eventCode * 10 + 3;
                          break;
                        case _NumericButtons.Four:
                          eventCode = eventCode * 10 + 4;
                          break;
                        case _NumericButtons.Five:
                          eventCode = eventCode * 10 + 5;
                          break;
                        case _NumericButtons.Six:
                          eventCode = eventCode * 10 + 6;
                          break;
                        case _NumericButtons.Seven:
                          eventCode = eventCode * 10 + 7;
                          break;
                        case _NumericButtons.Eight:
                          eventCode = eventCode * 10 + 8;
                          break;
                        case _NumericButtons.Nine:
                          eventCode = eventCode * 10 + 9;
                          break;
                        case _NumericButtons.Ok:
                          if (!needReferenceEntryFlag) {
                            if (newRecord == null) {
                              newRecord = new FullReportRec();
                              newRecord.Type = string.Format(conv, "{0:2}", (byte)guardusGData.GuardDataTable[index].RegType);
                            }
                            // The record takes its subtype and time from the Ok key that completes
                            // the code.
                            newRecord.SubType = string.Format(conv, "{0:2}", guardusGData.GuardDataTable[index].RegSubType);
                            newRecord.DateTime = string.Format(conv, "{0:8}", guardusGData.GuardDataTable[index].UnixTime);
                            newRecord.EventCode = string.Format(conv, "{0:2}", eventCode);
                            if (Equals(guardusGData.Proguard1Data.EventRequiresReference(eventCode), true))
                              needReferenceEntryFlag = true;
                            else
                              addEntryFlag = true;
                          }
                          else {
                            newRecord.Value = string.Format(conv, "{0:2}", eventCode);
                            needReferenceEntryFlag = false;
                            addEntryFlag = true;
                          }
                          eventCode = 0;
                          break;
                        case _NumericButtons.Cancel:
                          eventCode = 0;
                          addCancelFlag = true;
                          break;
                      }
                      if (!addEntryFlag && !addCancelFlag)
                        index++;
                    }
                    // A run without a completed entry adds nothing to the report. A run that
                    // ends without Ok or Cancel leaves index on the record after it, which the
                    // index++ after the switch must reach, so it steps back to the run's last key.
                    if (!addEntryFlag)
                      newRecord = null;
                    if (!addEntryFlag && !addCancelFlag)
                      index--;
                    break;
                  }
                // The record's time is written to Identifier and its subtype to ModuleCode.
                case _RecordTypes.Temperature:
                  newRecord.Identifier = string.Format(conv, "{0:8}", guardusGData.GuardDataTable[index].UnixTime);
                  newRecord.ModuleCode = string.Format(conv, "{0:2}", guardusGData.GuardDataTable[index].RegSubType);
                  // A following Download record is merged into this entry. At the end of the table
                  // there is none, and the entry keeps the reading.
                  if (index + 1 < guardusGData.GuardDataTable.Count && guardusGData.GuardDataTable[index + 1].RegType == _RecordTypes.Download) {
                    index++;
                    newRecord.Type = string.Format(conv, "{0:2}", (byte)guardusGData.GuardDataTable[index].RegType);
                    newRecord.DateTime = string.Format(conv, "{0:8}", guardusGData.GuardDataTable[index].UnixTime);
                    batteryInfo.SetValue(guardusGData.GuardDataTable[index].RegSubType, guardusGData.DataFooter.GuardusId);
                    newRecord.SubType = string.Format(conv, "{0:2}", guardusGData.GuardDataTable[index].RegSubType);
                    newRecord.Battery = string.Format(conv, "{0:4}", (int)batteryInfo.Value);
                  }
                  break;
                // An unknown button spans two records: the family code is the first record's
                // subtype, and the second record's subtype and the four bytes of its UnixTime, in
                // BitConverter byte order, form serial bytes 5 down to 1, with byte 0 set to zero.
                // index is moved onto the second record, so the step after the switch moves past
                // both. If reading the next record throws, the exception is ignored and the record
                // keeps only its generic fields.
                case _RecordTypes.UnknownButton:
                  try {
                    if (guardusGData.GuardDataTable[index + 1].RegType == _RecordTypes.UnknownButtonRec2) {
                      _GUARDSNUM identifierCodeTemp = new _GUARDSNUM();
                      identifierCodeTemp.FamilyCode = guardusGData.GuardDataTable[index++].RegSubType;
                      byte[] identifierBits = BitConverter.GetBytes(guardusGData.GuardDataTable[index].nUnixTime);
                      identifierCodeTemp.lpbSerialNum5 = guardusGData.GuardDataTable[index].RegSubType;
                      identifierCodeTemp.lpbSerialNum4 = identifierBits[0];
                      identifierCodeTemp.lpbSerialNum3 = identifierBits[1];
                      identifierCodeTemp.lpbSerialNum2 = identifierBits[2];
                      identifierCodeTemp.lpbSerialNum1 = identifierBits[3];
                      identifierCodeTemp.lpbSerialNum0 = 0x00;
                      newRecord.Type = string.Format(conv, "{0:2}", (int)_RecordTypes.UnknownButton);
                      newRecord.SubType = string.Format(conv, "{0:2}", 0x00);
                      newRecord.Identifier = identifierCodeTemp.ToString();
                    }
                  }
                  catch (Exception) {
                  }
                  break;
                case _RecordTypes.PowerUp:
                case _RecordTypes.UnknownButtonRec2:
                case _RecordTypes.ShortCircuit:
                case _RecordTypes.RCAWrapAround:
                case _RecordTypes.TMEX_DATA:
                  break;
                case _RecordTypes.TourFailure:
                case _RecordTypes.TourStart:
                case _RecordTypes.TourSuccess:
                case _RecordTypes.ToursFaildCount:
                case _RecordTypes.AutoNot:
                  break;
                case _RecordTypes.Invalid:
                default:
                  break;
              }
            }
            catch (Exception ) {
              // A failure in the type-specific part keeps the record but zeroes its type, subtype
              // and time and clears every other field.
              newRecord.Type = string.Format(conv, "{0:2}", (byte)0x00);
              newRecord.SubType = string.Format(conv, "{0:2}", (byte)0x00);
              newRecord.DateTime = string.Format(conv, "{0:8}", (byte)0x00);
              newRecord.Battery = null;
              newRecord.EventCode = null;
              newRecord.Identifier = null;
              newRecord.Image = null;
              newRecord.ModuleCode = null;
              newRecord.Temperature = null;
              newRecord.Value = null;
            }
            // One step per record, after whatever the case did to index.
            index++;
            if(newRecord != null) {
              fullReportRecs.Add(newRecord);
            }
          }
        }
        // null for an empty data table, otherwise the collected records.
        return (Equals(fullReportRecs, null) ? null : fullReportRecs.ToArray());
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando relatório completo", err);
      }
    }
    //
    // GetReaderPromgramParametersAttributes
    //
    public ParametersProgramAttributesRec GetReaderPromgramParametersAttributes(CGuardusGData guardusGData) {
      // Reverse of SetGuardProg's parameter mapping on the same fields, with booleans formatted
      // through CConvetToHexString. The inverted fields go back in the inverted sense:
      // SoundAfterReadIdentifier is 0 when silent, DelayBetweenReadSameIdentifier is 0 when the
      // window is disabled, and CleanDataAfterDownload is 0 when fForgetResetClear is set.
      try {
        CConvetToHexString conv = new CConvetToHexString();
        ParametersProgramAttributesRec xmlParams = new ParametersProgramAttributesRec();
        xmlParams.PatrolTimeout = string.Format(conv, "{0:2}", guardusGData.GuardProg.TourTimeout);
        if (guardusGData.Proguard1Data.Params.StructVersion >= 2)
          xmlParams.DateTimeProgram = string.Format(conv, "{0:8}", guardusGData.Proguard1Data.Params.ProgDateTime);
        else
          xmlParams.DateTimeProgram = null;
        xmlParams.SoundBeginPatrol = string.Format(conv, "{0:2}", guardusGData.GuardProg.SoundBeginPatrol);
        xmlParams.SoundEndPatrol = string.Format(conv, "{0:2}", guardusGData.GuardProg.SoundEndPatrol);
        xmlParams.LightBeginPatrol = string.Format(conv, "{0:2}", guardusGData.GuardProg.LightBeginPatrol);
        xmlParams.LightEndPatrol = string.Format(conv, "{0:2}", guardusGData.GuardProg.LightEndPatrol);
        xmlParams.ReadTMEX = string.Format(conv, "{0:2}", guardusGData.GuardProg.ReadTMEX);
        xmlParams.RequirePatrolOfficer = string.Format(conv, "{0:2}", guardusGData.GuardProg.RequireOfficer);
        xmlParams.AcceptCheckPointOutOfSchedule = string.Format(conv, "{0:2}", guardusGData.GuardProg.AcceptOutOfSched);
        xmlParams.CanReadCheckPointAgain = string.Format(conv, "{0:2}", guardusGData.GuardProg.CanRevisitCP);
        xmlParams.AcceptAnyIdentifier = string.Format(conv, "{0:2}", guardusGData.GuardProg.AcceptUnknown);
        xmlParams.SoundAfterReadIdentifier = string.Format(conv, "{0:2}", (byte)(guardusGData.GuardProg.ModeSilence ? 0 : 1));
        xmlParams.DelayBetweenReadSameIdentifier = string.Format(conv, "{0:2}", (byte)(guardusGData.GuardProg.Disable30s ? 0x00 : 0x01));
        xmlParams.IntervalBetweenInformBeginPatrol = string.Format(conv, "{0:4}", guardusGData.GuardProg.AlarmInterval);
        xmlParams.InformPatrolStatusAfterIdentification = string.Format(conv, "{0:2}", guardusGData.GuardProg.OfficerReport);
        xmlParams.PasswordProtected = string.Format(conv, "{0:2}", guardusGData.GuardProg.bPassword);
        // The password is written only when protection is on; otherwise the field stays unset.
        if (guardusGData.GuardProg.bPassword)
          xmlParams.Password = string.Format(conv, "{0:4}", guardusGData.GuardProg.Password);
        xmlParams.LowBattThreshold = string.Format(conv, "{0:4}", guardusGData.GuardProg.LowBattThreshold);
        xmlParams.BadStatusTolerance = string.Format(conv, "{0:4}", guardusGData.GuardProg.BadStatusTolerance);
        xmlParams.CleanDataAfterDownload = string.Format(conv, "{0:2}", (byte)(guardusGData.GuardProg.fForgetResetClear ? 0x00 : 0x01));
        xmlParams.FailTolerance = string.Format(conv, "{0:4}", guardusGData.GuardVars.FailTolerance);
        xmlParams.Added = string.Format(conv, "{0:2}", guardusGData.GuardVars.Added);
        xmlParams.Learned = string.Format(conv, "{0:2}", guardusGData.GuardVars.Learned);

        xmlParams.ProgramSoftwareName = guardusGData.Proguard1Data.Params.NameSoftUseOCX;
        xmlParams.ProgramSoftwareVersion = string.Format(conv, "{0:4}", guardusGData.Proguard1Data.Params.VersionSoftUseOCX);

        return xmlParams;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando ParametersProgramAttributesRec", err);
      }
    }
    public PatrolCircuitItem GetPatrolCircuitItem(CGuardusGData guardusGData, int index) {
      // Rebuilds one circuit's XML parameters from its schedule entries, starting at the entry
      // FindPatrolCircuit returns and walking to the next LastSched entry; returns null when the
      // circuit is not found. Trace for a daily circuit with fixed starts 1320, 0, 120 and 240:
      // each gap is 120, the end is extrapolated to (240 + 120) % 1440 = 360, and the span 360 −
      // 1320 + 1440 = 480 divided by 120 gives 4 patrols, recovering 1320 to 360 with 4 patrols.
      int schedIndex = guardusGData.FindPatrolCircuit(index);
      try {
        PatrolCircuitItem patrolCircuitItem = null;
        if (schedIndex != -1) {
          patrolCircuitItem = new PatrolCircuitItem();
          patrolCircuitItem.ParametersCircuit = new ParametersPatrolCircuitAttributesRec[1];
          patrolCircuitItem.ParametersCircuit[0] = new ParametersPatrolCircuitAttributesRec();
          byte SchedType;
          ushort BeginTime;
          ushort EndTime;
          bool SchedFixed;
          ushort MaxDuration;
          ushort SchedTimeOut;
          bool AnyPointsAnyOrder;
          bool AnyPointsMultipleExecution;
          byte AnyPointsCount;
          byte TagsPatrolDifference;
          byte ConnectiType;
          ushort NextPoint;
          // TourTimeout divided by 60 is the starting end offset and duration until a gap between
          // entries replaces it.
          ushort PatrolTimeOut = (ushort)(guardusGData.GuardProg.TourTimeout / 60);
          int checkIdx = 0;
          int count, counte;
          
          SchedType = guardusGData.GuardSchdTable[schedIndex].SchedType;
          BeginTime = guardusGData.GuardSchdTable[schedIndex].Schedule;
          EndTime = (ushort)(guardusGData.GuardSchdTable[schedIndex].wSchedule + PatrolTimeOut);
          // True when the first entry is not fixed, that is, for a window circuit.
          SchedFixed = (guardusGData.GuardSchdTable[schedIndex].SchedFixed == false);
          MaxDuration = PatrolTimeOut;
          SchedTimeOut = (ushort)(guardusGData.GuardSchdTable[schedIndex].TourTimeOut / 60);
          AnyPointsAnyOrder = (((PointSet)guardusGData.GuardSchdTable[schedIndex].PointSet == PointSet.v0) == true);
          AnyPointsMultipleExecution = (((PointSet)guardusGData.GuardSchdTable[schedIndex].PointSet == PointSet.v1) == true);
          AnyPointsCount = ((PointSet)guardusGData.GuardSchdTable[schedIndex].PointSet == PointSet.v3) ? 
                            guardusGData.GuardSchdTable[schedIndex].TourCount : (byte)0;
          TagsPatrolDifference = guardusGData.GuardSchdTable[schedIndex].Difference;
          ConnectiType = guardusGData.GuardSchdTable[schedIndex].Connect1Type;

          NextPoint = guardusGData.GuardSchdTable[schedIndex].Schedule;
          List<byte> nextIndex = new List<byte>();
          nextIndex.Clear();
          // Collects the checkpoint references of the first entry only; later patrols of a fixed
          // circuit carry the same list.
          for (counte = 0; counte < guardusGData.GuardChkpTable.Count; counte++)
            if (guardusGData.GuardChkpTable[counte].bSchedIndex == schedIndex)
              nextIndex.Add(guardusGData.GuardChkpTable[counte].CheckIndex);

          int maxMinutes, diff;
          CConvetToHexString conv;
          // The post-increment tests the current entry's LastSched and then moves on, so the body
          // sees each following entry of the circuit. For fixed entries the gap from the previous
          // start is computed in ushort arithmetic and wrapped by the period: 0 after 1320 gives 0
          // − 1320 + 1440 = 120 once the ushort wraps. The first gap becomes MaxDuration.
          while (guardusGData.GuardSchdTable[schedIndex++].LastSched == false) {
            if (guardusGData.GuardSchdTable[schedIndex].SchedFixed) {
              int maximoDia = (SchedType != (byte)_TourType.EveryDay ? 24 * 60 : 7 * 24 * 60);
              PatrolTimeOut = (ushort)(guardusGData.GuardSchdTable[schedIndex].Schedule - NextPoint);
              if (guardusGData.GuardSchdTable[schedIndex].Schedule < NextPoint)
                PatrolTimeOut += (ushort)maximoDia;              
              if (checkIdx == 0)
                MaxDuration = PatrolTimeOut;
              EndTime = (ushort)(guardusGData.GuardSchdTable[schedIndex].Schedule + PatrolTimeOut);
              EndTime %= (ushort)maximoDia;
            }
            NextPoint = guardusGData.GuardSchdTable[schedIndex].Schedule;
            ++checkIdx;
          }
          // Steps back onto the circuit's LastSched entry.
          --schedIndex;
          // For a window, the closing entry holds the end time and, in TourCount, the patrol count
          // as TranslateSched stored them; count then takes that value and MaxDuration becomes 0,
          // matching the import's window branch.
          if (guardusGData.GuardSchdTable[schedIndex].SchedFixed == false) {
            EndTime = guardusGData.GuardSchdTable[schedIndex].Schedule;
            MaxDuration = guardusGData.GuardSchdTable[schedIndex].TourCount;
          }
          bool AnyPointsHasValue = checkIdx > 0;
          // Taken from the last entry, since the first patrol of a fixed circuit is stored with
          // Difference 0.
          TagsPatrolDifference = guardusGData.GuardSchdTable[schedIndex].Difference;
          // A fixed circuit with a single entry has no gap, so its own timeout supplies duration
          // and end, and the end is wrapped by a week whatever the type. Example: start 600 with
          // TourTimeOut 3600 gives 60 minutes, end 660 and 1 patrol.
          if (AnyPointsHasValue == false) {
            MaxDuration = SchedTimeOut;
            EndTime = (ushort)((BeginTime + SchedTimeOut) % (7 * 24 * 60));
          }
          maxMinutes = (SchedType != (byte)_TourType.EveryDay ? 24 * 60 : 7 * 24 * 60);
          diff = EndTime - BeginTime;
          // A non-positive difference means the circuit wraps past the end of the period.
          if (diff<=0) {
            diff+=maxMinutes;
          }
          // Windows report the stored patrol count; fixed circuits divide the span by the
          // duration.
          count = SchedFixed ? MaxDuration : (diff / MaxDuration);
          if (SchedFixed)
            MaxDuration = 0x00;
          // For fixed circuits on firmware 0x06 or later, MaxDuration becomes the entry timeout
          // for plain, any-points and multi-checkpoint circuits and otherwise keeps the value
          // found above; windows and older firmware get 0.
          if (guardusGData.GuardProg.FWVersion >= 0x06 && SchedFixed == false) {
            if (AnyPointsAnyOrder || (SchedFixed == true))
              MaxDuration = SchedTimeOut;
            else if (AnyPointsCount > 0)
              MaxDuration = SchedTimeOut;
            else if (nextIndex.Count > 1)
              MaxDuration = SchedTimeOut;
          }
          else
            MaxDuration = 0x00;
          conv = new CConvetToHexString();
          patrolCircuitItem.ParametersCircuit[0].Type = string.Format(conv, "{0:2}", SchedType);
          patrolCircuitItem.ParametersCircuit[0].BeginTime = string.Format(conv, "{0:2}", BeginTime);
          patrolCircuitItem.ParametersCircuit[0].EndTime = string.Format(conv, "{0:2}", EndTime);
          patrolCircuitItem.ParametersCircuit[0].PatrolNumbers = string.Format(conv, "{0:2}", count);
          patrolCircuitItem.ParametersCircuit[0].MaxDuration = string.Format(conv, "{0:2}", MaxDuration);
          patrolCircuitItem.ParametersCircuit[0].AnyPointsCount = string.Format(conv, "{0:2}", AnyPointsCount);
          patrolCircuitItem.ParametersCircuit[0].SequenceExecution = string.Format(conv, "{0:2}", (byte)(AnyPointsMultipleExecution == true ? 1 : 0));
          patrolCircuitItem.ParametersCircuit[0].MinimalDifferentPatrol = string.Format(conv, "{0:2}", TagsPatrolDifference);
          patrolCircuitItem.ParametersCircuit[0].ConnectiType = string.Format(conv, "{0:2}", ConnectiType);

          // Checkpoint references are turned back into identifier strings through GuardSNumTable;
          // a reference beyond the table leaves a null slot in the array.
          if (nextIndex.Count > 0) {
            patrolCircuitItem.CircuitCheckPointTable = new CircuitCheckPointTableRec[nextIndex.Count];
            for (int i = 0; i < nextIndex.Count; i++)
              if (nextIndex[i] < guardusGData.GuardSNumTable.Count) {
                patrolCircuitItem.CircuitCheckPointTable[i] = new CircuitCheckPointTableRec();
                patrolCircuitItem.CircuitCheckPointTable[i].CheckPoint = guardusGData.GuardSNumTable[nextIndex[i]].ToString();
              }
          }
        }
        return patrolCircuitItem;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando PatrolCircuitItem", err);
      }
    }
    /// <summary>
    /// One item per circuit counted by GetPatrolCircuitCount; null when there are none.
    /// </summary>
    public PatrolCircuitItem[] GetReaderProgramScheduleAttributes(CGuardusGData guardusGData) {
      try {
        PatrolCircuitItem[] patrolCircuit = null;
        int patrolCircuitCount = guardusGData.GetPatrolCircuitCount();
        if (patrolCircuitCount > 0) {
          patrolCircuit = new PatrolCircuitItem[patrolCircuitCount];
          for (int index = 0; index < patrolCircuitCount; index++)
            patrolCircuit[index] = GetPatrolCircuitItem(guardusGData, index);
        }
        return patrolCircuit;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando PatrolCircuitItem[]", err);
      }
    }
    /// <summary>
    /// Each holiday is written with the "%U" format of its own ToString. Any exception makes the
    /// result null instead of being rethrown.
    /// </summary>
    public HolidayRec[] GetReaderProgramHolidayAttributes(CGuardusGData guardusGData) {
      HolidayRec[] holiday = null;
      try {
        if (guardusGData.GuardHldyTable.Count > 0) {
          holiday = new HolidayRec[guardusGData.GuardHldyTable.Count];
          for (int index = 0; index < guardusGData.GuardHldyTable.Count; index++) {
            holiday[index] = new HolidayRec();
            holiday[index].DateTime = guardusGData.GuardHldyTable[index].ToString("%U");
          }
        }
      }
      catch (Exception) {
        holiday = null;
      }
      return holiday;
    }
    //
    // GetReaderProgramGroupsTable
    //
    public GroupsTableRec[] GetReaderProgramGroupsTable(CGuardusGData guardusGData) {
      // Flattens each group into one row per member, each carrying the group name: reader-table
      // buttons first (their stored positions index GuardSNumTable), then additional buttons, then
      // event codes. Any exception, such as a stored position beyond the table, makes the whole
      // result null.
      GroupsTableRec[] arrGroupsTableRec = null;
      try {
        if (guardusGData.Proguard1Data.GroupsArray.Count > 0) {
          List<GroupsTableRec> guardusReaderGroupTable = new List<GroupsTableRec>();
          GroupsTableRec groupsTableRec;
          CConvetToHexString conv = new CConvetToHexString();
          for (int indexGroup = 0; indexGroup < guardusGData.Proguard1Data.GroupsArray.Count; indexGroup++) {
            for (int indexButton = 0; indexButton < guardusGData.Proguard1Data.GroupsArray[indexGroup].Buttons.Count(); indexButton++) {
              groupsTableRec = new GroupsTableRec();
              groupsTableRec.Name = guardusGData.Proguard1Data.GroupsArray[indexGroup].Name;
              uint indexToButton = guardusGData.Proguard1Data.GroupsArray[indexGroup].Buttons.GetAt(indexButton);
              groupsTableRec.Type = string.Format(conv, "{0:2}", (byte)guardusGData.GuardSNumTable[(int)indexToButton].ItemType);
              groupsTableRec.Identifier = guardusGData.GuardSNumTable[(int)indexToButton].ToString('S');
              guardusReaderGroupTable.Add(groupsTableRec);
            }
            for (int indexButton = 0; indexButton < guardusGData.Proguard1Data.GroupsArray[indexGroup].AdditionalButtons.Count; indexButton++) {
              groupsTableRec = new GroupsTableRec();
              groupsTableRec.Name = guardusGData.Proguard1Data.GroupsArray[indexGroup].Name;
              groupsTableRec.Identifier = guardusGData.Proguard1Data.GroupsArray[indexGroup].AdditionalButtons[indexButton].ToString('S');
              groupsTableRec.Type = string.Format(conv, "{0:2}", (byte)_GuardusButtonType.G1SN_ADDITIONAL);
              guardusReaderGroupTable.Add(groupsTableRec);
            }
            for (int indexButton = 0; indexButton < guardusGData.Proguard1Data.GroupsArray[indexGroup].Events.Count(); indexButton++) {
              groupsTableRec = new GroupsTableRec();
              groupsTableRec.Name = guardusGData.Proguard1Data.GroupsArray[indexGroup].Name;
              groupsTableRec.Identifier = string.Format(conv, "{0:4}", guardusGData.Proguard1Data.GroupsArray[indexGroup].Events.GetAt(indexButton));
              groupsTableRec.Type = string.Format(conv, "{0:2}", (byte)_GuardusButtonType.G1SN_EVENT);
              guardusReaderGroupTable.Add(groupsTableRec);
            }
          }
          if (guardusReaderGroupTable.Count > 0) {
            arrGroupsTableRec = new GroupsTableRec[guardusReaderGroupTable.Count];
            for (int index = 0; index < guardusReaderGroupTable.Count; index++)
              arrGroupsTableRec[index] = guardusReaderGroupTable[index];
          }
        }
      }
      catch (Exception ) {
        arrGroupsTableRec = null;
      }
      return arrGroupsTableRec;
    }
    //
    // GetGuardusGProgram
    //
    public Program GetGuardusGProgram(CGuardusGData guardusGData) {
      // Assembles the program part from the parameter, schedule, holiday and group methods. The
      // interface element is created only when modem or ISP settings are marked Specified, and
      // each sub-record only when its converter returns one.
      try {
        Program xmlProg = new Program();
        xmlProg.ParametersProgram = new ParametersProgramAttributesRec[1];
        xmlProg.ParametersProgram[0] = GetReaderPromgramParametersAttributes(guardusGData);
        xmlProg.Schedule = GetReaderProgramScheduleAttributes(guardusGData);
        xmlProg.Holiday = GetReaderProgramHolidayAttributes(guardusGData);
        if (guardusGData.Proguard1Data.ModemProg.Specified || guardusGData.Proguard1Data.ISPPProg.Specified) {
          xmlProg.Interface = new Interface();
          if (guardusGData.Proguard1Data.ModemProg.Specified) {
            ModemRec modem = GetReaderProgramInterfaceModemAttributes(guardusGData.Proguard1Data.ModemProg);
            if (modem != null) {
              xmlProg.Interface.Modem = new ModemRec[1];
              xmlProg.Interface.Modem[0] = modem;
            }
          }
          if (guardusGData.Proguard1Data.ISPPProg.Specified) {
            NetworkRec network = GetReaderProgramInterfaceNetworkAttributes(guardusGData.Proguard1Data.ISPPProg);
            if (network != null) {
              xmlProg.Interface.Network = new NetworkRec[1];
              xmlProg.Interface.Network[0] = network;
            }
          }
        }
        xmlProg.GroupsTable = GetReaderProgramGroupsTable(guardusGData);
        return xmlProg;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando Program", err);
      }
    }
    //
    // GetReaderAttributes
    //
    public Reader GetReaderAttributes(CGuardusGData guardusGData) {
      // Assembles the reader part from the information, identifier, event, full report and program
      // methods; any failure among them is wrapped once more here.
      try {
        Reader xmlReader = new Reader();
        xmlReader.Information = new InformationAttributesRec[1];
        xmlReader.Information[0] = GetReaderInformationAtributes(guardusGData);
        xmlReader.IdentifierTable = GetReaderIdentifierTableAttributes(guardusGData);
        xmlReader.EventTable = GetReaderEventTableAttributes(guardusGData);
        xmlReader.FullReport = GetReaderFullReportAttributes(guardusGData);
        xmlReader.Program = GetGuardusGProgram(guardusGData);
        return xmlReader;
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException("Erro criando ReaderAttributes", err);
      }
    }
    public void ConvertToXml(CGuardusGData guardusGData, ref CGuardusXmlData guardusXmlData) {
      // A null target gets a new CGuardusXmlData through the ref parameter, and a null source
      // throws. Download and Enterprise come from the footer, and Reader from the Get methods
      // above.
      try {
        if (guardusXmlData == null)
          guardusXmlData = new CGuardusXmlData();
        if (guardusGData == null)
          throw new CConvertGuardusGDataToXmlDataException("Origem de dados inválida.");
        guardusXmlData.Download = new DownloadAttributesRec[1];
        guardusXmlData.Download[0] = GetDownloadAttributes(guardusGData.DataFooter);
        guardusXmlData.Enterprise = GetEnterpriseAttributes(guardusGData.DataFooter);
        guardusXmlData.Reader = GetReaderAttributes(guardusGData);
      }
      catch (Exception err) {
        throw new CConvertGuardusGDataToXmlDataException(string.Format("Erro convertendo {0} para {1}.", GetType().Name, guardusXmlData.GetType().Name), err);
      }
    }
    //
    // ConvertToXml
    //
    public override void ConvertToXml(System.IO.Stream srcStream, System.IO.Stream dstStream) {
      // Loads the binary image from srcStream, converts it and writes the XML to dstStream; a
      // failed load is reported with a plain Exception and a failed save with the conversion
      // exception.
      CGuardusGData guardusData = new CGuardusGData();
      if (!guardusData.LoadFrom(srcStream))
        throw new Exception(string.Format("Erro lendo arquivo de dados."));
      CGuardusXmlData xmlData = new CGuardusXmlData();
      ConvertToXml(guardusData, ref xmlData);
      if (!xmlData.SaveTo(dstStream))
        throw new CConvertGuardusGDataToXmlDataException("Erro gravando dados do xml.");
    }
  #endregion
  }
}
