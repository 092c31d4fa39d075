/*
 * Starts a server with multi-queue mode on, turns the mode off again, and runs one request whose
 * algorithm names its own queue. The domain's data slots carry back whether the mode stayed on and
 * which thread ran Execute. The expected name "QueueServer2" matches the queue id that
 * QueuedAlgorithm reports.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace Agilent.Physics.Tests
{
    /// <summary>
    /// MultiQueueEnabled latches at the first Init of the process, so this runs in an AppDomain of
    /// its own, whatever ran before it.
    /// </summary>
    public class MultiQueueTests
    {
        public class QueuedAlgorithm : Algorithm
        {
            public QueuedAlgorithm(PhysicsServer server) : base(server) { }
            /// <summary>
            /// Declares queues 0 and 2, while GetQueueID sends every request to queue 2.
            /// </summary>
            public override IList<int> GetQueueIdSet() { return new List<int> { 0, 2 }; }
            public override int GetQueueID(IPhysicsParameters parameters) { return 2; }
        }

        [Fact]
        public void AlgorithmRunsOnTheQueueItNames()
        {
            // Reusing the current setup information lets the new domain load this test assembly
            // and the library it tests.
            AppDomain domain = AppDomain.CreateDomain("MultiQueue", null, AppDomain.CurrentDomain.SetupInformation);
            try
            {
                domain.DoCallBack(RunOnOwnQueue);
                // true shows that setting the flag to false after Init had no effect on the
                // running server.
                Assert.Equal(true, domain.GetData("latched"));
                Assert.Equal("QueueServer2", domain.GetData("thread"));
            }
            finally
            {
                AppDomain.Unload(domain);
            }
        }

        private static void RunOnOwnQueue()
        {
            // Set before Host.Start, because the flag is fixed when Init runs.
            PhysicsServer.MultiQueueEnabled = true;
            PhysicsServer server = Host.Start(new Hashtable { { "Queued", new Builder(s => new QueuedAlgorithm(s)) } });
            try
            {
                PhysicsServer.MultiQueueEnabled = false;
                AppDomain.CurrentDomain.SetData("latched", PhysicsServer.MultiQueueEnabled);
                QueuedAlgorithm algorithm = (QueuedAlgorithm)server.InitializeAlgorithm("Queued");
                algorithm.OnExecute = (a, p) => AppDomain.CurrentDomain.SetData("thread", Thread.CurrentThread.Name);
                algorithm.Schedule(new Parameters(), false);
                // Waiting here ensures the thread name has been stored before DoCallBack returns.
                algorithm.Completed.Wait(Host.Timeout);
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
