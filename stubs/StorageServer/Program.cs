/* A stand-in for the remote Storage Server, not the real one: listens on 127.0.0.1 at the port given
   (9100 when none), prints each line it receives and answers it with OK, and sends each line typed on
   its console to every connected session as "EVENT <line>". */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace StorageServer
{
    class Program
    {
        static List<StreamWriter> m_lstWriter = new List<StreamWriter>();

        static void Main( String[] args)
        {
            Int32       nPort       = (args.Length > 0) ? Int32.Parse( args[0]) : 9100;
            TcpListener Listener    = new TcpListener( IPAddress.Loopback, nPort);

            Listener.Start();
            new Thread( SendEvents) { IsBackground = true }.Start();
            while( true)
            {
                TcpClient Client    = Listener.AcceptTcpClient();
                new Thread( () => Serve( Client)) { IsBackground = true }.Start();
            }
        }

        static void SendEvents()
        {
            for( String strLine; (strLine = Console.ReadLine()) != null; )
            {
                lock( m_lstWriter) m_lstWriter.ForEach( w => Write( w, "EVENT " + strLine));
            }
        }

        static void Serve( TcpClient Client)
        {
            StreamWriter Writer = new StreamWriter( Client.GetStream()) { AutoFlush = true };
            StreamReader Reader = new StreamReader( Client.GetStream());

            lock( m_lstWriter) m_lstWriter.Add( Writer);
            try
            {
                for( String strLine; (strLine = Reader.ReadLine()) != null; )
                {
                    Console.WriteLine( strLine);
                    lock( m_lstWriter) Writer.WriteLine( "OK");
                }
            }
            catch( IOException) { }
            lock( m_lstWriter) m_lstWriter.Remove( Writer);
            Client.Dispose();
        }

        static void Write( StreamWriter Writer, String strLine)
        {
            try { Writer.WriteLine( strLine); } catch( IOException) { }
        }
    }
}
