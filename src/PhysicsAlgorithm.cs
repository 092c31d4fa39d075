using System;
using System.Collections;
using System.Collections.Generic;
using IPCLibrary;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Lifetime;
using System.Runtime.Remoting.Messaging;
using System.Diagnostics;
using System.Threading;


using Agilent.SAPhysics.Interfaces;
using Agilent.SAPhysics.Interfaces8;
using Agilent.SAPhysics.Interfaces9;
using Agilent.SAPhysics.Interfaces17;
using Agilent.SAPhysics.DataMarshalling;
using Agilent.SAPhysics.DSPSignal;

using Agilent.Common.MemoryManager;
using Agilent.SAPhysics.Interfaces11;
using Agilent.Physics.Logging;

namespace Agilent.Physics
{
    /// <summary>
    /// Generic class for an algorithm
    /// This allows the server to create a generic list of algorithms
    /// </summary>
    abstract public class PhysicsAlgorithm : MarshalByRefObject, IPhysicsAlgorithm5
    {
        protected static IPCLibrary.MemoryMappedFile m_SharedMemoryPool  = null;
        private static readonly object sm_SharedMemoryPoolLock = new object();
        protected static IPhysicsParameters m_PreviousParameters = null;
        protected static readonly object sm_PreviewSettingsLock = new object();
        /// <summary>
        /// ReaderWriterLockSlim object that will be read locked when data alignment is required, and write locked when acquiring
        /// and calculating data.
        /// </summary>
        protected static readonly System.Threading.ReaderWriterLockSlim sm_AlignmentRequiredAccessLock = new System.Threading.ReaderWriterLockSlim();
        public EventFilterLevel EventFilterLevel = EventFilterLevel.RequestOnly;
        protected static string m_ServerName = null;
        protected object m_AbortSyncLock = null;
        protected PhysicsServer m_server = null;
        protected IPhysicsRequest m_request = null;
        protected AbortHandler m_currentAbortHandler = null;
        protected AbortHandler m_myAbortHandler = null;
        protected object m_returnData = null;
        protected PhysicsAlgorithmBuilder m_myBuilder = null;
        protected WaitForTriggerEventHandler m_waitForTriggerHandler = null;
        protected ExecutionStatus m_ExecutionStatus;
        /// <summary>
        /// Determines whether to force hardware to sync a new acquisitionwhenever the same algorithm is executed twice in a row with different parameters.
        /// It make sense to set it the default, which is true, however there's no real reason for calibration algorithms to
        /// have their hardware re-aligned for the OBW test because code has already implemented to synchronize hardware prior to calibration
        /// (alignment through loading a measurement profile or user explicitly pressing "calibration" button.)
        /// </summary>
        protected Boolean ForceSyncWithHW = true;

        private readonly object m_lockobject = new object();

        static readonly System.Threading.ReaderWriterLockSlim sm_ExecuteAlgorithmLock = new System.Threading.ReaderWriterLockSlim();

        static PhysicsAlgorithm()
        {
            // The server name is the domain name immediately followed by the host name, with no
            // separator. It is computed once per process.
            System.Net.NetworkInformation.IPGlobalProperties machineInfo = System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties();
            m_ServerName = machineInfo.DomainName + machineInfo.HostName;
        }

        #region IPhysicsAlgorithm Members
       

        public PhysicsAlgorithm(PhysicsServer server)
        {
            m_server = server;
            m_myAbortHandler = new AbortHandler();
            m_ExecutionStatus = ExecutionStatus.BEFORE_RUN;
            m_AbortSyncLock = new object();
            m_ServerVersion = new Version( this.GetType().AssemblyQualifiedName );
            m_currentAbortHandler = m_myAbortHandler;

        }

        /// <summary>
        /// Get the current PhysicsAlgorithm's AlgorithmExecutionLock.  This AlgorithmExecutionLock is locked during the PhysicsAlgorithm's execute method, and may be locked in other places as well.  This is useful for synchronizing access to IQ memory pool data.
        /// </summary>
        public static System.Threading.ReaderWriterLockSlim AlgorithmExecutionLock {
		    get { return sm_ExecuteAlgorithmLock; }
	    }

        protected string ServerName
        {
            get 
            {
                return m_ServerName;
            }
        }



        /// <summary>
        /// When true force sync hardware
        /// </summary>
        bool m_SyncWithHWRequired;
        public bool SyncWithHWRequired
        {
            get
            {
                return m_SyncWithHWRequired;
            }
            set
            {
                m_SyncWithHWRequired = value;
            }
        }

        Version m_ServerVersion = null;

        public IVersion ServerVersion
        {
            get { return m_ServerVersion; }
        }

        Guid m_CurrentRequestID;


        /// <summary>
        /// Return the algorithm chunk size
        /// </summary>
        public int ChunkSize
        {
            get
            {
                return 999;
            }
        }

        /// <summary>
        /// Return the algorithm's Float chunk size
        /// </summary>
        public int ChunkSizeFloat
        {
            get
            {
                return 21243;
            }
        }

        /// <summary>
        /// Return the algorithm requires exclusive execution
        /// </summary>
        public virtual bool ExclusiveExecution
        {
            get
            {
                return false;
            }
        }

        /// <summary>
        /// Returns the execution status of this algorithm.
        /// </summary>
        public ExecutionStatus ExecutionStatus
        {
            get
            {
                return m_ExecutionStatus;
            }
            set
            {
                m_ExecutionStatus = value;
            }
        }

        /// <summary>
        /// Sets the builder of this algorithm.
        /// </summary>
        public PhysicsAlgorithmBuilder MyBuilder
        {
            set
            {
                m_myBuilder = value;

            }
        }

        /// <summary>
        /// If the algorithm is for remote client, it must create its corresponding local algorithm object
        /// </summary>
        protected virtual PhysicsAlgorithm ServerAlgorithm
        {
            get
            {
                // Each read asks the builder to construct a new algorithm. It falls back to this
                // instance only when the builder returns null. MyBuilder must be set first, or
                // this line throws.
                PhysicsAlgorithm physAlgorithm = (PhysicsAlgorithm)m_myBuilder.ConstructAlgorithm(m_server);
                if (physAlgorithm == null) {
                    physAlgorithm = this;
                }
                return physAlgorithm;
            }
        }

