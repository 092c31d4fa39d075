/*
 * Reports a fixed list of request-type strings. The builder takes the array through its write-only
 * Requests property and passes the same array to each algorithm it constructs. Execute then raises
 * Complete with that array.
 */
namespace Agilent.Physics.RequestTypesList
{
    public class RequestTypesListAlgorithm : PhysicsAlgorithm, IRequestTypesEvents
    {
        public RequestTypesListAlgorithm(PhysicsServer server, string[] requestStrings)
            : base(server)
        {
            m_strings = requestStrings;
        }

        private string[] m_strings;

        public event CompleteHandler Complete;

        public override void Execute(IPhysicsParameters parameters)
        {
            // If an abort was requested, Complete is not raised at all.
            if (!this.m_currentAbortHandler.abortRequested())
            {
                RequestTypesListEventArgs args = new RequestTypesListEventArgs();
                args.setRequestsList(m_strings);
                Complete(null, args);
            }
        }
    }


    [Agilent.Physics.RequestAttribute("RequestTypesList")]
    public class RequestTypesListAlgorithmBuilder : PhysicsAlgorithmBuilder
    {
        public override IPhysicsAlgorithm ConstructAlgorithm(PhysicsServer server)
        {
            // Requests must be set before construction, or the algorithm receives null.
            return new RequestTypesListAlgorithm(server, m_requestStrings);
        }

        public override IPhysicsAlgorithm ConstructAlgorithmForInternalUse(PhysicsServer server, System.Collections.Hashtable args)
        {
            return new RequestTypesListAlgorithm(server, m_requestStrings);
        }

        public string[] Requests
        {
            set { m_requestStrings = value; }
        }

        private string[] m_requestStrings;
    }
}
