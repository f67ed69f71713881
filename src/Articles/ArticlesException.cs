using System;
using System.Runtime.Serialization;
using Swaf;

namespace Articles
{
	/// <summary>
	/// Base for the article exceptions, so catching it also catches the two reparent-lock
	/// exceptions below.
	/// </summary>
	[Serializable]
	public class ArticlesException : BaseException
	{
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException()" />
		/// </summary>
		public ArticlesException()
			: base()
		{}
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException(string)" />
		/// </summary>
		/// <param name="msg"></param>
		public ArticlesException(string msg)
			: base(msg)
		{}
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException(string,Exception)" />
		/// </summary>
		/// <param name="msg"></param>
		/// <param name="innerException"></param>
		public ArticlesException(string msg, Exception innerException)
			: base(msg, innerException)
		{}
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException(SerializationInfo,StreamingContext)" />
		/// </summary>
		/// <param name="info"></param>
		/// <param name="context"></param>
		public ArticlesException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{}
	}

	/// <summary>
	/// Only a parameterless constructor exists, so it carries no message or inner exception and
	/// handlers can tell it apart by type alone.
	/// </summary>
	[Serializable]
	public class ArticleReparentLockedException : ArticlesException
	{  
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException()" />
		/// </summary>
		public ArticleReparentLockedException()
		{}
	}

	/// <summary>
	/// Like the exception above, this is raised without a message and is told apart by its type.
	/// </summary>
	[Serializable]
	public class ArticleCantChangeReparentLockException : ArticlesException
	{
		/// <summary>
		/// See the base class <see cref="BaseException.BaseException()" />
		/// </summary>
		public ArticleCantChangeReparentLockException()
		{}
	}

}
