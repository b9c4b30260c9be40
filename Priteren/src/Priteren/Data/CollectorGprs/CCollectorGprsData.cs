/*
 * Holds a device identifier and a list of addressed data blocks, and stores them as one binary
 * record. The path-based LoadFrom and SaveTo open a file and pass it to the stream overloads.
 * Those wrap the stream in a CG1Buffer and call GetFromBuffer or AddToBuffer. The record is the
 * identifier, then a 32-bit block count, then each block in list order. SerializedData builds a
 * single memory image by writing each block at its own address, or at the end for the 0xFFFFFFFF
 * marker.
 */
namespace Priteren.Data.CollectorGprs
{
    using System;
    using System.Collections.Generic;
    using System.IO;

    using Priteren.Common;
    using Priteren.Common.Structs;

    public class CCollectorGprsData : IGuardusData, IDataBufferItem, IComparable
    {
        #region Members

        /// <summary>
        /// Kept in record order. SerializedData writes the blocks in this order, so a later block
        /// overwrites any earlier bytes it overlaps.
        /// </summary>
        private List<_CollectorGPRSDataBlock> m_dataBlocks = new List<_CollectorGPRSDataBlock>();

        /// <summary>
        /// Set only by LoadFrom(string), before the file is opened, so it holds the path even when
        /// the load fails.
        /// </summary>
        private string m_filename;

        private _GuardusId m_guardusId;

        #endregion

        #region Properties

        public string FileName
        {
            get
            {
                return this.m_filename;
            }
        }

        public _GuardusId GuardusId
        {
            get
            {
                return this.m_guardusId;
            }

            set
            {
                this.m_guardusId = value;
            }
        }

        public List<_CollectorGPRSDataBlock> DataBlocks
        {
            get
            {
                return this.m_dataBlocks;
            }

            set
            {
                this.m_dataBlocks = value;
            }
        }

        public int DataLength
        {
            get
            {
                // Takes the last block's end as the image length: a last block at 0x100 with 32
                // bytes gives 256 + 32 = 288. An empty list gives index -1 and throws
                // ArgumentOutOfRangeException.
                return (int)(this.m_dataBlocks[this.m_dataBlocks.Count - 1].DataBlockAddress
                             + this.m_dataBlocks[this.m_dataBlocks.Count - 1].DataBuffer.Length);
            }
        }

        public CDataFooter DataFooter
        {
            get
            {
                // No footer is stored: the getter returns null and the setter discards the value.
                return null;
            }

            set
            {
            }
        }

        #endregion

        #region Methods

        #region Virtual Methods

        public virtual bool LoadFrom(string pathFileName)
        {
            bool retVal = true;
            this.m_filename = pathFileName;

            FileStream eventFile = null;
            try
            {
                eventFile = new FileStream(pathFileName, FileMode.Open, FileAccess.Read);

                // Forward to the LoadFrom(Stream) function
                retVal = this.LoadFrom(eventFile);
            }
            catch (Exception)
            {
                retVal = false;
            }

            if (eventFile != null)
            {
                eventFile.Close();
            }

            return retVal;
        }

        public virtual bool LoadFrom(Stream stream)
        {
            bool retVal = true;

            try
            {
                CG1Buffer dataBuffer = new CG1Buffer(stream);
                this.GetFromBuffer(dataBuffer);
            }
            catch (Exception)
            {
                // A failure partway leaves the object partly updated, because the identifier and
                // any blocks read before the error stay in place.
                retVal = false;
            }

            return retVal;
        }

        public virtual bool SaveTo(Stream stream)
        {
            bool retVal = true;

            try
            {
                CG1Buffer dataBuffer = new CG1Buffer(stream);
                this.AddToBuffer(dataBuffer);
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        public virtual bool SaveTo(string pathFileName)
        {
            bool retVal = true;
            try
            {
                // The file is truncated on open, so saving to an existing file replaces its
                // contents. LoadFrom reads from the start of the file.
                FileStream file = new FileStream(pathFileName, FileMode.Create, FileAccess.ReadWrite);

                // Forward to the SaveTo(Stream) function
                retVal = this.SaveTo(file);
                file.Close();
            }
            catch (Exception)
            {
                retVal = false;
            }

            return retVal;
        }

        #endregion

        /// <summary>
        /// Writes the layout GetFromBuffer reads, in the same order: identifier, block count as a
        /// 32-bit value, then each block. Changing one side without the other breaks loading.
        /// </summary>
        public void AddToBuffer(IDataBuffer dataBuffer)
        {
            // Add the identifier
            this.m_guardusId.AddToBuffer(dataBuffer);

            // Add the length of the collection of _CollectorGPRSDataBlocks
            dataBuffer.AddData((uint)this.m_dataBlocks.Count);

            // Add all of the _CollerctorGPRSDataBlocks
            for (int m = 0; m < this.m_dataBlocks.Count; m++)
            {
                this.m_dataBlocks[m].AddToBuffer(dataBuffer);
            }
        }

        public void GetFromBuffer(IDataBuffer dataBuffer)
        {
            // Get the Guandus ID
            this.m_guardusId.GetFromBuffer(dataBuffer);

            // Retrieve the number of _CollectorGPRSDataBlocks
            int nNumDataBlocks = (int)dataBuffer.GetNextDWord();

            // Clearing only after the count is read makes a load replace the blocks rather than
            // add to them.
            this.m_dataBlocks.Clear();
            // A stored count of 2^31 or more becomes negative in the int cast, so the loop reads
            // no blocks.
            for (int i = 0; i < nNumDataBlocks; i++)
            {
                this.m_dataBlocks.Add(new _CollectorGPRSDataBlock(dataBuffer));
            }
        }

        public int CompareTo(object obj)
        {
            // Orders by hash codes, so objects with equal hash codes compare as 0. A null argument
            // throws NullReferenceException.
            return this.GetHashCode().CompareTo(obj.GetHashCode());
        }

        public MemoryStream SerializedData()
        {
            MemoryStream stream;
            try
            {
                // DataLength only sets the initial capacity, and the stream grows if blocks reach
                // further. With no blocks it throws, and the method returns null.
                stream = new MemoryStream(this.DataLength);
                int size = this.DataBlocks.Count;
                for (int i = 0; i < size; i++)
                {
                    if (this.DataBlocks[i].DataBlockAddress == 0xFFFFFFFF)
                    {
                        stream.Seek(0, SeekOrigin.End);
                    }
                    else
                    {
                        // Writing past the current end zero-fills the gap. Blocks {0, 4 bytes},
                        // {0xFFFFFFFF, 2 bytes}, {10, 3 bytes} fill bytes 0–3, append 4–5, leave
                        // 6–9 zero, write 10–12 and give length 13.
                        stream.Position = this.DataBlocks[i].DataBlockAddress;
                    }

                    stream.Write(this.DataBlocks[i].DataBuffer, 0, this.DataBlocks[i].DataBuffer.Length);
                }

                // Rewound so callers read the image from its first byte.
                stream.Position = 0;
            }
            catch (Exception)
            {
                stream = null;
            }

            return stream;
        }

        #endregion
    }
}
