using System;
using System.Collections;
using System.Threading;
using Agilent.SAPhysics.Interfaces;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Agilent.Physics.Tests
{
    /// <summary>
    /// The alignment builder that a host hands in under "Alignment": one alignment, "Zero".
    /// </summary>
    public class AlignmentBuilder : PhysicsAlignmentAlgorithmBuilder
    {
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server) { return null; }
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args) { return null; }
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server, string s) { return s == "Zero" ? new ZeroAlignment(server) : null; }
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, string s, Hashtable args) { return ConstructAlgorithm(server, s); }
        public override ArrayList GroupsList { get; } = new ArrayList { "Zeroes" };
        public override Hashtable AlignmentsHT { get; } = new Hashtable { { "Zero", 1 } };
    }

    public class ZeroAlignment : Algorithm
    {
        public ZeroAlignment(PhysicsServer server) : base(server) { }
    }

    public class Builder : PhysicsAlgorithmBuilder
    {
        private Func<PhysicsServer, PhysicsAlgorithm> m_Make;
        public Builder(Func<PhysicsServer, PhysicsAlgorithm> make) { m_Make = make; }
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server) { return m_Make(server); }
        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, Hashtable args) { return m_Make(server); }
    }

    /// <summary>
    /// A measurement algorithm whose Execute and preview run what the test gives it. Each
    /// completion releases Completed, with the run's information kept in Information.
    /// </summary>
    public class Algorithm : PhysicsAlgorithm
    {
        public Action<Algorithm, IPhysicsParameters> OnExecute;
        public Func<IPhysicsParameters, EventArgs> OnPreview;
        public readonly SemaphoreSlim Completed = new SemaphoreSlim(0);
        public readonly ManualResetEventSlim AbortCalled = new ManualResetEventSlim();
        public PhysicsInformation[] Information;
        public Algorithm(PhysicsServer server) : base(server) { }
        public override void Execute(IPhysicsParameters parameters) { if (OnExecute != null) OnExecute(this, parameters); }
        public override void FireComplete() { Information = RetrieveErrorInfo(); Completed.Release(); }
        public override void Abort(IPhysicsParameters parameters) { AbortCalled.Set(); base.Abort(parameters); }
        protected override EventArgs LockedPreviewSettings(IPhysicsParameters parameters) { return OnPreview(parameters); }
        public bool Aborting { get { return m_currentAbortHandler.abortRequested(); } }
        public object Result { set { m_returnData = value; } }
        public PhysicsAlgorithmBuilder Builder { get { return m_myBuilder; } }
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

    /// <summary>
    /// Keeps what a BaseComplete or AbortComplete handler received.
    /// </summary>
    public class Outcome
    {
        public readonly ManualResetEventSlim Done = new ManualResetEventSlim();
        public PhysicsResultEventArgs Result;
        public void Handle(object sender, PhysicsResultEventArgs e) { Result = e; Done.Set(); }
        public string Text { get { return Result.getInformation()[0].Text; } }
    }

    public static class Host
    {
        public const int Timeout = 10000;

        /// <summary>
        /// Starts a server the way a host does: the caller's builders, an alignment builder under
        /// "Alignment" and the "Measure" request.
        /// </summary>
        public static PhysicsServer Start(Hashtable builders = null)
        {
            builders = builders ?? new Hashtable();
            builders["Alignment"] = builders["Alignment"] ?? new AlignmentBuilder();
            builders["Measure"] = new Builder(server => new Algorithm(server));
            PhysicsServer physicsServer = new PhysicsServer(builders);
            physicsServer.Init();
            return physicsServer;
        }

        /// <summary>
        /// PauseAndWait, failing instead of hanging when the queues do not pause.
        /// </summary>
        public static void PauseAndWait(PhysicsServer server)
        {
            Thread pausing = new Thread(server.PauseAndWait) { IsBackground = true };
            pausing.Start();
            Assert.True(pausing.Join(Timeout), "the queues did not pause");
        }
    }
}
