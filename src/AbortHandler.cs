using System;
using Agilent.SAPhysics.Interfaces;

namespace Agilent.Physics
{
    /// <summary>
    /// Tells a running algorithm whether the request it runs has been aborted.
    /// </summary>
    public class AbortHandler : IPhysicsAbortHandler
    {
        private volatile bool m_AbortRequested;
        private Guid m_CurrentRunningGuid;

        public bool abortRequested()
        {
            return m_AbortRequested;
        }

        /// <summary>
        /// Records the request that now runs and clears the abort mark.
        /// </summary>
        public void setExecutingGuid(Guid guid)
        {
            m_CurrentRunningGuid = guid;
            m_AbortRequested = false;
        }

        public void setAbortRequested()
        {
            m_AbortRequested = true;
        }

        public Guid CurrentRunningGuid
        {
            get { return m_CurrentRunningGuid; }
        }
    }
}
