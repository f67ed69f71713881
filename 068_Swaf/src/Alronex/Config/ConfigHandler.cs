/*
 * Base for config handlers: subclasses must implement executeBefore, may override executeAfter,
 * and report errors through xmlError, which always throws.
 */
using System;

namespace Alronex.Config
{
	public abstract class ConfigHandler : IConfigHandler
	{
		public abstract void executeBefore  (IConfigElement configInfo);
		public virtual   void executeAfter  (IConfigElement configInfo) {}

		/// <summary>
		/// Prefixes the message with the context's filename and path, joined with " : ".
		/// </summary>
		protected void xmlError (System.Collections.IDictionary context, String message)
		{
			throw new BadConfigException (string.Format("{0} : {1} : {2}", context["filename"],context["path"],message));
		}

        protected void xmlError(System.Collections.IDictionary context, String message, System.Exception e)
        {
            throw new BadConfigException(string.Format("{0} : {1} : {2}", context["filename"], context["path"], message), e);
        }
	}
}