        public Guid CurrentRequestID
        {
            get
            {
                return m_CurrentRequestID;
            }
            set
            {
                m_CurrentRequestID = value;
            }
        }
        
/// <summary> 
/// This performs the execution on the server, which is that add a new request into the pending queue
/// The client thread may be blocked until the done event is signaled (for nonblocking execution)
/// </summary>
        public virtual void Execute(IPhysicsParameters parameters)
        {
        }

        /// <summary>
        /// Setup and Arm, return a ID representing this setting
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public virtual int Setup(IPhysicsParameters parameters)
        {
            return 0;
        }

        /// <summary>
        /// Setup and Arm, return void and just start the trigger
        /// </summary>
        /// <param name="acqID"></param>
        public virtual void Arm(int acqID)
        {

        }

        /// <summary>
        /// Complete the acquisition for the given setting
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="acqId"></param>
        /// <returns></returns>
        public virtual bool CompleteAcquisition(IPhysicsParameters parameters, int acqId)
        {
            return true;
        }

        /// <summary>
        /// Abort the execution on the server, which is that mark the pending request is aborted
        /// The client thread should be unblocked
        /// </summary>
        public virtual void Abort(IPhysicsParameters parameters)
        {
            // If parameters is null, the first access throws. The exception is traced and the
            // finally block then skips FireAbort.
            try
            {
                if (parameters.Algorithm == null)
                    parameters.Algorithm = this;

                m_server.AbortParameter(parameters);
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException(this.ToString() + ".Abort()", e);
            }
            finally
            {
                // FireAbort runs even when AbortParameter throws, so listeners always hear about
                // an abort on non-null parameters.
                if (parameters != null)
                    FireAbort(parameters);
            }
            return;
        }

        public virtual void FireComplete()
        {
        }

        // Multi queue implementation

        /// <summary>
        /// Runs this algorithm synchronously.
        /// </summary>
        /// <param name="parametersIn">Parameters.</param>
        /// <param name="newAbortHandler">A new forked abort handler to manage this execution instance.</param>
        /// <returns>Algorithm results.</returns>
        public virtual object InternalExecute(IPhysicsParameters parametersIn, IPhysicsAbortHandler newAbortHandler, bool hwSync=true)
        {
            //Store previous abort handler
            AbortHandler oldAbortHandler = m_currentAbortHandler;
            // The incoming parameters are cloned so that the Guid and abort handler set below do
            // not change the caller's object. The parameters must implement ICloneable and clone
            // to a PhysicsParameters, otherwise the casts throw.
            IPhysicsParameters parameters = (IPhysicsParameters)((ICloneable)parametersIn).Clone();
            AbortHandler forkedAbortHandler = newAbortHandler as AbortHandler;
            // newAbortHandler must be an AbortHandler. With any other implementation the "as" cast
            // yields null and this line throws.
            parameters.Guid = forkedAbortHandler.CurrentRunningGuid;

            //Setup
            m_currentAbortHandler = forkedAbortHandler;
            ((PhysicsParameters)parameters).SetAbortHandler(newAbortHandler);
            // The hwSync argument replaces any earlier SyncWithHWRequired value before PreExecute
            // ORs in its own conditions.
            SyncWithHWRequired = hwSync;
            //Clean
            m_returnData = null;
            //Now run this algorithms specific implementations of execute
            this.Execute(parameters);
            //Restore
            m_currentAbortHandler = oldAbortHandler;

            return GetReturnData();
        }

        /// <summary>
        /// Returns PhysicsInformation that has been inserted through insert*() methods
        /// since the last clear and for the current test. (i.e. this method should be invoked ONLY by PhysicsServer)
        /// </summary>
        /// <returns>Physics Information object containing information that was inserted so far</returns>
        public virtual PhysicsInformation[] RetrieveErrorInfo()
        {
            // HadsErrorHandling implementation reused
            return HadsErrorBuilder.Instance.PhysicsInformation;
        }

        /// <summary>
        /// Gets subsequent chunk of data
        /// </summary>
        /// <param name="pointsToRead">Number of point to read</param>
        /// <returns>Chunk of data</returns>
        public virtual double[] GetNextChunk( int index, int pointsToRead)
        {
            return null;
        }

        /// <summary>
        /// Gets QueueID of the result to return
        /// </summary>
        /// <returns>QueueID of the result to return</returns>
        public virtual int GetQueueID(IPhysicsParameters parameters)
        {
            return PhysicsServer.MainQueueId;
        }

        /// <summary>
        /// Gets IList of QueueIDs of all available results
        /// </summary>
        /// <returns>IList of QueueIDs of all available results</returns>
        public virtual IList<int> GetQueueIdSet()
        {
            return null;
        }

        #endregion

        #region Internal Methods

        public void FireAbort(IPhysicsParameters parameters)
        {
            lock (m_lockobject)
            {
                PhysicsInformation physicsInfo;

                PhysicsResultEventArgs results = new PhysicsResultEventArgs();
                try
                {

                    // Both ABORTED and RUNNING report a cancelled execution. BEFORE_RUN and Finished
                    // report that the abort was ignored.
                    switch (m_ExecutionStatus)
                    {
                        case ExecutionStatus.ABORTED:
                            physicsInfo = new PhysicsInformation(100, 
                            "Information", 
                            "Execution cancelled due to an abort.",
                            "BaseEvent", 
                            InformationType.INFO);
                            break;
                        case ExecutionStatus.Finished:
                        case ExecutionStatus.BEFORE_RUN:
                            physicsInfo = new PhysicsInformation(100, 
                            "Information", 
                            "Abort Ignored, algorithm idle.", 
                            "BaseEvent", 
                            InformationType.INFO);
                            break;
                        case ExecutionStatus.RUNNING:
                            physicsInfo = new PhysicsInformation(100, 
                            "Information", 
                            "Execution cancelled due to an abort.",
                            "BaseEvent", 
                            InformationType.INFO);
                            break;
                        default:
                            // An unknown status returns without information. The finally block
                            // still raises BaseComplete, but with empty results.
                            System.Diagnostics.Trace.Assert(false, "invalid Status");
                            return;
                    }
                    PhysicsInformation[] errorInfoArray = { physicsInfo };
                    results.setInformation(errorInfoArray);
                    // This return still runs the finally block, so BaseComplete is raised exactly
                    // once on every path out of the try.
                    return;
                }
                catch {/*This really represents the run loop terminating on an abort.  Ok to supress exceptions.*/}
                finally
                {
                    // Listeners are matched by parameters.Guid. The request ID is passed on only
                    // when the parameters implement IPhysicsParameters3, otherwise Guid.Empty is
                    // used.
                    IPhysicsParameters3 parameters3 = parameters as IPhysicsParameters3;
                    if (parameters3 != null) { FireBaseComplete(parameters.Guid, results, parameters3.RequestID); }
                    else { FireBaseComplete(parameters.Guid, results, Guid.Empty); }
                }
            }
        }

