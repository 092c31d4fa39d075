/*
 * Drives a server started by Host.Start through the life of its requests: creation by name, queue
 * order, pausing and stepping, stopping, aborts, error lists, previews under the global lock,
 * tracing and version reporting. Most facts give the test Algorithm an OnExecute or OnPreview
 * delegate that records what happened. They then wait on its Completed semaphore, released once
 * per FireComplete. Facts that pause the queue call Continue in finally before stopping, and trace
 * facts remove their listener.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using Agilent.Physics.Batch;
using Agilent.Physics.Logging;
using Agilent.Physics.ParallelBatch;
using Agilent.Physics.RequestTypesList;
using Agilent.SAPhysics.Interfaces;
using Xunit;

namespace Agilent.Physics.Tests
{
    public class ServerTests
    {
        [Fact]
        public void HostRunsRequestToCompletion()
        {
            PhysicsServer server = Host.Start();
            try
            {
                // Host.Start registers "Measure" with a builder that creates the test Algorithm.
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                int executed = 0;
                algorithm.OnExecute = (a, p) => executed = ((Parameters)p).Value;
                algorithm.Schedule(new Parameters { Value = 7 }, false);
                // Completed is released in FireComplete, so a successful wait means Execute has
                // run and the server has reported the run.
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                Assert.Equal(7, executed);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void StartRegistersBuiltInRequestsAndStopDiscardsTheQueue()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Assert.IsType<BatchAlgorithm>(server.InitializeAlgorithm("Batch"));
                Assert.IsType<ParallelBatchAlgorithm>(server.InitializeAlgorithm("ParallelBatch"));
                Assert.IsType<RequestTypesListAlgorithm>(server.InitializeAlgorithm("RequestTypesList"));
                Assert.IsType<AlignmentsListAlgorithm>(server.InitializeAlgorithm("AlignmentsList"));

                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                ManualResetEventSlim started = new ManualResetEventSlim();
                List<string> ran = new List<string>();
                // The first run blocks until Abort is called, holding the queue thread so that the
                // second request is still waiting when Stop runs.
                algorithm.OnExecute = (a, p) =>
                {
                    ran.Add(Thread.CurrentThread.Name);
                    started.Set();
                    a.AbortCalled.Wait(Host.Timeout);
                };
                algorithm.Schedule(new Parameters(), false);
                algorithm.Schedule(new Parameters(), false);
                Assert.True(started.Wait(Host.Timeout));
                // Stop aborts the running request and drops the waiting one. Only one run is
                // recorded, on the thread named "QueueServer".
                server.Stop();
                Assert.Equal(new[] { "QueueServer" }, ran);
            }
            finally
            {
                // A second Stop, after the one above, is expected not to throw.
                server.Stop();
            }
        }

        [Fact]
        public void AlgorithmsAreCreatedByRequestName()
        {
            AlignmentBuilder alignmentBuilder = new AlignmentBuilder();
            Builder otherBuilder = new Builder(s => new Algorithm(s));
            PhysicsServer server = Host.Start(new Hashtable { { "Alignment", alignmentBuilder }, { "Other", otherBuilder } });
            try
            {
                Algorithm measure = (Algorithm)server.InitializeAlgorithm("Measure");
                Algorithm other = (Algorithm)server.InitializeAlgorithmForInternalUse("Other");
                Assert.NotNull(measure.Builder);
                Assert.Same(otherBuilder, other.Builder);
                Assert.Equal("Measure", server.GetRequestName(other));

                // Alignment algorithms are created by name through the builder registered under
                // "Alignment", and each records that builder.
                Algorithm zero = (Algorithm)server.InitializeAlignmentAlgorithm("Zero");
                Assert.Same(alignmentBuilder, zero.Builder);
                Assert.Same(alignmentBuilder, ((Algorithm)server.InitializeAlignmentAlgorithmForInternalUse("Zero")).Builder);
                Assert.Equal("Zero", server.GetRequestName(zero));

                // Unknown names give null from each creation method rather than throwing.
                Assert.Null(server.InitializeAlgorithm("Nope"));
                Assert.Null(server.InitializeAlgorithmForInternalUse("Nope"));
                Assert.Null(server.InitializeAlignmentAlgorithm("Nope"));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void ScheduleQueuesAsapFirstAndListsInOrder()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                List<int> executed = new List<int>();
                List<int> announced = new List<int>();
                algorithm.OnExecute = (a, p) => executed.Add(((Parameters)p).Value);
                server.NewRequest += (sender, e) => announced.Add(((Parameters)e.Parameters).Value);
                // Pausing first lets all six requests be queued before any of them runs, so the
                // order seen depends only on the queueing rules.
                Host.PauseAndWait(server);
                algorithm.Schedule(new Parameters { Value = 1 }, false);
                algorithm.Schedule(new ArrayList { new Parameters { Value = 2 }, new Parameters { Value = 3 } }, false);
                // An asap request goes ahead of normally queued ones, so 4 runs before 1, 2 and 3.
                // The asap list 5, 6 then goes ahead of 4 while keeping its own order, giving 5,
                // 6, 4, 1, 2, 3.
                algorithm.Schedule(new Parameters { Value = 4 }, true);
                algorithm.Schedule(new ArrayList { new Parameters { Value = 5 }, new Parameters { Value = 6 } }, true);
                server.Continue();
                for (int i = 0; i < 6; i++)
                {
                    Assert.True(algorithm.Completed.Wait(Host.Timeout));
                }
                Assert.Equal(new[] { 5, 6, 4, 1, 2, 3 }, executed);
                // NewRequest follows execution order, not scheduling order (1 to 6), since both
                // lists match.
                Assert.Equal(executed, announced);
            }
            finally
            {
                server.Continue();
                server.Stop();
            }
        }

        [Fact]
        public void ThrowingAlgorithmIsTracedAndTheQueueGoesOn()
        {
            StringWriter log = new StringWriter();
            TraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                algorithm.OnExecute = (a, p) =>
                {
                    // Only value 1 throws. The fact expects the exception's message in the Trace
                    // output and a completion to follow.
                    if (((Parameters)p).Value == 1) throw new InvalidOperationException("broken request");
                };
                algorithm.Schedule(new Parameters { Value = 1 }, false);
                algorithm.Schedule(new Parameters { Value = 2 }, false);
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                Assert.Contains("broken request", log.ToString());
            }
            finally
            {
                server.Stop();
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void StepRunsOneRequestThenPausesAgain()
        {
            PhysicsServer server = Host.Start();
            try
            {
                // Set before anything runs, so the priority seen inside Execute shows the queue
                // thread takes the server's ThreadPriority.
                server.ThreadPriority = ThreadPriority.BelowNormal;
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                List<int> executed = new List<int>();
                ThreadPriority priority = ThreadPriority.Normal;
                algorithm.OnExecute = (a, p) =>
                {
                    executed.Add(((Parameters)p).Value);
                    priority = Thread.CurrentThread.Priority;
                };
                Host.PauseAndWait(server);
                algorithm.Schedule(new Parameters { Value = 1 }, false);
                algorithm.Schedule(new Parameters { Value = 2 }, false);
                // Step releases the paused queue for a single request. The following PauseAndWait
                // must return because the queue pauses again after that one run.
                server.Step();
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                Host.PauseAndWait(server);
                Assert.Equal(new[] { 1 }, executed);
                server.Continue();
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                Assert.Equal(new[] { 1, 2 }, executed);
                Assert.Equal(ThreadPriority.BelowNormal, priority);
            }
            finally
            {
                server.Continue();
                server.Stop();
            }
        }

        [Fact]
        public void StopEndsAPausedQueue()
        {
            PhysicsServer server = Host.Start();
            // Stop runs on a background thread so that a hang fails the Join instead of blocking
            // the test run. Continue in finally releases the queue if Stop did not.
            Thread stopping = new Thread(server.Stop) { IsBackground = true };
            try
            {
                Host.PauseAndWait(server);
                stopping.Start();
                Assert.True(stopping.Join(Host.Timeout), "Stop did not end the paused queue");
            }
            finally
            {
                server.Continue();
            }
        }

        [Fact]
        public void EachRunStartsWithACleanErrorList()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                algorithm.OnExecute = (a, p) =>
                {
                    // Only the first run inserts an error, a warning and an information entry, in
                    // that order, and FireComplete copies them into Information. The second run's
                    // empty Information shows the list is cleared before each run.
                    if (((Parameters)p).Value != 1) return;
                    a.insertError(1, "Test", "error", "");
                    a.insertWarning(2, "Test", "warning", "");
                    a.insertInformation(ReportEnumType.ES_Internal, "information");
                };
                algorithm.Schedule(new Parameters { Value = 1 }, false);
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                Assert.Equal(new[] { InformationType.ERROR, InformationType.WARNING, InformationType.INFO },
                    Array.ConvertAll(algorithm.Information, i => i.InformationType));
                Assert.Equal("information", algorithm.Information[2].OptionalText);

                algorithm.Schedule(new Parameters { Value = 2 }, false);
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                Assert.Empty(algorithm.Information);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void HardwareSyncIsRequiredUnlessTheSameRequestRanCleanly()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                List<bool> sync = new List<bool>();
                algorithm.OnExecute = (a, p) =>
                {
                    // The flag is logged on arrival and then cleared, so each true entry means the
                    // server set it again before that run.
                    sync.Add(a.SyncWithHWRequired);
                    a.SyncWithHWRequired = false;
                    // The fourth run reports an error and the sixth spins until an abort is
                    // requested, which sets up the runs that follow each of them.
                    if (sync.Count == 4) a.insertError(1, "Test", "error", "");
                    if (sync.Count == 6) SpinWait.SpinUntil(() => a.Aborting, Host.Timeout);
                };
                foreach (int value in new[] { 1, 1, 2, 2, 2, 2, 2 })
                {
                    algorithm.Schedule(new Parameters { Value = value }, false);
                }
                for (int i = 0; i < 5; i++)
                {
                    Assert.True(algorithm.Completed.Wait(Host.Timeout));
                }
                // Five waits cover the first five runs. SpinUntil then makes sure the sixth run is
                // inside Execute before ForceAbort is called.
                SpinWait.SpinUntil(() => sync.Count == 6, Host.Timeout);
                server.ForceAbort();
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                // new algorithm, same, other parameters, same, after errors, same, after an abort
                Assert.Equal(new[] { true, false, true, false, true, false, true }, sync);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void InternalExecuteRunsACloneOnTheCallersThread()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                Parameters parameters = new Parameters { Value = 21 };
                IPhysicsParameters ran = null;
                int thread = 0;
                algorithm.OnExecute = (a, p) =>
                {
                    ran = p;
                    thread = Thread.CurrentThread.ManagedThreadId;
                    a.Result = ((Parameters)p).Value * 2;
                };
                // InternalExecute runs synchronously and returns what Execute stored through
                // Result: 21 doubled gives 42.
                Assert.Equal(42, algorithm.InternalExecute(parameters, new AbortHandler()));
                // The run receives an equal but distinct object, so the parameters are cloned
                // first; Parameters.Equals compares Value.
                Assert.NotSame(parameters, ran);
                Assert.Equal(parameters, ran);
                Assert.Equal(Thread.CurrentThread.ManagedThreadId, thread);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void PreviewCarriesItsInformationAndClientAndSwallowsErrors()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                ClientEventSupport client = new ClientEventSupport();
                algorithm.OnPreview = p =>
                {
                    algorithm.insertInformation(ReportEnumType.ES_Internal, "previewed");
                    return new PhysicsResultEventArgs();
                };
                // The returned args carry the client that was passed in and the information the
                // preview inserted, yet the algorithm's own error list is empty afterwards.
                PhysicsResultEventArgs result = (PhysicsResultEventArgs)algorithm.PreviewSettings(new Parameters(), client);
                Assert.Same(client, result.GetEventClient());
                Assert.Contains(result.getInformation(), i => i.OptionalText == "previewed");
                Assert.Empty(algorithm.RetrieveErrorInfo());

                algorithm.OnPreview = p => { throw new InvalidOperationException("preview failed"); };
                // A throwing preview returns null instead of letting the exception escape.
                Assert.Null(algorithm.PreviewSettings(new Parameters()));
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void GlobalLockHoldsPreviewsAndExecution()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                ManualResetEventSlim executed = new ManualResetEventSlim();
                ManualResetEventSlim previewed = new ManualResetEventSlim();
                algorithm.OnExecute = (a, p) => executed.Set();
                algorithm.OnPreview = p => { previewed.Set(); return null; };
                // While the test holds the global lock, neither the scheduled Execute nor the
                // preview on another thread starts within the 300 and 100 ms windows. Both proceed
                // once the lock is disposed.
                using (PhysicsAlgorithm.Lock())
                {
                    algorithm.Schedule(new Parameters(), false);
                    new Thread(() => algorithm.PreviewSettings(new Parameters())).Start();
                    Assert.False(executed.Wait(300));
                    Assert.False(previewed.Wait(100));
                }
                Assert.True(executed.Wait(Host.Timeout));
                Assert.True(previewed.Wait(Host.Timeout));

                // The finalizer's thread does not hold the locks, so it must leave them alone.
                IDisposable held = PhysicsAlgorithm.Lock();
                // Calls the lock object's Finalize through reflection on a thread that does not
                // own the lock, then disposes it normally on the owning thread.
                MethodInfo finalize = held.GetType().GetMethod("Finalize", BindingFlags.NonPublic | BindingFlags.Instance);
                Exception thrown = null;
                Thread finalizer = new Thread(() =>
                {
                    try { finalize.Invoke(held, null); } catch (Exception e) { thrown = e; }
                });
                finalizer.Start();
                finalizer.Join();
                held.Dispose();
                Assert.Null(thrown);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void VerboseTraceShowsEachRunsParameters()
        {
            StringWriter log = new StringWriter();
            TraceListener listener = new TextWriterTraceListener(log);
            Trace.Listeners.Add(listener);
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                algorithm.Schedule(new Parameters { Value = 4 }, false);
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                // At the default trace level a run's parameters are not traced. At Verbose a
                // parameter section with ToString's "Value=5" appears.
                Assert.DoesNotContain("Value=4", log.ToString());

                PhysicsTrace.TraceLevel = SourceLevels.Verbose;
                algorithm.Schedule(new Parameters { Value = 5 }, false);
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                Assert.Contains("--Algorithm Parameters--", log.ToString());
                Assert.Contains("Value=5", log.ToString());
            }
            finally
            {
                server.Stop();
                // The trace level is static, so it is restored for the facts that run afterwards.
                PhysicsTrace.TraceLevel = SourceLevels.Information;
                Trace.Listeners.Remove(listener);
            }
        }

        [Fact]
        public void VersionIsTheAssemblys()
        {
            PhysicsServer server = Host.Start();
            try
            {
                IPhysicsAlgorithm algorithm = server.InitializeAlgorithm("Batch");
                string version = typeof(PhysicsServer).Assembly.GetName().Version.ToString();
                // The server and an algorithm it created both report the version of the assembly
                // that defines PhysicsServer.
                Assert.Equal(version, server.Version.ToString());
                Assert.Equal(version, ((PhysicsAlgorithm)algorithm).ServerVersion.ToString());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
