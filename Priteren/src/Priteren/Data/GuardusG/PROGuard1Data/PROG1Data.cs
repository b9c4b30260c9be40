/*
 * Defines the contract each PROG1 item implements and a list that stores such items and connects
 * them to CBaseDataPack serialization and CRC. When loading, the list rebuilds itself from
 * StructsCount items read one after another. When writing, it writes its items in list order, and
 * its CRC chains each item's contribution in that same order. Validate copies the item count into
 * StructsCount, which Add, Insert and Remove leave unchanged.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Collections;

namespace Priteren.Data.GuardusG.PROGuard1Data
{
    public interface IPROG1DataGenericItem
    {
        /// <summary>
        /// The list calls this on a freshly emptied item when loading and on each stored item when
        /// writing. It returns false on failure.
        /// </summary>
        bool SerializeData(Stream dataStream, bool isLoading);

        /// <summary>
        /// Calculates CRC contribution for one entry.
        /// </summary>
        /// <param name="accumulated">Accumulated CRC to date</param>
        /// <returns>CRC to pass to next</returns>
        UInt16 CalculateDataCRC(UInt16 accumulated);

        /// <summary>
        /// Recovers the values to put the structure as empty value.
        /// </summary>
        void Empty();

        void Validate();

        bool Compare(uint key);
    }

    public class CPROG1DataGenericList<T> : CBaseDataPack, IList<T>
        where T : IPROG1DataGenericItem, new()
    {
        /// <summary>
        /// Items are kept in list order, and that order is both the serialization order and the CRC
        /// order.
        /// </summary>
        protected List<T> m_mainList;

        public CPROG1DataGenericList(
            STRUCTS_ID id)
            : base(id)
        {
            m_mainList = new List<T>();
        }

        public CPROG1DataGenericList()
            : this(STRUCTS_ID.Unknown)
        {
        }

        /// <summary>
        /// Loading clears the list, then for each of StructsCount items creates one, empties it and
        /// reads it. An item that fails to read is dropped and ends the loop, leaving the items
        /// read so far in the list. Writing stops at the first item that fails. Exceptions return
        /// false.
        /// </summary>
        protected override bool SerializeData(Stream dataStream, bool isLoading)
        {
            bool success;
            try
            {
                if (isLoading)
                {
                    Clear();
                    success = true;
                    for (int index = 0; index < StructsCount && success; index++)
                    {
                        T item = new T();
                        item.Empty();
                        if (item.SerializeData(dataStream, isLoading))
                            Add(item);
                        else
                            success = false;
                    }
                }
                else
                {
                    success = true;
                    for (int index = 0; index < Count && success; index++)
                        success = this[index].SerializeData(dataStream, isLoading);
                }
            }
            catch (Exception)
            {
                success = false;
            }
            return success;
        }

        public override void Validate()
        {
            // Syncs StructsCount with the current Count before validating each item and then the
            // base.
            this.StructsCount = (UInt16)this.Count;
            for (int i = 0; i < this.Count; i++)
                this.m_mainList[i].Validate();
            base.Validate();
        }

        /// <summary>
        /// Realiza uma comparacao de returna a posic�o do item
        /// </summary>
        public int Lookup(UInt32 value)
        {
            // Returns the index of the first item whose Compare matches, or -1 if none does. An
            // exception thrown by an item's Compare is not caught.
            for (int i = 0; i < m_mainList.Count; i++)
            {
                if (m_mainList[i].Compare(value) == true)
                    return i;
            }
            return -1;
        }

        protected override UInt16 CalculateDataCRC(UInt16 accumulated)
        {
            UInt16 resultCRC = accumulated;
            try
            {
                for (int i = 0; i < Count; i++)
                    resultCRC = this[i].CalculateDataCRC(resultCRC);
            }
            catch (Exception)
            {
                // Any exception discards the partial result and returns accumulated unchanged, the
                // same value an empty list gives.
                resultCRC = accumulated;
            }
            return resultCRC;
        }



        #region IList<T> Members

        public T this[int index]
        {
            get
            {
                return m_mainList[index];
            }
            set
            {
                m_mainList[index] = value;
            }
        }

        public int IndexOf(T item)
        {
            return this.m_mainList.IndexOf(item);
        }

        public void Insert(int index, T item)
        {
            this.m_mainList.Insert(index, item);
        }

        public void RemoveAt(int index)
        {
            this.m_mainList.RemoveAt(index);
        }

        #endregion
        #region ICollection<T> Members
        public int Count
        {
            get { return m_mainList.Count; }
        }

        public bool IsReadOnly
        {
            get { return false; }
        }

        /// <summary>
        /// Changes only the list; StructsCount keeps its old value until Validate runs.
        /// </summary>
        public void Add(T item)
        {
            m_mainList.Add(item);
        }

        public void Clear()
        {
            m_mainList.Clear();
        }

        public bool Contains(T Item)
        {
            return this.m_mainList.Contains(Item);
        }

        public void CopyTo(T[] array, int arrayIndex)
        {
            this.m_mainList.CopyTo(array, arrayIndex);
        }

        public bool Remove(T item)
        {
            return m_mainList.Remove(item);
        }
        #endregion

        #region IEnumerable<T> Members

        public IEnumerator<T> GetEnumerator()
        {
            return m_mainList.GetEnumerator();
        }
        #endregion
        #region IEnumerable Members
        IEnumerator IEnumerable.GetEnumerator()
        {
            return m_mainList.GetEnumerator();
        }
        #endregion
    }
}
