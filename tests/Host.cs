using System;
using System.Collections;
using System.Threading;
using Agilent.Physics;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.Physics.Tests
{
    /// <summary>
    /// What a host hands the server: its alignment builder under "Alignment" and its measurement
    /// algorithms' builders.
    /// </summary>
    public class AlignmentBuilder : PhysicsAlignmentAlgorithmBuilder
    {
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server) { return null; }
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args) { return null; }
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, string s) { return s == "Zero" ? new Algorithm(server) : null; }
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, string s, Hashtable args) { return ConstructAlgorithm(server, s); }
        public override ArrayList GroupsList { get; } = new ArrayList { "Zeroes" };
        public override Hashtable AlignmentsHT { get; } = new Hashtable { { "Zero", 1 } };
    }

    public class Builder : PhysicsAlgorithmBuilder
    {
        private Func<PhysicsServer, PhysicsAlgorithm> m_Make;
        public Builder(Func<PhysicsServer, PhysicsAlgorithm> make) { m_Make = make; }
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server) { return m_Make(server); }
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args) { return m_Make(server); }
    }

    /// <summary>
    /// A measurement algorithm whose Execute runs what the test gives it; it counts its completions.
    /// </summary>
    public class Algorithm : PhysicsAlgorithm
    {
        public Action<Algorithm, IPhysicsParameters> OnExecute;
        public readonly SemaphoreSlim Completed = new SemaphoreSlim(0);
        public Algorithm(PhysicsServer server) : base(server) { }
        public override void Execute(IPhysicsParameters parameters) { if (OnExecute != null) OnExecute(this, parameters); }
        public override void FireComplete() { Completed.Release(); }
        public bool Aborting { get { return m_currentAbortHandler.abortRequested(); } }
        public object Result { set { m_returnData = value; } }
    }

    /// <summary>
    /// Parameters that are Equal when their values are.
    /// </summary>
    public class Parameters : PhysicsParameters
    {
        public int Value;
        public override bool Equals(object other) { Parameters p = other as Parameters; return p != null && p.Value == Value; }
        public override int GetHashCode() { return Value; }
        public override string ToString() { return "Value=" + Value; }
    }

    public static class Host
    {
        public const int Timeout = 10000;

        public static PhysicsServer Start()
        {
            Hashtable builders = new Hashtable();
            builders["Alignment"] = new AlignmentBuilder();
            builders["Measure"] = new Builder(server => new Algorithm(server));
            PhysicsServer physicsServer = new PhysicsServer(builders);
            physicsServer.Init();
            return physicsServer;
        }

        public static void Wait(SemaphoreSlim done)
        {
            Assert.True(done.Wait(Timeout), "timed out");
        }
    }
}
