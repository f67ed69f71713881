/*
 * Exception hierarchy for the container classes: ContainerException derives from BaseException,
 * and CatalogException from ContainerException. Each offers the usual message, inner-exception and
 * serialization constructors.
 */
using System;

namespace Swaf.Container
{	
	/// <summary>
	/// Common parent class for all container exceptions.
	/// </summary>
	/// 
	[Serializable]
	public class ContainerException : BaseException
	{
		public ContainerException()
		{
		}
		public ContainerException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
		public ContainerException(string msg) : base(msg)
		{
		}
		public ContainerException(string msg, Exception innerException) : base(msg, innerException)
		{
		}
	}
	/// <summary>
	/// Common parent class for all CatalogException instances.
	/// </summary>
	/// 
	[Serializable]
	public class CatalogException : ContainerException
	{
		public CatalogException()
		{
		}
		/// <summary>
		/// Serialization constructor, required so a serializable exception can be rebuilt from
		/// SerializationInfo.
		/// </summary>
		public CatalogException(System.Runtime.Serialization.SerializationInfo info, System.Runtime.Serialization.StreamingContext context)
			: base(info, context)
		{
		}
		public CatalogException(string msg) : base(msg)
		{
		}
		public CatalogException(string msg, Exception cause) : base(msg, cause)
		{
		}
	};
}
