/*
 * Runs the remote manager as a single shared instance that keeps sessions to storage servers in a
 * SessionCenter and passes their responses and events on to the log manager's input sink. Two
 * timers started in the constructor send a heartbeat request every 5 s and, every 30 s, drop the
 * local storage session if its heartbeat has expired. OnResponse sorts responses by command.
 * Connect and disconnect replies carrying a StorageServer get session handling, heartbeat replies
 * stop there, and the rest go to OnResponseEx, which unwinds the requestor chain to the log
 * manager. The log sink exists only after AcceptInput has taken a log-manager input.
 */
using System;
using System.Threading;
using CommonLib;
using CommonLib.Units;
using CommonLib.IManager;
using CommonLib.Control;
using NetServerLib;

namespace DllMstrRemoteMan
{
    public partial class MstrRemoteMan : BaseMan
    {
        /// <summary>
        /// Built once by the static constructor; GetInstance hands out this same object.
        /// </summary>
        public static MstrRemoteMan  m_Instance;
        /// <summary>
        /// Set again on each accepted log-manager input.
        /// </summary>
        protected IManInputSink  m_ISystemSink;
        protected SessionCenter  m_SessCenter;
        private Timer            m_RemoteServiceHeartbeatTimer;
        private Timer            m_RemoteServiceCheckTimer;

        /// <summary>
        /// Converts the second-based durations below into the millisecond periods Timer.Change
        /// expects: 5 × 1000 = 5000 ms between heartbeats and 30 × 1000 = 30000 ms between checks.
        /// </summary>
        private static Int32 MILLISECOND               = 1000;
        private static Int32 HEARTBEAT_SEND_DURATION   = 5;
        private static Int32 HEARTBEAT_CHECK_DURATION  = 30;

        /// <summary>
        /// Runs once, before the type is first used, so both timers start as soon as the class is
        /// first touched; an exception from the private constructor surfaces as a
        /// TypeInitializationException.
        /// </summary>
        static MstrRemoteMan()
        {
            m_Instance = new MstrRemoteMan();
        }

        public static MstrRemoteMan GetInstance()    { return m_Instance; }
        public static void Release()                { }

        /// <summary>
        /// Sets the manager type, creates the session store and starts both timers. If any step
        /// throws, bSuccess stays false and the finally block disposes the base before the
        /// exception propagates.
        /// </summary>
        private MstrRemoteMan()
        {
            Boolean bSuccess        = false;

            try
            {
                m_nManType          = MAN_TYPE.REMOTE_MAN;
                m_SessCenter        = new SessionCenter();

                // The one-argument Timer constructor creates a stopped timer; the Change call
                // below starts it with due time 0, so the first callback fires at once on a
                // thread-pool thread.
                m_RemoteServiceHeartbeatTimer   = new Timer( OnRemoteServiceHeartbeatSend);
                m_RemoteServiceHeartbeatTimer.Change(0, HEARTBEAT_SEND_DURATION * MILLISECOND);

                m_RemoteServiceCheckTimer       = new Timer( OnRemoteServiceHeartbeatCheck);
                m_RemoteServiceCheckTimer.Change(0, HEARTBEAT_CHECK_DURATION * MILLISECOND);

                bSuccess            = true;
            }
            finally
            {                
                if(!bSuccess)	base.Dispose( true);
            }
        }

	    /// <summary>
	    /// Marks the manager released, then clears the input sinks while holding the monitor on
	    /// this instance.
	    /// </summary>
	    private void ReleaseInternal()
        {
            m_nStatus           = SERVICE_STATUS.RELEASE;

            Monitor.Enter( this);
            m_lstInputSink.Clear();
            Monitor.Exit( this);
        }

        /// <summary>
        /// Each tick sends a new heartbeat request for the local storage UID, with a fresh sequence
        /// id, through the base Request path.
        /// </summary>
        private void OnRemoteServiceHeartbeatSend(Object stateInfo)
        {
            RequestObj ReqObj   = new RequestObj();
            ReqObj.m_nCommand   = REQ_TYPE.HEARTBEAT;
            ReqObj.m_nStorageUID= DEF_NETWORK.LOCAL_STORAGE_UID;
            ReqObj.m_nSeqID     = GetNextSeqID();

            Request( ReqObj);
        }

