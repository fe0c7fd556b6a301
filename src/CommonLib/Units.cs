/*
 * Plain data for managed units; StorageServer adds the IP and port a session connects to.
 */
using System;

namespace CommonLib.Units
{
    public class Unit
    {
        public UInt32   m_nUID;
        public String   m_strName;
        public Int32    m_nStatus;
    }

    public class StorageServer : Unit
    {
        public String   m_strIP;
        public Int32    m_nPort;
    }
}
