/*
 * Holds one application event (application code, transaction code, GUI event code, a timestamp and
 * a list of buffer items) and compares events for equality. CompareTo(Object) checks the header
 * fields and item count first, then hands the item lists to the list overload, which walks them
 * pairwise by index. Only TIME events pass the list result through unchanged, so a positive value
 * can come back only for them.
 */
using System;
using System.Collections.Generic;

using Priteren.Common;
using Priteren.Common.Constants;
 
namespace Priteren.Protocol.Application
{ 
    /// <summary>
    /// Definição das classes de eventos que podem ser enviadas para o app
    /// </summary>
    public class CEventsProtocolParam<ItemType> : IComparable 
        where ItemType : IDataBufferItem
    {
        /// <summary>
        /// Quantidade de campos do evento
        /// </summary>
        public Byte Count
        {
            get
            {
                // The list size is narrowed to Byte, so a list of 256 items reports 0 and one of
                // 300 reports 44; every loop over items in this class runs up to this value, not
                // the real list length.
                return (Byte)Items.Count;
            }
        }

        /// <summary>
        /// Codigo da aplicação
        /// </summary>
        private _ApplicationCode m_applicationCode;
        public _ApplicationCode ApplicationCode
        {
            get
            {
                return m_applicationCode;
            }
            set
            {
                m_applicationCode = value;
            }
        }

        /// <summary>
        /// Codigo da Transacao
        /// </summary>
        private UInt16 m_transactionCode;
        public UInt16 TransactionCode
        {
            get
            {
                return m_transactionCode;
            }
            set
            {
                m_transactionCode = value;
            }
        }
        
        /// <summary>
        /// Codigo do evento
        /// </summary>       
        private _GUIEvent m_eventCode;
        public _GUIEvent EventCode
        {
            get
            {
                return m_eventCode;
            }
            set
            {
                m_eventCode = value;
            }
        }

        /// <summary>
        /// Itens do evento (pode ser vazio)
        /// </summary>
        private List<ItemType> m_items = new List<ItemType>();
        /// <summary>
        /// The setter replaces the list as a whole; a null assigned here makes Count throw, which
        /// ToString turns into the exception message and CompareTo into -1.
        /// </summary>
        public List<ItemType> Items
        {
            get
            {
                return m_items;
            }
            set
            {
                m_items = value;
            }
        }

        /// <summary>
        /// Data e Hora do Evento
        /// </summary>
        private DateTime m_dateTime = DateTime.Now;
        /// <summary>
        /// Defaults to the local clock time when the object is built; ComparerEventListItem is the
        /// only reader, and only for TIME events.
        /// </summary>
        public DateTime DateTime
        {
            get
            {
                return m_dateTime;
            }
            set
            {
                m_dateTime = value;
            }
        }

        /// <summary>
        /// Retorna o nome do evento e os itens
        /// </summary>
        public override String ToString()
        {
            String ret = "";

            try
            {
                ret = "ApplicationCode: " + ApplicationCode.ToString() +
                          " EventCode: " + EventCode.ToString() +
                          " TransactionCode: " + TransactionCode.ToString(); 

                for (int i = 0; i < Count; i++)
                {
                    ret += String.Format("\r\n\tItem[{0}]: {1}",
                                         i.ToString("decimalPart"),
                                         Items[i].ToString());
                }

            }
            catch (Exception ex)
            {
                // Any failure while formatting, such as a null item, yields only the exception
                // message instead of partial text.
                ret = ex.Message;
            }

            return ret;
        }

        /// <summary>
        /// Compara as duas listas
        /// </summary>
        /// <param name="itensList"></param>
        public int CompareTo(List<ItemType> itensList)
        {
            // The result counts items of this event that compare greater than the item at the same
            // index in itensList; the first item that compares lower sets -1, and the res >= 0
            // condition then ends the loop. Example: item results 1, 0, 1 give 2; results 1, -1, 1
            // give -1 after the second item. Results other than -1 and 1 leave res unchanged.
            int res = 0;

            try
            {
                for (int i = 0; i < Count && res >= 0; i++)
                {
                    ItemType itemOri = Items[i];

                    switch (itemOri.CompareTo(itensList[i]))
                    {
                        case -1:
                            res = -1;
                            break;

                        case 1:
                            res++;
                            break;
                    }
                }
            }
            catch (Exception)
            {
                // An itensList that is null or shorter than Count, or a null item here, throws
                // inside the loop and is reported as -1.
                res = -1;
            }

            return res;
        }

        /// <summary>
        /// Compara os eventos
        /// </summary>
        /// <param name="value"></param>
        public int CompareTo(Object value)
        {
            // Returns -1 for any difference in type, application code, transaction code, event
            // code or item count, and 0 for a non-TIME event only when no item compares greater or
            // lower.
            int res = 0;

            CEventsProtocolParam<ItemType> op = value as CEventsProtocolParam<ItemType>;

            try
            {
                // A null value or an event with another item type fails this test, so op is never
                // dereferenced while null.
                if (!(value is CEventsProtocolParam<ItemType>))
                {
                    res = -1;
                }
                else
                    if (ApplicationCode != op.ApplicationCode)
                        res = -1;
                    else
                        if (TransactionCode != op.TransactionCode)
                            res = -1;
                        else
                            if (EventCode != op.EventCode)
                                res = -1;
                            else
                                if (Count != op.Count)
                                    res = -1;
                                else
                                    if (EventCode == _GUIEvent.TIME)
                                    {
                                        // For TIME events the count from the list overload is
                                        // returned as is, so a positive result means that many
                                        // items here compare greater than those of op.
                                        res = CompareTo(op.m_items);
                                    }
                                    else
                                        res = (CompareTo(op.m_items) == 0) ? 0 : -1;
            }
            catch (Exception)
            {
                res = -1;
            }

            return res;
        }      
    }
}
