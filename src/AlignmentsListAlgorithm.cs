using System.Collections;
using Agilent.Physics.AlignmentsList;

namespace Agilent.Physics
{
	// PhysicsAlgorithm class
	// Allows you to register your own algorithm classes with PhysicsService.
	// When the request gets routed to your class it will call the Execute method below.
	// When you register the algorithm class with PhysicsService, the name of your class
	// must match the name of the class in PhysicsService to route the request to this
	// class.
	// This algorithm returns the alignments table and the groups list

	public class AlignmentsListAlgorithm : PhysicsAlgorithm, IAlignmentsListEvents
	{
		private Hashtable m_AlignmentsHT;
        private ArrayList m_GroupsList;
		private bool	  m_SimulatedHardware;

		/// <summary>
		/// constructor 
		/// </summary>
		public AlignmentsListAlgorithm(PhysicsServer server, ArrayList groupsList, Hashtable alignmentsHT) : base (server) 
		{
			// Read once at construction; a change in the registry value only takes effect for
			// algorithms built afterwards.
			m_SimulatedHardware = RegistryAccess.Instance.GetBoolSAPhysicsRegistryValue("SimulatedHardware");
			m_AlignmentsHT	= alignmentsHT;
            m_GroupsList	= groupsList;
		}

        /// <summary>
        /// sends the alignments table and the groups list back to the client
        /// </summary>
        public override void Execute(IPhysicsParameters parameters)
        {
            // A request aborted before it runs sends nothing to the client, since Complete is
            // never raised.
            if (!m_currentAbortHandler.abortRequested())
            {        
			    // call delegate to Complete so PhysicsService can send the results back to the client
			    AlignmentsListEventArgs e = new AlignmentsListEventArgs();
			    // Simulated hardware gets empty but non-null collections so the client receives
			    // the same shape of reply.
			    if (!m_SimulatedHardware)
			    {
				    // The builder's collections are passed by reference, not copied, so every
				    // algorithm instance shares them.
				    e.setAlignmentsHT(m_AlignmentsHT);
				    e.setGroupsList(m_GroupsList);
			    }
			    else
			    {
				    e.setAlignmentsHT(new Hashtable());
				    e.setGroupsList(new ArrayList());
			    }

			    //send the results
				if (Complete != null) 
				{
					// The sender is passed as null, so handlers cannot rely on it to identify this
					// algorithm.
					this.Complete(null, e);
				}
            }
        }

        // Implement IAlignmentsListEvents
        #region IAlignmentsListEvents Members
        /// <summary>
        /// delegate for Complete
        /// </summary>
        public event CompleteHandler Complete;
        #endregion

	}
}
