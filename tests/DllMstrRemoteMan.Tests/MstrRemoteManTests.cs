/*
 * Tests the remote manager end to end against in-process TCP listeners that act as storage
 * servers. A Log input records every event and response the manager delivers, a Storage records
 * each line it receives and answers with a set reply, and tests wait on both through Take. The
 * manager is a shared singleton, so each test restarts its service and drains old messages first.
 * Private session state is read through reflection.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using CommonLib;
using CommonLib.Units;
using CommonLib.IManager;
using CommonLib.Control;
using Xunit;
using static CommonLib.REQ_TYPE;

namespace DllMstrRemoteMan.Tests
{
    class Log : IManInput
    {
        /// <summary>
        /// Settable so ErrorPaths can offer an input of the wrong type.
        /// </summary>
        public MAN_TYPE ManType { get; set; } = MAN_TYPE.LOG_MAN;
        public IManInputSink Sink;
        /// <summary>
        /// Thread-safe because events and responses arrive on session reader threads.
        /// </summary>
        public BlockingCollection<Object> lstRecv = new BlockingCollection<Object>();

        public Int32 AcceptSink( IManInputSink s)   { Sink = s; return 0; }
        public Int32 OnEvent( EventObj e)           { lstRecv.Add( e); return 0; }
        public Int32 OnResponse( RequestObj r)      { lstRecv.Add( r); return 0; }
    }

    /* the Storage Server end of the wire: one link at a time, each line answered with strAnswer */
    class Storage
    {
        /// <summary>
        /// Port 0 lets the OS pick a free port; SS reads it back so sessions connect here.
        /// </summary>
        TcpListener L = new TcpListener( IPAddress.Loopback, 0);
        public BlockingCollection<String> lstLine = new BlockingCollection<String>();
        public String strAnswer = "OK";
        public TcpClient C;
        public StreamWriter W;

        public Storage()
        {
            L.Start();
            new Thread( () =>
            {
                while( true)
                {
                    C = L.AcceptTcpClient();
                    W = new StreamWriter( C.GetStream()) { AutoFlush = true };
                    try
                    {
                        StreamReader r = new StreamReader( C.GetStream());
                        // The answer is written before the line is added to lstLine, and a null
                        // strAnswer sends nothing, which leaves requests pending.
                        for( String s; (s = r.ReadLine()) != null; lstLine.Add( s)) if( strAnswer != null) W.WriteLine( strAnswer);
                    }
                    catch( Exception) { }
                    // Marks the end of each link so tests can wait for a close.
                    lstLine.Add( "CLOSE");
                }
            }) { IsBackground = true }.Start();
        }

        public StorageServer SS( UInt32 nUID) => new StorageServer { m_nUID = nUID, m_strIP = "127.0.0.1", m_nPort = ((IPEndPoint)L.LocalEndpoint).Port };
        public void Expect( String str, Int32 nSec = 10) => MstrRemoteManTests.Take( lstLine, s => s == str, nSec);
    }

    public class MstrRemoteManTests
    {
        static MstrRemoteMan Man = MstrRemoteMan.GetInstance();
        static Log LogIn = new Log();
        const Int32 INVALID = (Int32)RES_CODE.INVALID_PARAM;

        /// <summary>
        /// The input is linked only once, because every test shares the manager instance.
        /// </summary>
        static MstrRemoteManTests() { Man.AcceptInput( LogIn); }

        public MstrRemoteManTests()
        {
            // The restart gives each test a fresh session set, and draining removes messages left
            // from earlier tests.
            Man.StopService();
            Man.StartService();
            while( LogIn.lstRecv.TryTake( out _)) { }
        }

        public static T Take<T>( BlockingCollection<T> lst, Predicate<T> Match, Int32 nSec = 10)
        {
            Stopwatch Watch = Stopwatch.StartNew();
            // Items that do not match are consumed and lost, so waits must follow send order; the
            // timeout shrinks by the elapsed time, so nSec bounds the whole wait.
            for( T o; lst.TryTake( out o, Math.Max( 0, nSec * 1000 - (Int32)Watch.ElapsedMilliseconds)); ) if( Match( o)) return o;
            Assert.Fail( "nothing matched in " + nSec + " s");
            return default;
        }

        static Int32 Send( REQ_TYPE nCommand, UInt32 nUID, Object Data = null)
        {
            RequestObj ReqObj = new RequestObj { m_nCommand = nCommand, m_nStorageUID = nUID };
            if( Data != null) ReqObj.m_lstData.Add( Data);
            ReqObj.PushRequestor( MAN_TYPE.LOG_MAN, 0);
            return LogIn.Sink.Request( ReqObj);
        }

        static Storage Register( UInt32 nUID, Storage St = null)
        {
            St ??= new Storage();
            Assert.Equal( 0, Send( REGISTER, nUID, St.SS( nUID)));
            return St;
        }

        static void Evt( EVENT_TYPE nCommand, UInt32 nUID) => Take( LogIn.lstRecv, o => (o is EventObj e) && (e.m_nCommand == nCommand) && (e.m_nUID == nUID));
        static RequestObj Res( REQ_TYPE nCommand, UInt32 nUID) => (RequestObj)Take( LogIn.lstRecv, o => (o is RequestObj r) && (r.m_nCommand == nCommand) && (r.m_nStorageUID == nUID));

        static RemoteSession Session( UInt32 nUID)
        {
            // Reads the private session center by reflection; the result is null when no session
            // has the UID.
            FieldInfo f = typeof(MstrRemoteMan).GetField( "m_SessCenter", BindingFlags.NonPublic | BindingFlags.Instance);
            return (RemoteSession)((SessionCenter)f.GetValue( Man)).GetSessionWithStorageUID( nUID);
        }

        [Fact]
        public void RegisterConnectsAndRelaysOK()
        {
            Storage St = Register( 1);
            // The session sends STORAGE_CONNECT on connect, before the REGISTER that triggered it,
            // so the lines are expected in that order.
            St.Expect( "STORAGE_CONNECT");
            St.Expect( "REGISTER");
            Evt( EVENT_TYPE.STORAGE_CONNECT, 1);
            Assert.Equal( RES_CODE.OK, Res( REGISTER, 1).m_nResCode);
        }

        [Fact]
        public void OtherResponsesReachLogMan()
        {
            Storage St = Register( 2);
            Send( DEVICE_CONNECT, 2, new Unit { m_strName = "cam" });
            // The response is the queued request object itself, so its payload comes back
            // unchanged.
            Assert.Equal( "cam", ((Unit)Res( DEVICE_CONNECT, 2).m_lstData[0]).m_strName);
            // From here on every reply line is INVALID_PARAM, and the response code must show it.
            St.strAnswer = "INVALID_PARAM";
            Send( GET_STATUS, 2);
            Assert.Equal( RES_CODE.INVALID_PARAM, Res( GET_STATUS, 2).m_nResCode);
            Send( EVENT_SEARCH, 2);
            Res( EVENT_SEARCH, 2);
            Assert.NotNull( Session( 2));
        }

        [Fact]
        public void HeartbeatGoesToLocalStorageAndItsAnswerIsKept()
        {
            Storage St = Register( 0);
            DateTime tOld = DateTime.UtcNow.AddSeconds( -20);
            // Moving the timer back 20 s still leaves it unexpired; the test waits for a HEARTBEAT
            // line, then for the OK reply to bring the timer back within the last 10 s.
            Session( 0).tHeartbeat = tOld;
            St.Expect( "HEARTBEAT");
            Assert.True( SpinWait.SpinUntil( () => Session( 0).tHeartbeat > tOld.AddSeconds( 10), 10000));
        }

        [Fact]
        public void ExpiredHeartbeatDisconnectsLocalStorage()
        {
            // With no answers, no heartbeat reply can refresh the timer; 31 s back exceeds the 30
            // s limit, so the link is expected to close within 35 s.
            Storage St = Register( 0, new Storage { strAnswer = null });
            Session( 0).tHeartbeat = DateTime.UtcNow.AddSeconds( -31);
            St.Expect( "CLOSE", 35);
        }

        [Fact]
        public void UnregisterRemovesOnlyThatStorage()
        {
            Register( 51);
            // Using the other session's ID as this storage UID catches any lookup that confuses
            // session IDs with storage UIDs.
            UInt32 nUID = Session( 51).nSessID;     /* a storage UID equal to the other's session ID */
            Storage St = Register( nUID);

            // STORAGE_DISCONNECT is expected to close the link but keep the session; UNREGISTER
            // then removes it, while storage 51 stays connected.
            Send( STORAGE_DISCONNECT, nUID, St.SS( nUID));
            Res( STORAGE_DISCONNECT, nUID);
            St.Expect( "CLOSE");
            Assert.NotNull( Session( nUID));

            Send( UNREGISTER, nUID, St.SS( nUID));
            Res( UNREGISTER, nUID);
            Assert.True( SpinWait.SpinUntil( () => Session( nUID) == null, 5000));
            Assert.True( Session( 51).IsConnected());
        }

        [Fact]
        public void UpdateObjectMovesNextConnect()
        {
            Storage Old = Register( 6), New = new Storage();
            // UPDATE_OBJECT changes only the stored address; the old link closes on
            // STORAGE_DISCONNECT, and the next request is expected to reconnect to New.
            Send( UPDATE_OBJECT, 6, New.SS( 6));
            Res( UPDATE_OBJECT, 6);
            Send( STORAGE_DISCONNECT, 6, New.SS( 6));
            Old.Expect( "CLOSE");
            Send( GET_STATUS, 6);
            New.Expect( "STORAGE_CONNECT");
        }

        [Fact]
        public void SessionLogoutDropsEverySession()
        {
            Register( 7);
            Storage B = Register( 8);
            // Logging out through storage 7 is expected to close and remove storage 8 as well.
            Send( SESSION_LOGOUT, 7);
            Res( SESSION_LOGOUT, 7);
            B.Expect( "CLOSE");
            Assert.Null( Session( 7));
            Assert.Null( Session( 8));
        }

        [Fact]
        public void StorageLeaveRemovesRemoteSessionOnly()
        {
            Storage Remote = Register( 9);
            Remote.Expect( "REGISTER");
            // Written from the storage side, this line takes the Evt_StorageLeave path in
            // OnReceive.
            Remote.W.WriteLine( "EVENT STORAGE_LEAVE");
            Evt( EVENT_TYPE.STORAGE_LEAVE, 9);
            Assert.True( SpinWait.SpinUntil( () => Session( 9) == null, 5000));

            Assert.Equal( 770, Man.Evt_StorageLeave( new EventObj { m_nCommand = EVENT_TYPE.STORAGE_LEAVE, m_nUID = 10 }));

            // For storage UID 0 the leave event is still delivered, but the link stays up.
            Storage Local = Register( 0);
            Local.Expect( "REGISTER");
            Local.W.WriteLine( "EVENT STORAGE_LEAVE");
            Evt( EVENT_TYPE.STORAGE_LEAVE, 0);
            Assert.True( Session( 0).IsConnected());
        }

        [Fact]
        public void DroppedLinkIsLoggedAndReconnected()
        {
            Storage St = Register( 11);
            St.Expect( "REGISTER");
            // Closing the storage end stops the reader, which reports STORAGE_DISCONNECT; the next
            // request reconnects because bStart is true.
            St.C.Close();
            Evt( EVENT_TYPE.STORAGE_DISCONNECT, 11);
            Assert.Equal( 0, Send( GET_STATUS, 11));
            St.Expect( "GET_STATUS");
        }

        [Fact]
        public void StopServiceClosesAndRemovesSessions()
        {
            Storage St = Register( 12);
            St.Expect( "REGISTER");
            Man.StopService();
            St.Expect( "CLOSE");
            Assert.Null( Session( 12));
            // With the session gone and no StorageServer in the payload, no session can be
            // created.
            Assert.Equal( INVALID, Send( GET_STATUS, 12));
        }

        [Fact]
        public void ErrorPaths()
        {
            // An input whose ManType is REMOTE_MAN is refused with -1.
            Assert.Equal( -1, Man.AcceptInput( new Log { ManType = MAN_TYPE.REMOTE_MAN }));
            foreach( REQ_TYPE nCommand in new[] { REGISTER, UNREGISTER })
            {
                RequestObj ResObj = new RequestObj { m_nCommand = nCommand };
                Assert.Equal( INVALID, Man.OnResponse( ResObj));
                // OnResponse also writes the code into the object it was given.
                Assert.Equal( RES_CODE.INVALID_PARAM, ResObj.m_nResCode);
            }
            Assert.Equal( INVALID, Send( GET_STATUS, 13, new Unit()));
        }

        [Fact]
        public void SessionCenterConnectsFindsAndDeletes()
        {
            Storage St = new Storage();
            SessionCenter Center = new SessionCenter();
            RemoteSession s = new RemoteSession { nStorageUID = 14, SS = St.SS( 14) }, Other = new RemoteSession { nStorageUID = 15, SS = St.SS( 15) };
            Center.AddSession( Other);
            Center.AddSession( s);

            // SessionCenter is driven without the manager: start connects the added sessions, stop
            // disconnects them, and deleting storage 14 leaves storage 15 in place.
            Center.StartService();
            Assert.True( s.IsConnected());
            Center.StopService();
            Assert.False( s.IsConnected());

            Center.DeleteSessionWithStorageUID( 14);
            Assert.Null( Center.GetSessionWithStorageUID( 14));
            Assert.Same( Other, Center.GetSessionWithStorageUID( 15));
        }
    }
}
