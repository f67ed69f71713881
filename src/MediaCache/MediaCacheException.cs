/*
 * Exception for media cache errors, offering message and inner-exception constructors plus the
 * serialization constructor used when instances are deserialized.
 */
using System;
using System.Runtime.Serialization;
using Swaf;

namespace MediaCache {
	[Serializable()]
	public class MediaCacheException : BaseException {
		public MediaCacheException(SerializationInfo info, 
			StreamingContext context) : base(info, context) {}
		public MediaCacheException() : base () {}
		public MediaCacheException(string msg) : base (msg) {}
		public MediaCacheException(string msg, Exception e) : base(msg,e) {}
	}
}