        /// <summary>
        /// Overridable.  If Overridden, this method lets the algorithm report at
        /// what point during execution the hardware is in a known state.
        /// </summary>
        protected virtual bool ResyncAfterAbortNeeded()
        {
            //Default to returning true, which will be the safest behavior.
            return true;
        }

        /// <summary>
        /// This method is expected to give a quick visual representation to measurements based on the settings in the parameters that are passed in.
        /// A synchronized wrapper to the LockedPreviewSettings method will be called.
        /// The return event args from that method will be passed back to the client.
        /// </summary>
        /// <param name="parameters"></param>
        /// <returns></returns>
        public EventArgs PreviewSettings(IPhysicsParameters parameters)
        {
            EventArgs results = null;
            if (parameters.Algorithm == null)
                parameters.Algorithm = this;

            //while the preview does not change the HW settings, it can temporarily change the HW settings during it's computation.
            //Thus we need an abort handler that can stop the preview.  The current execution will abort and the hw will be resynced when needed.
            Monitor.Enter(sm_PreviewSettingsLock);
            try
            {
                results = LockedPreviewSettings(parameters);
            }
            catch (System.Exception e)
            {
                // An exception is recorded as an error instead of propagating. The client then
                // gets null, or results without LockedPreviewSettings' data.
                insertError((int)ReportEnumType.Exception, "PreviewSettings", "Exception", e.Message);
            }
            finally
            {
                Monitor.Exit(sm_PreviewSettingsLock);
                // Errors are attached after the lock is released and then cleared. This stops a
                // preview's errors from leaking into the next run's RetrieveErrorInfo. Results
                // that are not PhysicsResultEventArgs get no error information.
                if (results != null && results is PhysicsResultEventArgs)
                    ((PhysicsResultEventArgs)results).setInformation(this.RetrieveErrorInfo());

                this.ClearErrors();
            }

            return results;
        }

        public EventArgs PreviewSettings(IPhysicsParameters parameters, ClientEventSupport client)
        {
            // The client is attached only to PhysicsResultEventArgs results. A null result is
            // returned unchanged.
            EventArgs results = PreviewSettings(parameters);
            if (results is PhysicsResultEventArgs
            )
                ((PhysicsResultEventArgs)results).SetEventClient(client);

            return results;
        }

        public void Schedule(IPhysicsParameters parameters, bool ASAP)
        {
            //HACK For now ONLY: There were some cases where this was not being explicitly set
            // which was causing an NPE in the chained exceptions below
            if (parameters.Algorithm == null)
                parameters.Algorithm = this;

            m_server.ProcessAlgorithm(parameters, ASAP);

        }

        public void Schedule(ArrayList parameters, bool ASAP)
        {
            //HACK For now ONLY: There were some cases where this was not being explicitly set
            // which was causing an NPE in the chained exceptions below
            foreach (IPhysicsParameters parameter in parameters)
            {
                if (parameter.Algorithm == null)
                    parameter.Algorithm = this;
            }

            m_server.ProcessAlgorithm(parameters, ASAP);

        }
        /// <summary>
        /// Prepare for run execution
        /// Must call before each execution
        /// </summary>
        /// <param name="parameters"></param>
        public bool PreExecute(IPhysicsParameters parameters)
        {
            return PreExecute(parameters, m_myAbortHandler);
        }

        /// <summary>
        /// Prepare for run execution.  This overload is for non-server execution.  The one overload is for the server side execution.
        /// Must call before each execution
        /// </summary>
        /// <param name="parameters"></param>
        /// <param name="newAbortHandler"></param>
        public bool PreExecute(IPhysicsParameters parameters, IPhysicsAbortHandler newAbortHandler)
        {
            // The handler is installed before the abort check, because SetAbortHandler is passed
            // the current handler.
            m_currentAbortHandler = (AbortHandler)newAbortHandler;

            PhysicsParameters physicalParameters = (PhysicsParameters)parameters;
            // A true result from SetAbortHandler is handled as an abort that arrived before the
            // run started. The handler is detached, the instance's own handler is restored and
            // AbortComplete is raised. The method then returns true without clearing memory or
            // errors, so the caller must not go on to execute.
            if (physicalParameters.SetAbortHandler(m_currentAbortHandler))
            {
                //We need to overwrite the abort handler so the next Setter is reset to null
                physicalParameters.SetAbortHandler(null);
                m_currentAbortHandler = m_myAbortHandler;

                IPhysicsParameters3 parameters3 = parameters as IPhysicsParameters3;
                if (parameters3 != null) { FireAbortComplete(parameters.Guid, true, parameters3.RequestID); }
                else { FireAbortComplete(parameters.Guid, true, Guid.Empty); }
                return true;
            }
                
            // SyncWithHWRequired only accumulates here. A true value from InternalExecute, from an
            // earlier run or from AlwaysSyncWithHW is never lowered. It also becomes true when a
            // different algorithm instance ran last, when there is no stored previous run, or when
            // the parameters are not Equal to the stored ones. The comparison relies on the
            // parameters type overriding Equals. The statics are shared by every algorithm, so any
            // algorithm's run changes what the next one sees.
            SyncWithHWRequired = SyncWithHWRequired || AlwaysSyncWithHW || (this != m_PreviousAlgorithm ||
                parameters == null || m_PreviousParameters == null || !m_PreviousParameters.Equals(parameters));

            // Under multi-queue, every thread's segments are cleared. Otherwise all segments are
            // cleared. In both cases memory from any previous run is released before this one
            // starts.
            if (PhysicsServer.MultiQueueEnabled)
            {
                //Memory needs to be implicitly cleared after use since it may not be after aborted
                //It may then occupy memory which is not in use thus causing the server to exceed its
                //memory pool if the pool is limited.
                MemoryManager.ClearAllThreadSegments();
            }
            else
            {
                //Memory is only cleared at the beginning of algorithm execution.  Many algorithms reuse GetDataBuffer's from MemoryManager
                //as opposed to requesting new ones.  After the current algorithm has finished its execution, the client will request
                //that the data be read from the server and it is necessary to preserve the memory segments allocated in this algorithm,
                //thus we cannot clear the segments after the algorithm has finished executing.
                MemoryManager.ClearAllSegments();
            }

            // Errors are cleared per run, so RetrieveErrorInfo in PostExecute sees only this run's
            // entries.
            ClearErrors();
            CurrentRequestID = physicalParameters.RequestID;
            PrintInputParameters(physicalParameters);

            //Default return value
            return false;
        }

