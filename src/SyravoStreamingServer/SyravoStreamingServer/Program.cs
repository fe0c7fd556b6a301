/*
 * Starts the remote manager with a LogMan as its input. Each console line is then sent as a
 * request and its result is logged, until input ends or a line reads quit; the manager is then
 * stopped and disposed.
 */
using System;
using CommonLib;
using DllMstrRemoteMan;

namespace SyravoStreamingServer
{
    class Program
    {
        static void Main( String[] args)
        {
            LogMan          Log     = new LogMan();
            MstrRemoteMan   Man     = MstrRemoteMan.GetInstance();
            String          strLine;

            Man.AcceptInput( Log);
            Man.StartService();

            while( ((strLine = Console.ReadLine()) != null) && (strLine.Trim() != "quit"))
            {
                NVRUtil.OutputDebugString( LOG_LEVEL.FUNC, Log, String.Format( "[{0}] returns {1}", strLine, (RES_CODE)Log.Request( strLine)));
            }

            Man.StopService();
            Man.Dispose();
        }
    }
}
