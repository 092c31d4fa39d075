/*
 * xUnit tests of aborting through PhysicsServer, covering a running request, a queued one, an
 * unknown one and one marked aborted before it runs. Each test starts a server with Host.Start,
 * gets the "Measure" algorithm and stops the server in finally. Handlers are registered against a
 * parameters Guid, and the tests read each event's text and RequestID through Outcome objects.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Agilent.SAPhysics.Interfaces;
using Xunit;

namespace Agilent.Physics.Tests
{
    public class AbortTests
    {
        /// <summary>
        /// The text an abort-complete handler receives once an abort has been carried out.
        /// </summary>
        private const string Processed = "Abort processed. Server has finished aborting request";

        [Fact]
        public void AbortOfRunningRequestCancelsIt()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                ManualResetEventSlim started = new ManualResetEventSlim();
                Outcome cancelled = new Outcome();
                // The run goes on until BaseComplete arrives, so the abort finds it running.
                algorithm.OnExecute = (a, p) =>
                {
                    started.Set();
                    // SpinUntil returns false at the timeout instead of throwing, so a missed
                    // abort surfaces in the asserts that follow.
                    SpinWait.SpinUntil(() => a.Aborting, Host.Timeout);
                    cancelled.Done.Wait(Host.Timeout);
                };
                Parameters running = new Parameters { RequestID = Guid.NewGuid() };
                Outcome aborted = new Outcome();
                // Declared null first so that the lambda can refer to itself; it removes itself on
                // its first call, so only one BaseComplete reaches cancelled.
                BaseCompleteEventHandler once = null;
                once = (sender, e) =>
                {
                    algorithm.RemoveBaseCompleteHandler(once, running.Guid);
                    cancelled.Handle(sender, e);
                };
                algorithm.AddBaseCompleteHandler(once, running.Guid);
                algorithm.AddAbortCompleteHandler(aborted.Handle, running.Guid);
                algorithm.Schedule(running, false);
                // Waiting for started makes the abort hit a running request rather than a queued
                // one.
                Assert.True(started.Wait(Host.Timeout));
                algorithm.Abort(running);
                // The cancelled run's BaseComplete carries this text and the request's RequestID.
                Assert.Equal("Execution cancelled due to an abort.", cancelled.Text);
                Assert.Equal(running.RequestID, cancelled.Result.GetRequestID());
                // The abort completion is a separate event and is awaited on its own.
                Assert.True(aborted.Done.Wait(Host.Timeout));
                Assert.Equal(Processed, aborted.Text);
                Assert.Equal(running.RequestID, aborted.Result.GetRequestID());

                // Resetting started makes the next wait see the forced run start, not the earlier
                // one.
                started.Reset();
                // ForceAbort marks the request before it aborts it, so an algorithm that unwinds
                // at once can also bring an "Abort ignored" first.
                Parameters forced = new Parameters();
                ManualResetEventSlim forceAborted = new ManualResetEventSlim();
                // Registered for forced.Guid only, so events of the earlier request cannot set it.
                algorithm.AddAbortCompleteHandler((sender, e) =>
                {
                    if (e.getInformation()[0].Text == Processed) forceAborted.Set();
                }, forced.Guid);
                algorithm.Schedule(forced, false);
                Assert.True(started.Wait(Host.Timeout));
                server.ForceAbort();
                Assert.True(forceAborted.Wait(Host.Timeout));
                // A zero count shows that the force-aborted run left nothing on Completed.
                Assert.Equal(0, algorithm.Completed.CurrentCount);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void AbortOfQueuedRequestRemovesIt()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                List<int> executed = new List<int>();
                algorithm.OnExecute = (a, p) => executed.Add(((Parameters)p).Value);
                // Pausing keeps the queue from starting, so the request scheduled next stays
                // queued.
                Host.PauseAndWait(server);
                Parameters queued = new Parameters { Value = 1, RequestID = Guid.NewGuid() };
                algorithm.Schedule(queued, false);
                Outcome aborted = new Outcome();
                Outcome other = new Outcome();
                algorithm.AddAbortCompleteHandler(aborted.Handle, queued.Guid);
                // A handler under another Guid shows that abort events reach only the matching
                // request.
                algorithm.AddAbortCompleteHandler(other.Handle, Guid.NewGuid());
                algorithm.Abort(queued);
                Assert.Equal(Processed, aborted.Text);
                Assert.Equal(queued.RequestID, aborted.Result.GetRequestID());
                Assert.False(other.Done.IsSet);

                algorithm.Schedule(new Parameters { Value = 2 }, false);
                server.Continue();
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                // Only Value 2 ran, which shows the aborted request was taken off the queue.
                Assert.Equal(new[] { 2 }, executed);
            }
            finally
            {
                // Resumes the server before Stop, even when an assert fails before the first
                // Continue.
                server.Continue();
                server.Stop();
            }
        }

        [Fact]
        public void AbortOfUnknownRequestIsIgnored()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                Parameters unknown = new Parameters();
                Outcome ignored = new Outcome();
                Outcome idle = new Outcome();
                algorithm.AddAbortCompleteHandler(ignored.Handle, unknown.Guid);
                algorithm.AddBaseCompleteHandler(idle.Handle, unknown.Guid);
                // The request was never scheduled, so both handlers get an "ignored" answer.
                algorithm.Abort(unknown);
                Assert.Equal("Abort ignored. Could not find request on the queue", ignored.Text);
                Assert.Equal("Abort Ignored, algorithm idle.", idle.Text);

                // After a finished run and a pause the algorithm is idle again, and an abort gets
                // the idle answer again.
                algorithm.Schedule(new Parameters(), false);
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                Host.PauseAndWait(server);
                Parameters afterRun = new Parameters();
                Outcome idleAfterRun = new Outcome();
                algorithm.AddBaseCompleteHandler(idleAfterRun.Handle, afterRun.Guid);
                algorithm.Abort(afterRun);
                Assert.Equal("Abort Ignored, algorithm idle.", idleAfterRun.Text);
            }
            finally
            {
                server.Stop();
            }
        }

        [Fact]
        public void RequestAbortedBeforeItRunsIsNotExecuted()
        {
            PhysicsServer server = Host.Start();
            try
            {
                Algorithm algorithm = (Algorithm)server.InitializeAlgorithm("Measure");
                List<int> executed = new List<int>();
                algorithm.OnExecute = (a, p) => executed.Add(((Parameters)p).Value);
                // With no handler attached, setting the mark only records it; SetAbortHandler
                // later returns true and marks the handler too.
                Parameters marked = new Parameters { Value = 1, RequestID = Guid.NewGuid(), AbortRequested = true };
                Outcome aborted = new Outcome();
                algorithm.AddAbortCompleteHandler(aborted.Handle, marked.Guid);
                algorithm.Schedule(marked, false);
                algorithm.Schedule(new Parameters { Value = 2 }, false);
                Assert.True(algorithm.Completed.Wait(Host.Timeout));
                // The marked request was scheduled first, yet only Value 2 ran, and its abort was
                // still reported with its RequestID.
                Assert.Equal(new[] { 2 }, executed);
                Assert.Equal(Processed, aborted.Text);
                Assert.Equal(marked.RequestID, aborted.Result.GetRequestID());
            }
            finally
            {
                server.Stop();
            }
        }
    }
}
