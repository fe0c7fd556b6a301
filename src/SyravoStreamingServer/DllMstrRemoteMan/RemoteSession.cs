/*
 * Connects to one storage server and matches its replies to requests by order. Each sent request
 * is queued, and every reply line that parses as a RES_CODE completes the oldest queued request
 * and goes to the manager's OnResponse. Lines starting with EVENT become events for this storage.
 * Each successful Connect sends STORAGE_CONNECT before anything else, and a lost link is reported
 * to the manager.
 */
using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.Units;
using CommonLib.Control;
using NetServerLib;

namespace DllMstrRemoteMan
{
    public enum REMOTE_STAT { STAT_INIT, STAT_CONNECT }

    public class RemoteSession : BaseSession
    {
        public UInt32           nStorageUID;
        public Boolean          bStart          = true;
        public REMOTE_STAT      nRemoteStatus;
        public StorageServer    SS;
        public DateTime         tHeartbeat;
        private Queue<RequestObj> m_queRequest  = new Queue<RequestObj>();

        public override Int32 Connect()
        {
            lock( this)
            {
                if( Connect( SS.m_strIP, SS.m_nPort) != 0) return -1;

                nRemoteStatus       = REMOTE_STAT.STAT_CONNECT;
                tHeartbeat          = DateTime.UtcNow;
                // Replies from an earlier link can no longer arrive, so their pending requests are
                // dropped to keep the queue aligned with the new link.
                m_queRequest.Clear();

                /* 자신의 연결을 알림 : 응답은 Res_StorageConnect 에서 STORAGE_CONNECT 이벤트가 됨 */
                RequestObj ReqObj   = new RequestObj();
                ReqObj.m_nCommand   = REQ_TYPE.STORAGE_CONNECT;
                ReqObj.m_nStorageUID= nStorageUID;
                ReqObj.m_nSeqID     = MstrRemoteMan.GetInstance().GetNextSeqID();
                ReqObj.m_lstData.Add( SS);
                return Send( ReqObj);
            }
        }

        public Int32 Request( RequestObj ReqObj)
        {
            lock( this)
            {
                // Reconnects on demand only while bStart is set; the lock spans Connect and Send,
                // so STORAGE_CONNECT is queued ahead of this request.
                if( !IsConnected() && (!bStart || (Connect() != 0))) return -1;
                return Send( ReqObj);
            }
        }

        private Int32 Send( RequestObj ReqObj)
        {
            m_queRequest.Enqueue( ReqObj);
            return Send( ReqObj.m_nCommand.ToString());
        }

        public Boolean IsExpiredHeartbeat()
        {
            // Strictly more than 30 s: a heartbeat 31 s old is expired, but one exactly 30 s old
            // is not.
            return (DateTime.UtcNow - tHeartbeat).TotalSeconds > 30;
        }

        public override void OnReceive( String strLine)
        {
            String[] arrWord    = strLine.Split( ' ');
            if( arrWord[0] == "EVENT")
            {
                EventObj EvtObj     = new EventObj();
                if( (arrWord.Length < 2) || !Enum.TryParse( arrWord[1], out EvtObj.m_nCommand)) return;
                // The UID comes from this session, not from the received line.
                EvtObj.m_nUID       = nStorageUID;
                EvtObj.m_tEvent     = DateTime.UtcNow;

                if( EvtObj.m_nCommand == EVENT_TYPE.STORAGE_LEAVE)  MstrRemoteMan.GetInstance().Evt_StorageLeave( EvtObj);
                else                                                MstrRemoteMan.GetInstance().OnEventEx( EvtObj);
                return;
            }

            RES_CODE nResCode;
            RequestObj ResObj;
            // A reply must be the whole line, so a line such as "OK extra" is ignored and dequeues
            // nothing.
            if( !Enum.TryParse( strLine, out nResCode)) return;
            lock( this)
            {
                if( m_queRequest.Count == 0) return;
                ResObj = m_queRequest.Dequeue();
            }
            ResObj.m_nResCode   = nResCode;
            // Any reply to HEARTBEAT, including an error code, refreshes the timer.
            if( ResObj.m_nCommand == REQ_TYPE.HEARTBEAT) tHeartbeat = DateTime.UtcNow;
            MstrRemoteMan.GetInstance().OnResponse( ResObj);
        }

        public override void OnDisConnect()
        {
            MstrRemoteMan.GetInstance().Evt_StorageDisConnect( nStorageUID);
        }
    }
}
