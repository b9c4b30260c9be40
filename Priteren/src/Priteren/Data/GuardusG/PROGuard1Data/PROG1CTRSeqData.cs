/*
 * Defines two item types for CPROG1DataGenericList. The first is a button entry: a one-byte family
 * code, a six-byte serial number and a description. The second is a group: a name, two CDwArray
 * members and a list of button entries. Each type serializes its fields in a fixed order through
 * CSerialize, chains a CRC16 over the same fields in the same order, and can reset itself with
 * Empty. The button entry also converts to and from a hex text form that ends in a CRC8 check
 * byte.
 */
using System;
using System.Text;
using System.IO;
using System.Globalization;
using System.Runtime.InteropServices;
using Priteren.Common;
using Priteren.Common.CRC;

namespace Priteren.Data.GuardusG.PROGuard1Data
{
   /// <summary>
   /// Estrutura para bot�es
   /// </summary>
    public struct _StButtonEntry : IPROG1DataGenericItem
    {
        private byte m_familyCode;
        private byte[] m_serialNumber;
        private string m_description;

        public byte FamilyCode
        {
            get { return m_familyCode; }
            set { m_familyCode = value; }
        }

        public byte[] SerialNumber
        {
            get { return m_serialNumber; }
            set { m_serialNumber = value; }
        }

        public byte CRC
        {
            // CRC8 of the family code followed by the serial bytes in array order. Throws if
            // SerialNumber is null.
            get { return CCRC8.Calc(CCRC8.Calc((byte)0, m_familyCode), m_serialNumber, (uint)m_serialNumber.Length); }
        }

        public string Description
        {
            get { return m_description; }
            set { m_description = value; }
        }

