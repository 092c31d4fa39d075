using System;
using System.Collections;

namespace Agilent.Physics.ParallelBatch
{
    /// <summary>
    /// Runs several requests in three phases: Setup all, then Arm all, then CompleteAcquisition and
    /// PostExecute all. All acquisitions are armed before any is collected.
    /// </summary>
    public class ParallelBatchAlgorithm : PhysicsAlgorithm, IParallelBatchEvents
    {
        private ParallelBatchParams Inputs;

        public event CompleteEventHandler Complete; // required by IParallelBatchEvents

        /// <summary>
        /// Warning:  Do Not redefine this property in derived classes.
        /// The physics infrastructure will call this property before
        /// calling any other PhysicsAlgorithm overridden functions.
        /// Simply leave it be if you want to ensure that your algorithms
        /// are locked while they're running.  Which if you are using
        /// a BatchAlgorithm, you should be.
        /// </summary>
        public override bool ExclusiveExecution
        {
            get { return true; }
        }

        /// <summary>
        /// Batch Algorithm is a special Algorithm.  It takes a list of other algorithms executes them and generates
        /// a complete event as if it complete was requested as the last which in a group of regular algorithms.
        /// </summary>
        /// <param name="server">The Physics server that the algorithm will run on.</param>
        public ParallelBatchAlgorithm(PhysicsServer server)
            : base(server)
        {
            Inputs = new ParallelBatchParams();
        }

        public override void Execute(IPhysicsParameters parameters)
        {
            lock (this)
            {
                // Parameters that are not ParallelBatchParams make this a no-op.
                Inputs = parameters as ParallelBatchParams;

                if (Inputs != null)
                {

                    Hashtable acquisitionResults = new Hashtable();
                    PhysicsAlgorithm currentAlg=null;
                    int tempResult;


                    // Each request's Setup result is stored by its parameters for the next two
                    // phases. A request whose setup failed has no entry, and its later cast
                    // throws; that error is logged and the batch continues.
                    foreach (PhysicsRequest pr in Inputs.Requests)
                    {
                        if (pr.PhysicsParameters != null)
                        {
                            IPhysicsParameters Parameters = pr.PhysicsParameters;
                            currentAlg = (PhysicsAlgorithm)Parameters.Algorithm;

                            try
                            {
                                currentAlg.PreExecute(Parameters);
                                currentAlg.ExecutionStatus = ExecutionStatus.Running;
                                tempResult=currentAlg.Setup(Parameters);

                                // Add throws if the same parameters object appears twice in
                                // Requests. That error is reported and the later phases still run
                                // the first entry.
                                acquisitionResults.Add(Parameters,tempResult);
                            }
                            catch (Exception e)
                            {
                                Logging.PhysicsTrace.TraceException("", e);
                                String info = "Error thrown by " + currentAlg.GetType().ToString() +
                                          " caught by physics server :" + e.Message;
                                insertError(ReportEnumType.ES_Internal, info);

                            }
                        }
                    }

                    foreach (PhysicsRequest pr in Inputs.Requests)
                    {
                        if (pr.PhysicsParameters != null)
                        {
                            try
                            {
                                IPhysicsParameters Parameters = pr.PhysicsParameters;
                                currentAlg = (PhysicsAlgorithm)Parameters.Algorithm;
                                currentAlg.Arm((int)acquisitionResults[Parameters]);
                            }
                            catch (Exception e)
                            {
                                Logging.PhysicsTrace.TraceException("", e);
                                String info = "Error thrown by " + currentAlg.GetType().ToString() +
                                          " caught by physics server :" + e.Message;
                                insertError(ReportEnumType.ES_Internal, info);
                            }
                        }
                    }

                    // Each failure adds an error entry and does not stop the remaining requests.
                    foreach (PhysicsRequest pr in Inputs.Requests)
                    {
                        if (pr.PhysicsParameters != null)
                        {
                            IPhysicsParameters Parameters = pr.PhysicsParameters;
                            currentAlg = (PhysicsAlgorithm)Parameters.Algorithm;

                            try
                            {
                                currentAlg.CompleteAcquisition(Parameters, (int)acquisitionResults[Parameters]);
                                currentAlg.PostExecute(Parameters);
                                currentAlg.ExecutionStatus = ExecutionStatus.Finished;
                            }
                            catch (Exception e)
                            {
                                Logging.PhysicsTrace.TraceException("", e);
                                insertError(ReportEnumType.ES_Internal, e.Message);
                                String info = "Error thrown by " + currentAlg.GetType().ToString() +
                                              " caught by physics server during acquisition:" + e.Message;
                                insertError(ReportEnumType.ES_Internal, info);
                            }
                        }
                    }

                }
            }
        }

        public override void FireComplete()
        {
            CompleteEventArgs cea = new CompleteEventArgs();
            // Complete must have a handler attached, or this throws.
            cea.setInformation(HadsErrorBuilder.Instance.PhysicsInformation);
            Complete(this, cea);
        }//end of Function

    } //end of class declaration

}//end of namespace Agilent.Physics.ParallelBatch
