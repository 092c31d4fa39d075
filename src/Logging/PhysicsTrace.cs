using System;
using System.Diagnostics;

namespace Agilent.Physics.Logging
{
    /// <summary>
    /// Writes the server's trace lines through System.Diagnostics.Trace; a host sees them by adding
    /// a listener to Trace.Listeners.
    /// </summary>
    public static class PhysicsTrace
    {
        private static SourceLevels sm_TraceLevel = SourceLevels.Information;

        public static SourceLevels TraceLevel
        {
            get { return sm_TraceLevel; }
            set { sm_TraceLevel = value; }
        }

        /// <summary>
        /// Writes the line when the level lets the event type through: each of Critical, Error,
        /// Warning, Information and Verbose is one bit of the levels that include it.
        /// </summary>
        public static void Trace(TraceEventType eventType, string message)
        {
            if (((int)sm_TraceLevel & (int)eventType) != 0)
            {
                System.Diagnostics.Trace.WriteLine(message, eventType.ToString());
            }
        }

        public static void TraceException(string where, Exception e)
        {
            Trace(TraceEventType.Error, where + " " + e.ToString());
        }
    }
}
