/*
 * Holds the alignments table and the groups list of a finished AlignmentsList request through
 * setter and getter pairs. The setters keep the collections they are given, not copies, and the
 * getters return them as kept; both are null until set.
 */
using System.Collections;
using Agilent.SAPhysics.Interfaces;

namespace Agilent.Physics.AlignmentsList
{
    /// <summary>
    /// Carries the alignments table and the groups list back to the client.
    /// </summary>
    public class AlignmentsListEventArgs : PhysicsResultEventArgs
    {
        private Hashtable m_AlignmentsHT;
        private ArrayList m_GroupsList;

        public void setAlignmentsHT(Hashtable alignmentsHT)
        {
            m_AlignmentsHT = alignmentsHT;
        }

        public Hashtable getAlignmentsHT()
        {
            return m_AlignmentsHT;
        }

        public void setGroupsList(ArrayList groupsList)
        {
            m_GroupsList = groupsList;
        }

        public ArrayList getGroupsList()
        {
            return m_GroupsList;
        }
    }

    /// <summary>
    /// A client subscribes here to receive those arguments.
    /// </summary>
    public interface IAlignmentsListEvents
    {
        event CompleteHandler Complete;
    }
}
