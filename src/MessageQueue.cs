using System;
using System.Collections;
using System.Threading;
namespace Agilent.Physics
{
	/// <summary>
	/// Summary description for MessageQueue.
	/// </summary>
	public class MessageQueue: Queue 
	{
		/// <summary>
		/// Every change to the queue contents and m_current goes through this lock; the event is
		/// signalled outside it in some paths.
		/// </summary>
		protected readonly Object m_lock = new Object();

		// an event that our receive thread will block on
		protected ManualResetEvent m_objectAvailable;

		/// <summary>
		/// the current object being processed that's not part of the queue...this is used
		/// so that we can interrupt the current object if needed
		/// </summary>
		private Object m_current;

		// our default contructor
		public MessageQueue()
		{
			// we start off blocked so we have to set it true 
			m_objectAvailable = new ManualResetEvent(false);
		}
  
		// we want the client to be able to signal "special" requests...for now this is 
		// Cancel...so we need to be able to put it at the front o the queue so it occurs
		// next...this is a lot of logic but I dont see a cleaner way to do this right now

		// push a request object to the front of the queue
		public void SendToFront(IPhysicsParameters requestToProcess)
		{
			// Rebuilds the queue as the new request followed by the old items in their original
			// order, so it is dequeued next.
			lock (m_lock)
			{
				// make a copy of the queue
				Queue copyOfQueue = new Queue();
				// pull off the current requests
				IEnumerator enumerator = this.GetEnumerator();
				while (enumerator.MoveNext())
				{
					copyOfQueue.Enqueue(enumerator.Current);
				}
				// kill the queue
				base.Clear();
				// push the new request
				this.Enqueue(requestToProcess);

				IEnumerator enumerator2 = copyOfQueue.GetEnumerator();
				while (enumerator2.MoveNext())
				{
					this.Enqueue(enumerator2.Current);
				}
				// Wakes a receiver even if the queue was empty before this call.
				m_objectAvailable.Set();
			}
		}

		// we want only a MessageQueue client can use to signal 
		// that a new request has been made
		public void Send(IPhysicsParameters requestToProcess)
		{
			lock (m_lock)
			{
				this.Enqueue(requestToProcess);
				m_objectAvailable.Set();
			}
		}
    
		// pull out the next request...wait if theres is none or until we get a signal
		public Object Receive()
		{
			return Receive(Timeout.Infinite);
		}

		// receive with a timeout
		public Object Receive(int msTimeout)
		{
			Object returnObject = null;

			// A false return from WaitOne means a timeout, and null is returned; a null return can
			// also come from Clear or Pulse setting the event on an empty queue.
			if(m_objectAvailable.WaitOne(msTimeout, false))
			{
				lock(m_lock)
				{
					if (this.Count > 0)
					{
						returnObject = this.Dequeue();
					}

					// The event stays set while items remain, so later Receive calls do not block.
					if (this.Count == 0)
					{
						m_objectAvailable.Reset();
					}
					// The dequeued item is remembered so FindAndRemove can flag it as executing; a
					// null overwrite clears it on an empty wake-up.
					m_current = returnObject;
				}
			}
			return returnObject;
		}

		/// <summary>
        /// get rid of queued request or abort current request
        /// </summary>
        /// <param name="requestToRemove"></param>
        /// <returns></returns>
        public Object FindAndRemove(IPhysicsParameters requestToRemove, ref bool isExecuting)
        {
            Object found = null;
            isExecuting = false;

            lock(m_lock)
			{
                // Returns null with isExecuting false; isExecuting is reset before this check.
                if (requestToRemove == null)
                {
                    return null;
                }

                // is the request being executed currently?  If so tell the algorithm to stop
                PhysicsParameters current = m_current as PhysicsParameters;
                if (current != null)
                {
                    if (current.Guid == requestToRemove.Guid)
                    {
                        // The running algorithm must poll its abort flag; removing it here does
                        // not stop it directly.
                        current.AbortRequested = true;
                        found = current;
                        isExecuting = true;
                        // Cleared so a second cancel for the same request is not reported as still
                        // executing.
                        m_current = null; // a works around to reserve race condition.

                        return found;
                    }
                }

                // make a copy of the queue
                Queue copyOfQueue = new Queue();
                // pull off the current requests
                IEnumerator enumerator = this.GetEnumerator();
                while (enumerator.MoveNext())
                {
                    IPhysicsParameters reqnow = enumerator.Current as IPhysicsParameters;
                    // Assumes every queued item is an IPhysicsParameters; any other item would
                    // make reqnow null and throw here.
                    if (reqnow.Guid != requestToRemove.Guid)
                    {
                        copyOfQueue.Enqueue(enumerator.Current);
                    }
                    else
                    {
                        // Every queued copy with a matching Guid is flagged and dropped; found
                        // holds the last one.
                        reqnow.AbortRequested = true;
                        found = reqnow;
                    }
                }
                // kill the queue
                base.Clear();
                // Rebuilding leaves the event set even if the queue is now empty, so the next
                // Receive may return null.
                this.TrimToSize();

                IEnumerator enumerator2 = copyOfQueue.GetEnumerator();
                while (enumerator2.MoveNext())
                {
                    this.Enqueue(enumerator2.Current);
                }
            }
            return found;
        }

        // we want the messagequeue to provide a clean method of clearing its contents
        public override void Clear()
        {
            // Set before clearing so a blocked receiver wakes up; it then finds nothing and
            // returns null.
            m_objectAvailable.Set();
            lock(m_lock)
            {
                base.Clear();
            }
        }

        public void ClearCurrent()
        {
            lock (m_lock)
            {
                m_current = null;
            }
        }

        /// <summary>
        /// Wakes a waiting Receive without queuing anything; that Receive returns null.
        /// </summary>
        public void Pulse()
        {
            m_objectAvailable.Set();
        }
    }
}
