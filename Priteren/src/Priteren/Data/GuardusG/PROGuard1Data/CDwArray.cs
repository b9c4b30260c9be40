/*
 * Keeps an ordered list of unsigned 32-bit values as a data pack, overriding the base class hooks
 * for serialization, CRC and validation. Callers fill the list with Add, and Validate then copies
 * the element count into StructsCount. Loading replaces the list with exactly StructsCount values
 * read from the stream. Saving writes every element in list order. The CRC folds each value's
 * bytes into an accumulated 16-bit checksum.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using Priteren.Common;
using Priteren.Common.CRC;
using System.Runtime.InteropServices;

namespace Priteren.Data.GuardusG.PROGuard1Data
{
    public class CDwArray : CBaseDataPack
    {
        #region Variables

        /// <summary>
        /// Element storage. Its count reaches StructsCount only through Validate, and loading reads
        /// exactly that many values.
        /// </summary>
        private List<uint> m_mainList;

        #endregion

        #region Accessors

        # endregion

        #region Constructos/Distructor

        public CDwArray(STRUCTS_ID id) :
            base(id)
        {
            m_mainList = new List<uint>();
            m_mainList.Clear();
        }

        public CDwArray() :
            this(STRUCTS_ID.DWordArray)
        {
        }

        ~CDwArray()
        {
           
        }
        #endregion

        #region Methods
        public void Add(uint value)
        {
            m_mainList.Add(value);
        }

        public uint GetAt(int index)
        {
            return m_mainList[index];
        }

        public void Remove(uint value)
        {
            // Removes only the first equal value. Nothing changes if no value matches.
            m_mainList.Remove(value);
        }

        public int Count()
        {
            return m_mainList.Count;
        }

        public override void Empty()
        {
            base.Empty();
            m_mainList.RemoveRange(0, m_mainList.Count);
        }

        #endregion

        #region Events
        #endregion

        #region Helper Methods

        protected override bool SerializeData(Stream dataStream, bool isLoading)
        {
            bool retSerialize = true;
            uint tmpDw = 0;
            try
            {
                if (isLoading)
                {
                    m_mainList.RemoveRange(0, m_mainList.Count);
                    // The loop stops at the first failed read, so the count check below then
                    // reports failure and the list keeps the partial data. Example: with
                    // StructsCount 3 and a failed second read, the list holds one value and the
                    // method returns false.
                    for (int i = 0; (i < StructsCount) && retSerialize; i++)
                    {
                        if (CSerialize.Serialize(ref tmpDw, dataStream, isLoading))
                        {
                            m_mainList.Add(tmpDw);
                        }
                        else
                        {
                            retSerialize = false;
                        }
                    }
                    retSerialize = (m_mainList.Count == StructsCount);
                }
                else
                {
                    // Writes stop at the first failed write, and that failure is returned.
                    for (int i = 0; (i < m_mainList.Count) && retSerialize; i++)
                    {
                        tmpDw = m_mainList[i];
                        retSerialize = CSerialize.Serialize(ref tmpDw, dataStream, isLoading);
                    }
                }
            }
            catch (Exception) { retSerialize = false; }

            return retSerialize;
        }

        protected override UInt16 CalculateDataCRC(UInt16 accumulated)
        {
            UInt16 newCrc = accumulated;

            for (int i = 0; i < m_mainList.Count; i++)
            {
                // Each value adds its 4 bytes in BitConverter's machine byte order, so both
                // element order and byte order change the result.
                newCrc = CCRC16.Calc(newCrc, BitConverter.GetBytes(m_mainList[i]), Marshal.SizeOf(m_mainList[i].GetType()));
            }
            return newCrc;
        }


        public override void Validate()
        {
            // The count is cut to 16 bits, so a list of 65536 elements would record 0.
            StructsCount = (UInt16)m_mainList.Count;
            base.Validate();
        }
        #endregion
    }
}
