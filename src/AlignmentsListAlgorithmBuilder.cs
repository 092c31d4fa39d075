using System.Collections;
using Agilent.SAPhysics.Interfaces;

namespace Agilent.Physics
{
    /// <summary>
    /// This class registers the PhysicsService class with PhysicsServer
    /// </summary>
	[RequestAttribute("AlignmentsList")]  
	public class AlignmentsListAlgorithmBuilder : Agilent.Physics.PhysicsAlgorithmBuilder
	{
		/// <summary>
		/// Hashtable of alignments
		/// </summary>
		private Hashtable m_AlignmentsHT;
		/// <summary>
		/// ArrayList of Group Tree of Alignments
		/// </summary>
		private ArrayList m_GroupsList;
		
		/// <summary>
		/// ArrayList of Group Tree of Alignments
		/// </summary>
		public ArrayList GroupsList
		{
			// Set-only; these values must be assigned before ConstructAlgorithm runs, or the
			// algorithm receives null collections.
			set { m_GroupsList = value; }
		}
		/// <summary>
		/// Hashtable of alignments
		/// </summary>
		public Hashtable AlignmentsHT
		{
			set { m_AlignmentsHT = value; }
		}

		/// <summary>
        /// Create an instance of the object that will get executed in PhysicsServer
        /// </summary>
        /// <returns></returns>
        public override Agilent.Physics.IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // Each request gets a fresh algorithm, and it holds the collections assigned at
            // construction time, not any later reassignment.
            return new AlignmentsListAlgorithm(server, m_GroupsList, m_AlignmentsHT);
        }

        /// <summary>
        /// constructs the algorithm that will handle internal request rather than request from client.
        /// 
        /// </summary>
        /// <param name="server"></param>
        /// <param name="args"></param>
        /// <returns></returns>
        public override Agilent.Physics.IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            // Internal requests get the same reply as client requests; args is not used.
            return new AlignmentsListAlgorithm(server, m_GroupsList, m_AlignmentsHT); 
        }
	}
}
