using System;
using System.Threading;
using System.Collections;
using System.Collections.Generic;
using Agilent.Physics.Logging;

namespace Agilent.Physics
{
    /// <summary>
    /// Carries the request to NewRequest handlers. Parameters is null when the request does not
    /// implement IPhysicsParameters2.
    /// </summary>
    public class NewRequestEventArgs : System.EventArgs
    {
        private IPhysicsParameters2 m_Parameters;
        public NewRequestEventArgs(IPhysicsParameters2 pIn)
        {
            m_Parameters = pIn;
        }
        public IPhysicsParameters2 Parameters
        {
            get { return m_Parameters; }
        }
    }




    /// <summary>
    /// Routes requests to one or more QueueServer threads. Queue 0 always exists at index 0; others
    /// are added only when MultiQueueEnabled.
    /// </summary>
    public class PhysicsServer : MarshalByRefObject, IPhysicsServer
    {

        /// <summary>
        /// This is the essential constructor for the server object.  The object handles the processing of Requests, Acquisitions, and processings on idle.
        /// </summary>
        public PhysicsServer(Hashtable algorithmBuilders)
        {
            // The incoming table is cloned, so the entries added below never change the caller's
            // table.
            m_Version = new Version(this.GetType().AssemblyQualifiedName );

            m_AlgorithmBuilders = algorithmBuilders.Clone() as Hashtable;
            m_RequestTypeMap = new Dictionary<Type, string>();

            //
            // Setup the Alternate Algorithms
            //
            Batch.BatchAlgorithmBuilder batchBuilder = new Batch.BatchAlgorithmBuilder();
            ParallelBatch.ParallelBatchAlgorithmBuilder parallelbatchBuilder = new ParallelBatch.ParallelBatchAlgorithmBuilder();

            m_AlgorithmBuilders["Batch"] = batchBuilder;
            m_AlgorithmBuilders["ParallelBatch"] = parallelbatchBuilder;

            List<string> listStrings = new List<string>();

            // Built before the RequestTypesList and AlignmentsList entries exist, so those two are
            // never reported. Alignment is left out on purpose; Batch and ParallelBatch are
            // included.
            foreach (string s in m_AlgorithmBuilders.Keys)
            {
                if (String.Compare(s, "Alignment") != 0) listStrings.Add(s);
            }

            Agilent.Physics.RequestTypesList.RequestTypesListAlgorithmBuilder requestsListBuilder
                = new Agilent.Physics.RequestTypesList.RequestTypesListAlgorithmBuilder();
            requestsListBuilder.Requests = listStrings.ToArray();

            m_AlgorithmBuilders["RequestTypesList"] = requestsListBuilder;

            AlignmentsListAlgorithmBuilder alignmentsListBuilder
                = new AlignmentsListAlgorithmBuilder();
            // The caller's table must hold a PhysicsAlignmentAlgorithmBuilder under "Alignment",
            // or construction fails here.
            PhysicsAlignmentAlgorithmBuilder alignmentBuilder
                = (PhysicsAlignmentAlgorithmBuilder)m_AlgorithmBuilders["Alignment"];

            alignmentsListBuilder.AlignmentsHT = alignmentBuilder.AlignmentsHT;
            alignmentsListBuilder.GroupsList = alignmentBuilder.GroupsList;

            m_AlgorithmBuilders["AlignmentsList"] = alignmentsListBuilder;

            // Queue id 0 maps to index 0, so every queue-id lookup that misses falls back to the
            // main queue.
            m_QueueMap = new Dictionary<int, int>(QueueServerMaxCount);
            m_QueueMap.Add(MainQueueId, 0);
            m_QueueSetLock = new Object();

            // Add the primary Queue...
            QueueServer qs = new QueueServer(this);
            m_QueueServers = new List<QueueServer>(QueueServerMaxCount);
            m_QueueServers.Add(qs);
        }

        public const int MainQueueId = 0;

        private const int QueueServerMaxCount = 4;
        private List<QueueServer> m_QueueServers; // Queues that execute the commands

        private System.Threading.ThreadPriority m_QueueServerThreadPriority = ThreadPriority.Normal;

