using System.Collections;

namespace Agilent.Physics
{
    /// <summary>
    /// A builder that can construct PhysicsAlgorithms
    /// of the type defined.
    /// </summary>
    /// <remarks>This was built for the AgileIF allowing the IF to determine what type
    /// of algorithm meets the connection string request.</remarks>
    public abstract class PhysicsAlgorithmBuilder
    {
        /// <summary>
        /// Abstract definition of ConstructAlgorithm.
        /// </summary>
        /// <param name="server"></param>
        /// <returns></returns>
        public abstract IPhysicsAlgorithm ConstructAlgorithm(  PhysicsServer server );
        /// <summary>
        /// Abstract definition of ConstructAlgorithmForInternalUse.
        /// This overload allows certain Physics parameter to be set if
        /// Alg is created for internal Physics use.
        /// </summary>
        /// <param name="server">Server that is passed the request</param>
        /// <returns>An IPhysicsAlgorithm</returns>
        public abstract IPhysicsAlgorithm ConstructAlgorithmForInternalUse( PhysicsServer server, Hashtable args );

        /// <summary>
        /// OLD-Should never be used!!!!!!!!!!
        /// Determine which <see cref="#IQueue"/> should service the <see cref="IPhysicsAlgorithm"/>
        /// as instantiated by the <see cref="PhysicsAlgorithmBuilder.ConstructAlgorithm"/> function.
        /// </summary>
        /// <param name="server">The physics server that will run the constructed <see cref="IPhysicsAlgorithm"/></param>
        /// <param name="queue">The queue to which the algorithm will be assigned.</param>
        /// <returns>The instantiateded Physics Algorithm</returns>
        public virtual IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, int queue = PhysicsServer.MainQueueId)
        {
            return null;
        }
     
    }
    /// <summary>
    /// The server fetches this builder from the "Alignment" key; the string overloads pick the
    /// alignment by name.
    /// </summary>
    public abstract class PhysicsAlignmentAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        public abstract IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, string s);
        public abstract IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, string s, Hashtable args);
        public abstract System.Collections.ArrayList  GroupsList { get; }
        public abstract System.Collections.Hashtable  AlignmentsHT { get; }
    }
}
