namespace Swaf.Resource
{
	
	// Simple macro that contains contents, and just returns it
	public class SimpleMacro : IMacro
	{
		protected internal string m_value;
		
		public SimpleMacro(string val)
		{ m_value = val; }

		/// <summary>
		/// Every call returns the value given to the constructor; the macro name, parameters and
		/// workset are never read.
		/// </summary>
		public string calcValue(string macroName, string macroParams, System.Collections.IDictionary workset)
		{
			return m_value;
		}
	}

}
