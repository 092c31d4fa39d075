/*
 * Holds the server's small enums and its culture: Running is another name for RUNNING, not a fifth
 * state, and DefaultCulture always gives the invariant culture.
 */
using System.Globalization;

namespace Agilent.Physics
{
    public enum ExecutionStatus
    {
        BEFORE_RUN,
        RUNNING,
        ABORTED,
        Finished,
        Running = RUNNING,
    }

    public enum ProcessSourceQueue
    {
        Physics = 0,
    }

    public enum ReportEnumType
    {
        ES_Internal,
        Exception,
    }

    public static class PhysicsCulture
    {
        public static CultureInfo DefaultCulture
        {
            get { return CultureInfo.InvariantCulture; }
        }
    }
}
