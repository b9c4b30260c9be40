/*
 * Holds one data pack made of several sub-objects and converts it to and from a byte stream.
 * Serialize writes or skips a one-byte lead marker and then hands off to the base pack.
 * SerializeData, the override of the base pack, sends the params, event codes, event and button
 * maps, extra buttons, profile and groups through an in-memory stream. That stream is
 * zlib-compressed behind an 8-byte size header, and the ISP and modem parts follow it
 * uncompressed. CalculateDataCRC and GetDataLength re-run the save path to measure the current
 * contents, and GetButtonDesc may add generated names to the button map.
 */
using ComponentAce.Compression.Libs.zlib;
using System;
using System.IO;
using System.Runtime.InteropServices;
using _GuardusButtonType = Priteren.Common.Constants._GuardusButtonType;


namespace Priteren.Data.GuardusG.PROGuard1Data
{
    public class CPROGuard1Data : CBaseDataPack
    {
        /// <summary>
        /// Empty stamps this value into the params, so every freshly emptied pack reports the
        /// current format version.
        /// </summary>
        public const ushort PROG1DATA_CURRENT_VERSION = (0x800 | 0x80 | 0x1); // 2177 - 0x881
        #region Members
        protected CPROGuard1DataParams m_params;
		protected CDwArray m_dwCodeEventsArray;
		protected CPROG1DataGenericList<_DWORD_STRING_PAIR> m_eventsTable;
        protected CPROG1DataGenericList<_DWORD_STRING_PAIR> m_buttonsDescMap;
		protected CPROG1DataGenericList<_StButtonEntry> m_additionalButtons;
		protected CPROG1Profile m_profile;
        protected CPROG1DataGenericList<_PROG1Group> m_groupsArray;
        /// <summary>
        /// This field and the next are serialized after the compressed block, straight to the outer
        /// stream, so they are not compressed.
        /// </summary>
        protected CModemProg m_modemProg;
        protected CRiISPProg m_ispProg;

        #endregion
        #region Properties
        public CPROGuard1DataParams Params { get { return m_params; } }
        public CDwArray DwCodeEventsArray { get { return m_dwCodeEventsArray; } }
        public CPROG1DataGenericList<_DWORD_STRING_PAIR> EventsTable { get { return m_eventsTable; } }
        public CPROG1DataGenericList<_DWORD_STRING_PAIR> ButtonsDescMap { get { return m_buttonsDescMap; } }
        public CPROG1DataGenericList<_StButtonEntry> AdditionalButtons { get { return m_additionalButtons; } }
        public CPROG1Profile Profile { get { return m_profile; } }
        public CPROG1DataGenericList<_PROG1Group> GroupsArray { get { return m_groupsArray; } }
        /// <summary>
        /// The setters replace the sub-object outright; Empty and SerializeData then act on
        /// whatever object was installed.
        /// </summary>
        public CModemProg ModemProg { get { return m_modemProg; } set { m_modemProg = value; } }
        public CRiISPProg ISPPProg { get { return m_ispProg; } set { m_ispProg = value; } }
        #endregion
        #region Methods
        /// <summary>
        /// Every sub-object is created with its own structure ID before Empty runs, because Empty
        /// calls into each of them.
        /// </summary>
        public CPROGuard1Data()
            : base(STRUCTS_ID.PROGuard1Data)
        {
            // Create sub-objects
            m_params = new CPROGuard1DataParams();
			m_dwCodeEventsArray = new CDwArray( STRUCTS_ID.EventsCodesArray );
			m_eventsTable = new CPROG1DataGenericList<_DWORD_STRING_PAIR>(STRUCTS_ID.EventMap);
			m_buttonsDescMap = new CPROG1DataGenericList<_DWORD_STRING_PAIR>(STRUCTS_ID.ButtonsDescMap);
			m_additionalButtons = new CPROG1DataGenericList<_StButtonEntry>(STRUCTS_ID.AdditionalButtons);
			m_profile = new CPROG1Profile(STRUCTS_ID.PROGuard1Profile);
            m_groupsArray = new CPROG1DataGenericList<_PROG1Group>(STRUCTS_ID.PROGuard1Groups);
			m_ispProg = new CRiISPProg();
			m_modemProg = new CModemProg();
            Empty();
        }

        ~CPROGuard1Data()
        {
        }

