using Agilent.Physics;
using System.Collections;

namespace Agilent.Physics.Batch
{
	/// <summary>
	/// Registered by the server under "Batch". Both construct methods return the same plain
	/// BatchAlgorithm.
	/// </summary>
	[Agilent.Physics.RequestAttribute("Batch")]
	public class BatchAlgorithmBuilder : PhysicsAlgorithmBuilder
	{
        /// <summary>
        /// This overloaded command should not be used within the Agile IF or 
        /// from any non Client/Server communication arena.
        /// If IPhysicsAlgorithm.GetParameter's functionality is needed, that is,
        /// if the client needs to send group requests to the IF than be sure 
        /// to use the overloaded ConstructAlgorithmForInternalUse() version.
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
		public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
		{
		    return new BatchAlgorithm(server);
		}


        /// <summary>
        /// When used in the Agile IF, this function MUST be used if the clients desire 
        /// to use Batch Algorithms.</summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args)
        {
            return new BatchAlgorithm(server);   
                                                 
                                                 
        }

	}//end of Class
}//end of namespace
