using System;
using System.Collections;
using Swaf.Container;

namespace Swaf.Config
{
	/// <summary>
	/// Base for configuration element handlers. Only executeBefore is required; executeAfter does
	/// nothing unless overridden.
	/// </summary>
	public abstract class ConfigHandler : IConfigHandler
	{
		protected ConfigHandler()
		{
		}

		public abstract void executeBefore(IConfigElement configInfo);

		public virtual void executeAfter(IConfigElement configInfo)
		{
		}

		// <summary>
		// This is an exception to use inside a confighandler when you have tried to see all of the stupid things
		// plus some exceptions that a user will cause by messing with the xml, that we would normally let through.
		// </summary>
		protected void xmlError(IDictionary context, string message)
		{
			// The message leads with the "filename" and "path" context entries so the faulty
			// configuration element can be located.
			throw new BadConfigException(String.Format("{0} : {1} : {2}", context["filename"], context["path"], message));
		}
		
		protected void xmlError(IDictionary context, string message, Exception e)
		{
			throw new BadConfigException(String.Format("{0} : {1} : {2}", context["filename"], context["path"], message), e);
		}
	}
}
