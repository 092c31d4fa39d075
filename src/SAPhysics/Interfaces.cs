/*
 * Declares the shared interface types: the information entry of a run, the result arguments and
 * delegates of completion and abort events, and the abort check that a running algorithm consults.
 * The numbered namespaces add a request marker, a trigger delegate, a client buffer wrapper and an
 * algorithm marker.
 */
using System;
using Agilent.Physics;

namespace Agilent.SAPhysics.Interfaces
{
    public enum InformationType
    {
        INFO,
        WARNING,
        ERROR,
    }

    /// <summary>
    /// One error, warning or information entry of a run.
    /// </summary>
    public class PhysicsInformation
    {
        private int m_Id;
        private string m_Type;
        private string m_Text;
        private string m_OptionalText;
        private InformationType m_InformationType;

        /// <summary>
        /// All fields are set here and only read afterwards, so an entry never changes once it is
        /// built.
        /// </summary>
        public PhysicsInformation(int id, string type, string text, string optionalText, InformationType informationType)
        {
            m_Id = id;
            m_Type = type;
            m_Text = text;
            m_OptionalText = optionalText;
            m_InformationType = informationType;
        }

        public int Id { get { return m_Id; } }
        public string Type { get { return m_Type; } }
        public string Text { get { return m_Text; } }
        public string OptionalText { get { return m_OptionalText; } }
        public InformationType InformationType { get { return m_InformationType; } }
    }

    /// <summary>
    /// The client's event sink, carried back with preview results.
    /// </summary>
    public class ClientEventSupport
    {
    }

    /// <summary>
    /// What a request's completion, abort or preview gives back: the run's information, the
    /// request's ID and the client that asked.
    /// </summary>
    public class PhysicsResultEventArgs : EventArgs
    {
        /// <summary>
        /// These stay null or Guid.Empty until their setters run; getInformation returns the array
        /// that was set, not a copy.
        /// </summary>
        private PhysicsInformation[] m_Information;
        private Guid m_RequestID;
        private ClientEventSupport m_EventClient;

        public void setInformation(PhysicsInformation[] information)
        {
            m_Information = information;
        }

        public PhysicsInformation[] getInformation()
        {
            return m_Information;
        }

        /// <summary>
        /// The tests expect this to be the parameters' RequestID, not their Guid.
        /// </summary>
        public void SetRequestID(Guid requestID)
        {
            m_RequestID = requestID;
        }

        public Guid GetRequestID()
        {
            return m_RequestID;
        }

        public void SetEventClient(ClientEventSupport client)
        {
            m_EventClient = client;
        }

        public ClientEventSupport GetEventClient()
        {
            return m_EventClient;
        }
    }

    public delegate void BaseCompleteEventHandler(object sender, PhysicsResultEventArgs e);

    public delegate void AbortCompleteEventHandler(object sender, PhysicsResultEventArgs e);

    public interface IPhysicsAbortHandler
    {
        /// <summary>
        /// Turns true once the request now running has been aborted; AbortHandler implements it.
        /// </summary>
        bool abortRequested();
    }
}

namespace Agilent.SAPhysics.Interfaces8
{
    public delegate void WaitForTriggerEventHandler(object sender, EventArgs e);
}

namespace Agilent.SAPhysics.Interfaces9
{
    public interface IPhysicsRequest
    {
    }
}

namespace Agilent.SAPhysics.Interfaces11
{
    /// <summary>
    /// The buffer that a client hands in for an algorithm to fill.
    /// </summary>
    public class ClientSideBuffer
    {
        private object m_ClientBuffer;

        /// <summary>
        /// Keeps the reference as given; it is typed object so that it can hold any kind of buffer.
        /// </summary>
        public ClientSideBuffer(object clientBuffer)
        {
            m_ClientBuffer = clientBuffer;
        }

        public object ClientBuffer
        {
            get { return m_ClientBuffer; }
        }
    }
}

namespace Agilent.SAPhysics.Interfaces17
{
    /// <summary>
    /// A marker with no members of its own.
    /// </summary>
    public interface IPhysicsAlgorithm5 : IPhysicsAlgorithm
    {
    }
}