        private Hashtable m_AlgorithmBuilders;
        private System.Collections.Generic.Dictionary<Type, string> m_RequestTypeMap;

        private Version m_Version;

        /// <summary>
        /// Stores the static setting determining whether MultiQueues are enabled. Needed because
        /// this setting can only be set before any Physics algorithms are executed in a test cycle.
        /// </summary>
        private static bool sm_initialized = false;

		/// <summary>
		/// Writes are ignored once Init has run, so the queue routing cannot change while requests
		/// are being processed.
		/// </summary>
		private static bool sm_MultiQueueEnabled = false;

        /// <summary>
        /// Determines whether PhysicsAlgorithms can be executed on their own Queue. Setting this to true
        /// also allows Physics Algorithms to be limited to a subset of Queues (such as a simulated queue)
        /// </summary>
        public static bool MultiQueueEnabled
        {
            get
            {
                return PhysicsServer.sm_MultiQueueEnabled;
            }
            set
            {
                if (!PhysicsServer.sm_initialized)
                {
                    PhysicsServer.sm_MultiQueueEnabled = value;
                }
            }
        }


        public IVersion Version
        {
            get { return m_Version; }
        }

        /// <summary>
        /// Also applied to every existing queue thread; each thread picks up the new value before
        /// it takes its next request.
        /// </summary>
        public ThreadPriority ThreadPriority
        {
            get { return m_QueueServerThreadPriority; }
            set
            {
                m_QueueServerThreadPriority = value;
                foreach (QueueServer qs in m_QueueServers)
                {
                    qs.ThreadPriority = value;
                }
            }
        }


        #region IPhysicsServer Members

        // We don't need a physics lifetime because we are alwyas rooted in the agileIF
        // so lets just return null.  If we have a problem getting to it we will deal then
        public override object InitializeLifetimeService()
        {
            return null;
        }

        /// <summary>
        /// Initializes the server and starts the server thread
        /// </summary>

        public void Init()
        {
            // This latches MultiQueueEnabled before the main queue thread starts.
            PhysicsServer.sm_initialized = true;
            m_QueueServers[0].ThreadPriority = this.ThreadPriority;
            m_QueueServers[0].Init(MainQueueId);
        }

        /// <summary>
        /// Tells the server to pause
        /// </summary>
        public void Pause()
        {
            foreach (QueueServer qs in m_QueueServers)
            {
                qs.Pause();
            }
        }

        /// <summary>
        /// Tells the server to pause and then waits for the server to completely pause.
        /// Normally, Pause() is used along with IsServerPaused where the caller
        /// wouldn't want to block waiting for the server to complete its request.
        /// However, the unit tests should want to block -- hence the need for this function.
        /// </summary>
        public void PauseAndWait()
        {
            // All queues are asked to pause before any wait begins, so the queues pause in
            // parallel rather than one after another.
            foreach (QueueServer qs in m_QueueServers)
            {
                qs.Pause();
            }
            foreach (QueueServer qs in m_QueueServers)
            {
                qs.WaitForPause();
            }
        }

        /// <summary>
        /// Tells the server to continue
        /// </summary>
        public void Continue()
        {
            foreach (QueueServer qs in m_QueueServers)
            {
                qs.Continue();
            }
        }

        /// <summary>
        /// Signal the server to do one acquisition then pause again
        /// </summary>
        public void Step()
        {
            // Only the main queue steps; other queues stay paused.
            m_QueueServers[0].Step();
        }

        /// <summary>
        /// Tells the server to accept no more calls, finish what it's doing, and exit with
        /// its server thread.
        /// </summary>
        public void Stop()
        {
            // Every queue is signalled first, then each is joined, so the queues shut down in
            // parallel. This blocks until each thread's current algorithm returns.
            foreach (QueueServer qs in m_QueueServers)
            {
                qs.Stop();
            }

            foreach (QueueServer qs in m_QueueServers)
            {
                qs.Thread.Join();
            }
        }

