/*
 * Exception for bad configuration that writes its own text to the current application's log with
 * the value 99999 as soon as it is built, except when deserialized.
 */
using System;
using System.Runtime.Serialization;

namespace Swaf.Config
{
	[Serializable()]
	public class BadConfigException : BaseException
	{
		public BadConfigException(string message) : base(message)
		{
			Swaf.Application.currentApp.Log.println(99999, ToString());
		}

		public BadConfigException(string message, Exception innerException)
			: base(message, innerException)
		{
			Swaf.Application.currentApp.Log.println(99999, ToString());
		}
		
		public BadConfigException(SerializationInfo info, StreamingContext context) 
			: base(info, context) 
		{
		}
		
		/// <summary>
		/// Message example: ("root element", "config", "settings") gives "Wrong XML root element:
		/// expected config; found settings".
		/// </summary>
		public BadConfigException(string descriptionOfThing, string expectedThing, string actualThing)
			: base("Wrong XML " + descriptionOfThing + ": expected " + expectedThing + "; found " + actualThing)
		{
			Swaf.Application.currentApp.Log.println(99999, ToString());
		}
	}
}
