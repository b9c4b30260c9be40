/*
 * Implements the events protocol on top of CBaseProtocol, in both directions. Incoming
 * InterfaceUpdate frames are parsed record by record in ProcessInterfaceUpdate. Each record's
 * event code picks a Process* method, which reads one payload item from the buffer and hands it to
 * the matching IEventListener callback; the first non-OK status ends the frame and becomes the
 * reply. Outgoing events are queued by AddToSend into m_eventsList, which a background thread
 * started by StartSend shares under a lock; that thread pulls them through GetNextEvent, frames
 * them in Send and retries failures. A StartSend command from the peer starts the same sender
 * after replying, and the obsolete delegate properties feed single callbacks into the listener
 * interface through the nested CEventListner wrapper.
 */
using Priteren.Common;
using Priteren.Common.Constants;
using Priteren.Common.Structs;
using System;
using System.Collections.Generic;
using System.Threading;

namespace Priteren.Protocol.Application
{
    public class CEventsProtocol : CBaseProtocol
    {
        #region Event Listner
        /// <summary>
        /// Adapter that lets the obsolete per-event delegate properties stand in for an
        /// IEventListener. Each interface method calls the delegate of the same name and drops the
        /// sender argument, while the two connection callbacks go to the listener that was wrapped.
        /// If an event's delegate was never set, its interface method throws
        /// NullReferenceException. The calling Process* method either turns that into errUnknown or
        /// lets it escape, depending on whether it has a try block.
        /// </summary>
        [Obsolete]
        internal class CEventListner : IEventListener
        {
            /// <summary>
            /// The listener that was current when this wrapper was created. It may be null, and
            /// then connection-lost and disconnect notices are dropped.
            /// </summary>
            private CBaseProtocol.IEventListener m_baseListener;

            /// <summary>
            /// These fields are set through the outer class's obsolete properties, and each stays
            /// null until its property is assigned.
            /// </summary>
            [Obsolete]
            public OnInterfaceStatusDelegate OnInterfaceStatus;
            [Obsolete]
            public OnDownloadStatusDelegate OnDownloadStatus;
            [Obsolete]
            public OnDownloadHistoryUpdateDelegate OnDownloadHistoryUpdate;
            [Obsolete]
            public OnSendStatisticsDelegate OnSendStatistics;
            [Obsolete]
            public OnSendIdentifierDelegate OnSendIdentifier;
            [Obsolete]
            public OnSendDownloadTransactionDelegate OnSendDownloadTransaction;
            [Obsolete]
            public OnGuardusToolsStatusInfoDelegate OnGuardusToolsStatusInfo;
            [Obsolete]
            public OnGuardusToolsClockAjustDelegate OnGuardusToolsClockAjust;
            [Obsolete]
            public OnGuardusToolsBatteryTestDelegate OnGuardusToolsBatteryTest;
            [Obsolete]
            public OnSendGuardusIdDelegate OnSendGuardusId;
            [Obsolete]
            public OnGuardusToolsTransactionDelegate OnGuardusToolsTransaction;

            public CEventListner(CBaseProtocol.IEventListener baseListener)
            {
                m_baseListener = baseListener;
            }
            #region IEventListener Members
            /// <summary>
            /// Each explicit implementation below passes param through unchanged and returns the
            /// delegate's status, which the outer class puts in its reply.
            /// </summary>
            _EventsProtocolStatus IEventListener.OnInterfaceStatus(object sender, CEventsProtocolParam<_DownloadInterfaceInfo> param)
            {
                return OnInterfaceStatus(param);
            }

            _EventsProtocolStatus IEventListener.OnDownloadStatus(object sender, CEventsProtocolParam<_ProcessCommunicationInfo> param)
            {
                return OnDownloadStatus(param);
            }

            _EventsProtocolStatus IEventListener.OnDownloadHistoryUpdate(object sender, CEventsProtocolParam<_DownloadHistoryInfo> param)
            {
                return OnDownloadHistoryUpdate(param);
            }

            _EventsProtocolStatus IEventListener.OnSendStatistics(object sender, CEventsProtocolParam<CDownloadStatistics> param)
            {
                return OnSendStatistics(param);
            }

            _EventsProtocolStatus IEventListener.OnSendIdentifier(object sender, CEventsProtocolParam<_EventIdentifierRead> param)
            {
                return OnSendIdentifier(param);
            }

            _EventsProtocolStatus IEventListener.OnSendDownloadTransaction(object sender, CEventsProtocolParam<_DownloadTransaction> param)
            {
                return OnSendDownloadTransaction(param);
            }

            _EventsProtocolStatus IEventListener.OnGuardusToolsStatusInfo(object sender, CEventsProtocolParam<_GuardusToolsStatusInfo> param)
            {
                return OnGuardusToolsStatusInfo(param);
            }

            _EventsProtocolStatus IEventListener.OnGuardusToolsClockAjust(object sender, CEventsProtocolParam<_GuardusToolsClockAjustReport> param)
            {
                return OnGuardusToolsClockAjust(param);
            }