        /// <summary>
        /// This function aborts the current algorithm item on all queue servers.
        /// </summary>
        public void ForceAbort()
        {
            // This could be sent for Alg's on different queues, so tell all to AbortAlgorithm
            // if they are currently working on that request...
            foreach (QueueServer qs in m_QueueServers)
            {
                qs.ForceAbort();
            }
        }


        /// <summary>
        /// Aborts the algorithm instance which passed parameters when called.
        /// This is the IPhysicsParams overload so that requests may be aborted
        /// if a request was re-queued and the IS instance must be the same.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public bool AbortParameter(IPhysicsParameters parameters)
        {
            // Stops at the first queue that removed the request, so later queues are never asked.
            bool removed = false;
            foreach (QueueServer qs in m_QueueServers)
            {
                removed = qs.AbortParameter(parameters);
                if (removed)
                {
                    break;
                }
            }
            return removed;
        }
        #endregion

        #region Queue Server Methods
        public void ProcessAlgorithm(ArrayList parameters, bool ASAP)
        {
            lock (this)
            {
                // Each ASAP request goes to the front of its queue. Sending in reverse leaves them
                // in list order, so [A,B,C] ends up as A,B,C at the head.
                if (ASAP)             //order is a little wacky here, but this is on purpose
                {
                    for (int i = parameters.Count - 1; i >= 0; --i)
                    {
                        IPhysicsParameters p = parameters[i] as IPhysicsParameters;
                        ProcessAlgorithm(p, ASAP);
                    }
                }
                else
                {
                    foreach (IPhysicsParameters p in parameters)
                    {
                        ProcessAlgorithm(p, ASAP);
                    }
                }
            }
        }

        public void ProcessAlgorithm(IPhysicsParameters parameters, bool ASAP)
        {
            // Defaults to index 0, the main queue. A queue id that is not in the map also leaves
            // index 0, because TryGetValue writes 0 on a miss.
            int queueIndex = 0;    // By default use the physics queue

            // optimize routing by when QueueID is designated (Multi-queue is enabled)...
            int queueId = (int)ProcessSourceQueue.Physics;
            if (sm_MultiQueueEnabled)
            {
                var phyAlg = parameters.Algorithm as PhysicsAlgorithm;
                if (phyAlg != null)
                {
                    queueId = phyAlg.GetQueueID(parameters);
                    if (queueId > (int)ProcessSourceQueue.Physics)
                    {
                        lock (m_QueueSetLock)
                        {
                            m_QueueMap.TryGetValue(queueId, out queueIndex);
                        }
                    }
                }
            }

            // how about when we don't care about queueing or the Physics process is to be used.
			m_QueueServers[queueIndex].ProcessAlgorithm(parameters, ASAP);
        }

        // Called by the queue threads to notify the Server object of a new request
        // so it can fire an event with the request which will be listened to by the
        // calibrator and/or watcher.
        internal void FireNewRequest(IPhysicsParameters parameters)
        {
            // The handler is read once, so a handler removed between the check and the call
            // cannot leave it null.
            NewRequestEventHandler newRequest = NewRequest;
            if (newRequest != null)
            {
                newRequest(this, new NewRequestEventArgs(parameters as IPhysicsParameters2));
            }
        }

        public delegate void NewRequestEventHandler(object sender, NewRequestEventArgs args);
        public event NewRequestEventHandler NewRequest;

        #endregion

        #region Alg Creation

        /// <summary>
        /// Creates an algorithm of the specified type and registers it with the server for later use.
        /// Algorithms are required to be registered with a server before the IF can make a connection
        /// to it (GetParameters and Submit will both throw exceptions for non-registered algorithms)
        /// </summary>
        /// <param name="algorithmType">The type of algorithm to create</param>
        public IPhysicsAlgorithm InitializeAlgorithm(string algorithmType)
        {
            return InitializeAlgorithm(algorithmType, MainQueueId);
        }

