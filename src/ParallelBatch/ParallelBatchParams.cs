using System.Collections;

namespace Agilent.Physics.ParallelBatch
{
    public interface IParallelBatchEvents
    {
        event CompleteEventHandler Complete;
    }

    /// <summary>
    /// The PhysicsRequest list that a parallel batch runs, set by the caller.
    /// </summary>
    public class ParallelBatchParams : PhysicsParameters
    {
        private ArrayList m_Requests;

        public ArrayList Requests
        {
            get { return m_Requests; }
            set { m_Requests = value; }
        }
    }
}