        /// <summary>
        /// Checks only the local storage session; a session that is missing or still within its
        /// heartbeat window is left alone.
        /// </summary>
        private void OnRemoteServiceHeartbeatCheck( Object stateInfo)
        {
            RemoteSession s = (RemoteSession)m_SessCenter.GetSessionWithStorageUID(DEF_NETWORK.LOCAL_STORAGE_UID);
            if ((s != null) && (s.IsExpiredHeartbeat()))
            {
                s.DisConnect();
            }
        }

        /// <summary>
        /// The return value is the handler's result, INVALID_PARAM for an empty data list, OK for
        /// heartbeats, or otherwise whatever OnResponseEx returns.
        /// </summary>
        public override Int32 OnResponse( RequestObj ResObj)
        {
            switch(ResObj.m_nCommand)
            {
            case REQ_TYPE.REGISTER: 
            case REQ_TYPE.STORAGE_CONNECT: 
                {
                    // Guards the m_lstData[0] access below; an empty list is rejected without
                    // being forwarded.
                    if ( ResObj.m_lstData.Count == 0)
                    {
                        ResObj.m_nResCode = RES_CODE.INVALID_PARAM;
                        return (Int32)RES_CODE.INVALID_PARAM;
                    }

                    // Exact type comparison, so data of any other type, a subclass included,
                    // breaks out and is forwarded by OnResponseEx after the switch.
                    if( ResObj.m_lstData[0].GetType() == typeof(StorageServer))
                    {
                        return Res_StorageConnect( ResObj);
                    }
                }
                break;

            case REQ_TYPE.UNREGISTER: 
            case REQ_TYPE.STORAGE_DISCONNECT: 
                {
                    // Same empty-list guard as for connect replies.
                    if ( ResObj.m_lstData.Count == 0)
                    {
                        ResObj.m_nResCode = RES_CODE.INVALID_PARAM;
                        return (Int32)RES_CODE.INVALID_PARAM;
                    }

                    if( ResObj.m_lstData[0].GetType() == typeof(StorageServer))
                    {
                        return Res_StorageDisConnect( ResObj);
                    }                    
                }
                break;

            // Res_UpdateObject supplies the return value; nothing is forwarded from here.
            case REQ_TYPE.UPDATE_OBJECT: { return Res_UpdateObject( ResObj); }
            // Commands from here on have no local handling and only reach the OnResponseEx call
            // after the switch.
            case REQ_TYPE.ISCSI_CREATE                       : break;
            case REQ_TYPE.ISCSI_DELETE                       : break;                        
            // Heartbeat replies end here and never reach the requestor chain.
            case REQ_TYPE.HEARTBEAT                          : return (Int32)RES_CODE.OK;
            case REQ_TYPE.TIME_SYNC                          : break;
            case REQ_TYPE.DIB_CONFIG_SET                     : break;
            case REQ_TYPE.GET_STATUS                         : break;
            case REQ_TYPE.DEVICE_CONNECT                     : break;
            case REQ_TYPE.DEVICE_DISCONNECT                  : break;
            case REQ_TYPE.DEVICE_VIDEO_SETUP                 : break;
            case REQ_TYPE.GET_USER                           : break;
            case REQ_TYPE.ADD_GROUP                          : break;
            case REQ_TYPE.DELETE_GROUP                       : break;
            case REQ_TYPE.SET_GROUP                          : break;
            case REQ_TYPE.DEVICE_SUBCRIBE_OBJECT             : break;
            case REQ_TYPE.DEVICE_CONFIG_SET                  : break;
            case REQ_TYPE.DISK_CONFIG_SET                    : break;
            case REQ_TYPE.EVENTCTRL_CONFIG_SET               : break;            
            case REQ_TYPE.PROFILE_CONFIG_SET                 : break;
            case REQ_TYPE.DEVICE_LOCKED                      : break;
            case REQ_TYPE.DEVICE_UNLOCKED                    : break;                      
            case REQ_TYPE.MASK_AREA_CONFIG_SET               : break;            
            case REQ_TYPE.RECORD_CONFIG_SET                  : break;
            case REQ_TYPE.RECORD_SCHEDULE_SET                : break;
            case REQ_TYPE.DEVICE_LIST_SETUP                  : break;
            case REQ_TYPE.STORAGE_VOLUME_SCAN                : break;
            case REQ_TYPE.STORAGE_VOLUME_CREATE              : break;
            case REQ_TYPE.STORAGE_VOLUME_MOUNT               : break;
            case REQ_TYPE.SYSTEM_INIT                        : break;
            case REQ_TYPE.REMOTE_VIDEO_STREAM                : break;
            case REQ_TYPE.REMOTE_AUDIO_STREAM                : break;
            case REQ_TYPE.CONTROL_PTZ                        : break;

            case REQ_TYPE.PREVIEW_START                      : break;
            case REQ_TYPE.PREVIEW_STOP                       : break;
            case REQ_TYPE.PLAYBACK_START                     : break;
            case REQ_TYPE.PLAYBACK_SEEK                      : break;
            case REQ_TYPE.PLAYBACK_STOP                      : break;

            case REQ_TYPE.REPLICATION_CRITERIA_CONFIG_SET    : break;
            case REQ_TYPE.REPLICATE_START                    : break;
            case REQ_TYPE.REPLICATE_STOP                     : break;

            case REQ_TYPE.ARCHIVE_CRITERIA_CONFIG_SET        : break;
            case REQ_TYPE.ARCHIVE_VOLUME_MOUNT               : break;
            case REQ_TYPE.ARCHIVE_START                      : break;
            case REQ_TYPE.ARCHIVE_STOP                       : break;

            case REQ_TYPE.EVENT_SEARCH                       : break;
            case REQ_TYPE.EVENT_ALERT_SEARCH                 : break;
            case REQ_TYPE.SESSION_LOGOUT                     :
                // Every session is dropped before the logout response is forwarded.
                m_SessCenter.DeleteSessionAll();
                break;

            case REQ_TYPE.EVENT_TRIPWIRE_LINE_CONFIG         : break;
            case REQ_TYPE.EVENT_TRIPWIRE_RECT_CONFIG         : break;
            case REQ_TYPE.EVENT_INDOOR_CONFIG                : break;
            case REQ_TYPE.EVENT_OUTDOOR_CONFIG               : break;
            case REQ_TYPE.EVENT_NORAML_CONFIG                : break;           
            }

            return OnResponseEx( ResObj);
        }

