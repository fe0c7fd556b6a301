/*
 * Routes each request to the session for its storage UID, creating that session on first use. An
 * OK response carrying a StorageServer replaces that session's stored address before the response
 * is passed on.
 */
using System;
using CommonLib;
using CommonLib.Units;
using CommonLib.Control;

namespace DllMstrRemoteMan
{
    public partial class MstrRemoteMan
    {
        public override Int32 Request( RequestObj ReqObj)
        {
            RemoteSession s = (RemoteSession)m_SessCenter.GetSessionWithStorageUID( ReqObj.m_nStorageUID);
            if( s == null)
            {
                /* 세션이 없으면 요청의 StorageServer 로 생성함 */
                if( (ReqObj.m_lstData.Count == 0) || (ReqObj.m_lstData[0].GetType() != typeof(StorageServer)))
                {
                    // A missing session can only be created from an exact StorageServer as the
                    // first payload item, since its address is needed to connect; GET_STATUS with
                    // only a Unit returns INVALID_PARAM.
                    return (Int32)RES_CODE.INVALID_PARAM;
                }
                s               = new RemoteSession();
                s.nStorageUID   = ReqObj.m_nStorageUID;
                s.SS            = (StorageServer)ReqObj.m_lstData[0];
                m_SessCenter.AddSession( s);
            }
            return s.Request( ReqObj);
        }

        public Int32 Res_UpdateObject( RequestObj ResObj)
        {
            if( (ResObj.m_nResCode == RES_CODE.OK) && (ResObj.m_lstData.Count > 0) && (ResObj.m_lstData[0].GetType() == typeof(StorageServer)))
            {
                RemoteSession s = (RemoteSession)m_SessCenter.GetSessionWithStorageUID( ResObj.m_nStorageUID);
                // Only the stored address changes; an open link stays on the old server until the
                // next Connect.
                if( s != null) s.SS = (StorageServer)ResObj.m_lstData[0];
            }
            return OnResponseEx( ResObj);
        }
    }
}
