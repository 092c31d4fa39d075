/*
 * Declares the completion types: CompleteEventArgs adds nothing to PhysicsResultEventArgs, and the
 * two delegates differ only in their argument type.
 */
using Agilent.SAPhysics.Interfaces;

namespace Agilent.Physics
{
    public class CompleteEventArgs : PhysicsResultEventArgs
    {
    }

    public delegate void CompleteEventHandler(object sender, CompleteEventArgs e);

    public delegate void CompleteHandler(object sender, PhysicsResultEventArgs e);
}