        public void PostExecute(IPhysicsParameters parameters)
        {
            lock (parameters) //To prevent fast abort request after execution completes, need a lock
            {
                //Could do better lock management here vs. locking the parameters
                if (m_currentAbortHandler.abortRequested())
                {//It has aborted
                    IPhysicsParameters3 parameters3 = parameters as IPhysicsParameters3;
                    lock (m_lockobject)
                    {
                        if (parameters3 != null) { FireAbortComplete(parameters.Guid, true, parameters3.RequestID); }
                        else { FireAbortComplete(parameters.Guid, true, Guid.Empty); }
                    }
                    // Raising AbortComplete before updating the previous state keeps the order
                    // fixed for listeners. Both happen while the parameters are locked.
                    SetupPreviousStateDuringAbort(parameters, true);
                }
                else
                {//It has completed
                    lock (m_lockobject)
                    {
                        FireComplete();
                    }
                    SetupPreviousStateDuringAbort(parameters, false);
                    // With ForceSyncWithHW, a run that produced any error or report forces the
                    // next run to resync. A clean run leaves the flag unchanged.
                    if (ForceSyncWithHW)
                    {
                        //Old behavior would sync every execution.  Now we can at least lift the forced re-alignement if
                        //there were no errors on this run.
                        if (RetrieveErrorInfo().Length > 0)
                            SyncWithHWRequired = true;
                    }
                }
            }//End of Lock
            //Reset the abort handler for the next execution
            m_currentAbortHandler = m_myAbortHandler;
            m_currentAbortHandler.setExecutingGuid(Guid.Empty);
            ((PhysicsParameters)parameters).SetAbortHandler(null);

            // CurrentRequestID stays Guid.Empty between runs. PreExecute sets it again from the
            // parameters.
            CurrentRequestID = Guid.Empty;
        }

        public void insertError(int eId, string type, string text, string optionalText)
        {
            HadsErrorBuilder.Instance.insertError(eId, type, text, optionalText);
        }

        public void insertWarning(int eId, string type, string text, string optionalText)
        {
            HadsErrorBuilder.Instance.insertWarning(eId, type, text, optionalText);
        }

        public void insertError(ReportEnumType whichReport, string optionalText)
        {
            HadsErrorBuilder.Instance.insertReport(whichReport, optionalText);
        }

        public void insertWarning(ReportEnumType whichReport, string optionalText)
        {
            HadsErrorBuilder.Instance.insertReport(whichReport, optionalText);
        }

        public void insertInformation(ReportEnumType whichReport, string optionalText)
        {
            HadsErrorBuilder.Instance.insertInformation(whichReport, optionalText);
        }

        public void ClearErrors()
        {
            HadsErrorBuilder.Instance.Clear();
        }

        /// <summary>
        /// Determine if the requested type interefaceType is supported by type.
        /// These types must be fully qualified type names.
        /// Examples of strType and strInterface Type are available in the test file Admin/Physics/source_examples/typeInterfaceTest.cs
        /// </summary>
        /// <param name="strType">Type to find</param>
        /// <param name="strInterfaceType">Fully qualified interface type name to be found among strType interfaces list</param>
        /// <returns>True if the interfaceType is supported by type, otherwise false</returns>
        public bool TypeInterfaceSupported(string strType, string strInterfaceType)
        {
            try
            {
                System.Type typeToCheckAgainst = System.Type.GetType(strType);
                if (typeToCheckAgainst == null) { return false; } //No error reporting.  Opportunistic API.

                if (typeToCheckAgainst.GetInterface(strInterfaceType) != null) { return true; }

                return false; //No error reporting.  Opportunistic API.
            }
            catch
            {
                return false; //No error reporting.  Opportunistic API.
            }
        }

        public string[] SupportedInterfaces(string strType)
        {
            try
            {
                System.Type typeToCheckAgainst = System.Type.GetType(strType);
                if (typeToCheckAgainst == null) { return null; } //No error reporting.  Opportunistic API.

                System.Type[] interfaceTypesFound = typeToCheckAgainst.GetInterfaces();

                if (interfaceTypesFound != null)
                {
                    string[] typesFoundStr = new string[interfaceTypesFound.Length];

                    for (int i = 0; i < interfaceTypesFound.Length; i++)
                        typesFoundStr[i] = (interfaceTypesFound[i].Name);

                    return typesFoundStr;
                }

                return null; //No error reporting.  Opportunistic API.
            }
            catch //No error reporting. Exceptions should be caught by client because client is ignorant to server's HADS environment
            {
                return null; //No error reporting.  Opportunistic API.
            }
        }
        #endregion

        #region virtual protected methods
        protected virtual EventArgs LockedPreviewSettings(IPhysicsParameters parameters)
        {
            return null;
        }



        /// <summary>
        /// Gets the return data to the client side of the algorithm if it is not null.
        /// </summary>
        protected virtual object GetReturnData()
        {
            return m_returnData;
        }

        #endregion

        #region Execution Support methods and classes

        /// <summary>
        /// Intended for use in a using block. It returns an AlgorithmLock that holds all three
        /// static locks until disposed.
        /// </summary>
        public static IDisposable Lock()
        {
            return new AlgorithmLock();
        }

        protected class AlgorithmLock : IDisposable
        {
            private bool is_disposed;