            _EventsProtocolStatus IEventListener.OnGuardusToolsBatteryTest(object sender, CEventsProtocolParam<CBatteryInfo> param)
            {
                return OnGuardusToolsBatteryTest(param);
            }

            _EventsProtocolStatus IEventListener.OnSendGuardusId(object sender, CEventsProtocolParam<_GuardusId> param)
            {
                return OnSendGuardusId(param);
            }

            _EventsProtocolStatus IEventListener.OnGuardusToolsTransaction(object sender, CEventsProtocolParam<_GuardusToolsTransactionInfo> param)
            {
                return OnGuardusToolsTransaction(param);
            }

            /// <summary>
            /// The connection callbacks are the only members passed on to the wrapped listener;
            /// once a listener is wrapped, its event methods are no longer called.
            /// </summary>
            void CBaseProtocol.IEventListener.ConnectionLosted(object sender)
            {
                if (m_baseListener != null)
                    m_baseListener.ConnectionLosted(sender);
            }

            void CBaseProtocol.IEventListener.Disconnected(object sender)
            {
                if (m_baseListener != null)
                    m_baseListener.Disconnected(sender);
            }
            #endregion
        }
        #endregion

        /// <summary>
        /// Callbacks for the eleven event types that ProcessInterfaceUpdate can decode. Each one
        /// receives this protocol as sender and a param holding one decoded item plus the record's
        /// application, transaction and event codes. Returning anything other than OK stops the
        /// rest of the frame, and that value is sent back as the response status.
        /// </summary>
        public interface IEventListener : CBaseProtocol.IEventListener
        {
            _EventsProtocolStatus OnInterfaceStatus(object sender, CEventsProtocolParam<_DownloadInterfaceInfo> param);
            _EventsProtocolStatus OnDownloadStatus(object sender, CEventsProtocolParam<_ProcessCommunicationInfo> param);
            _EventsProtocolStatus OnDownloadHistoryUpdate(object sender, CEventsProtocolParam<_DownloadHistoryInfo> param);
            _EventsProtocolStatus OnSendStatistics(object sender, CEventsProtocolParam<CDownloadStatistics> param);
            _EventsProtocolStatus OnSendIdentifier(object sender, CEventsProtocolParam<_EventIdentifierRead> param);
            _EventsProtocolStatus OnSendDownloadTransaction(object sender, CEventsProtocolParam<_DownloadTransaction> param);
            _EventsProtocolStatus OnGuardusToolsStatusInfo(object sender, CEventsProtocolParam<_GuardusToolsStatusInfo> param);
            _EventsProtocolStatus OnGuardusToolsClockAjust(object sender, CEventsProtocolParam<_GuardusToolsClockAjustReport> param);
            _EventsProtocolStatus OnGuardusToolsBatteryTest(object sender, CEventsProtocolParam<CBatteryInfo> param);
            _EventsProtocolStatus OnSendGuardusId(object sender, CEventsProtocolParam<_GuardusId> param);
            _EventsProtocolStatus OnGuardusToolsTransaction(object sender, CEventsProtocolParam<_GuardusToolsTransactionInfo> param);
        }

        /// <summary>
        /// The constructor writes this value to ProtocolVersion.
        /// </summary>
        private const byte _EVENTS_PROTOCOL_VERSION = 1;
        /// <summary>
        /// Loop flag for EventsSender. StartSend sets it; StopSend, a failed send with the
        /// connection closed, or ConnectionLosted clear it. Both the calling thread and the sender
        /// thread read and write it.
        /// </summary>
        private bool m_sendEvents;
        /// <summary>
        /// Outgoing queue, oldest first. AddToSend appends to it and GetNextEvent removes from the
        /// front, each while holding the lock on the list itself.
        /// </summary>
        private List<CEventsProtocolParam<IDataBufferItem>> m_eventsList;
        /// <summary>
        /// Only StartSend assigns this field, and StopSend depends on it having been set.
        /// </summary>
        private Thread m_eventsSender;
        /// <summary>
        /// Stamped on events queued through the two-argument AddToSend; it stays None until set.
        /// </summary>
        private _ApplicationCode m_applicationCode;
        private ComparerEventListItem m_ComparerEventListItem = new ComparerEventListItem();

