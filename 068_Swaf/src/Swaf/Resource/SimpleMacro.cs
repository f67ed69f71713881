/*
 * A macro whose value is the fixed string given at construction, returned unchanged whatever name,
 * parameters or workset are passed.
 */
using System.Collections;
using Swaf;
using Swaf.Util;
using Swaf.Util.Mem;

namespace Swaf.Resource
{
	public class SimpleMacro : IMacro
	{
		public SimpleMacro(string val)
		{
			m_value = val;
		}

		public string calcValue(string macroName, string macroParams, IDictionary workset)
		{
			return m_value;
		}

		protected internal string m_value;
	}
}
