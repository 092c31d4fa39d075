using Agilent.SAPhysics.Interfaces;

namespace Agilent.Physics.RequestTypesList
{
    /// <summary>
    /// Carries the request names that the server offers back to the client.
    /// </summary>
    public class RequestTypesListEventArgs : PhysicsResultEventArgs
    {
        private string[] m_RequestsList;

        public void setRequestsList(string[] requestsList)
        {
            m_RequestsList = requestsList;
        }

        public string[] getRequestsList()
        {
            return m_RequestsList;
        }
    }

    public interface IRequestTypesEvents
    {
        event CompleteHandler Complete;
    }
}
