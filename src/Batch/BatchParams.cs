using System;
using System.Collections;

namespace Agilent.Physics.Batch
{
	/// <summary>
	/// Requests stays null until ParametersHT supplies a "Requests" entry.
	/// </summary>
	public class BatchParams : IBatchParams
	{
		private ArrayList m_Requests;

		#region PSPPSP//Non-Serialized Members
		/// <summary>
		/// Access to this value is not supported.
		/// </summary>
		public Hashtable ParametersHT
		{
			// Only the "Requests" key is read. The caller's table is emptied afterwards, so it
			// cannot be reused for another request.
			set
			{
				//Unpack all of the parameters from the Hashtable to its values.
				IEnumerator enumHT=value.Keys.GetEnumerator();
				while(enumHT.MoveNext())
				{
					if(String.Compare(enumHT.Current as string, "Requests") == 0)
					{
						m_Requests = value["Requests"] as ArrayList;
					}
				}
				value.Clear();
			}
		}
		#endregion

		public ArrayList Requests
		{
			get {return m_Requests;}
			// Setting Requests has no effect apart from the assert.
			set 
			{
				System.Diagnostics.Trace.Assert(false,"It is invalid to set a property from here");
			}
		}
	} 
	//end of class declaration

}//end of namespace
