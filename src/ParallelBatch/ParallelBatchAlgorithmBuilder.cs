using System.Collections;

namespace Agilent.Physics.ParallelBatch
{
	/// <summary>
	/// The server also registers this builder under "ParallelBatch" by itself.
	/// </summary>
	[Agilent.Physics.RequestAttribute("ParallelBatch")]
	public class ParallelBatchAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
		    return new ParallelBatchAlgorithm(server);
		}

        /// <summary>
        /// When used in the Agile IF, this function MUST be used if the clients desire
        /// to use Batch Algorithms.</summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return new ParallelBatchAlgorithm(server);   


        }

	}//end of Class
}//end of namespace
