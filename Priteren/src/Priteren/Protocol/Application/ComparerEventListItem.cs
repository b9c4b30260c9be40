/*
 * Compares two events by application, transaction and event code and by item count, returning 0
 * when they match and -1 otherwise; it never returns a positive value. Null arguments are not
 * checked and throw on the first property access.
 */
using System;
using System.Collections.Generic;

using Priteren.Common;

 
namespace Priteren.Protocol.Application
{ 
    /// <summary>
    /// Metodo Comparador de eventos
    /// </summary>
    public class ComparerEventListItem : IComparer<CEventsProtocolParam<IDataBufferItem>>
    {
        public int Compare(CEventsProtocolParam<IDataBufferItem> a, CEventsProtocolParam<IDataBufferItem> b)
        {
            int res = 0;

            if (a.ApplicationCode != b.ApplicationCode)
                res = -1;
            else
                if (a.TransactionCode != b.TransactionCode)
                    res = -1;
                else
                    if (a.EventCode != b.EventCode)
                        res = -1;
                    else
                        if (a.Count != b.Count)
                            res = -1;
                        else
                            if (a.EventCode == _GUIEvent.TIME)
                            {
                                // For TIME events, each item of a must compare equal to or lower
                                // than b's item at the same index; the first greater one sets -1
                                // and ends the loop. Other event kinds with matching headers
                                // return 0 without looking at items.
                                for (int i = 0; i < a.Count && res == 0; i++)
                                {
                                    res = (a.Items[i].CompareTo(b.Items[i]) <= 0) ? 0 : -1;
                                }

                                // Even when all items pass, a later timestamp on a than on b turns
                                // the result into -1.
                                if (res == 0)
                                    if (a.DateTime > b.DateTime)
                                        res = -1;
                            }

            return res;
        }
    }
}
