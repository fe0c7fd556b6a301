/*
 * Acts as the console's input to a manager. OnEvent and OnResponse write received events and
 * responses to the debug log, and Request turns a typed line into a RequestObj sent through the
 * sink given by AcceptSink.
 */
using System;
using CommonLib;
using CommonLib.Units;
using CommonLib.IManager;
using CommonLib.Control;

namespace SyravoStreamingServer
{
    /* 로그 관리자 : 받은 이벤트와 응답을 남기고, 입력된 줄을 요청으로 보냄 */
    public class LogMan : IManInput
    {
        private IManInputSink   m_Sink;

        public MAN_TYPE ManType { get { return MAN_TYPE.LOG_MAN; } }

        public Int32 AcceptSink( IManInputSink Sink)
        {
            m_Sink      = Sink;
            return (Int32)RES_CODE.OK;
        }

        public Int32 OnEvent( EventObj EvtObj)
        {
            NVRUtil.OutputDebugString( LOG_LEVEL.FUNC, this, String.Format( "Event {0} Storage[{1}]", EvtObj.m_nCommand, EvtObj.m_nUID));
            return (Int32)RES_CODE.OK;
        }

        public Int32 OnResponse( RequestObj ResObj)
        {
            NVRUtil.OutputDebugString( LOG_LEVEL.FUNC, this, String.Format( "Response {0} Storage[{1}] {2}", ResObj.m_nCommand, ResObj.m_nStorageUID, ResObj.m_nResCode));
            return (Int32)RES_CODE.OK;
        }

        /* <REQ_TYPE> <StorageUID> [<Name> [<IP> <Port>]] */
        public Int32 Request( String strLine)
        {
            String[]    arrWord = strLine.Split( ' ', StringSplitOptions.RemoveEmptyEntries);
            RequestObj  ReqObj  = new RequestObj();
            Int32       nPort;

            // The first two words are required: "GET_STATUS 3" yields command GET_STATUS for
            // storage 3 with no payload.
            if( (arrWord.Length < 2) || !Enum.TryParse( arrWord[0], out ReqObj.m_nCommand) || !UInt32.TryParse( arrWord[1], out ReqObj.m_nStorageUID))
            {
                return (Int32)RES_CODE.INVALID_PARAM;
            }

            switch( arrWord.Length)
            {
            case 2: break;
            case 3: ReqObj.m_lstData.Add( new Unit { m_nUID = ReqObj.m_nStorageUID, m_strName = arrWord[2] }); break;
            case 5 when Int32.TryParse( arrWord[4], out nPort):
                ReqObj.m_lstData.Add( new StorageServer { m_nUID = ReqObj.m_nStorageUID, m_strName = arrWord[2], m_strIP = arrWord[3], m_nPort = nPort });
                break;
            default: return (Int32)RES_CODE.INVALID_PARAM;
            }

            ReqObj.PushRequestor( MAN_TYPE.LOG_MAN, 0);
            // AcceptSink must have run first, because m_Sink is used without a check.
            return m_Sink.Request( ReqObj);
        }
    }
}
