/*
 * Wraps one parameters object as an IPhysicsRequest; the parameters are set at construction and
 * can only be read afterwards.
 */
using Agilent.SAPhysics.Interfaces9;

namespace Agilent.Physics
{
    /// <summary>
    /// One request of a parallel batch.
    /// </summary>
    public class PhysicsRequest : IPhysicsRequest
    {
        private IPhysicsParameters m_PhysicsParameters;

        public PhysicsRequest(IPhysicsParameters parameters)
        {
            m_PhysicsParameters = parameters;
        }

        public IPhysicsParameters PhysicsParameters
        {
            get { return m_PhysicsParameters; }
        }
    }
}
