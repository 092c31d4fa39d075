/*
 * Keeps one shared list of PhysicsInformation entries behind the static Instance. Each insert
 * method wraps its arguments in an entry of a fixed kind and appends it. The property returns a
 * snapshot array, and Clear empties the list. Every access locks the list itself, so entries from
 * several threads are each kept and a reader gets a consistent copy.
 */
using System.Collections.Generic;
using Agilent.SAPhysics.Interfaces;

namespace Agilent.Physics
{
    /// <summary>
    /// The process-wide list of the errors, warnings and information that the running algorithms
    /// insert. Every algorithm's run clears it before it starts.
    /// </summary>
    public class HadsErrorBuilder
    {
        private static readonly HadsErrorBuilder sm_Instance = new HadsErrorBuilder();
        private readonly List<PhysicsInformation> m_Information = new List<PhysicsInformation>();

        public static HadsErrorBuilder Instance
        {
            get { return sm_Instance; }
        }

        public void insertError(int id, string type, string text, string optionalText)
        {
            Insert(new PhysicsInformation(id, type, text, optionalText, InformationType.ERROR));
        }

        public void insertWarning(int id, string type, string text, string optionalText)
        {
            Insert(new PhysicsInformation(id, type, text, optionalText, InformationType.WARNING));
        }

        public void insertReport(ReportEnumType report, string optionalText)
        {
            // The enum's number becomes the id and its name the type, with empty text:
            // ReportEnumType.Exception gives id 1 and type "Exception", marked ERROR.
            Insert(new PhysicsInformation((int)report, report.ToString(), "", optionalText, InformationType.ERROR));
        }

        public void insertInformation(ReportEnumType report, string optionalText)
        {
            // Built like insertReport, but marked INFO.
            Insert(new PhysicsInformation((int)report, report.ToString(), "", optionalText, InformationType.INFO));
        }

        /// <summary>
        /// A copy of the entries, in the order they were inserted.
        /// </summary>
        public PhysicsInformation[] PhysicsInformation
        {
            get
            {
                lock (m_Information)
                {
                    // ToArray runs under the lock, so the array is a copy that later inserts and
                    // clears leave unchanged.
                    return m_Information.ToArray();
                }
            }
        }

        public void Clear()
        {
            lock (m_Information)
            {
                m_Information.Clear();
            }
        }

        private void Insert(PhysicsInformation information)
        {
            lock (m_Information)
            {
                m_Information.Add(information);
            }
        }
    }
}
