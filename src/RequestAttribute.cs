using System;
using System.Collections.Generic;

namespace Agilent.Physics
{
    /************************************************
    * RequestAttribute
    *
    * This attribute associates an Agile function
    * for a physics algorithm with the parameters used
    * to invoke the algorithm
    *
    * Functions may be associated with multiple
    * different parameters using separate attributes
    * or by specifying multiple entries in the strings
    * array
    *
    ************************************************/
    public class RequestAttribute : System.Attribute
    {
        public RequestAttribute(string name)
        {
            m_Name = name;
            m_aliases = new List<string>();
        }

        public RequestAttribute(string name, string[] aliases)
        {
            m_Name = name;
            m_aliases = new List<string>(aliases);
        }

        public string Name { get { return m_Name; } }		
        public List<string> Aliases { get { return m_aliases; } }

        private string m_Name;
        private List<string> m_aliases;
    }
}