          /// <summary>
          /// Creates an algorithm of the specified type and registers it with the server for later use.
          /// Algorithms are required to be registered with a server before the IF can make a connection
          /// to it (GetParameters and Submit will both throw exceptions for non-registered algorithms)
          /// </summary>
          /// <param name="algorithmType">The type of algorithm to create</param>
        public IPhysicsAlgorithm InitializeAlgorithm(string algorithmType, int queue)
        {
        	// An unknown type gives a null builder, so the method returns null and records
        	// nothing.
        	PhysicsAlgorithmBuilder builder =(PhysicsAlgorithmBuilder)m_AlgorithmBuilders[algorithmType];

            IPhysicsAlgorithm alt = null;
            if (builder != null)
            {
                if (queue == 1)
                {
                    alt = builder.ConstructAlgorithm(this, queue);
                }
                else
                {
                    alt = builder.ConstructAlgorithm(this);
                }
                ((PhysicsAlgorithm)alt).MyBuilder = builder;
            }
            RecordRequestType(alt, algorithmType);
            return (alt);
        }

        /// <summary>
        /// Same as InitializeAlgorithm, but used specifically by external (non-agile) interfaces.
        /// Each algorithm must determine what to do - as a rule of thumb, remote scripting
        /// commands should be set in the *ConstructAlgorithmForInternalUse* function while
        /// standard client/server requests should be handled in the *ConstructAlgorithm* function.
        /// </summary>
        /// <param name="algorithmType"></param>
        /// <returns></returns>
        public IPhysicsAlgorithm InitializeAlgorithmForInternalUse(string algorithmType)
        {
            return this.InitializeAlgorithmForInternalUse(algorithmType, null);
        }

        /// <summary>
        /// Same as InitializeAlgorithmForInternalUse, but allows certain Physics parameters
        /// to be passed in.
        /// </summary>
        /// <param name="algorithmType"></param>
        /// <returns></returns>
        public IPhysicsAlgorithm InitializeAlgorithmForInternalUse(string algorithmType, Hashtable args)
        {
            PhysicsAlgorithmBuilder builder = (PhysicsAlgorithmBuilder)m_AlgorithmBuilders[algorithmType];

            IPhysicsAlgorithm alt = null;
            if (builder != null)
            {
                alt = builder.ConstructAlgorithmForInternalUse(this, args);
                ((PhysicsAlgorithm)alt).MyBuilder = builder;
            }
            RecordRequestType(alt, algorithmType);
            return alt;
        }

        public IPhysicsAlgorithm InitializeAlignmentAlgorithm(string algorithmType)
        {
            // Goes straight to the "Alignment" builder; algorithmType names the alignment, not a
            // builder key.
            PhysicsAlignmentAlgorithmBuilder builder = (PhysicsAlignmentAlgorithmBuilder)m_AlgorithmBuilders["Alignment"];

            IPhysicsAlgorithm alt = builder.ConstructAlgorithm(this, algorithmType);
            if (alt != null)
            {
                ((PhysicsAlgorithm)alt).MyBuilder = builder;
            }
            RecordRequestType(alt, algorithmType);
            return alt;
        }

        public IPhysicsAlgorithm InitializeAlignmentAlgorithmForInternalUse(string algorithmType)
        {
            return InitializeAlignmentAlgorithmForInternalUse(algorithmType, null);
        }

        public IPhysicsAlgorithm InitializeAlignmentAlgorithmForInternalUse(string algorithmType, Hashtable args)
        {
            PhysicsAlignmentAlgorithmBuilder builder = (PhysicsAlignmentAlgorithmBuilder)m_AlgorithmBuilders["Alignment"];

            IPhysicsAlgorithm alt = builder.ConstructAlgorithmForInternalUse(this, algorithmType, args);
            if (alt != null)
            {
                ((PhysicsAlgorithm)alt).MyBuilder = builder;
            }

            RecordRequestType(alt, algorithmType);

            return alt;
        }

        /// <summary>
        /// Returns an empty string for types never created through an Initialize method, and throws
        /// if algorithm is null.
        /// </summary>
        public string GetRequestName(IPhysicsAlgorithm algorithm)
        {
            string requestName = "";
            if (m_RequestTypeMap.ContainsKey(algorithm.GetType()))
            {
                requestName = m_RequestTypeMap[algorithm.GetType()];
            }
            return requestName;
        }

