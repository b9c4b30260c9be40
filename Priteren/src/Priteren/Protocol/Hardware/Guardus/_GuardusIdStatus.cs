/*
 * Holds one identification and status record as typed fields and renders it as readable text, one
 * "Name: 0x..." line per field, each ending in CRLF. ToString pads every value to its type's hex
 * width and also shows ProgDateTime as a calendar date.
 */
using System;
using System.Text;

namespace Priteren.Protocol.Hardware.Guardus
{
    public struct _GuardusIdStatus
    {
        public byte Count;
        public byte Family;
        public long WandId;
        public byte BControl1;
        public byte Bcontrol2;
        public byte Bcontrol3;
        public byte State;
        public byte BStatus1;
        public byte BStatus2;
        public UInt16 PwUpCount;
        public UInt32 ProgDateTime;

        public override string ToString()
        {
            StringBuilder retVal = new StringBuilder();

            try
            {
                retVal.AppendFormat("Family: 0x{0}\r\n", Family.ToString("X2"));
                // X12 pads WandId to at least twelve hex digits, so a WandId of 0x1A prints as
                // 00000000001A; a larger value prints with more digits.
                retVal.AppendFormat("WandId: 0x{0}\r\n", WandId.ToString("X12"));
                retVal.AppendFormat("BControl1: 0x{0}\r\n", BControl1.ToString("X2"));
                retVal.AppendFormat("BControl2: 0x{0}\r\n", Bcontrol2.ToString("X2"));
                retVal.AppendFormat("BControl3: 0x{0}\r\n", Bcontrol3.ToString("X2"));
                retVal.AppendFormat("State: 0x{0}\r\n", State.ToString("X2"));
                retVal.AppendFormat("BStatus1: 0x{0}\r\n", BStatus1.ToString("X2"));
                retVal.AppendFormat("BStatus2: 0x{0}\r\n", BStatus2.ToString("X2"));
                retVal.AppendFormat("PwUpCount: 0x{0}\r\n", PwUpCount.ToString("X4"));
                // ProgDateTime is printed twice: as raw hex and as a date converted by
                // CDateTime.UnixTimeToDateTime, written day first with a 24-hour time.
                retVal.AppendFormat("ProgDateTime: 0x{0} [{1}]\r\n", ProgDateTime.ToString("X8"), Common.CDateTime.UnixTimeToDateTime(ProgDateTime).ToString("dd/MM/yyyy HH:mm:ss"));
            }
            catch (Exception e)
            {
                // If any formatting or date conversion throws, the partly built text is dropped
                // and the result is only the exception message.
                retVal.Clear();
                retVal.Append(e.Message);
            }

            return retVal.ToString();
        }
    }
}
