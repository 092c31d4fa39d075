namespace Agilent.Physics.Batch
{
	/// <summary>
	/// Execute runs nothing itself; it only raises Complete. The batched requests are expected to
	/// be queued separately.
	/// </summary>
	public class BatchAlgorithm : PhysicsAlgorithm , IBatchEvents
	{
        private BatchParams Inputs;

        public event CompleteEventHandler Complete; // required by IBatchEvents

        /// <summary>
        /// Batch Algorithm is a special Algorithm.  It takes a list of other algorithms executes them and generates
        /// a complete event as if it complete was requested as the last which in a group of regular algorithms.
        /// </summary>
        /// <param name="server">The Physics server that the algorithm will run on.</param>
        public BatchAlgorithm(PhysicsServer server) : base(server)
        {
            Inputs = new BatchParams();
        }

        public override void Execute(IPhysicsParameters parameters)
		{
			//The batch algorithm is only a declarator for the interfaces.
			//It only prevents the need to declare with different names later.
			if(Complete!=null)
				Complete(null,new CompleteEventArgs());
		}//end of Function

	}//end of class declaration

}//end of namespace Agilent.Physics.Batch