        /// <summary>
        /// Only the first type-to-name pairing is kept, so a type built under several names reports
        /// the first one. Extra queues are created only on that first pairing.
        /// </summary>
        private void RecordRequestType(IPhysicsAlgorithm algorithm, string algorithmType)
        {
            Type type = null;
            if (algorithm != null)
            {
                type = algorithm.GetType();
                if (!m_RequestTypeMap.ContainsKey(type))
                {
                    m_RequestTypeMap.Add(type, algorithmType);                    
                    if (MultiQueueEnabled)
                    {
                        InitAlternateQueueServers(algorithm);
                    }
                }
            }
        }

		/// <summary>
		/// Initializes any additional Queues as defined by the PhysicsAlgorithm's GetQueueIdSet map.
		/// </summary>
		/// <param name="algorithm">The algorithm which may have a set of defined queue ids. Handles only
		/// PhysicsAlgorithm references.</param>
		private void InitAlternateQueueServers(IPhysicsAlgorithm algorithm)
		{
            System.Diagnostics.Debug.Assert(MultiQueueEnabled);

			PhysicsAlgorithm phyalg = algorithm as PhysicsAlgorithm;
			if (phyalg != null)
			{
				IList<int> queueIdSet = phyalg.GetQueueIdSet();
				if (queueIdSet != null)
				{
					lock (m_QueueSetLock)
					{
						foreach (int queueid in queueIdSet)
						{
							// Ids at or below 0 and ids already mapped are skipped, so each queue
							// id gets exactly one thread.
							if (queueid > MainQueueId && !m_QueueMap.ContainsKey(queueid))
							{
								QueueServer qs = new QueueServer(this);
								qs.ThreadPriority = this.ThreadPriority;
								qs.Init(queueid);
								// A new list replaces the old one, so a loop over the old list is not
								// disturbed.
								m_QueueServers = new List<QueueServer>(m_QueueServers) { qs };
								m_QueueMap.Add(queueid, m_QueueServers.Count - 1);
							}
						}
					}
				}
			}
		}

        private Dictionary<int, int> m_QueueMap;
        private Object              m_QueueSetLock;
        #endregion
    }

    // A queue has one author, and one reader (AKA, a pipe).
    // Messages are queued in the order in which they are sent.
    // To support simulated algorithm execution a queue server has the ability of pausing and continuing request execution and
    // aborting request execution. Also one additional operation is provided: Allowing one algorithm to execute.
    internal class QueueServer
    {
        private enum QueueServerStates
        {
            Undefined,
            ShuttingDown,
            Running,
            Paused,
        }

        private QueueServerStates m_QueueServerState;
        internal Thread Thread { get; private set; }
        internal System.Threading.ThreadPriority ThreadPriority { get; set; }

        private System.Threading.AutoResetEvent m_PauseAutoResetEvent;
        private System.Threading.AutoResetEvent m_QueueIsPausedAutoResetEvent;
        private bool m_QueueServerPaused;

        private MessageQueue m_RequestQueue;
        private PhysicsServer m_Server;
        private PhysicsAlgorithm m_ActiveAlgorithm;
        private IPhysicsParameters m_ActiveParameters;

        internal QueueServer(PhysicsServer server)
        {
            m_Server = server;
            m_RequestQueue = new MessageQueue();
            m_ActiveAlgorithm = null;
            m_QueueServerState = QueueServerStates.Undefined;
            m_QueueServerPaused = false;
            m_PauseAutoResetEvent = new System.Threading.AutoResetEvent(false);
            m_QueueIsPausedAutoResetEvent = new System.Threading.AutoResetEvent(false);
            ThreadPriority = server.ThreadPriority;
        }

        internal void Init(int id)
        {
            m_QueueServerState = QueueServerStates.Running;
            Thread = new System.Threading.Thread(new System.Threading.ThreadStart(this.ProcessRequest));
            Thread.Priority = ThreadPriority;
            Thread.CurrentCulture = PhysicsCulture.DefaultCulture;
            Thread.Name = (id == PhysicsServer.MainQueueId ? "QueueServer" : "QueueServer" + id.ToString());
            Thread.Start();
        }

