/*
 * Manages one line-based TCP link. Connect opens the socket and starts a background reader that
 * passes each received line to OnReceive, Send writes one line, and DisConnect drops the link.
 * Shared state is guarded by lock(this), which subclasses also take, and the reader reports a lost
 * link through OnDisConnect.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace NetServerLib
{
    /* 한 줄이 한 메시지인 TCP 클라이언트 세션 */
    public abstract class BaseSession
    {
        public UInt32           nSessID;
        private TcpClient       m_Client;
        private StreamWriter    m_Writer;

        public abstract Int32 Connect();
        public abstract void OnReceive( String strLine);
        public abstract void OnDisConnect();

        protected Int32 Connect( String strIP, Int32 nPort)
        {
            TcpClient Client    = new TcpClient();
            try
            {
                Client.Connect( strIP, nPort);
            }
            catch( SocketException)
            {
                Client.Dispose();
                return -1;
            }

            lock( this)
            {
                m_Client        = Client;
                m_Writer        = new StreamWriter( Client.GetStream()) { AutoFlush = true };
            }
            // The reader keeps its own client reference so it can later tell whether it still owns
            // the current link.
            new Thread( () => ReadThread( Client)) { IsBackground = true }.Start();
            return 0;
        }

        private void ReadThread( TcpClient Client)
        {
            try
            {
                StreamReader Reader = new StreamReader( Client.GetStream());
                String strLine;
                while( (strLine = Reader.ReadLine()) != null)   OnReceive( strLine);
            }
            catch( Exception e) when( (e is IOException) || (e is ObjectDisposedException)) { }

            // Reaching here means end of stream or a closed socket; if DisConnect has already
            // cleared or replaced m_Client, the link was dropped on purpose and OnDisConnect is
            // skipped.
            Boolean bLost;
            lock( this)
            {
                /* 자신이 DisConnect 한 경우가 아니면 연결 상실 */
                bLost           = (m_Client == Client);
                if( bLost)      DisConnect();
            }
            if( bLost)          OnDisConnect();
        }

        public Boolean IsConnected()
        {
            lock( this) return (m_Client != null);
        }

        public Int32 Send( String strLine)
        {
            lock( this)
            {
                if( m_Writer == null) return -1;
                try
                {
                    m_Writer.WriteLine( strLine);
                }
                catch( IOException)
                {
                    return -1;
                }
            }
            return 0;
        }

        public void DisConnect()
        {
            lock( this)
            {
                // Disposing the client ends the reader's blocking ReadLine, and that thread then
                // finds m_Client changed and exits without calling OnDisConnect.
                m_Client?.Dispose();
                m_Client        = null;
                m_Writer        = null;
            }
        }
    }
}
