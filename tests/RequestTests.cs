/*
 * Runs each built-in request (request-type list, alignment list, batch and parallel batch) on a
 * server started through Host. Each fact waits on the request's Complete event, bounded by
 * Host.Timeout. A logging test algorithm reveals the phase order of a parallel batch, and every
 * fact stops its server in finally. The alignment-list fact also sets and removes a registry value
 * between two runs.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using Agilent.Physics.AlignmentsList;
using Agilent.Physics.Batch;
using Agilent.Physics.ParallelBatch;
using Agilent.Physics.RequestTypesList;
using Agilent.SAPhysics.Interfaces;
using Microsoft.Win32;
using Xunit;

namespace Agilent.Physics.Tests
{
    public class RequestTests
    {
        /// <summary>
        /// Logs its Setup, Arm and CompleteAcquisition calls by acquisition id (the parameters'
        /// value); its CompleteAcquisition throws when Fail is set.
        /// </summary>
        public class PhaseAlgorithm : Algorithm
        {
            public List<string> Log;
            public bool Fail;
            public PhaseAlgorithm(PhysicsServer server) : base(server) { }
            /// <summary>
            /// Setup returns the parameters' value as the acquisition id. The fact expects Arm and
            /// CompleteAcquisition to receive that same id, so one request's three log entries
            /// share a number.
            /// </summary>
            public override int Setup(IPhysicsParameters parameters) { Log.Add("Setup" + ((Parameters)parameters).Value); return ((Parameters)parameters).Value; }
            public override void Arm(int acqID) { Log.Add("Arm" + acqID); }
            public override bool CompleteAcquisition(IPhysicsParameters parameters, int acqId)
            {
                Log.Add("Complete" + acqId);
                // Throwing after logging lets the log prove the call happened while the batch
                // reports the failure.
                if (Fail) throw new InvalidOperationException("acquisition failed");
                return true;
            }
        }

        [Fact]
        public void RequestTypesListCarriesTheRegisteredNames()
        {
            PhysicsServer server = Host.Start();
            try
            {
                RequestTypesListAlgorithm algorithm = (RequestTypesListAlgorithm)server.InitializeAlgorithm("RequestTypesList");
                ManualResetEventSlim done = new ManualResetEventSlim();
                string[] names = null;
                ((IRequestTypesEvents)algorithm).Complete += (sender, e) =>
                {
                    // The Complete args must be cast to the list-specific type before the names
                    // can be read.
                    names = ((RequestTypesListEventArgs)e).getRequestsList();
                    done.Set();
                };
                algorithm.Schedule(new PhysicsParameters(), false);
                Assert.True(done.Wait(Host.Timeout));
                // Sorting removes any dependence on registration order. The expected names leave
                // out Alignment, RequestTypesList and AlignmentsList, even though all three can be
                // created by name.
                Array.Sort(names);
                Assert.Equal(new[] { "Batch", "Measure", "ParallelBatch" }, names);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AlignmentsListIsEmptyOnSimulatedHardware()
        {
            AlignmentBuilder alignmentBuilder = new AlignmentBuilder();
            PhysicsServer server = Host.Start(new Hashtable { { "Alignment", alignmentBuilder } });
            try
            {
                AlignmentsListEventArgs real = ListAlignments(server);
                // Without the registry value, the args hand back the builder's own Hashtable and
                // ArrayList objects.
                Assert.Same(alignmentBuilder.AlignmentsHT, real.getAlignmentsHT());
                Assert.Same(alignmentBuilder.GroupsList, real.getGroupsList());

                // Writing under HKEY_LOCAL_MACHINE needs rights to that hive. Setting
                // SimulatedHardware to 1 is what empties the lists below.
                using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SOFTWARE\SAPhysics"))
                {
                    key.SetValue("SimulatedHardware", 1);
                }
                try
                {
                    AlignmentsListEventArgs simulated = ListAlignments(server);
                    Assert.Empty(simulated.getAlignmentsHT());
                    Assert.Empty(simulated.getGroupsList());
                }
                finally
                {
                    // Removing the value in finally returns later runs to the real-hardware case
                    // even if the assertions fail.
                    using (RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\SAPhysics", true))
                    {
                        key.DeleteValue("SimulatedHardware");
                    }
                }
            }
            finally
            {
                server.Stop();
            }
        }

        private static AlignmentsListEventArgs ListAlignments(PhysicsServer server)
        {
            // Each call builds a fresh list algorithm and subscribes before scheduling, so the
            // Complete event cannot fire unseen.
            AlignmentsListAlgorithm algorithm = (AlignmentsListAlgorithm)server.InitializeAlgorithm("AlignmentsList");
            ManualResetEventSlim done = new ManualResetEventSlim();
            AlignmentsListEventArgs list = null;
            ((IAlignmentsListEvents)algorithm).Complete += (sender, e) =>
            {
                list = (AlignmentsListEventArgs)e;
                done.Set();
            };
            algorithm.Schedule(new PhysicsParameters(), false);
            Assert.True(done.Wait(Host.Timeout));
            return list;
        }

        [Fact]
        public void BatchCompletesAndTakesItsRequestsFromATable()
        {
            PhysicsServer server = Host.Start();
            try
            {
                BatchAlgorithm algorithm = (BatchAlgorithm)server.InitializeAlgorithm("Batch");
                ManualResetEventSlim done = new ManualResetEventSlim();
                ((IBatchEvents)algorithm).Complete += (sender, e) => done.Set();
                // A batch with no requests still raises Complete.
                algorithm.Schedule(new PhysicsParameters(), false);
                Assert.True(done.Wait(Host.Timeout));

                ArrayList requests = new ArrayList();
                Hashtable table = new Hashtable { { "Requests", requests }, { "Other", 1 } };
                BatchParams batchParams = new BatchParams();
                // Setting ParametersHT moves the "Requests" entry into the Requests property and
                // leaves the given table empty, including the unrelated "Other" key.
                batchParams.ParametersHT = table;
                Assert.Same(requests, batchParams.Requests);
                Assert.Empty(table);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ParallelBatchRunsEachPhaseForAllAndReportsAFailure()
        {
            PhysicsServer server = Host.Start(new Hashtable { { "Phase", new Builder(s => new PhaseAlgorithm(s)) } });
            try
            {
                List<string> log = new List<string>();
                PhaseAlgorithm first = (PhaseAlgorithm)server.InitializeAlgorithm("Phase");
                PhaseAlgorithm second = (PhaseAlgorithm)server.InitializeAlgorithm("Phase");
                // Sharing one log shows the order across both requests: every Setup, then every
                // Arm, then every CompleteAcquisition, rather than each request run end to end.
                first.Log = second.Log = log;
                second.Fail = true;
                ParallelBatchParams batch = new ParallelBatchParams();
                batch.Requests = new ArrayList
                {
                    new PhysicsRequest(new Parameters { Value = 1, Algorithm = first }),
                    new PhysicsRequest(new Parameters { Value = 2, Algorithm = second }),
                };
                ParallelBatchAlgorithm algorithm = (ParallelBatchAlgorithm)server.InitializeAlgorithm("ParallelBatch");
                ManualResetEventSlim done = new ManualResetEventSlim();
                PhysicsInformation[] information = null;
                ((IParallelBatchEvents)algorithm).Complete += (sender, e) =>
                {
                    information = e.getInformation();
                    done.Set();
                };
                algorithm.Schedule(batch, false);
                Assert.True(done.Wait(Host.Timeout));
                Assert.Equal(new[] { "Setup1", "Setup2", "Arm1", "Arm2", "Complete1", "Complete2" }, log);
                // Completed counts FireComplete calls. The first request completed, while the
                // second, whose CompleteAcquisition threw, did not, and its message reaches the
                // batch's information.
                Assert.Equal(1, first.Completed.CurrentCount);
                Assert.Equal(0, second.Completed.CurrentCount);
                Assert.Contains(information, i => i.OptionalText.Contains("acquisition failed"));
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