        /// <summary>
        /// Resets the base pack and then each sub-object, and only after that sets the version, so
        /// the reset of the params cannot wipe it.
        /// </summary>
        public override void Empty()
        {
            base.Empty();
            m_params.Empty();
			m_dwCodeEventsArray.Empty();
			m_eventsTable.Empty();
            m_buttonsDescMap.Empty();
			m_additionalButtons.Empty();
			m_profile.Empty();
			m_groupsArray.Empty();
			m_ispProg.Empty();
			m_modemProg.Empty();
            m_params.Version = PROG1DATA_CURRENT_VERSION;
        }

        /// <summary>
        /// Moves exactly dataLen bytes through one buffer of that size with a single Read and a
        /// single Write. When output is a ZOutputStream, the Write is what compresses or inflates
        /// the bytes.
        /// </summary>
        public static void CopyStream( Stream input, Stream output, int dataLen)
        {
            byte[] buffer = new byte[dataLen];

            input.Read(buffer, 0, dataLen);
            output.Write(buffer, 0, dataLen);
            output.Flush();
        }

        /// <summary>
        /// Writes an 8-byte header at the current output position: the uncompressed length, then
        /// the compressed length. The zlib data follows the header. Space for the header is skipped
        /// first and filled in after compression, because the compressed size is only known once
        /// finish has run.
        /// </summary>
        private bool CompressData(Stream inputStream, Stream outputStream)
        {
            bool ret; 
            // Saving the stream start
            long streamStart = outputStream.Position;
            // Advancing the output
            outputStream.Seek(8, SeekOrigin.Current);
            
            ZOutputStream zos = new ZOutputStream(outputStream, zlibConst.Z_DEFAULT_COMPRESSION);
            try 
            {
                CopyStream(inputStream, zos, (int)inputStream.Length);
                zos.finish();

                // TotalIn and TotalOut are narrowed to uint, so the header holds 32-bit sizes.
                uint sourceLen = (uint)zos.TotalIn;
                uint compressedSize = (uint)zos.TotalOut;

                // Write the header in the first 8 bytes
                outputStream.Seek(streamStart, SeekOrigin.Begin);
                CSerialize.Serialize(ref sourceLen, outputStream, false);
                CSerialize.Serialize(ref compressedSize, outputStream, false);
                // Leaves the position at the end of the stream so that later writes (ISP, modem)
                // append after the compressed block.
                outputStream.Seek(0, SeekOrigin.End);
                ret = true;
            }
            catch(Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Reverses CompressData. It reads the two header sizes, then inflates compressedSize bytes
        /// into outputStream. It succeeds only if the inflated byte count equals the recorded
        /// uncompressed length.
        /// </summary>
        private bool DecompressData(Stream inputStream, ref Stream outputStream)
        {
            bool ret;
            uint realSize = 0;
            uint compressedSize = 0;

            CSerialize.Serialize(ref realSize, inputStream, true);
            CSerialize.Serialize(ref compressedSize, inputStream, true);

            ZOutputStream zos = new ZOutputStream(outputStream);
            try
            {
                // Rejects a header whose compressed size claims more bytes than remain in the
                // input, before anything is copied.
                if (compressedSize > inputStream.Length - inputStream.Position)
                {
                    return false;
                }
                CopyStream(inputStream, zos, (int)compressedSize);
                // Rewinds the decompressed stream so the sub-objects read it from its first byte.
                outputStream.Seek(0, SeekOrigin.Begin);

                ret = (zos.TotalOut == realSize);
            }
            catch (Exception)
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// On save it writes a single zero byte before the base serialization. On load it peeks at
        /// a ushort: if that value is 0xFDDD, the position is restored and nothing is skipped;
        /// otherwise one byte is skipped. If the peek throws, for example when the read fails, the
        /// position is restored and nothing is skipped.
        /// </summary>
        public override bool Serialize(Stream dataStream, bool isLoading)
        {
            // Saving  original position
            long originalPosition = dataStream.Position;
            // Verify if the stream begins with an unused data id
            try
            {
                if (isLoading)
                {
                    ushort id = 0;
                    bool read = CSerialize.Serialize(ref id, dataStream, isLoading);
                    if (!read) throw new Exception("Erro Lendo CPROGuard1Data");
                    if (id == 0xFDDD)
                    {
                        dataStream.Position = originalPosition;
                    }
                    else
                    {
                        dataStream.Position = originalPosition + 1;
                    }
                }
                else
                {
                    dataStream.WriteByte(0);
                }
            }
            catch(Exception)
            {
                dataStream.Position = originalPosition;
            }
            // End of the verification

            //now the base class is called to deal with the rest of the serialization
            return base.Serialize(dataStream, isLoading);
        }

        protected override bool SerializeData(Stream dataStream, bool isLoading)
        {
            bool ret = true;
            try
            {
                // On load this holds the inflated block for the sub-objects to read; on save it
                // collects their output for compression.
                Stream stream = new MemoryStream();
                if (isLoading)
                {
                    ret = DecompressData(dataStream, ref stream);
                }
                // Each step runs only if all earlier ones succeeded, so the first failure stops
                // the rest and is returned.
                if (ret) ret = m_params.Serialize(stream, isLoading);
                if (ret) ret = m_dwCodeEventsArray.Serialize(stream, isLoading);
                if (ret) ret = m_eventsTable.Serialize(stream, isLoading);
                if (ret) ret = m_buttonsDescMap.Serialize(stream, isLoading);
                if (ret) ret = m_additionalButtons.Serialize(stream, isLoading);
                if (ret) ret = m_profile.Serialize(stream, isLoading);
                if (ret) ret = m_groupsArray.Serialize(stream, isLoading);
                // Compression happens only after all seven sub-objects have been written, since
                // the header needs the full uncompressed length.
                if (ret && !isLoading)
                {
                    stream.Flush();
                    stream.Seek(0, SeekOrigin.Begin);
                    ret = CompressData(stream, dataStream);
                }
                // These two use dataStream directly, so on load they read the bytes that follow
                // the compressed block.
                if (ret) ret = m_ispProg.Serialize(dataStream, isLoading);
                if (ret) ret = m_modemProg.Serialize(dataStream, isLoading);
            }
            catch (Exception) 
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Computes the CRC over what a save would write now: the compressed block with its header,
        /// plus the ISP and modem bytes. The running CRC value passed in is used as the starting
        /// value.
        /// </summary>
        protected override ushort CalculateDataCRC(ushort accumulated)
        {
            System.IO.MemoryStream stream = new System.IO.MemoryStream();
            SerializeData(stream, false);
            byte[] buffer = new byte[(int)stream.Length];
            stream.Seek(0, System.IO.SeekOrigin.Begin);
            stream.Read(buffer, 0, buffer.Length);
            return Priteren.Common.CRC.CCRC16.Calc(accumulated, buffer, buffer.Length);
        }
        /**
         * Gets the buttons description from the button type.  This is necessary because in Guard1 interface in Guard1 and RP one there's got an
         * unique description for the checkpoints.  In GuardumlG interface, in the other hand we can change the description for each checkpoin.
         * This is the reason why the non numeric buttons is stored in the Guard1 data structure.
         */
        public string GetButtonDesc(_GuardusButtonType bType, byte bIndex)
        {
            string desc = null;
            // The lookup key is four bytes: button type, button index, then two zero bytes. With a
            // little-endian BitConverter, type 2 and index 5 give the key 0x00000502.
            byte[] buttonDescBytes = new byte[sizeof(uint)];

            buttonDescBytes[0] = (byte)bType;
            buttonDescBytes[1] = bIndex;
            buttonDescBytes[2] = 0;
            buttonDescBytes[3] = 0;

            int i = ButtonsDescMap.Lookup(BitConverter.ToUInt32(buttonDescBytes, 0));
            if (i != -1)
            {
                desc = ButtonsDescMap[i].Value;
            }

			// Reached when the key is unknown or maps to a null text; a default name is generated
			// and stored.
			if (i == -1 || desc == null)
			{
				switch (bType)
				{
					case _GuardusButtonType.G1SN_CHECKPOINT:
						desc = "Checkpoint";
						break;
					case _GuardusButtonType.G1SN_OFFICER:
						desc = "Patrol Officer";
						break;
					case _GuardusButtonType.G1SN_MASTER:
						desc = "Master Button";
						break;
					case _GuardusButtonType.G1SN_EVENT:
						desc = "Event";
						break;
					case _GuardusButtonType.G1SN_OTHER:
						desc = "Employee";
						break;
					case _GuardusButtonType.G1SN_NUMERIC:
						// Numeric buttons return a keypad label directly and are never added to
						// the map.
						return GetNumButtonDescription(bIndex);
					case _GuardusButtonType.G1SN_GUARD1:
						// For this type and for unknown types desc stays null; string.Format turns
						// null into empty text, so the generated name becomes " 1", " 2" and so
						// on.
						break;
					default:
						break;
				}

				// Veriry if a similar buttom description exists and add an incremeated number to the description if they are.
				string tempDesc = null;
				int idx = 0;
				int count = 1;

				tempDesc = string.Format("{0} {1}", desc, count.ToString());
				// Any match restarts the scan with the next number, so the result is unique across
				// the whole map. For example, if "Checkpoint 1" and "Checkpoint 2" both exist, the
				// result is "Checkpoint 3".
				while (idx < ButtonsDescMap.Count)
				{
					if (ButtonsDescMap[idx++].Value == tempDesc)
					{
						idx = 0;
						count++;
						tempDesc = string.Format("{0} {1}", desc, count.ToString());
					}
				}

				_DWORD_STRING_PAIR dsPair = default(_DWORD_STRING_PAIR);
				dsPair.key = BitConverter.ToUInt32(buttonDescBytes, 0);
				dsPair.Value = tempDesc;
				// The generated name is stored under the key, so a later call with the same type
				// and index finds it and returns the same text.
				ButtonsDescMap.Add(dsPair);
				desc = tempDesc;
			}

            return desc;
        }

        /// <summary>
        /// Returns the button description from it's order, specially to the numeric buttons. this order represents the grid position.
        /// </summary>
        /// <param name="nOrder"></param>
        /// <returns></returns>
        public string GetNumButtonDescription(int nOrder)
        {
            // The translation between the internal numbering and the presented numbering is made on the display procedure
            string desc = null;
            // Orders 0 to 8 are shown as 1 to 9. Any value below 9 is shown as itself plus one,
            // including negative values, so -1 gives "0".
            if (nOrder < 9)
            {
                nOrder++;
                desc = nOrder.ToString();
            }
            else
            {
                switch (nOrder)
                {
                    case 9:
                        desc = "Clear";
                        break;
                    case 10:
                        desc = "0";
                        break;
                    case 11:
                        desc = "Enter";
                        break;
                    // Orders above 11 match no case and return null.
                    default:
                        break;
                }
            }
            return desc;
        }

        /// <summary>
        /// Indicates if a code event has a reference.  The events with reference has a TAB
        /// character inside the description.
        /// </summary>
        /// <param name="eventCode">Code of the event</param>
        /// <returns>true if the event has a reference, false if the event does not have a reference</returns>
        public bool EventRequiresReference(int eventCode)
        {
            bool result = false;
            // An event code that is not in the table counts as needing no reference.
            int idx = EventsTable.Lookup((uint)eventCode);
            if (idx != -1)
            {
                result = EventsTable[idx].Value.IndexOf('\t') != -1;
            }
            return result;
        }

        public override void Validate()
        {
            // The seven sub-objects of the compressed block are validated before the base pack;
            // the ISP and modem parts are not validated here.
            m_params.Validate();
            m_dwCodeEventsArray.Validate();
            m_eventsTable.Validate();
            m_buttonsDescMap.Validate();
            m_additionalButtons.Validate();
            m_profile.Validate();
            m_groupsArray.Validate();
            base.Validate();
        }

        /// <summary>
        /// Runs the full Serialize into a temporary stream, so the length includes the lead byte
        /// and whatever the base pack writes. It returns 0 if serialization fails. The cast keeps
        /// only the low 16 bits of the length.
        /// </summary>
        public ushort GetDataLength()
        {
            ushort ret;
            MemoryStream msTemp = new MemoryStream();
            if (Serialize(msTemp, false))
            {
                ret = (ushort)(msTemp.Length);
            }
            else
            {
                ret = 0;
            }
            
            msTemp.Dispose();
            return ret;
        }

		public override bool IsValid()
		{
			// Both CRCs are recomputed from the current contents, so the pack is valid only while
			// the stored CRCs match that data.
			bool result = (m_headerCRC == CalculateHeaderCRC()) && (m_dataCRC == CalculateDataCRC());
			return result;
		}
		#endregion //methods
	}
}
