/*
 * Wraps a NetClientMan that holds the remote manager's sessions, adding lookup and removal by
 * storage UID on top of plain session-id access. Storage-UID operations scan only the
 * RemoteSession entries and act on the first match. Lock and Unlock pass through to the client
 * manager and must be called in pairs around any walk of GetSessionList. Disposal does no cleanup
 * of the client manager.
 */
using System;
using System.Collections.Generic;
using CommonLib;
using CommonLib.IManager;
using CommonLib.Control;
using CommonLib.Units;
using NetServerLib;

namespace DllMstrRemoteMan
{
    public class SessionCenter : IDisposable
    {
        protected NetClientMan m_ClientMan;

        public SessionCenter()
        {
            m_ClientMan     = new NetClientMan();
        }

        private void ReleaseInternal()
        {
        }

        public Int32 StartService()
        {
            return m_ClientMan.Start();
        }

        public Int32 PauseService()
        {
            return m_ClientMan.Pause();
        }

        public Int32 ContinueService()
        {
            return m_ClientMan.Continue();
        }

        public Int32 StopService()
        {
            return m_ClientMan.Stop();
        }

        public void AddSession( BaseSession session)
        {
            m_ClientMan.AddSession( session);
        }

        public BaseSession GetSession( uint nSessID)
        {
            return m_ClientMan.GetSession( nSessID);
        }

        public BaseSession GetSessionWithStorageUID(UInt32 nUID)
        {
            // Linear scan; the first RemoteSession whose nStorageUID matches is returned, and null
            // when none does.
            foreach (BaseSession s in m_ClientMan.GetSessionListWithType(typeof(RemoteSession)))
            {
                if (((RemoteSession)s).nStorageUID == nUID)
                {
                    return s;
                }
            }
            return null;
        }

        public void DeleteSession( UInt32 nSessID)
        {
            m_ClientMan.DeleteSession( nSessID);
        }

        public void DeleteSessionWithStorageUID(UInt32 nUID)
        {
            // Removes at most one session, the first match, and stops iterating right after the
            // deletion.
            foreach (BaseSession s in m_ClientMan.GetSessionListWithType(typeof(RemoteSession)))
            {
                if (((RemoteSession)s).nStorageUID == nUID)
                {
                    m_ClientMan.DeleteSession(s.nSessID);
                    break;
                }
            }
        }

        public void DeleteSessionAll()
        {
            m_ClientMan.DeleteSessionAll();
        }

        public List<BaseSession> GetSessionList()
        {
            return m_ClientMan.GetSessionListWithType(typeof(RemoteSession));
        }

        /// <summary>
        /// Callers must pair this with Unlock, as StopService does around its session walk.
        /// </summary>
        public void Lock()
        {
            m_ClientMan.Lock();
        }

        public void Unlock()
        {
            m_ClientMan.Unlock();
        }

        protected virtual void Dispose( Boolean bDisposing)
        {
        }

        public void Dispose()
        {
            // Follows the standard dispose pattern; suppressing finalization has no further effect
            // here because the overridable Dispose is empty.
            Dispose( true);
            GC.SuppressFinalize( this);
        }
    }
}