        /// <summary>
        /// The service-state methods only change m_nStatus; sessions and timers are untouched, so
        /// heartbeats keep running while paused.
        /// </summary>
        public override Int32 StartService()
        {
            m_nStatus = SERVICE_STATUS.RUNNING;
            return (Int32)RES_CODE.OK;
        }

        public override Int32 PauseService()
        {
            m_nStatus = SERVICE_STATUS.PAUSE;
            return (Int32)RES_CODE.OK;
        }

        public override Int32 ContinueService()
        {
            m_nStatus = SERVICE_STATUS.RUNNING;
            return (Int32)RES_CODE.OK;
        }

        public override Int32 StopService()
        {
            NVRUtil.OutputDebugString(LOG_LEVEL.FUNC, this, "[Stop Service (MstrRemoteManager) - Start]");
            // Set before the sessions are disconnected, so a disconnect response arriving during
            // shutdown makes Res_StorageDisConnect delete its session.
            m_nStatus = SERVICE_STATUS.TERMINATE;

            /* DIB Client와 연결된 세션을 종료시킴 */
            m_SessCenter.Lock();
            // The session list is walked under the session-center lock; the exact-type check means
            // only RemoteSession instances have bStart cleared, but every listed session is
            // disconnected.
            foreach ( BaseSession s in m_SessCenter.GetSessionList())
            {
                if (s.GetType() == typeof(RemoteSession))
                {
                    ((RemoteSession)s).bStart = false; /* 재연결 시도하지 않도록 설정함 */
                }
                s.DisConnect();
            }
            m_SessCenter.Unlock();

            // Called after Unlock, so removal happens outside the lock taken above.
            m_SessCenter.DeleteSessionAll();
            NVRUtil.OutputDebugString(LOG_LEVEL.FUNC, this, "[Stop Service (MstrRemoteManager) - End]");
            return (Int32)RES_CODE.OK;
        }

