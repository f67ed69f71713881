/*
 * Exception type for media cache admin errors; it derives from the framework base exception and
 * forwards each constructor to it unchanged.
 */
using System;
using System.Runtime.Serialization;
using Swaf;

namespace MediaCacheAdmin
{
	/// <summary>
	/// MediaCacheAdminException types.
	/// </summary>
	#region MediaCacheException
	[Serializable]
	public class MediaCacheAdminException : Swaf.BaseException
	{
		/// <summary>
		/// The serialization constructor lets this [Serializable] exception be rebuilt from
		/// serialized data.
		/// </summary>
		public MediaCacheAdminException(SerializationInfo info, StreamingContext context) : base( info, context ) {}
		public MediaCacheAdminException() : base ()  {}
		public MediaCacheAdminException( string msg ) : base( msg )  {}
		public MediaCacheAdminException( string msg, Exception e) : base( msg, e ) {}
	}
	#endregion
}
