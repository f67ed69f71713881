using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace Swaf.Remoting
{
	/// <summary>
	/// Binds serialized type names to types without holding to the assembly version the
	/// sender named: the type is looked up by its full name in the assemblies loaded here.
	/// </summary>
	public class FlexiSerializationBinder : SerializationBinder
	{
		public override Type BindToType(string assemblyName, string typeName)
		{
			Type t = Type.GetType(typeName + ", " + assemblyName, false);
			if (t != null)
				return t;
			foreach (Assembly a in AppDomain.CurrentDomain.GetAssemblies())
				if ((t = a.GetType(typeName, false)) != null)
					return t;
			return Type.GetType(typeName, false);
		}
	}
}