        public override Int32 AcceptInput( IManInput Input)
        {
            // Only log-manager inputs are accepted; any other input returns -1 and registers
            // nothing.
            if( Input.ManType!= MAN_TYPE.LOG_MAN) return -1;

            m_ISystemSink      = new ISystemInputSink( this);
            AddInputSink( m_ISystemSink);
            m_ISystemSink.AcceptInput( Input);

            return (Int32)RES_CODE.OK;
        }

        /// <summary>
        /// Forwards an event to the log-manager sink, or returns -1 when AcceptInput has not yet
        /// added one.
        /// </summary>
        public Int32 OnEventEx(EventObj EvtObj)
        {
            IManInputSink ls = GetInputSink(MAN_TYPE.LOG_MAN);
            if (ls == null)
            {
                return -1;
            }
            return ls.OnEvent(EvtObj);            
        }
        
        /// <summary>
        /// Routes a response back along its requestor chain. Each call pops one entry; if that
        /// entry is not the log manager, it calls itself to pop the next. With two entries, another
        /// manager and then the log manager, the first call pops the other, the second pops the log
        /// manager and hands the response to its sink.
        /// </summary>
        public Int32 OnResponseEx( RequestObj ResObj)
        {
            MAN_TYPE        nManType        = MAN_TYPE.INVALID_MAN;
            UInt32          nInfo           = 0;

            if ((ResObj.m_nCommand == REQ_TYPE.DEVICE_CONNECT) && (ResObj.m_nResCode == RES_CODE.OK))
            {
                // Assumes a successful DEVICE_CONNECT response carries a Unit as its first data
                // item; it is used only for the debug log line.
                Unit DevNameStat = (Unit)ResObj.m_lstData[0];
                NVRUtil.OutputDebugString(LOG_LEVEL.FUNC, this, string.Format("$$$$$ MstrRemoteMan::OnResponseEx DEVICE_CONNECT Name[{0}] Stats[{1}] $$$$$", DevNameStat.m_strName, DevNameStat.m_nStatus));
            }

            if ( ResObj.PopRequestor( ref nManType, ref nInfo) >= 0)
            {
                if( nManType != MAN_TYPE.LOG_MAN)
                {
                    return OnResponseEx( ResObj);
                }
                else
                {                    
                    IManInputSink ls = GetInputSink(MAN_TYPE.LOG_MAN);
                    if ( ls == null)
                    {
                        return -1;
                    }
                    return ls.OnResponse(ResObj);
                }
            }
            
            // Reached when PopRequestor fails, for example once the chain is exhausted.
            return -1;
        }

        /// <summary>
        /// Forwards the connect response first. Only when forwarding does not return OK, the data
        /// list is non-empty and the response code is OK is a STORAGE_CONNECT event built from the
        /// first StorageServer and sent to the log sink. The result is OK in every case except an
        /// empty list after a failed forward, which gives -1.
        /// </summary>
        public Int32 Res_StorageConnect(RequestObj ResObj)
        {
            if (OnResponseEx(ResObj) != (Int32)RES_CODE.OK)
            {
                if( ResObj.m_lstData.Count == 0)
                {
                    return -1;
                }

                if(ResObj.m_nResCode == RES_CODE.OK)
                {
                    StorageServer SS = (StorageServer)ResObj.m_lstData[0];

                    /* 자신이 연결되었을 때, OnEventEx 호출 : Log만 남기도록 함 */
                    EventObj       EvtObj   = new EventObj();
                    EvtObj.m_nCommand       = EVENT_TYPE.STORAGE_CONNECT;
                    EvtObj.m_nUID           = SS.m_nUID;
                    EvtObj.m_tEvent         = System.DateTime.UtcNow;
                    EvtObj.m_lstData.Add(SS);
                    OnEventEx( EvtObj);
                }
            }

            return (Int32)RES_CODE.OK;
        }

