/*
 * Keeps a registry of numbered sessions and drives them as a group: Start connects the unconnected
 * ones and Pause disconnects all of them. Group operations work on a snapshot, so network calls
 * run without holding the list lock.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace NetServerLib
{
    public class NetClientMan
    {
        private List<BaseSession>   m_lstSession    = new List<BaseSession>();
        private UInt32              m_nLastSessID;

        public void AddSession( BaseSession session)
        {
            lock( m_lstSession)
            {
                // IDs start at 1 and grow with each add; IDs of removed sessions are not reused.
                session.nSessID = ++m_nLastSessID;
                m_lstSession.Add( session);
            }
        }

        public BaseSession GetSession( UInt32 nSessID)
        {
            lock( m_lstSession) return m_lstSession.Find( s => s.nSessID == nSessID);
        }

        public List<BaseSession> GetSessionListWithType( Type type)
        {
            lock( m_lstSession) return m_lstSession.FindAll( s => s.GetType() == type);
        }

        public void DeleteSession( UInt32 nSessID)
        {
            BaseSession session = GetSession( nSessID);
            // If no session has the ID, Remove(null) and the null-conditional DisConnect both do
            // nothing.
            lock( m_lstSession) m_lstSession.Remove( session);
            session?.DisConnect();
        }

        public void DeleteSessionAll()
        {
            lock( m_lstSession)
            {
                Pause();
                m_lstSession.Clear();
            }
        }

        /// <summary>
        /// Exposes the list monitor so a caller can hold it across several calls; Lock and Unlock
        /// must pair on the same thread.
        /// </summary>
        public void Lock()      { Monitor.Enter( m_lstSession); }
        public void Unlock()    { Monitor.Exit( m_lstSession); }

        public Int32 Start()
        {
            foreach( BaseSession s in Copy())
            {
                // The result of Connect is ignored, so Start returns 0 even when a session fails
                // to connect.
                if( !s.IsConnected()) s.Connect();
            }
            return 0;
        }

        public Int32 Continue() { return Start(); }

        public Int32 Pause()
        {
            Copy().ForEach( s => s.DisConnect());
            return 0;
        }

        public Int32 Stop()     { return Pause(); }

        private List<BaseSession> Copy()
        {
            lock( m_lstSession) return new List<BaseSession>( m_lstSession);
        }
    }
}