            /// <summary>
            /// The three locks are always taken in the same order: preview monitor, alignment write
            /// lock, execution write lock. Any other code that takes more than one of them must use
            /// this order, or the threads can deadlock. While the lock is held, no preview,
            /// alignment reader or algorithm execution can proceed.
            /// </summary>
            public AlgorithmLock()
            {
                bool lockObtained = false;
                try
                {
                    Monitor.Enter(sm_PreviewSettingsLock, ref lockObtained);
                    sm_AlignmentRequiredAccessLock.EnterWriteLock();
                    sm_ExecuteAlgorithmLock.EnterWriteLock();
                }
                catch
                {
                    if (sm_ExecuteAlgorithmLock.IsWriteLockHeld) sm_ExecuteAlgorithmLock.ExitWriteLock();
                    if (sm_AlignmentRequiredAccessLock.IsWriteLockHeld) sm_AlignmentRequiredAccessLock.ExitWriteLock();
                    if (lockObtained)
                    {
                        Monitor.Exit(sm_PreviewSettingsLock);
                    }
                    throw;
                }
            }

            /// <summary>
            /// Release runs in the reverse order of acquisition. The is_disposed flag makes a
            /// second Dispose call do nothing.
            /// </summary>
            public void Dispose()
            {
                if (!is_disposed)
                {
                    sm_ExecuteAlgorithmLock.ExitWriteLock();
                    sm_AlignmentRequiredAccessLock.ExitWriteLock();
                    Monitor.Exit(sm_PreviewSettingsLock);
                    is_disposed = true;
                }
            }

            /// When the object is garbage collected. The locks belong to the thread that took them,
            /// so the finalizer's thread releases only what it holds itself.
            ~AlgorithmLock()
            {
                if (sm_ExecuteAlgorithmLock.IsWriteLockHeld) Dispose();
            }
        }

        #endregion

        #region Data Marshalling functions

