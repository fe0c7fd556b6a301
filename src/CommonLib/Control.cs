/*
 * Message objects passed between managers: a RequestObj goes out with a command and payload and
 * comes back as the response with m_nResCode set, while an EventObj carries a notification.
 */
using System;
using System.Collections.Generic;

namespace CommonLib.Control
{
    public class RequestObj
    {
        public REQ_TYPE         m_nCommand;
        public UInt32           m_nSeqID;
        public UInt32           m_nStorageUID;
        public RES_CODE         m_nResCode;
        public List<Object>     m_lstData       = new List<Object>();
        private Stack<(MAN_TYPE, UInt32)> m_stkRequestor = new Stack<(MAN_TYPE, UInt32)>();

        public void PushRequestor( MAN_TYPE nManType, UInt32 nInfo)
        {
            m_stkRequestor.Push( (nManType, nInfo));
        }

        /// <summary>
        /// Returns the count left after popping, or -1 with both ref arguments untouched when
        /// empty; after two pushes, calls return 1, 0, then -1.
        /// </summary>
        public Int32 PopRequestor( ref MAN_TYPE nManType, ref UInt32 nInfo)
        {
            if( m_stkRequestor.Count == 0) return -1;

            (nManType, nInfo) = m_stkRequestor.Pop();
            return m_stkRequestor.Count;
        }
    }

    public class EventObj
    {
        public EVENT_TYPE       m_nCommand;
        public UInt32           m_nUID;
        public DateTime         m_tEvent;
        public List<Object>     m_lstData       = new List<Object>();
    }
}