        /// <summary>
        /// Single-callback signatures that match the IEventListener methods without the sender
        /// argument.
        /// </summary>
        [Obsolete]
        public delegate _EventsProtocolStatus OnInterfaceStatusDelegate(CEventsProtocolParam<_DownloadInterfaceInfo> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnDownloadStatusDelegate(CEventsProtocolParam<_ProcessCommunicationInfo> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnDownloadHistoryUpdateDelegate(CEventsProtocolParam<_DownloadHistoryInfo> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnSendStatisticsDelegate(CEventsProtocolParam<CDownloadStatistics> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnSendIdentifierDelegate(CEventsProtocolParam<_EventIdentifierRead> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnSendDownloadTransactionDelegate(CEventsProtocolParam<_DownloadTransaction> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnGuardusToolsStatusInfoDelegate(CEventsProtocolParam<_GuardusToolsStatusInfo> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnGuardusToolsClockAjustDelegate(CEventsProtocolParam<_GuardusToolsClockAjustReport> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnGuardusToolsBatteryTestDelegate(CEventsProtocolParam<CBatteryInfo> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnSendGuardusIdDelegate(CEventsProtocolParam<_GuardusId> param);
        [Obsolete]
        public delegate _EventsProtocolStatus OnGuardusToolsTransactionDelegate(CEventsProtocolParam<_GuardusToolsTransactionInfo> param);

        /// <summary>
        /// Write-only. If the current listener is null or is not a CEventListner, it is replaced by
        /// a new wrapper that keeps the old listener only for connection callbacks. Later setters
        /// reuse that wrapper, so assigning several delegates fills in one shared wrapper. For
        /// example, with a user listener L already set, assigning this property means L stops
        /// receiving event callbacks but still gets ConnectionLosted and Disconnected.
        /// </summary>
        [Obsolete]
        public OnInterfaceStatusDelegate OnInterfaceStatus
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnInterfaceStatus = value;
            }
        }

        /// <summary>
        /// Uses the same wrapping rule as OnInterfaceStatus, so whichever delegate property is
        /// assigned first creates the shared wrapper.
        /// </summary>
        [Obsolete]
        public OnDownloadStatusDelegate OnDownloadStatus
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnDownloadStatus = value;
            }
        }

        [Obsolete]
        public OnDownloadHistoryUpdateDelegate OnDownloadHistoryUpdate
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnDownloadHistoryUpdate = value;
            }
        }

        [Obsolete]
        public OnSendStatisticsDelegate OnSendStatistics
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnSendStatistics = value;
            }
        }

        [Obsolete]
        public OnSendIdentifierDelegate OnSendIdentifier
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnSendIdentifier = value;
            }
        }