        /// <summary>
        /// This method verifies that the passed in client buffer can hold the amount
        /// of data that the algorithm expects to deliver when the complete read method 
        /// is called for this buffer.
        /// </summary>
        /// <param name="clientSideBuffer">object passed to read method by client</param>
        /// <param name="acquisitionLength">amount of data algorithm expects to read for this buffer</param>
        /// <param name="count">position of buffer in collection of client side buffers, used only for error reporting</param>
        /// <param name="errors">collects the descriptions of the errors that occured</param>
        /// <returns>true if verification passes, false if errors occured</returns>
        protected bool VerifyClientSideBuffer(ClientSideBuffer clientSideBuffer, int acquisitionLength, 
                                                    int count, ref System.Text.StringBuilder errors)
        {
            bool boolRetVal = true;
            try
            {
                // A null ClientBuffer throws at GetType below. The exception is caught, recorded
                // as an error, and the method returns false.
                object clientBuffer = clientSideBuffer.ClientBuffer;

                int bufferLength = 0;

                if (clientBuffer is double[])
                {
                    bufferLength = ((double[])clientBuffer).Length;
                }
                else if (clientBuffer is float[])
                {
                    bufferLength = ((float[])clientBuffer).Length;
                }
                else if (clientBuffer is ArraySegmentEx<double>)
                {
                    bufferLength = ((ArraySegmentEx<double>)clientBuffer).Length;
                }
                else if (clientBuffer is ArraySegmentEx<float>)
                {
                    bufferLength = ((ArraySegmentEx<float>)clientBuffer).Length;
                }
                else
                {
                    // An unsupported type leaves bufferLength at 0. When acquisitionLength is
                    // positive, a second "less than" error is added for the same buffer.
                    errors.AppendLine("ClientSideBuffer " + count + " - Data type, " + clientBuffer.GetType() + ", is not currently supported");
                    boolRetVal = false;
                }

                // Equal lengths pass. A buffer longer than the acquisition is accepted.
                if (bufferLength < acquisitionLength)
                {
                    errors.AppendLine("ClientSideBuffer " + count + " - Client buffer length is less than acquisition length");
                    boolRetVal = false;
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException(this.ToString() + ".VerifyClientSideBuffer()", e);
                this.insertError(Agilent.Physics.ReportEnumType.Exception, this.ToString() + ".VerifyClientSideBuffer() - " + e.Message);
                boolRetVal = false;
            }

            return boolRetVal;
        }

        /// <summary>
        /// This method will wrap the client's buffer into a DataBuffer object and assign it to 
        /// the passed in signal,
        /// </summary>
        /// <param name="signal">Signal that will have its buffer replaced</param>
        /// <param name="clientBuffer">object passed to read method by client, will be cast into an array or ArraySegmentEx for creation of DataBuffer object</param>
        /// <param name="acquisitionLength">amount of data to be assigned to signal buffer</param>
        protected void AssignClientSideBuffer(Signal signal, object clientBuffer, int acquisitionLength)
        {
            try
            {
                // The DataBuffer wraps the client's array, so the signal then writes directly into
                // client storage. An unsupported type is silently left unassigned.
                if (clientBuffer is double[])
                {
                    DataBuffer<double> clientDataBuffer = new DataBuffer<double>((double[])clientBuffer, acquisitionLength, 0, false);
                    signal.AssignDataBuffer(clientDataBuffer, acquisitionLength);
                }
                else if (clientBuffer is float[])
                {
                    DataBuffer<float> clientDataBuffer = new DataBuffer<float>((float[])clientBuffer, acquisitionLength, 0, false);
                    signal.AssignDataBuffer(clientDataBuffer, acquisitionLength);
                }
                else if (clientBuffer is ArraySegmentEx<double>)
                {
                    ArraySegmentEx<double> clientArraySegment = (ArraySegmentEx<double>)clientBuffer;
                    // For a segment, the buffer spans the segment's own length and starts at its
                    // lower bound within the inner array, not at index 0.
                    DataBuffer<double> clientDataBuffer = new DataBuffer<double>(clientArraySegment.InnerArray(), clientArraySegment.Length, clientArraySegment.InnerLowerBound, false);
                    signal.AssignDataBuffer(clientDataBuffer, acquisitionLength);
                }
                else if (clientBuffer is ArraySegmentEx<float>)
                {
                    ArraySegmentEx<float> clientArraySegment = (ArraySegmentEx<float>)clientBuffer;
                    DataBuffer<float> clientDataBuffer = new DataBuffer<float>(clientArraySegment.InnerArray(), clientArraySegment.Length, clientArraySegment.InnerLowerBound, false);
                    signal.AssignDataBuffer(clientDataBuffer, acquisitionLength);
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException(this.ToString() + ".AssignClientSideBuffer()", e);
                this.insertError(Agilent.Physics.ReportEnumType.Exception, this.ToString() + ".AssignClientSideBuffer() - " + e.Message);
            }
        }

        protected void UpdateClientSideBuffer(double[] sourceBuffer, int sourceBufferOffset, object clientBuffer, int clientBufferOffset, int amountToCopy)
        {
            try
            {
                // Out-of-range offsets or counts throw. The exception is recorded as an error, and
                // any elements copied before the throw stay in the client buffer.
                if (clientBuffer is double[])
                {
                    double[] doubBuffer = (double[])clientBuffer;
                    Array.Copy(sourceBuffer, sourceBufferOffset, doubBuffer, clientBufferOffset, amountToCopy);
                }
                else if (clientBuffer is float[])
                {
                    float[] fltBuffer = (float[])clientBuffer;
                    // Each element is converted to float one at a time. Values lose precision
                    // beyond float's range or digits.
                    for (int index = 0; index < amountToCopy; ++index)
                    {
                        fltBuffer[clientBufferOffset + index] = (float)sourceBuffer[sourceBufferOffset + index];
                    }
                }
                else if (clientBuffer is ArraySegmentEx<double>)
                {
                    ArraySegmentEx<double> doubArraySegment = (ArraySegmentEx<double>)clientBuffer;
                    double[] doubBuffer = doubArraySegment.InnerArray();
                    // The client offset is relative to the segment. For example, a lower bound of
                    // 100 and an offset of 5 write from inner index 105.
                    int initIndex = doubArraySegment.InnerLowerBound + clientBufferOffset;
                    Array.Copy(sourceBuffer, sourceBufferOffset, doubBuffer, initIndex, amountToCopy);
                }
                else if (clientBuffer is ArraySegmentEx<float>)
                {
                    ArraySegmentEx<float> fltArraySegment = (ArraySegmentEx<float>)clientBuffer;
                    float[] fltBuffer = fltArraySegment.InnerArray();
                    int initIndex = fltArraySegment.InnerLowerBound + clientBufferOffset;
                    for (int index = 0; index < amountToCopy; ++index)
                    {
                        fltBuffer[initIndex + index] = (float)sourceBuffer[sourceBufferOffset + index];
                    }
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException(this.ToString() + ".UpdateClientSideBuffer()", e);
                this.insertError(Agilent.Physics.ReportEnumType.Exception, this.ToString() + ".UpdateClientSideBuffer() - " + e.Message);
            }
        }

        protected void UpdateClientSideBuffer(float[] sourceBuffer, int sourceBufferOffset, object clientBuffer, int clientBufferOffset, int amountToCopy)
        {
            try
            {
                if (clientBuffer is double[])
                {
                    double[] doubBuffer = (double[])clientBuffer;
                    // Each float is widened to double one at a time.
                    for (int index = 0; index < amountToCopy; ++index)
                    {
                        doubBuffer[clientBufferOffset + index] = sourceBuffer[sourceBufferOffset + index];
                    }
                }
                else if (clientBuffer is float[])
                {
                    float[] fltBuffer = (float[])clientBuffer;
                    Array.Copy(sourceBuffer, sourceBufferOffset, fltBuffer, clientBufferOffset, amountToCopy);
                }
                else if (clientBuffer is ArraySegmentEx<double>)
                {
                    ArraySegmentEx<double> doubArraySegment = (ArraySegmentEx<double>)clientBuffer;
                    double[] doubBuffer = doubArraySegment.InnerArray();
                    int initIndex = doubArraySegment.InnerLowerBound + clientBufferOffset;
                    for (int index = 0; index < amountToCopy; ++index)
                    {
                        doubBuffer[initIndex + index] = sourceBuffer[sourceBufferOffset + index];
                    }
                }
                else if (clientBuffer is ArraySegmentEx<float>)
                {
                    ArraySegmentEx<float> fltArraySegment = (ArraySegmentEx<float>)clientBuffer;
                    float[] fltBuffer = fltArraySegment.InnerArray();
                    int initIndex = fltArraySegment.InnerLowerBound + clientBufferOffset;
                    Array.Copy(sourceBuffer, sourceBufferOffset, fltBuffer, initIndex, amountToCopy);
                }
            }
            catch (Exception e)
            {
                PhysicsTrace.TraceException(this.ToString() + ".UpdateClientSideBuffer()", e);
                this.insertError(Agilent.Physics.ReportEnumType.Exception, this.ToString() + ".UpdateClientSideBuffer() - " + e.Message);
            }
        }

        protected bool ClientServerSameMachine(string clientName)
        {
            // Matches only when the client sends exactly the domain name concatenated with the
            // host name, as built in the static constructor. An empty name on either side never
            // matches. A null clientName throws.
            if (m_ServerName.Equals(String.Empty) || clientName.Equals(String.Empty))
                return false;
            else if (m_ServerName.Equals(clientName))
                return true;
            else
                return false;
        }

        #endregion


        #region Data Marshalling // SharedMemoryPool

        protected void SharedMemoryPool_Write(double[] buffer, int bufferOffset, int dataOffset, int count)
        {
            // The pool is static and created lazily on first write. All algorithm instances share
            // one mapping.
            if (m_SharedMemoryPool == null) SharedMemoryPool_Init();

            // A null buffer throws here instead of being passed to the mapping.
            if (buffer != null)
                m_SharedMemoryPool.Write(buffer, bufferOffset, dataOffset, count);
            else
                throw new Exception("PhysicsAlgorithm.SharedMemoryPool_Write() - Write buffer is null");
        }


        protected void SharedMemoryPool_Write(float[] buffer, int bufferOffset, int dataOffset, int count)
        {
            if (m_SharedMemoryPool == null) SharedMemoryPool_Init();

            if (buffer != null)
                m_SharedMemoryPool.Write(buffer, bufferOffset, dataOffset, count);
            else
                throw new Exception("PhysicsAlgorithm.SharedMemoryPool_Write() - Write buffer is null");
        }

        private void SharedMemoryPool_Init()
        {
            lock (sm_SharedMemoryPoolLock)
            {
                if (m_SharedMemoryPool == null)
                    m_SharedMemoryPool = new IPCLibrary.MemoryMappedFile(1000 * 64000, "PhysicsData");
            }
        }

        #endregion

        #region Tracing Utility Methods
        /// <summary>
        /// Print out the current parameters if the tracelevel is verbose.
        /// </summary>
        /// <param name="inputs"></param>
        private void PrintInputParameters(PhysicsParameters inputs)
        {
            try
            {
                // SourceLevels.Verbose is 0x1F and Information is 0x0F, so the mask is 0x10. Only
                // a trace level that includes the verbose-only bit passes.
                if(PhysicsTrace.TraceLevel.HasFlag(SourceLevels.Verbose & ~SourceLevels.Information))
                {
                    string algorithmName = this.GetType().Name;
                    PhysicsTrace.Trace(TraceEventType.Verbose, "--"+algorithmName+ " Parameters--");
                    PhysicsTrace.Trace(TraceEventType.Verbose, inputs.ToString());
                }
                if (PhysicsTrace.TraceLevel.HasFlag(SourceLevels.Verbose & ~SourceLevels.Information))
                {
                    // Writes one file per algorithm type, named after the type with "Algorithm"
                    // removed, for example FooAlgorithm becomes Foo.params. FileMode.Create
                    // overwrites the file on each run. Any I/O failure, such as a missing folder,
                    // is swallowed by the catch below.
                    System.IO.StreamWriter file = new System.IO.StreamWriter(
                        new System.IO.FileStream(
                            @"c:\temp\" + 
                            this.GetType().Name.Replace("Algorithm", "") + @".params",
                            System.IO.FileMode.Create)
                        );
                    file.WriteLine(inputs.ToString());
                    file.Close();
                }
            }
            catch { }
        }
        #endregion

        #region Common Execution Method

        /// <summary>
        /// Indicates whether to start a sync run
        /// </summary>
        protected bool AlwaysSyncWithHW;

        protected static IPhysicsAlgorithm m_PreviousAlgorithm = null;
        #endregion

        #region Algorithm Completion
        private Hashtable m_BaseCompleteHT = null; // Use Hashtable because Hashtable is thread-safe
        private Hashtable m_AbortCompleteHT = null;

        /// <summary>
        /// Decides what the next PreExecute compares against. After an abort that needs a resync,
        /// the stored algorithm and parameters are cleared, so the next run always syncs. After a
        /// normal run, they are recorded only when ForceSyncWithHW is true. Otherwise the stored
        /// state is left as it was.
        /// </summary>
        private void SetupPreviousStateDuringAbort(IPhysicsParameters parameters, bool abort)
        {

            // ResyncAfterAbortNeeded is only asked when the run was aborted. A completed run never
            // clears the previous state here.
            if (abort && ResyncAfterAbortNeeded())
            {
                //The hardware is in a random state, thus the next execution needs to resync the range and LO of the hw.
                m_PreviousAlgorithm = null;
                m_PreviousParameters = null;
            }
            else
            {
                if (ForceSyncWithHW)
                {
                    //The test is done and clean up has occured.  Store settings so to not align the hardware in the event that the
                    //next run is with the same settings.  In that case it's more important to return data quickly than to force a
                    //re-alignment
                    m_PreviousAlgorithm = this;
                    m_PreviousParameters = parameters;
                }
            }
        }

        public virtual void FireBaseComplete(Guid guid, PhysicsResultEventArgs e, Guid requestId)
        {
            if (m_BaseCompleteHT != null)
            {
                e.SetRequestID(requestId);

                // Only handlers registered with an owner Guid equal to the given guid are invoked.
                // A handler that throws is skipped, and the remaining handlers still run.
                // A snapshot is walked, so a handler can add or remove entries without invalidating
                // this loop.
                Hashtable theCopy;
                lock (m_lockobject)
                {
                    theCopy = (Hashtable)m_BaseCompleteHT.Clone();
                }
                IEnumerator ie = theCopy.Keys.GetEnumerator();
                while (ie.MoveNext())
                {
                    BaseCompleteEventHandler handler = ie.Current as BaseCompleteEventHandler;
                    Guid thisOwnerGuid = (Guid)theCopy[handler];
                    try
                    {
                        if (thisOwnerGuid == guid)
                            handler(this, e);

                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
        }

        public virtual void FireAbortComplete(Guid guid, bool abortSuccessful, Guid requestGuid)
        {
            PhysicsResultEventArgs args = new PhysicsResultEventArgs();
            PhysicsInformation physicsInfo;
            // abortSuccessful false reports that the request was not found on the queue, as a
            // warning. True reports a completed abort, as information.
            if (!abortSuccessful)
            {
                physicsInfo = new PhysicsInformation(100,
                                "Warning",
                                "Abort ignored. Could not find request on the queue",
                                "AbortCompleteEvent",
                                InformationType.WARNING);
            }
            else
            {
                physicsInfo = new PhysicsInformation(100,
                                "Information",
                                "Abort processed. Server has finished aborting request",
                                "AbortCompleteEvent",
                                InformationType.INFO);
            }
            PhysicsInformation[] errorInfoArray = { physicsInfo };
            args.setInformation(errorInfoArray);
            args.SetRequestID(requestGuid);

            if (m_AbortCompleteHT != null)
            {
                Dictionary<AbortCompleteEventHandler, Guid> theCopy = new Dictionary<AbortCompleteEventHandler, Guid>();
                // A snapshot of the handlers is taken under the lock that Add and Remove use, and
                // handlers are invoked outside it. A handler can therefore add or remove entries
                // without invalidating this loop.
                lock (m_lockobject)
                {
                    foreach (DictionaryEntry entry in m_AbortCompleteHT)
                        theCopy.Add((AbortCompleteEventHandler)entry.Key, (Guid)entry.Value);
                }
                foreach (KeyValuePair<AbortCompleteEventHandler, Guid> entry in theCopy)
                {
                    AbortCompleteEventHandler handler = entry.Key;
                    Guid thisOwnerGuid = entry.Value;
                    try
                    {
                        if (thisOwnerGuid == guid)
                            handler(this, args);
                    }
                    catch (Exception)
                    {
                        continue;
                    }
                }
            }
        }

        public void AddBaseCompleteHandler(BaseCompleteEventHandler handler, Guid guid)
        {
            lock (m_lockobject)
            {
                if (m_BaseCompleteHT == null)
                    m_BaseCompleteHT = new Hashtable();
                // Hashtable.Add throws if the same handler is already registered. Each handler can
                // have only one owner Guid.
                m_BaseCompleteHT.Add(handler, guid);
            }
        }

        public void AddAbortCompleteHandler(AbortCompleteEventHandler handler, Guid guid)
        {
            lock (m_lockobject)
            {
                if (m_AbortCompleteHT == null)
                    m_AbortCompleteHT = new Hashtable();
                m_AbortCompleteHT.Add(handler, guid);
            }
        }

        public void RemoveBaseCompleteHandler(BaseCompleteEventHandler handler, Guid guid)
        {
            lock (m_lockobject)
            {
                // Removal is by handler only. The guid argument is not checked.
                if (m_BaseCompleteHT != null && m_BaseCompleteHT.ContainsKey(handler))
                    m_BaseCompleteHT.Remove(handler);
            }
        }

        public void RemoveAbortCompleteHandler(AbortCompleteEventHandler handler, Guid guid)
        {
            lock (m_lockobject)
            {
                if (m_AbortCompleteHT != null && m_AbortCompleteHT.ContainsKey(handler))
                    m_AbortCompleteHT.Remove(handler);
            }
        }

        void BaseCompleteCallback(IAsyncResult ar)
        {
            BaseCompleteEventHandler handler = null;
            try
            {
                handler = (ar as AsyncResult).AsyncDelegate as BaseCompleteEventHandler;
                handler.EndInvoke(ar);
            }
            catch (Exception e)
            {
                // A listener is dropped only when the exception message matches this exact text.
                // Any other failure leaves it registered.
                if (String.Compare("No connection could be made because the target machine actively refused it", e.Message) == 0)
                {
                    m_BaseCompleteHT.Remove(handler);
                }
            }
        }

        void AbortCompleteCallback(IAsyncResult ar)
        {
            AbortCompleteEventHandler handler = null;
            try
            {
                handler = (ar as AsyncResult).AsyncDelegate as AbortCompleteEventHandler;
                handler.EndInvoke(ar);
            }
            catch (Exception e)
            {
                if (String.Compare("No connection could be made because the target machine actively refused it", e.Message) == 0)
                {
                    m_AbortCompleteHT.Remove(handler);
                }
            }
        }
        #endregion

        /// <summary>
        /// Intended for variable length results but likely not useful for fixed length results.
        /// In the event that an algorithm has multiple return types with lengths that change after
        /// execution, but before DataRead is called, the order in which these methods would be
        /// called are DataReadLength, DataRead.  Thus DataReadLength should adjust the
        /// length of the buffers for the return values of DataRead and DataReadFloat as well as
        /// cache those return values so that DataRead and DataReadFloat do not need to recompute
        /// their return values.
        /// </summary>
        /// <returns></returns>
        public virtual int DataReadLength()
        {
            return 0;
        }

        /// <summary>
        /// Read double array data
        /// </summary>
        /// <param name="channel">Channel from which the data should be read on the hardware.
        /// For real-time server side algorithms, this will always be 0</param>
        /// <param name="offset">Offset from the beginning of the acquired data stream.
        /// For real-time server side algorithms, this will always be 0</param>
        /// <param name="length">Length of the array to return.
        /// This length should be set by the client in its execute method.
        /// ( It is already set on the server side, thus this parameter is currently ignored.)
        /// </param>
        /// <param name="resourceHandle">ResourceHandle for use in real-time server side algorithms.
        /// For real-time server side algorithms, this parameter will be ignored.</param>
        /// <returns>Returns an array of length N as defined on the client side.
        /// For real-time server side algorithms, this will always return the
        /// server side result array.</returns>
        public virtual double[] DataRead(int channel, int offset, int length, Guid resourceHandle)
        {
            return null;
        }


        /// <summary>
        /// Read float array data
        /// </summary>
        /// <param name="channel">Channel from which the data should be read on the hardware.
        /// For real-time server side algorithms, this will always be 0</param>
        /// <param name="offset">Offset from the beginning of the acquired data stream.
        /// For real-time server side algorithms, this will always be 0</param>
        /// <param name="length">Length of the array to return.
        /// This length should be set by the client in its execute method.
        /// ( It is already set on the server side, thus this parameter is currently ignored.)
        /// </param>
        /// <param name="resourceHandle">ResourceHandle for use in real-time server side algorithms.
        /// For real-time server side algorithms, this parameter will be ignored.</param>
        /// <returns>Returns an array of length N as defined on the client side.
        /// For real-time server side algorithms, this will always return the
        /// server side result array.</returns>
        public virtual float[] DataReadFloat(int channel, int offset, int length, Guid resourceHandle)
        {
            return null;
        }

        /// <summary>
        /// This method is left over from the remoting implementation that is no longer 
        /// utilized.  As of the multi-queue implementation, the InternalExecute method
        /// serves a replacement for this method.  It should not be necessary to invoke this
        /// method, as .Execute - now only the TCP/IP version of Execute, will asynchronously
        /// execute the server side algorithm.
        /// </summary>
        public virtual void ChangeParameters(IPhysicsParameters parameters)
        {
        }

        /// <summary>
        /// When the object is persistent across network boundaries, no
        /// lease object is returned.  This guarantees it is never garbage collected.
        /// </summary>
        /// <returns></returns>
        public override object InitializeLifetimeService()
        {
            // Returning null gives the remoting object no lease, so it is never collected by lease
            // expiry while the remoting infrastructure holds it.
            return null;
        }

        public void Disconnect()
        {
        }
    }


    /// <summary>
    /// An attribute class for marking an algorithm with an alignment group.  There is no use for the alignment group
    /// on the remoting side, but it could be used to align alogirthm UI's in a tab control.
    /// </summary>
    public class AlignmentGroupAttribute : System.Attribute
    {
        string m_Group;

        /// <summary>
        /// The group string is stored as given. Null is allowed.
        /// </summary>
        public AlignmentGroupAttribute( string group )
        {
            m_Group = group;
        }

        /// <summary>
        /// Gets the AlignmentGroup for the class for which this class is the attribute.
        /// </summary>
        public string Group
        {
            get
            {
                return m_Group;
            }
        }
    }
}
