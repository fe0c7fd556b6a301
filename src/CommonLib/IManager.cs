/*
 * Wires managers to their inputs. An input such as a logger implements IManInput, and the manager
 * hands it an IManInputSink through which it sends requests. Events and responses travel back the
 * other way, from the sink's OnEvent and OnResponse to the linked input. BaseMan holds the sinks,
 * issues sequence IDs and declares the service lifecycle each manager implements.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using CommonLib.Control;

namespace CommonLib.IManager
{
    public interface IManInput
    {
        MAN_TYPE ManType { get; }
        Int32 AcceptSink( IManInputSink Sink);
        Int32 OnEvent( EventObj EvtObj);
        Int32 OnResponse( RequestObj ResObj);
    }

    public abstract class IManInputSink
    {
        public MAN_TYPE     m_nManType;
        public MAN_TYPE     m_nDestManType;
        public BaseMan      m_BaseMan;
        protected IManInput m_Input;

        public abstract Int32 Request( RequestObj ReqObj);

        /// <summary>
        /// The sink stores the input before the input stores the sink, so forwarding works as soon
        /// as both sides are linked; the input's result is returned.
        /// </summary>
        public Int32 AcceptInput( IManInput Input)
        {
            m_Input = Input;
            return Input.AcceptSink( this);
        }

        public Int32 OnEvent( EventObj EvtObj)          { return m_Input.OnEvent( EvtObj); }
        public Int32 OnResponse( RequestObj ResObj)     { return m_Input.OnResponse( ResObj); }
    }

    public abstract class BaseMan : IDisposable
    {
        protected MAN_TYPE              m_nManType;
        protected SERVICE_STATUS        m_nStatus;
        protected List<IManInputSink>   m_lstInputSink  = new List<IManInputSink>();
        private UInt32                  m_nSeqID;

        /// <summary>
        /// Atomic, so sessions on different threads get distinct IDs; the first call returns 1.
        /// </summary>
        public UInt32 GetNextSeqID()    { return Interlocked.Increment( ref m_nSeqID); }

        public void AddInputSink( IManInputSink Sink)
        {
            lock( this) m_lstInputSink.Add( Sink);
        }

        public IManInputSink GetInputSink( MAN_TYPE nManType)
        {
            // Returns the first sink whose destination type matches, or null when none does.
            lock( this) return m_lstInputSink.Find( s => s.m_nDestManType == nManType);
        }

        public abstract Int32 Request( RequestObj ReqObj);
        public abstract Int32 OnResponse( RequestObj ResObj);
        public abstract Int32 StartService();
        public abstract Int32 PauseService();
        public abstract Int32 ContinueService();
        public abstract Int32 StopService();
        public abstract Int32 AcceptInput( IManInput Input);

        protected virtual void Dispose( Boolean bDisposing)
        {
        }

        public void Dispose()
        {
            Dispose( true);
            GC.SuppressFinalize( this);
        }
    }
}