        [Obsolete]
        public OnSendDownloadTransactionDelegate OnSendDownloadTransaction
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnSendDownloadTransaction = value;
            }
        }

        [Obsolete]
        public OnGuardusToolsStatusInfoDelegate OnGuardusToolsStatusInfo
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnGuardusToolsStatusInfo = value;
            }
        }

        [Obsolete]
        public OnGuardusToolsClockAjustDelegate OnGuardusToolsClockAjust
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnGuardusToolsClockAjust = value;
            }
        }

        [Obsolete]
        public OnGuardusToolsBatteryTestDelegate OnGuardusToolsBatteryTest
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnGuardusToolsBatteryTest = value;
            }
        }

        [Obsolete]
        public OnSendGuardusIdDelegate OnSendGuardusId
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnSendGuardusId = value;
            }
        }

        [Obsolete]
        public OnGuardusToolsTransactionDelegate OnGuardusToolsTransaction
        {
            set
            {
                if (m_eventListener == null || !(m_eventListener is CEventListner))
                    m_eventListener = new CEventListner(m_eventListener);

                ((CEventListner)m_eventListener).OnGuardusToolsTransaction = value;
            }
        }

        public _ApplicationCode ApplicationCode
        {
            get { return m_applicationCode; }
            set { m_applicationCode = value; }
        }

        /// <summary>
        /// Hides the base ushort command behind the events enum. The getter casts whatever command
        /// was received, so a value outside the enum comes back as an unnamed number and falls to
        /// the default branch of ProcessCommand.
        /// </summary>
        public new _EventsProtocolCmd Command
        {
            get { return (_EventsProtocolCmd)base.Command; }
            set { base.Command = (ushort)value; }
        }

        /// <summary>
        /// Typed view of the base listener. The getter uses a direct cast, so it throws
        /// InvalidCastException if the stored listener implements only
        /// CBaseProtocol.IEventListener. A CEventListner wrapper passes the cast because it
        /// implements this interface.
        /// </summary>
        public new IEventListener EventListener
        {
            get { return (IEventListener)base.EventListener; }
            set { base.EventListener = value; }
        }

        /// <summary>
        /// Marks the base as the Event protocol at the version in _EVENTS_PROTOCOL_VERSION and
        /// starts with an empty queue; the sender thread is not started here.
        /// </summary>
        public CEventsProtocol(IEventListener eventListener)
            : base(eventListener)
        {
            ProtocolType = _ProtocolType.Event;
            ProtocolVersion = _EVENTS_PROTOCOL_VERSION;
            m_eventsList = new List<CEventsProtocolParam<IDataBufferItem>>();
            m_applicationCode = _ApplicationCode.None;
        }

        /// <summary>
        /// Builds an instance with no listener, so incoming events answer errInvalidHandle until a
        /// listener is set.
        /// </summary>
        public CEventsProtocol()
            : this(null)
        { }

        /// <summary>
        /// Casts the enum to the base's ushort command code and returns the base request's result.
        /// </summary>
        public bool SendRequest(_EventsProtocolCmd command)
        {
            return base.SendRequest((ushort)command);
        }

        /// <summary>
        /// Clears the buffer and stores a response status, narrowed to a byte for the base class.
        /// </summary>
        public new void Empty(_EventsProtocolStatus responseStatus)
        {
            base.Empty((byte)responseStatus);
        }

        public new _EventsProtocolStatus GetResponseStatus()
        {
            return (_EventsProtocolStatus)base.GetResponseStatus();
        }

        /// <summary>
        /// Dispatches on the received command. Any exception thrown while handling it makes this
        /// method return false, including exceptions from the Process* methods that have no try
        /// block and from listener callbacks. In that case ProcessInterfaceUpdate has not reached
        /// SendResponse, so no reply is sent.
        /// </summary>
        public override bool ProcessCommand()
        {
            bool ret = true;

            try
            {
                switch (Command)
                {
                    case _EventsProtocolCmd.StartSend:
                        ProcessStartSender();
                        break;
                    case _EventsProtocolCmd.InterfaceUpdate:
                        ProcessInterfaceUpdate();
                        break;
                    default:
                        base.ProcessCommand();
                        break;  
                }
            }
            catch
            {
                ret = false;
            }
            return ret;
        }

        /// <summary>
        /// Frame layout read here: one count byte, then for each record a length word, an
        /// application code byte, a transaction code word, an event code byte and the item payload.
        /// Records are handled in order, and the loop stops at the first non-OK status, leaving
        /// later records unread. For example, with a count of 3 where the second record's listener
        /// returns errUnknown, records 1 and 2 are handled, record 3 is skipped and the reply is
        /// errUnknown. A count of 0 replies OK without calling the listener.
        /// </summary>
        private void ProcessInterfaceUpdate()
        {
            byte eventCount = GetNextByte();

            _EventsProtocolStatus ret = _EventsProtocolStatus.OK;

            for (int i = 0; i < eventCount && (ushort)ret == (ushort)_EventsProtocolStatus.OK; i++)
            {
                // Discards the record length that Send patches in. The payload is parsed by its
                // item type instead, so each item's GetFromBuffer must consume exactly its own
                // bytes, or the next record header is misread.
                GetNextWord();

                _ApplicationCode applicationCode = (_ApplicationCode)GetNextByte();
                ushort transactionCode = GetNextWord();
                _GUIEvent eventCode = (_GUIEvent)GetNextByte();

                switch (eventCode)
                {
                    case _GUIEvent.ProcessCommunication:
                        ret = ProcessDownloadStatus(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.DownloadInterface:
                        ret = ProcessInterfaceStatus(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.DownloadHistory:
                        ret = ProcessDownloadHistoryUpdate(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.Statistics:
                        ret = ProcessSendStatistics(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.IdentifierRead:
                        ret = ProcessSendIdentifier(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.DownloadTransaction:
                        ret = ProcessSendDownloadTransaction(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.GuardusToolsStatus:
                        ret = ProcessSendGuardusToolsStatusInfo(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.ClockAjust:
                        ret = ProcessSendGuardusToolsClockAjustReport(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.BatteryLevel:
                        ret = ProcessSendGuardusToolsBatteryTestReport(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.GuardusId:
                        ret = ProcessSendGuardusId(applicationCode, transactionCode, eventCode);
                        break;
                    case _GUIEvent.GuardusToolsTransactionInfo:
                        ret = ProcessGuardusToolsTransaction(applicationCode, transactionCode, eventCode);
                        break;
                    // An unknown event code ends the frame with errInvalidEventCode. Its payload
                    // is not skipped, but the loop stops here, so that payload is never parsed.
                    default:
                        ret = ProcessInvalidEventCode();
                        break;
                }
            }

            // The reply goes out only after the loop, so the peer waits until every handled
            // listener callback has returned.
            Empty(ret);
            SendResponse();
        }

        /// <summary>
        /// Builds a one-item param from the record header, reads the payload from this protocol's
        /// buffer and returns the listener's status. With no listener it returns errInvalidHandle
        /// without reading the payload. There is no try block here, so a parse or callback
        /// exception escapes ProcessInterfaceUpdate and makes ProcessCommand return false.
        /// </summary>
        private _EventsProtocolStatus ProcessDownloadStatus(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            if (EventListener != null)
            {
                CEventsProtocolParam<_ProcessCommunicationInfo> param = new CEventsProtocolParam<_ProcessCommunicationInfo>()
                {
                    ApplicationCode = applicationCode,
                    EventCode = eventCode,
                    TransactionCode = transactionCode
                };

                _ProcessCommunicationInfo item = new _ProcessCommunicationInfo();
                item.GetFromBuffer(this);
                param.Items.Add(item);

                status = EventListener.OnDownloadStatus(this, param);
            }
            else
                status = _EventsProtocolStatus.errInvalidHandle;

            return status;
        }

        /// <summary>
        /// Follows the same pattern as ProcessDownloadStatus for interface info, also without
        /// exception handling.
        /// </summary>
        private _EventsProtocolStatus ProcessInterfaceStatus(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            if (EventListener != null)
            {
                CEventsProtocolParam<_DownloadInterfaceInfo> param = new CEventsProtocolParam<_DownloadInterfaceInfo>()
                {
                    ApplicationCode = applicationCode,
                    EventCode = eventCode,
                    TransactionCode = transactionCode
                };

                _DownloadInterfaceInfo item = new _DownloadInterfaceInfo();
                item.GetFromBuffer(this);
                param.Items.Add(item);

                status = EventListener.OnInterfaceStatus(this, param);
            }
            else
                status = _EventsProtocolStatus.errInvalidHandle;

            return status;
        }

        /// <summary>
        /// Follows the same pattern for a download history item; any exception propagates to
        /// ProcessCommand.
        /// </summary>
        private _EventsProtocolStatus ProcessDownloadHistoryUpdate(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            if (EventListener != null)
            {
                CEventsProtocolParam<_DownloadHistoryInfo> param = new CEventsProtocolParam<_DownloadHistoryInfo>()
                {
                    ApplicationCode = applicationCode,
                    EventCode = eventCode,
                    TransactionCode = transactionCode
                };

                _DownloadHistoryInfo item = new _DownloadHistoryInfo();
                item.GetFromBuffer(this);
                param.Items.Add(item);

                status = EventListener.OnDownloadHistoryUpdate(this, param);
            }
            else
                status = _EventsProtocolStatus.errInvalidHandle;

            return status;
        }

        /// <summary>
        /// Follows the same pattern for a statistics item; any exception propagates to
        /// ProcessCommand.
        /// </summary>
        private _EventsProtocolStatus ProcessSendStatistics(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            if (EventListener != null)
            {
                CEventsProtocolParam<CDownloadStatistics> param = new CEventsProtocolParam<CDownloadStatistics>()
                {
                    ApplicationCode = applicationCode,
                    EventCode = eventCode,
                    TransactionCode = transactionCode
                };

                CDownloadStatistics item = new CDownloadStatistics();
                item.GetFromBuffer(this);
                param.Items.Add(item);

                status = EventListener.OnSendStatistics(this, param);
            }
            else
                status = _EventsProtocolStatus.errInvalidHandle;

            return status;
        }

        /// <summary>
        /// Follows the same pattern for an identifier read; any exception propagates to
        /// ProcessCommand.
        /// </summary>
        private _EventsProtocolStatus ProcessSendIdentifier(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            if (EventListener != null)
            {
                CEventsProtocolParam<_EventIdentifierRead> param = new CEventsProtocolParam<_EventIdentifierRead>()
                {
                    ApplicationCode = applicationCode,
                    EventCode = eventCode,
                    TransactionCode = transactionCode
                };

                _EventIdentifierRead item = new _EventIdentifierRead();
                item.GetFromBuffer(this);
                param.Items.Add(item);

                status = EventListener.OnSendIdentifier(this, param);
            }
            else
                status = _EventsProtocolStatus.errInvalidHandle;

            return status;
        }

        /// <summary>
        /// Uses the same build, read and call sequence, but any exception from the payload read or
        /// the callback becomes errUnknown. That status still ends the frame and is sent back in
        /// the reply.
        /// </summary>
        private _EventsProtocolStatus ProcessSendDownloadTransaction(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;
            try
            {
                if (EventListener != null)
                {
                    CEventsProtocolParam<_DownloadTransaction> param = new CEventsProtocolParam<_DownloadTransaction>()
                    {
                        ApplicationCode = applicationCode,
                        EventCode = eventCode,
                        TransactionCode = transactionCode
                    };

                    _DownloadTransaction item = new _DownloadTransaction();
                    item.GetFromBuffer(this);
                    param.Items.Add(item);

                    status = EventListener.OnSendDownloadTransaction(this, param);
                }
                else
                    status = _EventsProtocolStatus.errInvalidHandle;
            }
            catch (Exception)
            {
                status = _EventsProtocolStatus.errUnknown;
            }
            return status;
        }

        /// <summary>
        /// Status info handler; catches exceptions the same way as ProcessSendDownloadTransaction.
        /// </summary>
        private _EventsProtocolStatus ProcessSendGuardusToolsStatusInfo(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            try
            {
                if (EventListener != null)
                {
                    CEventsProtocolParam<_GuardusToolsStatusInfo> param = new CEventsProtocolParam<_GuardusToolsStatusInfo>()
                    {
                        ApplicationCode = applicationCode,
                        EventCode = eventCode,
                        TransactionCode = transactionCode
                    };

                    _GuardusToolsStatusInfo item = new _GuardusToolsStatusInfo();
                    item.GetFromBuffer(this);
                    param.Items.Add(item);

                    status = EventListener.OnGuardusToolsStatusInfo(this, param);
                }
                else
                    status = _EventsProtocolStatus.errInvalidHandle;
            }
            catch (Exception)
            {
                status =  _EventsProtocolStatus.errUnknown;
            }

            return status;
        }

        /// <summary>
        /// Clock adjust report handler; any exception becomes errUnknown and ends the frame.
        /// </summary>
        private _EventsProtocolStatus ProcessSendGuardusToolsClockAjustReport(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            try
            {
                if (EventListener != null)
                {
                    CEventsProtocolParam<_GuardusToolsClockAjustReport> param = new CEventsProtocolParam<_GuardusToolsClockAjustReport>()
                    {
                        ApplicationCode = applicationCode,
                        EventCode = eventCode,
                        TransactionCode = transactionCode
                    };

                    _GuardusToolsClockAjustReport item = new _GuardusToolsClockAjustReport();
                    item.GetFromBuffer(this);
                    param.Items.Add(item);

                    status = EventListener.OnGuardusToolsClockAjust(this, param);
                }
                else
                    status = _EventsProtocolStatus.errInvalidHandle;
            }

            catch (Exception)
            {
                status = _EventsProtocolStatus.errUnknown;
            }

            return status;
        }

        /// <summary>
        /// Battery test handler; any exception becomes errUnknown and ends the frame.
        /// </summary>
        private _EventsProtocolStatus ProcessSendGuardusToolsBatteryTestReport(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            try
            {
                if (EventListener != null)
                {
                    CEventsProtocolParam<CBatteryInfo> param = new CEventsProtocolParam<CBatteryInfo>()
                    {
                        ApplicationCode = applicationCode,
                        EventCode = eventCode,
                        TransactionCode = transactionCode
                    };

                    CBatteryInfo item = new CBatteryInfo();
                    item.GetFromBuffer(this);
                    param.Items.Add(item);

                    status = EventListener.OnGuardusToolsBatteryTest(this, param);
                }
                else
                    status = _EventsProtocolStatus.errInvalidHandle;
            }
            catch (Exception)
            {
                status = _EventsProtocolStatus.errUnknown;
            }
            return status;
        }

        /// <summary>
        /// Handler for the _GuardusId record; any exception becomes errUnknown and ends the frame.
        /// </summary>
        private _EventsProtocolStatus ProcessSendGuardusId(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            try
            {
                if (EventListener != null)
                {
                    CEventsProtocolParam<_GuardusId> param = new CEventsProtocolParam<_GuardusId>()
                    {
                        ApplicationCode = applicationCode,
                        EventCode = eventCode,
                        TransactionCode = transactionCode
                    };

                    _GuardusId item = new _GuardusId();
                    item.GetFromBuffer(this);
                    param.Items.Add(item);

                    status = EventListener.OnSendGuardusId(this, param);
                }
                else
                    status = _EventsProtocolStatus.errInvalidHandle;
            }
            catch (Exception)
            {
                status = _EventsProtocolStatus.errUnknown;
            }
            return status;
        }



        /// <summary>
        /// Transaction info handler; any exception becomes errUnknown and ends the frame.
        /// </summary>
        private _EventsProtocolStatus ProcessGuardusToolsTransaction(_ApplicationCode applicationCode, ushort transactionCode, _GUIEvent eventCode)
        {
            _EventsProtocolStatus status;

            try
            {
                if (EventListener != null)
                {
                    CEventsProtocolParam<_GuardusToolsTransactionInfo> param = new CEventsProtocolParam<_GuardusToolsTransactionInfo>()
                    {
                        ApplicationCode = applicationCode,
                        EventCode = eventCode,
                        TransactionCode = transactionCode
                    };

                    _GuardusToolsTransactionInfo item = new _GuardusToolsTransactionInfo();
                    item.GetFromBuffer(this);
                    param.Items.Add(item);

                    status = EventListener.OnGuardusToolsTransaction(this, param);
                }
                else
                    status = _EventsProtocolStatus.errInvalidHandle;
            }
            catch (Exception)
            {
                status = _EventsProtocolStatus.errUnknown;
            }
            return status;
        }

        /// <summary>
        /// Returned for event codes that have no handler. It is never OK, so it always ends the
        /// frame.
        /// </summary>
        private _EventsProtocolStatus ProcessInvalidEventCode()
        {
            return _EventsProtocolStatus.errInvalidEventCode;
        }

        /// <summary>
        /// Handles the peer's request to start receiving events from this side. It sets the base's
        /// m_stopReceive, replies OK first, waits one second and then starts the sender thread.
        /// This order gets the OK reply out before the sender thread starts framing InterfaceUpdate
        /// requests in the same buffer.
        /// </summary>
        private void ProcessStartSender()
        {
            m_stopReceive = true;
            Empty(_EventsProtocolStatus.OK);
            SendResponse();
            Thread.Sleep(1000);
            StartSend();
        }

        /// <summary>
        /// Wraps a single item with the current ApplicationCode and the given transaction code; the
        /// other overload fills in the event code from the item's type.
        /// </summary>
        public bool AddToSend(IDataBufferItem value, ushort transactionCode)
        {
            CEventsProtocolParam<IDataBufferItem> param = new CEventsProtocolParam<IDataBufferItem>()
            {
                ApplicationCode = ApplicationCode,
                TransactionCode = transactionCode
            };

            param.Items.Add(value);

            return AddToSend(param);
        }

        /// <summary>
        /// Queues a param for the sender thread, returning false instead of throwing when the param
        /// is rejected. The event code comes from the first item's type and replaces any code
        /// already set on value. Every item must have exactly the same runtime type, compared with
        /// GetType, so a derived type counts as different. For example, two CBatteryInfo items are
        /// accepted as one BatteryLevel event, while a CBatteryInfo followed by a _GuardusId is
        /// rejected.
        /// </summary>
        public bool AddToSend(CEventsProtocolParam<IDataBufferItem> value)
        {
            bool ret;
            try
            {
                value.EventCode = CheckEventCode(value.Items[0]);
                if (value.EventCode == _GUIEvent.Unknown)
                    throw new Exception("Evento desconhecido");

                for (int i = 1; i < value.Count; i++)
                    if (value.Items[i - 1].GetType() != value.Items[i].GetType())
                        throw new Exception("Evento com registros de diferentes tipos");

                // This lock pairs with the one in GetNextEvent, which removes items from the same
                // list on the sender thread.
                lock (m_eventsList)
                {
                    m_eventsList.Add(value);
                    ret = true;
                }
            }

            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Maps the runtime type of a queued item to the event code that the receiver's switch in
        /// ProcessInterfaceUpdate dispatches on. The tests run in this order and the first match
        /// wins. An unlisted type yields Unknown, which AddToSend rejects.
        /// </summary>
        private _GUIEvent CheckEventCode(object value)
        {
            _GUIEvent eventCode;

            if (value is _ProcessCommunicationInfo)
                eventCode = _GUIEvent.ProcessCommunication;
            else if (value is _DownloadInterfaceInfo)
                eventCode = _GUIEvent.DownloadInterface;
            else if (value is _DownloadHistoryInfo)
                eventCode = _GUIEvent.DownloadHistory;
            else if (value is CDownloadStatistics)
                eventCode = _GUIEvent.Statistics;
            else if (value is _EventIdentifierRead)
                eventCode = _GUIEvent.IdentifierRead;
            else if (value is _DownloadTransaction)
                eventCode = _GUIEvent.DownloadTransaction;
            else if (value is _GuardusToolsStatusInfo)
                eventCode = _GUIEvent.GuardusToolsStatus;
            else if (value is _GuardusToolsClockAjustReport)
                eventCode = _GUIEvent.ClockAjust;
            else if (value is CBatteryInfo)
                eventCode = _GUIEvent.BatteryLevel;
            else if (value is _GuardusId)
                eventCode = _GUIEvent.GuardusId;
            else if (value is _GuardusToolsTransactionInfo)
                eventCode = _GUIEvent.GuardusToolsTransactionInfo;
            else
                eventCode = _GUIEvent.Unknown;

            return eventCode;
        }

        /// <summary>
        /// Frames one queued param as an InterfaceUpdate request and returns true only if the
        /// request succeeds and the peer answers OK. All items share the param's application,
        /// transaction and event codes, so each is written with the same header. A record's length
        /// is not known until its item has been written, so a zero word is written first and
        /// patched afterwards through UpdateData.
        /// </summary>
        private bool Send(CEventsProtocolParam<IDataBufferItem> param)
        {
            bool ret = true;

            try
            {
                UInt32 startPos;
                UInt32 endPos;

                // Placeholder for the record length, patched once the record has been written.
                ushort idle = 0;

                Empty();
                AddData(param.Count);

                for (int i = 0; i < param.Count; i++)
                {
                    AddData(idle);
                    // startPos is taken right after the placeholder, in the offset space
                    // UpdateData uses, so startPos - 2 addresses the placeholder word itself.
                    startPos = (UInt32)(10 + DataLen);

                    AddData((byte)param.ApplicationCode);
                    AddData(param.TransactionCode);
                    AddData((byte)param.EventCode);
                    param.Items[i].AddToBuffer(this);

                    endPos = (UInt32)(10 + DataLen);

                    // Patches in the record length, which covers the header and payload but not
                    // the length word. For example, if an item writes 6 bytes and the transaction
                    // code is written as the word the receiver reads, the record is 1 + 2 + 1 + 6
                    // = 10 bytes, and 10 is stored at startPos - 2.
                    UpdateData((ushort)(endPos - startPos), startPos - 2);
                }

                // The response status is checked only when the request itself succeeded.
                if (SendRequest(_EventsProtocolCmd.InterfaceUpdate))
                    ret = (GetResponseStatus() == _EventsProtocolStatus.OK);
                else
                    ret = false;
            }
            catch (Exception)
            {
                ret = false;
            }

            return ret;
        }

        /// <summary>
        /// Ends a session without sending anything and always reports success.
        /// </summary>
        public override bool SendEndSession()
        {
            return true;
        }

        /// <summary>
        /// Asks the peer to start its sender, returning true only when the request succeeds and the
        /// peer answers OK. The peer's ProcessStartSender replies before it starts sending, so its
        /// events can follow about a second after this returns.
        /// </summary>
        public bool SendStartSender()
        {
            Empty();
            if (SendRequest(_EventsProtocolCmd.StartSend))
                return (GetResponseStatus() == _EventsProtocolStatus.OK);
            return false;
        }

        /// <summary>
        /// Stops the sender loop at its next check of m_sendEvents.
        /// </summary>
        private void ConnectionLosted()
        {
            m_sendEvents = false;
        }

        /// <summary>
        /// Body of the sender thread. Each pass first retries any pending param, then takes the
        /// next one from the queue, and sleeps when the queue is empty. A failed send keeps the
        /// param for another attempt and ends the loop if the connection is no longer open. Any
        /// exception ends the thread silently, including the one thrown when an idle check finds
        /// the connection closed.
        /// </summary>
        private void EventsSender()
        {
            CEventsProtocolParam<IDataBufferItem> itemToSend = null;
            byte retries = 0;
            byte idle = 0;

            try
            {
                while (m_sendEvents)
                {
                    if (itemToSend != null)
                    {
                        // Send already requires an OK answer; the status is read again here from
                        // the same response.
                        if (Send(itemToSend) && (ushort)GetResponseStatus() == (ushort)_EventsProtocolStatus.OK)
                        {
                            itemToSend = null;
                            retries = 0;
                        }
                        else
                        {
                            // A failure with the connection closed clears the loop flag, so the
                            // while loop exits at its next test.
                            m_sendEvents = m_communication.IsOpen();
                            // The post-increment compares the old count. Failures 1 to 4 see 0 to
                            // 3 and keep the param; the fifth sees 4 and drops it. So a param is
                            // tried at most five times before it is discarded.
                            if (retries++ > 3)
                            {
                                itemToSend = null;
                                retries = 0;
                            }
                        }

                        Thread.Sleep(10);
                    }

                    // A param that was delivered or dropped is replaced in the same pass, so a
                    // busy queue drains without the idle sleep.
                    if (itemToSend == null)
                        itemToSend = GetNextEvent();

                    if (itemToSend == null)
                    {
                        Thread.Sleep(500);

                        // idle counts idle passes and, being a byte, wraps at 256. The connection
                        // is checked on passes where the old value is a multiple of 10, starting
                        // with the first idle pass, so roughly every five seconds of idling. After
                        // a wrap, the gap from 250 back to 0 is 6 passes.
                        if (idle++ % 10 == 0 && !m_communication.IsOpen())
                            throw new Exception("conexão perdida");
                    }
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Takes events from the front of the queue and returns the first one that no later queued
        /// event supersedes. An event is discarded whenever any event still in the queue compares
        /// greater than or equal to it through CompareTo. Discarded events have already been
        /// removed, so they are lost. Returns null when the queue empties or on any exception, and
        /// in the exception case the event just removed is lost as well.
        /// </summary>
        private CEventsProtocolParam<IDataBufferItem> GetNextEvent()
        {
            CEventsProtocolParam<IDataBufferItem> item = null;

            try
            {
                // Keeps taking the head until one survives the comparison scan or the queue is
                // empty.
                while (m_eventsList.Count > 0)
                {
                    lock (m_eventsList)
                    {
                        item = m_eventsList[0];
                        m_eventsList.RemoveAt(0);
                    }

                    // For example, suppose the queue holds A, B and C, C.CompareTo(A) is at least
                    // 0, and nothing compares that way against B. A is removed and dropped, then B
                    // is removed and returned, leaving C queued.
                    for (int i = 0; i < m_eventsList.Count; i++)
                        if (m_eventsList[i].CompareTo(item) >= 0)
                            item = null;

                    if (item != null)
                        break;
                }
            }
            catch (Exception)
            {
                item = null;
            }
            return item;
        }

        /// <summary>
        /// Sets the loop flag before creating the thread so the loop runs on its first test. Each
        /// call creates a new thread and replaces m_eventsSender. The return value is IsAlive right
        /// after Start, so it is false if the thread has already ended.
        /// </summary>
        public bool StartSend()
        {
            m_sendEvents = true;
            m_eventsSender = new Thread(EventsSender);
            m_eventsSender.Start();
            return m_eventsSender.IsAlive;
        }

        /// <summary>
        /// Clears the loop flag, waits up to one second for the thread to finish and then aborts
        /// it. StartSend must have run first, because m_eventsSender is only assigned there.
        /// </summary>
        public void StopSend()
        {
            m_sendEvents = false;
            if (!m_eventsSender.Join(1000))
                m_eventsSender.Abort();
        }
    }
}