        /// <summary>
        /// Tells the server to pause
        /// </summary>
        internal void Pause()
        {
            // Pulse wakes a Receive that is blocked on an empty queue, so the thread reaches the
            // pause check without waiting for a new request.
            m_QueueServerPaused = true;
            // handles immediate pause when waiting for waiting (blocked) queues
            m_RequestQueue.Pulse();
        }

        /// <summary>
        /// Tells the server to pause and then waits for the server to completely pause.
        /// Normally, Pause() is used along with IsServerPaused where the caller
        /// wouldn't want to block waiting for the server to complete its request.
        /// However, the unit tests should want to block -- hence the need for this function.
        /// </summary>
        internal void WaitForPause()
        {
            // Loops because the event can be left set by an earlier pause that has already ended.
            while (m_QueueServerState != QueueServerStates.Paused)
            {
                m_QueueIsPausedAutoResetEvent.WaitOne();
            }
        }

        /// <summary>
        /// Tells the server to continue
        /// </summary>
        internal void Continue()
        {
            m_QueueServerPaused = false;
            m_PauseAutoResetEvent.Set();
        }

        /// <summary>
        /// Signal the server to do one acquisition then pause again
        /// </summary>
        internal void Step()
        {
            // Releases one pause wait. The flag stays set, so the thread runs one request and then
            // pauses again.
            m_PauseAutoResetEvent.Set();
        }

        /// <summary>
        /// Tells the server to accept no more calls, finish what it's doing, and exit with
        /// its server thread.
        /// </summary>
        internal void Stop()
        {
            // The loop exits once the current request returns, or at once when paused. Queued
            // requests are discarded, not run.
            lock (this)
            {
                m_QueueServerState = QueueServerStates.ShuttingDown;
            }
            m_RequestQueue.Clear();
            m_PauseAutoResetEvent.Set();
            PhysicsAlgorithm activeAlgorithm = m_ActiveAlgorithm;
            if (activeAlgorithm != null)
            {
                activeAlgorithm.Abort(null);
            }
        }

        /// <summary>
        /// This function aborts the current algorithm item on this queue server.
        /// </summary>
        internal void ForceAbort()
        {
            PhysicsAlgorithm activeAlgorithm = m_ActiveAlgorithm;
            IPhysicsParameters activeParameters = m_ActiveParameters;
            if ((activeAlgorithm != null) && (activeParameters != null))
            {
                // The flag is set before Abort, so the algorithm sees the request as aborted while
                // it unwinds.
                activeParameters.AbortRequested = true;
                activeAlgorithm.Abort(activeParameters);
                // ProcessRequest thread will take care of exiting and clearing request from queue.
            }
        }

        /// <summary>
        /// Aborts the algorithm instance which passed parameters when called.
        /// This is the IPhysicsParams overload so that requests may be aborted
        /// if a request was re-queued and the IS instance must be the same.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns>True if active alg was aborted/removed.</returns>
        internal bool AbortParameter(IPhysicsParameters parameters)
        {
            bool abortSuccessful = false;
			bool doesAbortApply = false;

			// doesAbortApply is set by FindAndRemove; when it stays false, the abort-complete
			// event is raised here instead of by the running algorithm.
			abortSuccessful = (m_RequestQueue.FindAndRemove(parameters, ref doesAbortApply)) is IPhysicsParameters;
            
			// if the parameter is not in our queue, then inform the owner Physics Alg of our abort situation
			// Note: We do not need to abort the Alg directly.  The queue is notified through another
			// event which causes the queueserver to eventually call Algorithm.Abort(parameters) itself.
			if (!doesAbortApply)
			{
				PhysicsAlgorithm alg = parameters.Algorithm as PhysicsAlgorithm;
				if (alg != null)
				{
					IPhysicsParameters3 parms3 = parameters as IPhysicsParameters3;
					if (parms3 != null)
					{
						alg.FireAbortComplete(parameters.Guid, abortSuccessful, parms3.RequestID);
					}
					else
					{
						alg.FireAbortComplete(parameters.Guid, abortSuccessful, Guid.Empty);
					}
				}
			}
				
            return abortSuccessful;
        }

        #region Alg Execution