        public Int32 Res_StorageDisConnect(RequestObj ResObj)
        {
            // The session is looked up before forwarding, so it is found even if forwarding
            // changes the response.
            RemoteSession s = (RemoteSession)m_SessCenter.GetSessionWithStorageUID(ResObj.m_nStorageUID);

            OnResponseEx( ResObj);

            if( s != null)
            {
                s.DisConnect();    
                // Reset after disconnecting, so a session kept in the store starts again from the
                // initial remote state.
                s.nRemoteStatus = REMOTE_STAT.STAT_INIT;
            }
            
            // A STORAGE_DISCONNECT reply during normal running keeps the session entry; an
            // UNREGISTER reply, or any disconnect while the service is terminating, removes it.
            if( (m_nStatus == SERVICE_STATUS.TERMINATE) || (ResObj.m_nCommand == REQ_TYPE.UNREGISTER))
            {
                m_SessCenter.DeleteSessionWithStorageUID( ResObj.m_nStorageUID);
            }

            return (Int32)RES_CODE.OK;
        }

        /// <summary>
        /// The disconnect event is logged first, so it is recorded even when no session matches
        /// nUID and -1 is returned.
        /// </summary>
        public Int32 Evt_StorageDisConnect(UInt32 nUID)
        {           
            EventObj    EvtObj      = new EventObj();
            EvtObj.m_nCommand       = EVENT_TYPE.STORAGE_DISCONNECT;
            EvtObj.m_nUID           = nUID;
            EvtObj.m_tEvent         = System.DateTime.UtcNow;
            OnEventEx(EvtObj);

            RemoteSession s = (RemoteSession)m_SessCenter.GetSessionWithStorageUID(nUID);
            if( s == null)   return -1;
            s.DisConnect();  

            return (Int32)RES_CODE.OK;
        }

        /// <summary>
        /// Logs the event, then, for any storage except the local one, disconnects and removes the
        /// matching session; the local storage session is kept.
        /// </summary>
        public Int32 Evt_StorageLeave(EventObj EvtObj)
        {
            OnEventEx( EvtObj);

            UInt32 nUID = EvtObj.m_nUID;

            // Storage Disconnect 이벤트 발생 시 (Storage Device 전체 연결상실), StorageMan 과의 연결을 해제하고 DM에 알림.
            if( nUID != DEF_NETWORK.LOCAL_STORAGE_UID)
            {
                RemoteSession s = (RemoteSession)m_SessCenter.GetSessionWithStorageUID(nUID);
                // Returns 770 when no session matches, instead of OK.
                if(s == null)    return 770;
                s.DisConnect();
                m_SessCenter.DeleteSessionWithStorageUID(s.nStorageUID);                
            }

            return (Int32)RES_CODE.OK;
        }

        /// <summary>
        /// ReleaseInternal runs only on explicit disposal; the finally block makes sure the base
        /// disposal runs even if it throws.
        /// </summary>
        protected override void Dispose( Boolean bDisposing)
        {
            try
            {
                if( bDisposing)
                {
                    ReleaseInternal();
                }
            }
            finally
            {
                base.Dispose( bDisposing);
            }
        }
    }

    /// <summary>
    /// Links the remote manager to the log manager: it is tagged as going from REMOTE_MAN to
    /// LOG_MAN, and its requests are passed back to the owning manager's Request.
    /// </summary>
    class ISystemInputSink : IManInputSink
    {
        public ISystemInputSink( BaseMan baseMan)
        {
            m_nManType      = MAN_TYPE.REMOTE_MAN;
            m_nDestManType  = MAN_TYPE.LOG_MAN;
            m_BaseMan       = baseMan;
        }

        public override Int32 Request( RequestObj ReqObj)
        {
            return m_BaseMan.Request( ReqObj);
        }
    }
}
