using System;
using Agilent.SAPhysics.Interfaces;

namespace Agilent.Physics
{
    /// <summary>
    /// The base of every request's parameters. A new instance has a new Guid, which the queues and
    /// the completion handlers match on. Equals and ToString are left to derived parameters.
    /// </summary>
    public class PhysicsParameters : IPhysicsParameters3, ICloneable
    {
        private readonly object m_lock = new object();
        private IPhysicsAlgorithm m_Algorithm;
        private Guid m_Guid = Guid.NewGuid();
        private Guid m_RequestID;
        private bool m_AbortRequested;
        private AbortHandler m_AbortHandler;

        public IPhysicsAlgorithm Algorithm
        {
            get { return m_Algorithm; }
            set { m_Algorithm = value; }
        }

        public Guid Guid
        {
            get { return m_Guid; }
            set { m_Guid = value; }
        }

        public Guid RequestID
        {
            get { return m_RequestID; }
            set { m_RequestID = value; }
        }

        /// <summary>
        /// Setting it while a handler is attached marks that handler aborted, so the running
        /// algorithm sees abortRequested() turn true.
        /// </summary>
        public bool AbortRequested
        {
            get { return m_AbortRequested; }
            set
            {
                lock (m_lock)
                {
                    m_AbortRequested = value;
                    if (value && m_AbortHandler != null)
                    {
                        m_AbortHandler.setAbortRequested();
                    }
                }
            }
        }

        /// <summary>
        /// Attaches the handler that runs this request (null detaches it). Returns true when this
        /// request was aborted before the run: the handler is then marked aborted too.
        /// </summary>
        public bool SetAbortHandler(IPhysicsAbortHandler handler)
        {
            lock (m_lock)
            {
                m_AbortHandler = handler as AbortHandler;
                if (m_AbortHandler == null)
                {
                    return false;
                }
                m_AbortHandler.setExecutingGuid(m_Guid);
                if (m_AbortRequested)
                {
                    m_AbortHandler.setAbortRequested();
                }
                return m_AbortRequested;
            }
        }

        public object Clone()
        {
            return MemberwiseClone();
        }
    }
}