        public bool SerializeData(Stream dataStream, bool isLoading)
        {
            // When loading, the serial number is read into a new six-byte buffer and stored only
            // afterwards; when writing, the current array is passed as it is. The &= still calls
            // the later fields after one fails. Any exception returns false.
            bool success = true;
            try
            {
                byte[] tmpBuffer;
                if (isLoading)
                    tmpBuffer = new byte[6];
                else
                    tmpBuffer = m_serialNumber;

                success &= CSerialize.Serialize(ref m_familyCode, dataStream, isLoading);
                success &= CSerialize.Serialize(ref tmpBuffer, dataStream, isLoading);
                success &= CSerialize.Serialize(ref m_description, dataStream, isLoading);

                if (isLoading)
                    m_serialNumber = tmpBuffer;
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        public ushort CalculateDataCRC(ushort accumulated)
        {
            // Feeds the family code, the serial bytes, the description length as a two-byte
            // ushort, and the description bytes, in that order. The family code is widened to a
            // two-byte short, but only one byte is fed (Marshal.SizeOf of a byte), and on
            // little-endian platforms that byte is the family code. A null description adds only a
            // zero length, so null and an empty description give the same CRC.
            ushort resultCRC = accumulated;
            resultCRC = CCRC16.Calc(resultCRC, BitConverter.GetBytes((short)m_familyCode), Marshal.SizeOf(m_familyCode));
            if (m_serialNumber != null)
                resultCRC = CCRC16.Calc(resultCRC, m_serialNumber, m_serialNumber.Length);
            if (m_description != null)
            {
                ushort size = (ushort)m_description.Length;
                resultCRC = CCRC16.Calc(resultCRC, BitConverter.GetBytes(size), Marshal.SizeOf(size));
                resultCRC = CCRC16.Calc(resultCRC, Encoding.Default.GetBytes(m_description), m_description.Length);
            }
            else
            {
                ushort size = (ushort)0;
                resultCRC =CCRC16.Calc(resultCRC, BitConverter.GetBytes(size), Marshal.SizeOf(size));
            }
            return resultCRC; 
        }

        public void Empty()
        {
            m_familyCode = 0x00;
            // Zeroes the serial bytes in place, keeping the array and its length; a null array
            // stays null.
            if(m_serialNumber != null)
                Array.Clear(m_serialNumber,0, m_serialNumber.Length);
            m_description = "";
        }

        public override string ToString()
        {
            return ToString('S');
        }

        /// <summary>
        /// Writes the family code, then the serial bytes from index 5 down to 0, then the CRC8,
        /// each as two uppercase hex digits. Format 'F' or 'f' adds a dash after the family code
        /// and another before the CRC. For example, family 0x01 with serial
        /// {0xA0,0xB1,0xC2,0xD3,0xE4,0xF5} gives 01F5E4D3C2B1A0 followed by the CRC, or
        /// 01-F5E4D3C2B1A0- followed by the CRC with 'F'. A null serial number makes the result
        /// null.
        /// </summary>
        public string ToString(char format)
        {
            string logCardNum;
            try
            {
                if (format.ToString().ToUpper() == "F")
                    logCardNum = string.Format("{0}-", this.FamilyCode.ToString("X2"));
                else
                    logCardNum = string.Format("{0}", this.FamilyCode.ToString("X2"));

                for (int count = m_serialNumber.Length - 1; count >= 0; count--)
                    logCardNum += m_serialNumber[count].ToString("X2");

                if (format.ToString().ToUpper() == "F")
                    logCardNum += string.Format("-{0}", this.CRC.ToString("X2"));
                else
                    logCardNum += string.Format("{0}", this.CRC.ToString("X2"));
            }
            catch (Exception)
            {
                logCardNum = null;
            }

            return logCardNum;
        }

        public void Validate()
        {
        }

        public bool Compare(uint key)
        {
            throw new Exception("The method , public bool Equal(UInt32 key), or operation is not implemented.");
        }

        /// <summary>
        /// Reverses the unformatted ToString: the first two hex digits give the family code, and
        /// the next twelve fill serial bytes 5 down to 0. Characters after the fourteenth, such as
        /// a trailing CRC, are ignored and not checked. Fewer than 14 characters throws
        /// ArgumentOutOfRangeException, and non-hex characters, including the dashes of the 'F'
        /// form, throw FormatException.
        /// </summary>
        public void SetSerialNum(string value)
        {
             m_familyCode = byte.Parse(value.Substring(0, 2), NumberStyles.HexNumber);
             if (m_serialNumber == null)
                 m_serialNumber = new byte[6];
             m_serialNumber[5] = byte.Parse(value.Substring(2, 2), NumberStyles.HexNumber);
             m_serialNumber[4] = byte.Parse(value.Substring(4, 2), NumberStyles.HexNumber);
             m_serialNumber[3] = byte.Parse(value.Substring(6, 2), NumberStyles.HexNumber);
             m_serialNumber[2] = byte.Parse(value.Substring(8, 2), NumberStyles.HexNumber);
             m_serialNumber[1] = byte.Parse(value.Substring(10, 2), NumberStyles.HexNumber);
             m_serialNumber[0] = byte.Parse(value.Substring(12, 2), NumberStyles.HexNumber);
        }
    }

    /// <summary>
    /// Estrutura de Grupos de entradas
    /// </summary>
    public struct _PROG1Group
       : IPROG1DataGenericItem
    {
        private string m_name;
        private CDwArray m_events;
        private CDwArray m_buttons;
        private CPROG1DataGenericList<_StButtonEntry> m_additionalButtons;

        public string Name
        {
            get { return m_name; }
            set { m_name = value; }
        }

        public CDwArray Events
        {
            get { return m_events; }
            set { m_events = value; }
        }

        public CDwArray Buttons
        {
            get { return m_buttons; }
            set { m_buttons = value; }
        }

        public CPROG1DataGenericList<_StButtonEntry> AdditionalButtons
        {
            get { return m_additionalButtons; }
            set { m_additionalButtons = value; }
        }

        public bool SerializeData(Stream dataStream, bool isLoading)
        {
            // Creates any null member first, then processes the name, events, buttons and
            // additional buttons in that order, stopping after the first failure. Exceptions are
            // not caught here.
            bool success = true;
            if (m_events == null)
                m_events = new CDwArray();
            if (m_buttons == null)
                m_buttons = new CDwArray();
            if (m_additionalButtons == null)
                m_additionalButtons = new CPROG1DataGenericList<_StButtonEntry>(STRUCTS_ID.AdditionalButtons);

            if (success)
                success &= CSerialize.Serialize(ref m_name, dataStream, isLoading);
            if (success)
                success &= m_events.Serialize(dataStream, isLoading);
            if (success)
                success &= m_buttons.Serialize(dataStream, isLoading);
            if (success)
                success &= m_additionalButtons.Serialize(dataStream, isLoading);

            return success;
        }

        public ushort CalculateDataCRC(ushort accumulated)
        {
            // Chains the CRC over the same four members in serialization order. The members must
            // be non-null, which SerializeData ensures.
            ushort resultCRC = accumulated;

            resultCRC = CBaseDataPack.CalculateCRC(m_name, resultCRC);
            resultCRC = this.Events.CalculateCRC(resultCRC);
            resultCRC = this.m_buttons.CalculateCRC(resultCRC);
            resultCRC = this.m_additionalButtons.CalculateCRC(resultCRC);

            return resultCRC;
        }

        /// <summary>
        /// Preenche a estrutura com valores nulos
        /// </summary>
        public void Empty()
        {
            m_name = "";
            // Existing members are emptied in place; null ones stay null until SerializeData
            // creates them.
            if (m_events != null)
                m_events.Empty();
            if (m_buttons != null)
                m_buttons.Empty();
            if (m_additionalButtons != null)
                m_additionalButtons.Empty();
        }

        public void Validate()
        {
            // The three members must be non-null here, since Validate is called on each without a
            // check.
            this.m_additionalButtons.Validate();
            this.m_buttons.Validate();
            this.Events.Validate();
        }

        public bool Compare(uint key)
        {
            throw new Exception("The method , public bool Equal(UInt32 key), or operation is not implemented.");
        }
    }
}
