/*
 * Defines attributes that tag alignment code with a name and priority, an instance type, or a flag
 * or priority for align-all, power-up, scheduled and required power-up runs.
 * AlignmentNameAttribute holds one name or an array of names, and each entry of the array can be
 * expanded on request into its own single-name attribute with a priority offset by its index.
 */
using System;

namespace Agilent.Physics
{
    public class AlignmentNameAttribute : System.Attribute
    {
        public AlignmentNameAttribute(string name, int priority)
        {
            m_Name = name;
            // Everything needs to support NumNames, not just the ones that use the optional
            // array names
            m_Names = null;
            // A null array marks the single-name form, for which NumNames reports 1 and
            // GetNameAttribute accepts only 0.
            m_Priority = priority;
        }

        public AlignmentNameAttribute(string[] names, int priority)
        {
            m_Names = names;
            // The first entry becomes the primary Name, so an empty array throws
            // IndexOutOfRangeException here and a null array throws NullReferenceException.
            m_Name = m_Names[0];
            m_Priority = priority;
        }

        public string Name { get { return m_Name; } }
        public int Priority { get { return m_Priority; } }
        public int NumNames
        {
            get
            {
                if (m_Names == null)
                {
                    return 1;
                }
                else
                {
                    return m_Names.Length;
                }
            }
        }

        /// <summary>
        /// With names {"A","B","C"} and priority 10, num 0 returns this object, num 2 returns a new
        /// attribute "C" with priority 12, and num 3 throws.
        /// </summary>
        public AlignmentNameAttribute GetNameAttribute(int num)
        {
            if (num == 0)
            {
                return this;
            }
            else if ((m_Names != null) && (num < m_Names.Length))
            {
                return (new AlignmentNameAttribute(m_Names[num], m_Priority + num));
            }
            else
            {
                throw new IndexOutOfRangeException();
            }
        }

        /// <summary>
        /// Matching is ordinal and case-sensitive. The primary name returns 0 before the loop runs,
        /// so the loop only yields 0 when it finds a name equal to that primary name. An unknown
        /// name returns -1.
        /// </summary>
        public int GetNameInstance(string thisName)
        {
            if (string.Equals(thisName, m_Name))
            {
                return 0;
            }
            else
            {
                if (m_Names != null)
                {
                    for (int i = 0; i < m_Names.Length; i++)
                    {
                        if ((string.Equals(m_Names[i], thisName)))
                        {
                            return i;
                        }
                    }
                }

                return -1;
            }
        }

        private string m_Name;
        private string[] m_Names;
        private int m_Priority;
    }

    public class AlignmentInstanceAttribute : System.Attribute
    {
        public AlignmentInstanceAttribute(string instanceType)
        {
            m_InstanceType = instanceType;
        }

        public string InstanceType { get { return m_InstanceType; } }

        private string m_InstanceType;
    }

    public class AlignAllNowAttribute : System.Attribute
    {
        public AlignAllNowAttribute(int priority)
        {
            m_Priority = priority;
        }

        public int Priority { get { return m_Priority; } }

        private int m_Priority;
    }

    public class PowerUpAlignAttribute : System.Attribute
    {
        public PowerUpAlignAttribute(int priority)
        {
            m_Priority = priority;
        }

        public int Priority { get { return m_Priority; } }

        private int m_Priority;
    }

    public class ScheduledAlignmentAttribute : System.Attribute
    {
        public ScheduledAlignmentAttribute(int priority)
        {
            m_Priority = priority;
        }

        public int Priority { get { return m_Priority; } }

        private int m_Priority;
    }

    public class RequiredPowerUpAlignAttribute : System.Attribute
    {
        public RequiredPowerUpAlignAttribute(bool isRequired)
        {
            m_isRequired = isRequired;
        }

        public bool IsRequired { get { return m_isRequired; } }

        private bool m_isRequired;
    }
}
