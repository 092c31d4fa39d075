using System;

namespace Agilent.Physics
{
    /// <summary>
    /// Marks the objects that PhysicsServer creates, stores and returns as algorithms.
    /// </summary>
    public interface IPhysicsAlgorithm
    {
    }

    /// <summary>
    /// Marks the request server.
    /// </summary>
    public interface IPhysicsServer
    {
    }

    /// <summary>
    /// One request: the algorithm that runs it, its identity on the queues and its abort mark.
    /// </summary>
    public interface IPhysicsParameters
    {
        IPhysicsAlgorithm Algorithm { get; set; }
        Guid Guid { get; set; }
        bool AbortRequested { get; set; }
    }

    public interface IPhysicsParameters2 : IPhysicsParameters
    {
    }

    public interface IPhysicsParameters3 : IPhysicsParameters2
    {
        Guid RequestID { get; }
    }
}