        internal void ProcessAlgorithm(IPhysicsParameters parameters, bool ASAP)
        {
            if (ASAP)
            {
                m_RequestQueue.SendToFront(parameters);
            }
            else
            {
                m_RequestQueue.Send(parameters);
            }
        }

        internal void ProcessRequest()
        {
            // Paused is only ever entered on this thread, so the loop condition sees Running or
            // ShuttingDown. A ShuttingDown set by Stop is never overwritten here.
            while (m_QueueServerState == QueueServerStates.Running)
            {
                try
                {
                    if (m_QueueServerPaused)
                    {
                        lock (this)
                        {
                            if (m_QueueServerState == QueueServerStates.Running) m_QueueServerState = QueueServerStates.Paused;
                        }
                        m_QueueIsPausedAutoResetEvent.Set();
                        m_PauseAutoResetEvent.WaitOne();
                        lock (this)
                        {
                            if (m_QueueServerState == QueueServerStates.Paused) m_QueueServerState = QueueServerStates.Running;
                        }
                    }

                    // Picks up ThreadPriority changes made through the server after the thread
                    // started.
                    if (System.Threading.Thread.CurrentThread == Thread
                        && System.Threading.Thread.CurrentThread.Priority != this.ThreadPriority)
                    {
                        System.Threading.Thread.CurrentThread.Priority = this.ThreadPriority;
                    }

                    Object obj = m_RequestQueue.Receive();

                    if (obj is IPhysicsParameters)
                    {
                        IPhysicsParameters parameters = obj as IPhysicsParameters;
                        m_ActiveAlgorithm = (PhysicsAlgorithm)parameters.Algorithm;
                        m_ActiveParameters = parameters;

                        // Exclusive algorithms take the write lock, so they never overlap with
                        // anything on any queue; other algorithms can share read locks across
                        // queues.
                        if (m_ActiveAlgorithm.ExclusiveExecution)
                        {
                            PhysicsAlgorithm.AlgorithmExecutionLock.EnterWriteLock();
                            try
                            {
                                ExecuteAlgorithm(parameters);
                            }
                            finally
                            {
                                PhysicsAlgorithm.AlgorithmExecutionLock.ExitWriteLock();
                            }
                        }
                        else
                        {
                            PhysicsAlgorithm.AlgorithmExecutionLock.EnterReadLock();
                            try
                            {
                                ExecuteAlgorithm(parameters);
                            }
                            finally
                            {
                                PhysicsAlgorithm.AlgorithmExecutionLock.ExitReadLock();
                            }
                        }

                        m_ActiveAlgorithm.ExecutionStatus = ExecutionStatus.Finished;

                        m_ActiveAlgorithm = null;
                    }
                }
                catch (Exception e)
                {
                    // Any exception is traced and the loop continues, so one failing algorithm
                    // does not stop the queue. That algorithm's status is not set to Finished.
                    string name = "";
                    if (m_ActiveAlgorithm != null)
                    {
                        name = m_ActiveAlgorithm.GetType().ToString();
                    }

                    PhysicsTrace.TraceException("QueueServer.ProcessRequest() - Error thrown by " + name + " caught by Physics server :", e);
                    System.Diagnostics.Trace.Assert(false, "QueueServer.ProcessRequest() - Error thrown by " + name + " caught by Physics server :" + e.Message + "\r\n" + e.StackTrace);

                    m_ActiveAlgorithm = null;
                    m_RequestQueue.ClearCurrent();
                }
            }
        }

        private void ExecuteAlgorithm(IPhysicsParameters parameters)
        {
            // Does NOT execute if a cache hit occured.
            if (m_ActiveAlgorithm.PreExecute(parameters))
            {
                m_RequestQueue.ClearCurrent();
            }
            else
            {
                m_Server.FireNewRequest(parameters);
                m_ActiveAlgorithm.ExecutionStatus = ExecutionStatus.Running;
                m_ActiveAlgorithm.Execute(parameters);

                // clear the "current-ness" then execute PostExecute code
                m_RequestQueue.ClearCurrent();
                m_ActiveAlgorithm.PostExecute(parameters);
            }
        }

        #endregion
    }
}
